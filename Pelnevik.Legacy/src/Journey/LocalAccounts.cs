/*
 * Applies edits made on this device to the legacy settings and shared pages, and returns the new
 * state with a success flag and a message for the user. Each Apply switches on the change kind,
 * checks the edit and builds a new record with `with`, so the input is never changed. Each Rebase
 * replays waiting changes in order over a state fetched again. Each replayed step builds on the
 * last one that succeeded, and changes that fail or belong to the other class are skipped. Merge
 * keeps the pages held here when the server reports nothing changed.
 */
namespace Pelnevik.Legacy.Journey;

using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

/// <summary>
/// When Ok is false, Settings is the input unchanged and Said gives the reason.
/// </summary>
public sealed record SettingsEdit(Pelnevik.Legacy.Contracts.LegacySettings Settings, bool Ok, string Said);

/// <summary>
/// Settings on this device: what Journey would do with a change, so the
/// name shows now and the knot moves at the next sync.
///
/// The circle is stopped the same way the list does it. The upload decision moves the
/// memory out of the waiting.
/// </summary>
public static class LocalSettings
{
    public static SettingsEdit Apply(LegacySettings s, LegacyChange change, int thisYear)
    {
        // A refusal returns the input settings, so a rejected change leaves no partial edit
        // behind.
        SettingsEdit NoWay(string said) => new(s, false, said);
        var e = change.Edit;
        if (e is null) return NoWay("There is nothing in that change.");

        switch (change.Kind)
        {
            case "identity":
                // An empty Name keeps the current one, while empty Region, Pronouns or Biography
                // become null, so blanking those fields clears them.
                return new(s with
                {
                    Name = Clip(e.Name, 120) ?? s.Name,
                    BirthYear = SettingsRules.Born(e.Year, thisYear),
                    Region = Clip(e.Detail, 120),
                    Pronouns = Clip(e.Title, 40),
                    Biography = Clip(e.Body, 4000)
                }, true, "Saved.");

            case "preferences":
                return new(s with { On = SettingsRules.On(e.Ticked) }, true,
                    "Saved. The knot follows at the next sync.");

            case "everything-private":
                return new(s with { PublicPelnevik = false }, true, "Everything is private again.");

            case "public-pelnevik":
            {
                var handle = SettingsRules.HandleOf(e.Name);
                // A handle is checked only when one was typed; an empty one means the stored
                // handle is kept.
                if (handle.Length > 0 && SettingsRules.HandleProblem(handle) is { } why) return NoWay(why);
                var address = handle.Length > 0 ? handle : s.Handle;
                // Opening needs some handle, but closing works even when none was ever set.
                if (!e.Gone && address is null) return NoWay("Choose a handle first: it is the address of your public Pelnevik.");
                // The availability note is added only when the address differs from the stored
                // handle, as for a first handle or a changed one.
                return new(s with { Handle = address, PublicPelnevik = !e.Gone }, true,
                    e.Gone ? "Your public Pelnevik is closed."
                          : SettingsRules.PublicOpen(address) + (address != s.Handle ? " service.example checks that no one else has it at the next sync." : ""));
            }
            case "circle-invite":
            {
                var email = (e.Detail ?? "").Trim();
                if (SettingsRules.EmailProblem(email) is { } why) return NoWay(why);
                if (string.Equals(email, s.Email.Trim(), StringComparison.OrdinalIgnoreCase))
                    return NoWay("That is your own address.");
                if (s.Circle.Any(c => string.Equals(c.Email.Trim(), email, StringComparison.OrdinalIgnoreCase)))
                    return NoWay("That person is already in your circle.");
                var who = Clip(e.Name, 120) ?? email.Split('@')[0];
                // When the edit carries no id, each call makes a new Guid, including each Rebase
                // replay.
                var member = new LegacyCircleMember(e.New ?? Guid.NewGuid(), who, email,
                    SettingsRules.CircleOf(e.Kind), false);
                return new(s with
                {
                    Circle = [.. s.Circle, member]
                }, true, "Invitation kept. service.example emails it at the next sync.");
            }
            case "circle-change":
            {
                // A member missing by id has left the circle meanwhile; otherwise only that member
                // is replaced in a rebuilt list.
                var m = s.Circle.FirstOrDefault(c => c.Id == e.Other);
                if (m is null) return NoWay("That person is not in your circle any more.");
                var circle = SettingsRules.CircleOf(e.Kind);
                return new(s with
                {
                    Circle = s.Circle.Select(c => c.Id == m.Id ? c with { Circle = circle } : c).ToList()
                }, true, "Saved.");
            }
            case "circle-remove":
            {
                var m = s.Circle.FirstOrDefault(c => c.Id == e.Other);
                if (m is null) return NoWay("That person is not in your circle any more.");
                return new(s with { Circle = s.Circle.Where(c => c.Id != m.Id).ToList() }, true,
                    SettingsRules.Stopped(m.Name));
            }
            case "upload-decide":
            {
                // The item leaves Waiting whether it is kept or not; Gone only changes the
                // message.
                var w = s.Waiting.FirstOrDefault(x => x.Id == e.Item);
                if (w is null) return NoWay("That memory is not waiting any more.");
                return new(s with { Waiting = s.Waiting.Where(x => x.Id != w.Id).ToList() }, true,
                    e.Gone ? "Not kept." : "Kept in your Pelnevik.");
            }
            default:
                return NoWay("This change is not one Settings knows.");
        }
    }

    /// <summary>Redoes what this device had agreed with what the library brought back.</summary>
    public static LegacySettings Rebase(LegacySettings s,
        IEnumerable<(LegacyChange Change, DateTimeOffset At)> waiting)
    {
        foreach (var w in waiting)
        {
            // Each applied change uses the year of its own time as the current year.
            if (!LegacyChangeKinds.OfTheSettings.Contains(w.Change.Kind)) continue;
            if (Apply(s, w.Change, w.At.Year) is { Ok: true } done) s = done.Settings;
        }
        return s;
    }

    private static string? Clip(string? text, int max)
    {
        var t = (text ?? "").Trim();
        // Whitespace or null gives null; otherwise text is trimmed and cut, so "  abcd " with max
        // 2 gives "ab".
        return t.Length == 0 ? null : t[..Math.Min(t.Length, max)];
    }
}

public static class LocalShared
{
    public sealed record Done(LegacyShared Shared, bool Ok, string Said);

    /// <summary>
    /// These two kinds are the ones Apply handles; Rebase uses this to skip the rest.
    /// </summary>
    public static bool Is(string kind) => kind is "contribute" or "light";

    /// <summary>A contribution or a light.</summary>
    public static Done Apply(LegacyShared shared, LegacyChange change, DateTimeOffset now)
    {
        // A missing Edit becomes an empty one, so both cases fail below for lack of a thread.
        var e = change.Edit ?? new LegacyEdit(null, null, null, null, null, null, null, null, null, null, null, null, false,
            null, null, null, null, null, null, null, null, null, false,
            null, null, null, null, null, null, null, null, null, null, null, null, null);
        var id = e.Thread;
        // No thread id, null Pages or an unknown id all leave page null.
        var page = id is null ? null : shared.Pages?.FirstOrDefault(p => p.Id == id);

        switch (change.Kind)
        {
            case "contribute":
                if (page is null || !page.CanContribute) return new(shared, false, "That thread is not shared with you.");
                if (string.IsNullOrWhiteSpace(e.Title) && string.IsNullOrWhiteSpace(e.Body))
                    return new(shared, false, "Write a few words.");
                // The title is trimmed and cut to 200 characters; the body only decides whether
                // anything was written.
                var title = string.IsNullOrWhiteSpace(e.Title) ? null : e.Title.Trim()[..Math.Min(e.Title.Trim().Length, 200)];
                // The new entry goes first and the 19 newest earlier ones follow, so Sent holds at
                // most 20.
                return new(shared with
                {
                    Sent = new[] { new LegacySent(title, page.Owner, null) }
                        .Concat(shared.Sent.Take(19)).ToList()
                }, true, SharedRules.Sent(page.Owner));

            case "light":
                if (page is null) return new(shared, false, "That thread is not shared with you.");
                // A missing or too small count becomes 1: 0 gives 1, 5 stays 5.
                var given = Math.Max(1, e.Count ?? 1);
                // LanternPeople rises only on this device's first light, when MyLast is still
                // null; later lights only replace MyLast.
                var next = page with
                {
                    LanternPeople = page.MyLast is null ? page.LanternPeople + 1 : page.LanternPeople,
                    MyLast = new LegacyMyLast(given, now, LanternImpact.None)
                };
                // Pages cannot be null here because page was found in it.
                return new(shared with
                {
                    Pages = shared.Pages!.Select(p => p.Id == page.Id ? next : p).ToList()
                }, true, LanternRules.Added(page.Name, given));
        }
        // Any other kind fails with an empty message.
        return new(shared, false, "");
    }

    public static LegacyShared Rebase(LegacyShared shared,
        IEnumerable<(LegacyChange Change, DateTimeOffset At)> waiting)
    {
        foreach (var w in waiting)
        {
            if (!Is(w.Change.Kind)) continue;
            // The change's own time stands in for now, so MyLast keeps when the light was given.
            if (Apply(shared, w.Change, w.At) is { Ok: true } done) shared = done.Shared;
        }
        return shared;
    }

    /// <summary>
    /// What came back from the server. Where the server says nothing changed, the
    /// pages held here stay; otherwise what was brought stands.
    /// </summary>
    public static LegacyShared Merge(LegacyShared brought, LegacyShared? held)
        => brought.Same ? brought with { Pages = held?.Pages, Same = false } : brought;
}
