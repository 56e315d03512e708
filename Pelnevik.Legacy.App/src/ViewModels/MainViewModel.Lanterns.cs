/*
 * Drives the Lanterns panel and the leadership side of a charted journey. LoadLanterns turns the
 * current LanternLog into display entries, choice lists and the CanLight flag. LightLantern checks
 * the choices through LocalLanterns.Light and, only if that succeeds, queues the change, saves the
 * new log and then assigns it to LanternLog. Arrange and Unarrange send their changes through
 * ChangeLife and report its message, adding a sync note when offline. The People, Direction,
 * Relate and Lead properties are recomputed from ChartJourney, Charts and Lead on every read.
 */
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Sets Knot from the journey and marks IsArranged when any thread or world in that knot is
    /// arranged, so a knot with no arranged parts shows as unarranged.
    /// </summary>
    private void ShowKnotOf(LegacyJourney journey)
    {
        var knot = LocalJourney.KnotOf(journey);
        Knot = knot;
        IsArranged = knot.Threads.Any(thread => thread.Arranged) ||
            knot.Worlds.Any(world => world.Arranged);
    }

    [RelayCommand]
    private void ToggleArranging() => IsArranging = !IsArranging;

    [RelayCommand]
    private void Arrange(LegacyArrangement? arrangement)
    {
        // A null arrangement makes no change and leaves ArrangeStatus as it was.
        if (arrangement is null) return;
        // Only the kind, a fresh id, the UTC time and the arrangement are filled in; the four
        // middle fields stay null.
        var done = ChangeLife(new LegacyChange(
            Guid.NewGuid(), "arrange", DateTimeOffset.UtcNow, null, null, null, null, arrangement));
        // An offline success replaces ChangeLife's message with fixed text; a failure, or any
        // online result, shows done.Said as given.
        ArrangeStatus = done.Ok && Offline
            ? "Kept on this PC. The website shows it as it was until the next sync with stories.example."
            : done.Said;
    }

    [RelayCommand]
    private void Unarrange()
    {
        var done = ChangeLife(new LegacyChange(
            Guid.NewGuid(), "unarrange", DateTimeOffset.UtcNow, null, null, null, null, null));
        // Unlike Arrange, an offline success here keeps done.Said and appends the sync note to it.
        ArrangeStatus = done.Ok && Offline
            ? done.Said + " The website shows it as it was until the next sync with stories.example."
            : done.Said;
    }

    public bool IsLanternsOpen
    {
        get => Panel == Panel.Lanterns;
        // Setting true passes Panel.Lanterns to Open and setting false passes Panel.None, both
        // with Panel.Lanterns as the second argument; reading is true only while Panel is
        // Lanterns.
        set => Open(value ? Panel.Lanterns : Panel.None, Panel.Lanterns);
    }

    /// <summary>
    /// Both empty flags stay false while LanternLog is null, so the "none yet" texts appear only
    /// for a loaded log whose list is empty.
    /// </summary>
    public bool LanternsReceivedEmpty => LanternLog is not null && LanternsReceived.Count == 0;

    public bool LanternsGivenEmpty => LanternLog is not null && LanternsGiven.Count == 0;

    public string LanternsLead => "A Lantern says: I want this story to go on.";

    public string LanternsReceivedHeading => "Lanterns lit for your threads";

    public string LanternsReceivedNone => "When someone lights a Lantern for one of your threads, you will see it here, with what they said.";

    public string LanternsGivenHeading => "Where your Lanterns went";

    public string LanternsGivenNone => "Light a Lantern for a thread someone shares with you, or for a thread on a journey, and you will see here what happened on it since.";

    public string LanternsSinceThen => "Since then:";

    public string LanternsFoundHeading => "What Pelnevik found";

    public string LanternsLightHeading => "Light a Lantern";

    public string LanternsAnonymous => "Don't name me to them";

    public string LanternsGiftsHeading => "Where your Lanterns come from";

    public string LanternsGiftsLead => LanternRules.GiftsLead;

    public string LanternsWhatHeading => "What a Lantern is";

    public IReadOnlyList<string> LanternsWhat => LanternRules.What;

    public IReadOnlyList<string> LanternWords => LanternRules.Words;

    [RelayCommand]
    private void ShowLanterns() => ShowBuild(Panel.Lanterns);

    /// <summary>
    /// The choices already bound when the new ones say the same, choice for choice, so a bound
    /// list is not replaced by an equal one; the new choices otherwise.
    /// </summary>
    private static IReadOnlyList<LegacyChoice> Same(IReadOnlyList<LegacyChoice> old, IReadOnlyList<LegacyChoice> now)
        => old.SequenceEqual(now) ? old : now;

    private void LoadLanterns()
    {
        var log = LanternLog;
        // Without a log every entry list is emptied and lighting is disabled; LightThreads,
        // LightCounts and their selected keys are left untouched.
        if (log is null)
        {
            ListNotHere = LifeArrives;
            LanternsHeld = "";
            LanternsReceived = LanternsGiven = LanternsFound = LanternsGifts = [];
            CanLight = false;
            return;
        }
        ListNotHere = "";
        LanternsHeld = LanternRules.Held(log.Held);
        LanternsReceived = log.Received.Select(r =>
        {
            var said = LanternRules.ReceivedLine(r.From, r.Lanterns, r.ThreadName, r.Expedition);
            // A received entry links to its thread only when that id is among _life.Threads;
            // otherwise the link is null.
            var thread = _life.Threads.Any(t => t.Id == r.Thread) ? (Guid?)r.Thread : null;
            return new LanternEntry(said, r.Note, r.At, null, thread);
        }).ToList();
        // With Shared null the set is empty, so no given entry gets a page link.
        var pages = (Shared?.Pages ?? []).Select(p => p.Id).ToHashSet();
        LanternsGiven = log.Given.Select(g =>
        {
            var said = LanternRules.GivenLine(g.Lanterns, g.ThreadName, g.Owner, g.Expedition, g.At.ToLocalTime());
            var since = LanternRules.Since(g.Impact);
            // A page link is set only for a Lantern given outside an expedition whose thread id is
            // one of the shared pages.
            var page = g.Expedition is null && pages.Contains(g.Thread)
                ? (Guid?)g.Thread : null;
            return new LanternEntry(said, g.Note, g.At, since, null, page);
        }).ToList();
        LanternsFound = log.Found.Select(f => new LanternEntry(f.What, null, f.At)).ToList();
        LanternsGifts = log.Gifts.Select(g => new LanternEntry(g.Said, null, g.At)).ToList();
        // Each label reads "owner: name", and the key is the thread id as text, which LightLantern
        // later parses back to a Guid.
        LightThreads = Same(LightThreads, log.Shared.Select(s => new LegacyChoice(
            s.Id.ToString(), $"{s.Owner}: {s.Name}")).ToList());
        LightCounts = Same(LightCounts, LanternRules.CountChoices(log.Held)
            .Select(n => new LegacyChoice(n.ToString(), LanternRules.Count(n))).ToList());
        // A selected key that is no longer among the choices falls back to the first one, or to
        // null when the list is empty; the counts below follow the same rule.
        if (LightThreads.All(c => c.Key != LightThreadKey))
            LightThreadKey = LightThreads.FirstOrDefault()?.Key;
        if (LightCounts.All(c => c.Key != LightCountKey))
            LightCountKey = LightCounts.FirstOrDefault()?.Key;
        // Lighting needs at least one shared thread and a Held count above zero.
        CanLight = log.Shared.Count > 0 && log.Held > 0;
        // Having no shared thread takes precedence over holding no Lanterns; when neither applies
        // the text is empty.
        LightNotNow = log.Shared.Count == 0
            ? "When someone shares a thread with you, you can light Lanterns for it here or from the thread itself."
            : log.Held <= 0 ? LanternRules.Held(0) : "";
    }

    [RelayCommand]
    private void UseLanternWord(string? word) => LightNote = word ?? "";

    [RelayCommand]
    private void LightLantern()
    {
        var log = LanternLog;
        if (log is null) { BuildSaid = LifeArrives; return; }
        // Keys that do not parse become null thread or count values, and LocalLanterns.Light
        // decides what to do with them.
        var edit = new LegacyEdit(
            Guid.TryParse(LightThreadKey, out var thread) ? thread : null,
            default, default, default, default, default, default,
            LightNote, default, default, default, default, false, default,
            default, default, default,
            default, default, default, default,
            int.TryParse(LightCountKey, out var count) ? count : null,
            LightAnonymous);
        var change = Change("light", edit);
        // On failure, said is still shown, but nothing is queued or saved and the note and
        // anonymous flag are kept.
        var (next, ok, said) = LocalLanterns.Light(log, edit, change.At);
        BuildSaid = ok && Offline ? said + " Kept on this PC until the next sync." : said;
        if (!ok) return;
        // The change is queued and the new log saved before LanternLog is replaced and the inputs
        // reset; a sound plays and a sync is requested last.
        _store.Queue(change);
        _store.SaveLanternLog(next);
        LanternLog = next;
        LightNote = "";
        LightAnonymous = false;
        _sounds.Choose();
        SyncSoon();
    }

    /// <summary>
    /// Follows LeadModerates exactly.
    /// </summary>
    public bool LeadUnrelates => LeadModerates;

    public string PeopleHeading => "Who is building it";

    public string PeopleNotBadges => "These are not badges. These are responsibilities.";

    public string PeopleNoneYet => "None yet";

    /// <summary>
    /// Empty without a chart journey; for example, 0 supporters reads "None yet", 1 reads "1
    /// person" and 3 reads "3 people", each followed by the supporter description.
    /// </summary>
    public string PeopleSupporters =>
        ChartJourney is not { } journey ? ""
        : $"{JourneyRoles.Plural("supporter")}: {((journey.Supporters == 0) ? "None yet" : (journey.Supporters == 1) ? "1 person" : $"{journey.Supporters} people")}. {JourneyRoles.Says("supporter")}";

    /// <summary>
    /// Empty with no journey, with null holders, or while the journey is still "charted". Each role
    /// in JourneyRoles.Held lists its holders, and the holder whose Ref matches Lead.Me appears as
    /// "You" with the flag false. The list is rebuilt on every read, including the read made by
    /// PeoplePart.
    /// </summary>
    public IReadOnlyList<PeopleRoleItem> PeopleRoles =>
        ChartJourney is not { } journey || journey.Holders is not { } holders || journey.State == "charted"
            ? []
            : JourneyRoles.Held.Select(role => new PeopleRoleItem(
                JourneyRoles.Plural(role), JourneyRoles.Says(role),
                holders.Where(h => h.Role == role).Select(h => h.Ref == Lead?.Me
                    ? new PeopleHolderItem(h.Ref, "You", h.Role, false)
                    : new PeopleHolderItem(h.Ref, h.Name, h.Role, JourneyRoles.Ends(Lead?.Role, h.Role))).ToList())).ToList();

    public bool PeoplePart => PeopleRoles.Count > 0;

    public string? PeopleYouAre => Lead is { } lead ? LeadRules.YouAre(lead.Role) : null;

    /// <summary>
    /// False with no Lead and false for a founder.
    /// </summary>
    public bool PeopleCanStepDown => Lead is not null && Lead.Role != "founder";

    public string PeopleStepDown => "Step down";

    public bool LeadRelates => JourneyRoles.Relates(Lead?.Role);

    public string RelateOtherSaid => "Another journey, in any World";

    public string RelateNoteSaid => "How they relate, in a few words (optional)";

    public string RelateButton => LeadRules.Relate(LeadRelates);

    public string RelateReviewed => "Its Founder or a Steward reviews it; a Navigator relates journeys at once.";

    public bool RelateSuggests => !LeadRelates;

    /// <summary>
    /// Empty until the trimmed search has text. The current journey and those already related are
    /// excluded, titles match case-insensitively, results are sorted by title, and at most 8 are
    /// shown, labelled with the world's name or else its raw key.
    /// </summary>
    public IReadOnlyList<LegacyChoice> RelateChoices =>
        ChartJourney is not { } here || Charts is null || RelateSearch.Trim().Length == 0 ? []
        : Charts.Journeys.Where(x => x.Id != here.Id && !(here.Related ?? []).Contains(x.Id)
                && x.Title.Contains(RelateSearch.Trim(), StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(x => x.Title, StringComparer.CurrentCulture).Take(8)
            .Select(x => new LegacyChoice(x.Id.ToString(), $"{x.Title} · {(Worlds.Of(x.World)?.Name ?? x.World)}")).ToList();

    public bool LeadDirects => JourneyRoles.Directs(Lead?.Role);

    public bool LeadModerates => JourneyRoles.Moderates(Lead?.Role);

    public string DirectionHeading => "Where it is heading";

    public bool DirectionPart => ChartJourney?.Direction is not null || LeadDirects;

    public string? DirectionText => ChartJourney?.Direction;

    /// <summary>
    /// Null with no direction; otherwise the author and the local time, or a null time when
    /// DirectionAt is missing.
    /// </summary>
    public string? DirectionWritten => ChartJourney?.Direction is not null
        ? LeadRules.WrittenBy(
            ChartJourney.DirectionBy,
            ChartJourney.DirectionAt is { } at ? at.ToLocalTime() : null)
        : null;

    public string DirectionAsk => LeadRules.DirectionAsk(ChartJourney?.Direction is not null);

    public string DirectionSave => "Save it";

    public int DirectionMax => LeadRules.DirectionMax;

    public string LeadReviewHeading => "Waiting for you";

    public string LeadReviewSays => LeadRules.ReviewSays(Lead?.Role);

    /// <summary>
    /// False with no Lead; true only when offers, waiting suggestions and waiting claims add up to
    /// zero.
    /// </summary>
    public bool LeadNothingWaits =>
        Lead is { } lead && lead.Offers.Count + lead.Waiting.Count + lead.ClaimsWaiting == 0;

    public string LeadNothingWaitsSaid => "Nothing waits for your review.";

    /// <summary>
    /// Null unless at least one claim is waiting.
    /// </summary>
    public string? LeadClaimsWait => Lead is { ClaimsWaiting: > 0 } lead
        ? LeadRules.ClaimsWait(lead.ClaimsWaiting) : null;

    public string LeadOffersHeading => "Offers to help";

    /// <summary>
    /// With no Lead the comparison is false, so the offers part stays hidden.
    /// </summary>
    public bool LeadHasOffers => Lead?.Offers.Count > 0;

    public IReadOnlyList<LeadOfferItem> LeadOffers =>
        Lead?.Offers.Select(o => new LeadOfferItem(
            o.Request, LeadRules.Offer(o.Person, o.Role), o.Note)).ToList() ?? [];

    public string LeadSuggestionsHeading => "Suggestions";

    public bool LeadHasSuggestions => Lead?.Waiting.Count > 0;

    public IReadOnlyList<LeadSuggestionItem> LeadSuggestions => _leadSuggestions;

    public string LeadAccept => "Accept";

    public string LeadDecline => "Decline";

    public string LeadAskHeading => "Ask someone to help";

    /// <summary>
    /// This flag and LeadCanAsk are both false when Lead or its Participants is null, so neither
    /// message shows.
    /// </summary>
    public bool LeadNobodyYet => Lead?.Participants is { } p && p.Count == 0;

    public string LeadNobodyYetSaid =>
        "Nobody else has taken part yet. People who light Lanterns for it, follow it, contribute or suggest something can be asked.";

    public bool LeadCanAsk => Lead?.Participants is { } p && p.Count > 0;

    public IReadOnlyList<LegacyChoice> LeadParticipants =>
        Lead?.Participants.Select(p => new LegacyChoice(p.Ref, p.Name)).ToList() ?? [];

    /// <summary>
    /// Built once when the view model is created; the steward's label adds that it moderates, while
    /// other roles use JourneyRoles.Name.
    /// </summary>
    public IReadOnlyList<LegacyChoice> LeadRoles { get; } = JourneyRoles.Offered
        .Select(r => new LegacyChoice(r, r == "steward" ? "Steward (moderates)" : JourneyRoles.Name(r))).ToList();

    public string LeadAskWhoSaid => "Someone who has taken part";

    public string LeadAskRoleSaid => "To be";

    public string LeadAskNoteSaid => "A few words with it (optional)";

    public string LeadAskThem => "Ask them";

    public string LeadTakeBack => "Take it back";

    public int LeadNoteMax => LeadRules.NoteMax;

    /// <summary>
    /// Invitation times are shown in local time, and Mine is passed through unchanged for each
    /// item.
    /// </summary>
    public IReadOnlyList<LeadInvitationItem> LeadInvitations => Lead?.Invitations.Select(i =>
        new LeadInvitationItem(i.Request, LeadRules.Invited(i.Person, i.AskedBy, i.Role, i.At.ToLocalTime()), i.Mine)).ToList() ?? [];
}
