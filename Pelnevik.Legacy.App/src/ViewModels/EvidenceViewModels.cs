/*
 * View-model types that turn domain records (chart journeys, worlds, shared threads, sent pages
 * and evidence claims) into the strings a view binds to and speaks. Each constructor copies or
 * formats its source once, so later changes to the source are not reflected. The `Said` and `Read`
 * members build the spoken line by joining the visible parts with ". " and leaving out any part
 * that is null or empty. `ClaimRow` and `ClaimWaitingRow` also carry settable strings that start
 * empty and are filled from user input. `Words.List` joins names in plain English.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>
/// `Kind` is meant to hold one of the three constants below; it stays a plain string, so no other
/// value is rejected.
/// </summary>
public sealed record Doorway(
    string Kind,
    string Question,
    Guid? Thread = null,
    Guid? Person = null,
    Guid? Place = null,
    Guid? QuestionId = null,
    string? When = null)
{
    public const string Remember = "remember";
    public const string Explore = "explore";
    public const string Answer = "answer";

    /// <summary>
    /// `Hint` has special wording only for `Explore` and `Answer`; `Remember` and any unrecognised
    /// `Kind` get the last, general hint.
    /// </summary>
    public string Hint => Kind == Explore
        ? "Whatever comes. It does not need to be clear."
        : Kind == Answer
            ? "Any part of an answer will do."
            : "Whatever comes to mind. A word is enough.";
}

/// <summary>One card that has been drawn, with the words it is spoken with.</summary>
public sealed class ChartCard
{
    public ChartCard(LegacyChartJourney j, bool showWhere)
    {
        Id = j.Id;
        Title = j.Title;
        // Seeking is true only in the `Charted` state, and it is the only thing that adds
        // `SeekingSaid` to `Said`.
        Seeking = j.State == JourneyStates.Charted;
        Facts = ExploreRules.Facts(Worlds.NameOf(j.World), j.State, j.Number, j.PublishedAt is not null,
            j.Supporters, j.Contributors);
        // Where it sits on Explore shows only on the lists that ask for it, and only once it sits on
        // a branch.
        Where = showWhere && ExploreMap.Branch(j.Branch!) is { } b ? MapRules.Where(b.Name, Worlds.NameOf(b.Kind)) : null;
        // A blank or whitespace-only `About` is passed on as null, so it is treated the same as no
        // description before it is shortened.
        About = ExploreRules.Short(string.IsNullOrWhiteSpace(j.About) ? null : j.About);
    }

    public Guid Id { get; }
    public string Title { get; }

    public bool Seeking { get; }
    public string SeekingSaid => JourneyStates.Name("charted");
    public string Facts { get; }

    public string? Where { get; }
    public bool HasWhere => Where is not null;

    public string? About { get; }
    public bool HasAbout => About is not null;

    /// <summary>
    /// Parts are joined with ". " and absent ones are skipped. Example: Title "Tide", seeking,
    /// Facts "F", no `Where`, no `About` gives "Tide. " + `SeekingSaid` + ". F".
    /// </summary>
    public string Said =>
        Title
        + (Seeking ? ". " + SeekingSaid : "")
        + ". " + Facts + (Where is null ? "" : ". " + Where) + (About is null ? "" : ". " + About);
}

/// <summary>One button in the filter bar, with the words it is spoken with.</summary>
public sealed class ChartFilter
{
    public ChartFilter(string key, string name, bool pressed)
    {
        Key = key;
        Name = name;
        Pressed = pressed;
    }

    public string Key { get; }
    public string Name { get; }
    public bool Pressed { get; }
    /// <summary>
    /// The pressed state is spoken as a suffix, so the name itself never changes between states.
    /// </summary>
    public string Read => Pressed ? Name + " (chosen)" : Name;
}

public sealed class JourneyUse
{
    public JourneyUse(string world, int threads)
    {
        World = world;
        Uses = ExploreRules.Uses(threads);
        // `Unused` is true only for exactly zero threads.
        Unused = threads == 0;
    }

    public string World { get; }
    public string Uses { get; }
    public bool Unused { get; }
    public string Said => World + ": " + Uses;
}

/// <summary>One world named on the door's own page, with every word spoken with it.</summary>
public sealed class WorldDoorItem
{
    public WorldDoorItem(PelnevikWorld w, int active, int proposed, IReadOnlyList<string> some)
    {
        Key = w.Key;
        Number = w.Number.ToString();
        Name = w.Name;
        Intent = WorldRules.Intent(w);
        // When both counts are zero, a fixed sentence replaces the `WorldRules` wording.
        Holds = active + proposed == 0
            ? "No journey has begun here yet. Every one already has a place."
            : WorldRules.DoorHolds(active, proposed);
        // `Some` is null when nothing is held or no names were given, so `HasSome` hides the line.
        // Example: some ["Ash", "Birch"] with active 1 gives "Ash, Birch".
        Some = active + proposed == 0 || some.Count == 0
            ? null
            : string.Join(", ", some);
    }

    public string Key { get; }
    public string Number { get; }
    public string Name { get; }
    public string Intent { get; }
    public string Holds { get; }

    /// <summary>Some of the names held here, or null when there is nothing to name.</summary>
    public string? Some { get; }
    public bool HasSome => Some is not null;
    public string Said => $"{Name}. {Intent}. {Holds}" + (Some is null ? "" : ". " + Some);
}

public sealed class SharedOwnerItem
{
    public SharedOwnerItem(LegacySharedOwner o, ISet<Guid> pages)
    {
        Name = o.Name;
        // A thread opens only if its `Id` is in `pages`; the rest are shown without a page to
        // open.
        Threads = o.Threads.Select(t => new SharedThreadItem(t, pages.Contains(t.Id))).ToList();
    }

    public string Name { get; }
    public IReadOnlyList<SharedThreadItem> Threads { get; }

    public bool Empty => Threads.Count == 0;
    public string NothingYet => "Nothing shared with you yet.";
}

public sealed class SharedThreadItem
{
    public SharedThreadItem(LegacySharedThread t, bool opens = false)
    {
        Id = t.Id;
        Opens = opens;
        Name = t.Name;
        // With no `State` the words stay empty, and `Said` then falls back to the name alone.
        Words = t.State is { } s ? Lifecycle.Words(s) : "";
    }

    public Guid Id { get; }

    public bool Opens { get; }
    public string Name { get; }
    public string Words { get; }
    public string Said => Words.Length == 0 ? Name : Name + ". " + Words;
}

/// <summary>One page you have shared, and who it is for.</summary>
public sealed class SentItem
{
    public SentItem(LegacySent s)
    {
        Title = SharedRules.Title(s.Title);
        For = SharedRules.SentFor(s.Owner, s.Status);
    }

    public string Title { get; }
    public string For { get; }
    public string Said => Title + " " + For;
}

public sealed class ClaimRow
{
    /// <summary>
    /// Kept only to choose the wording of the cite button through `ClaimWords.CiteIt`.
    /// </summary>
    private readonly bool adds;

    public ClaimRow(EvidenceClaim claim, bool adds = false)
    {
        this.adds = adds;
        Claim = claim;
        // The input fields start empty, except that the kind of citation defaults to "article".
        SupportNote = "";
        CiteTitle = "";
        CiteKind = "article";
        CiteUrl = "";
        CiteWhere = "";
        // The retype choice starts at the claim's current type, so leaving it untouched keeps the
        // type unchanged.
        RetypeTo = claim.Type;
    }

    public EvidenceClaim Claim { get; }
    public string SupportNote { get; set; }
    public string CiteTitle { get; set; }
    public string CiteKind { get; set; }
    public string CiteUrl { get; set; }
    public string CiteWhere { get; set; }
    public string RetypeTo { get; set; }

    /// <summary>
    /// The button label follows `Supporting`, so it reads as taking support back once support has
    /// been given.
    /// </summary>
    public string SupportSaid => Claim.Supporting
        ? "Take back my support"
        : "I can support this";
    /// <summary>
    /// The optional note is asked for only when the claim accepts support and the user does not
    /// support it yet.
    /// </summary>
    public bool AsksNote => Claim.Supports && !Claim.Supporting;
    public string EvidenceLine => "Evidence: " + Claim.Evidence;
    public string? OpportunityLine => Claim.Opportunity is { } o ? "Opportunity: " + o : null;
    public string CitationsSaid => "Citations";
    public string CommunitySaid => "From the community";
    public bool HasCitations => Claim.Citations.Count > 0;
    public bool HasVoices => Claim.Voices.Count > 0;
    public string CiteSource => "Cite a source";
    public string CiteIt => ClaimWords.CiteIt(adds);
    public string RetypeSaid => "What kind of claim it is";
    public string ChangeSaid => "Change";
    public string TakeMine => "Take my claim back";
    public string NoteSaid => "What you saw, remember or were told (optional)";
}

public sealed record ClaimGroupRow(string Name, IReadOnlyList<ClaimRow> Claims);

public sealed class ClaimWaitingRow
{
    /// <summary>
    /// `Note` starts empty so that the bound text box is never null.
    /// </summary>
    public ClaimWaitingRow(EvidenceWaiting waiting)
    {
        Waiting = waiting;
        Note = "";
    }

    public EvidenceWaiting Waiting { get; }
    public string Note { get; set; }
}

/// <summary>One thing said at crossing, with an optional title and body.</summary>
public sealed record CrossingNamingItem(string Meta, string Title, string Body)
{
    /// <summary>
    /// The flags test only for null, so an empty `Title` or `Body` still counts as present.
    /// </summary>
    public bool HasTitle => Title is not null;
    public bool HasBody => Body is not null;
}

/// <summary>One folded moment, named.</summary>
public sealed record CrossingSaidItem(string Meta, string Text);

/// <summary>Joins a list of words in English: commas between, "and" before the last.</summary>
public static class Words
{
    /// <summary>
    /// There is no comma before "and". Example: ["a", "b", "c"] takes the first two as "a, b" and
    /// adds " and c", giving "a, b and c". An empty list gives "".
    /// </summary>
    public static string List(IReadOnlyList<string> items) => items.Count switch
    {
        0 => "",
        1 => items[0],
        2 => items[0] + " and " + items[1],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1],
    };
}

/// <summary>One line of what holds the way its journey is going: its name, then the threads held there.</summary>
public sealed record JourneyHold(string Heading, string Names);
