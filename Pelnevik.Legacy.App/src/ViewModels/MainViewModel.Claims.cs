/*
 * Fills the Charts screens and the claims part of an open journey, and turns user actions on a
 * journey or its claims into queued changes. Journey and claim actions take the same path: build a
 * LegacyChange with a fresh id, apply it locally, put its message in BuildSaid, and only on
 * success queue it with _store, update the held state, play the choose sound and call SyncSoon.
 * LoadEvidence rebuilds the claim rows from the journey's evidence view, keeping text already
 * typed into them. It then raises change notices for the computed properties that read ClaimsPart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Pelnevik.Legacy.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Domain;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Local;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private string? AtOnce => ClaimsPart.Adds ? "at-once" : null;

    /// <summary>
    /// When WorldsKey names no World, Worlds.Of returns null and the index of all Worlds is shown
    /// instead, ending early; otherwise the headings and three lists of that one World are filled.
    /// </summary>
    private void LoadWorlds(LegacyCharts c)
    {
        var world = Worlds.Of(WorldsKey);
        if (world == null) {
            ChartsKicker = "Choose a bearing"; ChartsHeading = "The seven Worlds";
            ChartsLead = "People, Places, Groups, Objects, Events, Service and Ideas. Every Expedition begins within one of them, and every one you could imagine already has a place waiting.";
            // Each door pairs a World with the two values LocalCharts.Door gives for it and the
            // titles of the journeys WorldLists.Some picks from that World.
            WorldDoors = Worlds.All.Select(d => {
                var (a, b) = LocalCharts.Door(c, d.Key);
                return new WorldDoorItem(d, a, b, WorldLists.Some(c.Journeys, LocalCharts.Dates, d.Key).Select(j => j.Title).ToList());
            }).ToList();
            return;
        }
        ChartsKicker = WorldRules.Number(world); ChartsHeading = world.Name; ChartsLead = WorldRules.Intent(world);
        // This World's Expeditions, before the split into where each would lead it.
        var here = WorldLists.Here(c.Journeys, LocalCharts.Dates, world.Key);
        // The journeys of this World are computed once into here and shared by the lists below, so
        // each list starts from the same set.
        WorldUnderWay = WorldLists.UnderWay(here, LocalCharts.Dates).Select(j => new ChartCard(j, true)).ToList();
        WorldGathering = WorldLists.Gathering(here, LocalCharts.Dates).Select(j => new ChartCard(j, true)).ToList();
        // ReachingIn also gets every journey, to look outside this World; a journey with no
        // Related list counts as relating to none rather than failing.
        WorldReachingIn = WorldLists.ReachingIn(c.Journeys, here, LocalCharts.Dates,
            j => j.Id, j => j.Title, j => j.Related ?? [], world.Key).Select(j => new ChartCard(j, true)).ToList();
        // Each None message is empty whenever its list has items, so the view shows the text only
        // for an empty list.
        WorldUnderWayNone = WorldUnderWay.Count == 0 ? "No active Expedition currently exists. An Expedition here becomes active once someone commissions it." : "";
        WorldGatheringNone = WorldGathering.Count == 0 ? WorldRules.NoneGathering(world.Name) : "";
        WorldReachingInNone = WorldReachingIn.Count == 0 ? "When an Expedition here relates to one in another World, it shows here: a ship and the battle it fought, a family and the town it came from." : "";
        WorldChartedIn = ExploreRules.ChartedIn(world.Name);
        WorldChartsSays = WorldRules.ChartsSays(world.Name);
        // Every World but the open one is offered for switching, matched by key.
        WorldOthers = Worlds.All.Where(o => o.Key != world.Key).Select(o => new LegacyChoice(o.Key, o.Name)).ToList();
    }

    /// <summary>Shows the threads others have shared with you, or the shared page being read.</summary>
    private void LoadShared()
    {
        // Reading a page of someone else's Pelnevik.
        if (SharedPage is { } page && Shared is { } owned) { LoadSharedPage(owned); return; }
        ChartsHeading = "Shared with you";
        ChartsLead = "Threads other people have chosen to share with you.";
        // With no shared data, both lists are set to empty arrays rather than left stale, and
        // ListNotHere explains why.
        if (Shared == null) { ListNotHere = LifeArrives; SharedOwners = Array.Empty<SharedOwnerItem>(); SharedSent = Array.Empty<SentItem>(); return; }
        ListNotHere = "";
        // Pages may be null, which gives an empty id set; each owner row gets the same set of page
        // ids.
        var pages = (Shared.Pages ?? Array.Empty<LegacySharedPage>()).Select(p => p.Id).ToHashSet();
        SharedOwners = Shared.Owners.Select(o => new SharedOwnerItem(o, pages)).ToList();
        SharedSent = Shared.Sent.Select(x => new SentItem(x)).ToList();
        ChartsEmpty = Shared.Owners.Count == 0 ? "No one has shared their Pelnevik with you yet. When someone invites you, their threads"+
            " will appear here." : "";
    }

    /// <summary>Puts a change made on the open journey on the way, and gives the touch.</summary>
    private bool ChangeJourney(string kind, LegacyEdit edit)
    {
        // Without loaded Charts or an open journey nothing is applied or queued, and the call
        // reports false.
        if (Charts is not { } c || ChartJourney is not { } j) { BuildSaid = LifeArrives; return false; }
        var now = DateTimeOffset.UtcNow;
        // The change gets a new id and the current UTC time and targets the open journey; the
        // other slots stay null.
        var change = new LegacyChange(Guid.NewGuid(), kind, now,
            j.Id, null, edit, null, null
        );
        // change.At is passed as the time, so the local result and the queued change carry one
        // timestamp.
        var done = LocalCharts.Apply(c, LanternLog, change, MyName, change.At, false);
        // The offline note is added only on success; a failure shows the bare message.
        BuildSaid = done.Ok && Offline ? done.Said + " Kept on this PC until the next sync." : done.Said;
        if (!done.Ok) return false;
        // Queuing comes after a successful local apply, so a refused change is never sent.
        _store.Queue(change);
        // The lantern log is saved and swapped only when Apply returned a log that is a different
        // instance from the one held.
        if (!ReferenceEquals(done.Log, LanternLog) && done.Log is { } log) { _store.SaveLanternLog(log); LanternLog = log; }
        Charts = done.Charts; _sounds.Choose(); SyncSoon(); return true;
    }

    /// <summary>
    /// Falls back from a non-empty DisplayName to the journey's name, then to "You"; an open
    /// journey with a null name also gives "You".
    /// </summary>
    private string MyName => DisplayName.Length > 0 ? DisplayName : Journey?.Name ?? "You";

    /// <summary>
    /// Gone takes the current Following value, so following a journey sends Gone = true and the
    /// same command unfollows it.
    /// </summary>
    [RelayCommand] private void FollowJourney() => ChangeJourney("follow", new() { Gone = ChartJourney?.Following ?? false });
    [RelayCommand] private void FoundJourney() => ChangeJourney("found", new());

    /// <summary>
    /// A null word clears the note instead of storing null.
    /// </summary>
    [RelayCommand] private void UseJourneyWord(string? word) => JourneyLightNote = word ?? "";

    [RelayCommand]
    private void LightJourney()
    {
        // A count key that is not a whole number, or is empty, gives a null count rather than
        // zero.
        var n = int.TryParse(JourneyLightCountKey, out var i) ? (int?)i : null;
        var note = JourneyLightNote;
        var anonymous = JourneyLightAnonymous;
        // The note and the anonymous flag are cleared only when the change went through, so
        // refused input stays for another try.
        if (ChangeJourney("light-journey", new() { Body = note, Count = n, Anonymous = anonymous })) { JourneyLightNote = ""; JourneyLightAnonymous = false; }
    }

    public string ClaimsHeading => "Claims and evidence";
    public string ClaimsSays =>
        "A journey needs no exhaustive research to exist. Claims gather as it grows, each saying what kind "+
        "of claim it is and what supports it, so anyone can inspect the sources. A guess is never shown as fact.";
    public string ClaimsNoneSaid => "No claims yet.";
    public string ClaimsEvidenceSaid => "Evidence";
    public string ClaimsCitationsSaid => "Citations";
    public string ClaimsCommunitySaid => "From the community";
    public string ClaimsOpportunitySaid => "Opportunity";
    public string ClaimsSupportNoteSaid => "What you saw, remember or were told (optional)";
    public string ClaimsCiteSource => "Cite a source";
    /// <summary>
    /// These texts depend on ClaimsPart.Adds and are computed, so LoadEvidence raises their change
    /// notices whenever ClaimsPart is replaced.
    /// </summary>
    public string ClaimsCiteIt => ClaimWords.CiteIt(ClaimsPart.Adds);
    public string ClaimsRetypeSaid => "What kind of claim it is";
    public string ClaimsChange => "Change";
    public string ClaimsTakeMine => "Take my claim back";
    public string ClaimsTakeBack => "Take it back";
    public string ClaimsReviewHeading => "Waiting for your review";
    public string ClaimsReviewSays =>
        "Accepting shows it as what it is. Declining tells them, with your words if you give some.";
    public string ClaimsAWord => "A word to them (optional)";
    public string ClaimsAccept => "Accept";
    public string ClaimsDecline => "Decline";
    public string ClaimsMakeOne => ClaimWords.MakeOne(ClaimsPart.Adds);
    public string ClaimsWhatKind => "What kind of claim is it?";
    public string ClaimsTheClaim => "The claim, in a sentence or two";
    public string ClaimsSourceFor => "A source for it (needed for a Supported Fact, welcome for any claim)";
    public string ClaimsSourceLabel => "The source";
    public string ClaimsSourcePlaceholder => "Madison Courier, “Green tomato season”, 1987";
    public string ClaimsKindLabel => "What kind of source";
    public string ClaimsLinkLabel => "A link to it (optional)";
    public string ClaimsWhereLabel => "Where in it (optional)";
    public string ClaimsWherePlaceholder => "Page 4, or the minute in a recording";
    public string ClaimsAddIt => ClaimWords.AddIt(ClaimsPart.Adds);
    /// <summary>
    /// No review note is shown when ClaimsPart.Adds is true.
    /// </summary>
    public string? ClaimsReviewed => ClaimsPart.Adds ? null
        : "Its Founder or a Steward reviews it. Until then only you see it.";
    public string ClaimsYoursHeading => "Your claims";

    // The longest a typed claim may run.
    public int ClaimTextMax  => ClaimRules.TextMax;
    /// <summary>
    /// Every limit is read from ClaimRules on each access, so the view's limits and the rules share
    /// one source.
    /// </summary>
    public int ClaimTitleMax => ClaimRules.TitleMax;
    public int ClaimUrlMax   => ClaimRules.UrlMax;
    public int ClaimWhereMax => ClaimRules.LocatorMax;
    public int ClaimNoteMax  => ClaimRules.NoteMax;

    public bool ClaimsHasWaiting => ClaimsWaiting.Count > 0;
    public bool ClaimsHasMine => ClaimsPart.Mine.Count > 0;
    /// <summary>
    /// Making a claim needs both Part and Make; Part without Make is the case ClaimsClosed
    /// describes.
    /// </summary>
    public bool ClaimsMakePart => ClaimsPart.Part && ClaimsPart.Make;

    /// <summary>Why the record cannot be changed now, or null if it can.</summary>
    public string? ClaimsClosed => ClaimsPart.Part && !ClaimsPart.Make
        && ChartJourney != null
        && _care?.Journeys.Any(c => c.Id == ChartJourney.Id) == true
        ? ClaimsPart.Closed : null;

    /// <summary>Every claim kind, with what the word means under it.</summary>
    public IReadOnlyList<LegacyChoice> ClaimTypes => JourneyClaimTypes.All
        .Select(t => new LegacyChoice(t, JourneyClaimTypes.Name(t))).ToList();

    /// <summary>
    /// Stays null until a claim type is chosen.
    /// </summary>
    public string? ClaimTypeMeans => ClaimType is { } t ? JourneyClaimTypes.Means(t) : null;

    /// <summary>Every kind of source to choose from, with its name.</summary>
    public IReadOnlyList<LegacyChoice> CitationKindChoices => CitationKinds.All
        .Select(k => new LegacyChoice(k, CitationKinds.Name(k))).ToList();

    /// <summary>Shows the record for the expedition open.</summary>
    private void LoadEvidence(LegacyChartJourney j)
    {
        // The user's own record of this journey, or null when it is not among their cared journeys
        // or _care is not loaded.
        var mine = _care?.Journeys.FirstOrDefault(c => c.Id == j.Id);
        var view = JourneyEvidence.Of(j, mine, Lead?.Role);

        // The current rows are captured before ClaimGroups is replaced, keyed by claim id, so
        // typed text can be carried over; a claim id may appear only once across all groups.
        var typed = ClaimGroups.SelectMany(g => g.Claims)
            .ToDictionary(r => r.Claim.Id);
        // Notes typed on waiting claims are kept the same way, keyed by the waiting claim's id.
        var words = ClaimsWaiting.ToDictionary(w => w.Waiting.Id, w => w.Note);

        // ClaimsPart is set before the change notices below, so the computed texts read the new
        // view when they are raised.
        ClaimsPart = view;
        ClaimGroups = view.Groups.Select(g => new ClaimGroupRow(g.Name, g.Claims.Select(c => {
            // Their own claims kept what has been typed until the page is left.
            return typed.TryGetValue(c.Id, out var t)
                ? new ClaimRow(c, view.Adds) { SupportNote = t.SupportNote,
                        CiteTitle = t.CiteTitle, CiteKind = t.CiteKind,
                        CiteUrl = t.CiteUrl, CiteWhere = t.CiteWhere }
                : new ClaimRow(c, view.Adds);
        }).ToList())).ToList();
        // A waiting claim seen for the first time starts with an empty note.
        ClaimsWaiting = view.Waiting.Select(w => new ClaimWaitingRow(w) {
            Note = words.GetValueOrDefault(w.Id, "") }).ToList();

        // The derived values do not notice a change underneath them.
        foreach (var n in new[] { "ClaimsCiteIt", "ClaimsMakeOne", "ClaimsAddIt", "ClaimsReviewed",
            "ClaimsHasWaiting", "ClaimsHasMine", "ClaimsMakePart", "ClaimsClosed" }) OnPropertyChanged(n);
    }

    /// <summary>Puts a change made on claims on the way, in the same order as anything else.</summary>
    private bool ChangeClaims(string kind, LegacyEdit edit)
    {
        // Claim changes apply to the cared-for record, so they need _care, not Charts.
        if (_care is not { } care || ChartJourney is not { } j) { BuildSaid = LifeArrives; return false; }

        var now = DateTimeOffset.UtcNow;
        // Saving a claim keeps its id, so citing it later finds the right one.
        var change = new LegacyChange(Guid.NewGuid(), kind, now, j.Id, null, edit, null, null);
        // For a new claim or citation the change id becomes its id: a "claim" change with id G
        // carries Edit.Claim = G, so it can later be found by that id.
        if (kind == "claim") change = change with { Edit = edit with { Claim = change.Id } };
        if (kind == "cite") change = change with { Edit = edit with { Citation = change.Id } };

        // The same time value goes to LocalClaims.Apply as to the change itself.
        var done = LocalClaims.Apply(care, change, MyName, now);
        BuildSaid = done.Ok && Offline ? done.Said + " Kept on this PC until the next sync." : done.Said;
        if (!done.Ok) return false;

        _store.Queue(change);
        // ShowCare takes the updated care record; unlike journey changes, no lantern log is
        // involved.
        ShowCare(done.Care);
        _sounds.Choose();
        SyncSoon();
        return true;
    }

    /// <summary>The source to cite alongside a claim, or null if none was given.</summary>
    private LegacySourceInput? SourceOf(string? title, string kind, string? url, string? where) =>
        string.IsNullOrWhiteSpace(title) ? null
        : new LegacySourceInput(kind, title.Trim(),
            string.IsNullOrWhiteSpace(url) ? null : url.Trim(),
            string.IsNullOrWhiteSpace(where) ? null : where.Trim());
}
