/*
 * The "You help" part of the main view model. Read-only properties turn the reader's care record
 * (_care), the charted journey and the lead's role into texts and choice lists for the help and
 * evidence panels, and commands turn the reader's answers into changes. LoadHelp raises change
 * notices for the derived properties so bindings read them again. Each command that makes a change
 * goes through ChangeHelp. ChangeHelp applies the change to the care record with LocalMine and,
 * only when that succeeds, queues it, shows the new record and asks for a sync.
 */
namespace Pelnevik.Legacy.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Stops the notice timer before blanking Notice, so it does not tick again for a notice that
    /// is already gone; the null check covers a timer that was never created.
    /// </summary>
    void ClearNotice(object sender, EventArgs e)
    {
        _noticeTimer?.Stop();
        Notice = "";
    }

    // === You help ==========================================================
    // A reader's own side of building someone else's journey, and their own
    // suggestions on a journey of their own. Counted by HelpRules, refused by
    // ContributionRules, applied through LocalMine, queued in the local store
    // and sent up with the next sync.
    public string HelpHeading => "How can I help?";

    // Offered on a build that can be answered, by a climber who did not open it.
    public bool HelpPart =>
        ChartJourney is { State: not "charted" } && Lead?.Role != "founder";

    // The reader's own responsibility request on this build, if any.
    LegacyMyRequest MyRequestHere =>
        ChartJourney is not { } j || _care is not { } care
            ? null
            : care.Requests?.FirstOrDefault(r => r.Journey == j.Id);

    // A request of yours to act on.
    public bool HelpAsked => MyRequestHere is { Offer: false };
    /// <summary>
    /// Null, not empty text, whenever there is no request waiting on the reader for this journey;
    /// the same pattern holds for the other Asked and Offered texts.
    /// </summary>
    public string HelpAskedSays => MyRequestHere is { Offer: false } q
        ? HelpRules.AskedYou(q.AskedBy, q.Role) : null;
    /// <summary>
    /// The note is wrapped in curly quotes only when one exists, so a request without a note shows
    /// nothing rather than an empty pair of quotes.
    /// </summary>
    public string HelpAskedNote => MyRequestHere is { Offer: false, Note: { } n } ? $"“{n}”" : null;
    public string HelpAskedDoes => MyRequestHere is { Offer: false } q2
        ? JourneyRoles.Does(q2.Role) : null;
    public string HelpAccept => "Accept";
    public string HelpNoThankYou => "No, thank you";

    // An offer of your own, waiting for the person building.
    public bool HelpOffered => MyRequestHere is { Offer: true };
    /// <summary>
    /// The offer's stored time is converted to local time before HelpRules words it.
    /// </summary>
    public string HelpOfferedSays => MyRequestHere is { Offer: true } o
        ? HelpRules.YouOffered(o.Role, o.At.ToLocalTime()) : null;
    public string HelpTakeBack => "Take it back";

    // == Offering to help build this journey: anyone can,
    //    a responsibility is asked for and answered.
    public bool HelpCanOffer => HelpPart && MyRequestHere is null;
    public string HelpAnyone =>
        "Anyone can suggest evidence. To take on more, offer a responsibility: its Founder or a Steward answers.";
    public string HelpWouldLike => "I would like to be";
    /// <summary>
    /// Every offered role except the one the reader already holds on this journey; each choice
    /// keeps the role itself as its key and a HelpRules label as its text.
    /// </summary>
    public IReadOnlyList<LegacyChoice> HelpRoles =>
        JourneyRoles.Offered.Where(r => r != Lead?.Role)
            .Select(r => new LegacyChoice(r, HelpRules.OfferChoice(r))).ToList();
    public string HelpNoteSaid => "A few words with your offer (optional)";
    public string HelpOfferToHelp => "Offer to help";

    // Giving evidence is the work a climber does at once; a responsibility is
    // asked for, and whoever holds it answers.
    bool Adds => JourneyRoles.AddsEvidence(Lead?.Role);
    /// <summary>
    /// Shown only on a journey not yet charted, and only when ContributionRules returns no refusal
    /// for its title, contribution model and the reader's role; a null refusal means the reader may
    /// contribute.
    /// </summary>
    public bool EvidencePart =>
        ChartJourney is { State: not "charted" } jj &&
        ContributionRules.Refusal(jj.Title, jj.ContributionModel, Lead?.Role) is null;
    public string EvidenceHeading => HelpRules.EvidenceHeading(Adds);
    public string EvidenceSays => HelpRules.EvidenceSays(Adds, Lead?.Role);

    /// <summary>
    /// Gathered artifacts not already suggested to this journey with an open or accepted
    /// suggestion, so one that was declined can be offered again; newest first and at most 200; the
    /// key is the artifact Guid as text, which GiveArtifact parses back.
    /// </summary>
    public IReadOnlyList<LegacyChoice> EvidenceArtifacts
    {
        get
        {
            if (ChartJourney is not { } j)
            {
                return [];
            }
            return _life.Gathered
                .Where(g => !(_care?.Suggestions ?? Array.Empty<LegacyMySuggestion>())
                    .Any(s => s.Journey == j.Id && s.Artifact == g.Id
                        && (s.Status == "open" || s.Status == "accepted")))
                .OrderByDescending(g => g.CreatedAt).Take(200)
                .Select(g => new LegacyChoice(g.Id.ToString(),
                    HelpRules.ArtifactName(g.Title, g.Kind, g.When))).ToList();
        }
    }

    /// <summary>
    /// Builds the whole artifact list again on each read.
    /// </summary>
    public bool EvidenceHasArtifacts => EvidenceArtifacts.Count > 0;
    public string EvidenceArtifactLabel => HelpRules.ArtifactLabel(Adds);
    /// <summary>
    /// Only a reader whose role does not add evidence at once is asked why it belongs.
    /// </summary>
    public bool EvidenceAsksWhy => !Adds;
    public string EvidenceWhySaid => "Why it belongs (optional)";
    public string EvidenceGiveIt => HelpRules.GiveIt(Adds);
    // Who will see it on its own: the people building it, or everyone once it is published.
    public string EvidenceUnderstoodSaid => HelpRules.ArtifactUnderstood(ChartJourney?.PublishedAt is not null);
    // The founder's say-so appears only where this PC knows it is theirs.
    public string EvidenceCorrectionLabel => HelpRules.CorrectionLabel(LeadModerates);
    public string EvidenceCorrectionPlaceholder =>
        "What is wrong, and what is right, with where you know it from";
    public string EvidenceRecordIt => HelpRules.RecordIt(LeadModerates);

    public int EvidenceTextMax => HelpRules.TextMax;

    // The suggestions this reader has sent, with how each one went.
    public string HelpYoursHeading => "Your suggestions";
    /// <summary>
    /// Only suggestions for this journey marked Shown, the first 20 in the care record's own order;
    /// the last flag is true only while a suggestion is still open.
    /// </summary>
    public IReadOnlyList<HelpSuggestionItem> HelpYours =>
        ChartJourney is not { } j
            ? new List<HelpSuggestionItem>()
            : (_care?.Suggestions ?? Array.Empty<LegacyMySuggestion>())
                .Where(s => s.Journey == j.Id && s.Shown).Take(20)
                .Select(s => new HelpSuggestionItem(s.Suggestion,
                    HelpRules.Suggested(s.Kind, s.What, s.At.ToLocalTime(), s.Status),
                    s.DecisionNote, s.Status == "open")).ToList();
    public bool HelpHasYours => HelpYours.Count > 0;

    // What has been asked of this reader, waiting for an answer.
    public string HelpAskedHeading => "Asked of you";
    public string HelpAskedSaysAll => "Someone building a journey asked you to help. It is yours to accept.";
    /// <summary>
    /// Unlike HelpAsked, this covers requests on every journey, not just the charted one.
    /// </summary>
    public IReadOnlyList<HelpAskedItem> HelpAskedOfYou =>
        (_care?.Requests ?? Array.Empty<LegacyMyRequest>()).Where(r => !r.Offer)
            .Select(r => new HelpAskedItem(r.Journey, r.Request,
                HelpRules.AskedLine(r.Title, r.AskedBy, r.Role), r.Note)).ToList();
    public bool HelpHasAsked => HelpAskedOfYou.Count > 0;

    // Suggestions and offers to help waiting on journeys this reader holds
    // with their arrivals.
    public string HelpReviewHeading => "Waiting for your review";
    public string HelpReviewSays =>
        "Journeys you look after, where suggestions or offers to help wait for an answer.";
    public IReadOnlyList<HelpReviewItem> HelpReviewing =>
        (_care?.Reviewing ?? Array.Empty<LegacyReviewing>()).Select(r =>
            new HelpReviewItem(r.Journey, r.Title,
                HelpRules.ReviewLine(r.Suggestions, r.Offers))).ToList();
    public bool HelpHasReviewing => HelpReviewing.Count > 0;

    /// <summary>
    /// Properties holding fixed text are left out because their values never change.
    /// </summary>
    void LoadHelp()
    {
        foreach (var n in new[]
        {
            nameof(HelpPart), nameof(HelpAsked), nameof(HelpAskedSays), nameof(HelpAskedNote),
            nameof(HelpAskedDoes), nameof(HelpOffered), nameof(HelpOfferedSays),
            // == Offering to help build this journey.
            nameof(HelpCanOffer), nameof(HelpRoles),
            nameof(EvidencePart), nameof(EvidenceHeading), nameof(EvidenceSays),
            nameof(EvidenceArtifacts), nameof(EvidenceHasArtifacts), nameof(EvidenceArtifactLabel),
            nameof(EvidenceAsksWhy), nameof(EvidenceUnderstoodSaid), nameof(EvidenceGiveIt),
            nameof(EvidenceCorrectionLabel), nameof(EvidenceRecordIt),
            nameof(HelpYours), nameof(HelpHasYours), nameof(HelpAskedOfYou), nameof(HelpHasAsked),
            nameof(HelpReviewing), nameof(HelpHasReviewing),
        })
        {
            OnPropertyChanged(n);
        }
        LoadContribute();
    }

    /// <summary>
    /// The journey defaults to the charted one; when a caller names a journey, the result text is
    /// also copied to ExpeditionsNotHere. Returns true only when the change was applied.
    /// </summary>
    bool ChangeHelp(string kind, LegacyEdit edit, Guid? journey = null)
    {
        var jid = journey ?? ChartJourney?.Id;
        // Without a care record or a journey there is nothing to apply to, so the reader is shown
        // LifeArrives instead.
        if (_care is not { } care || jid is not { } build)
        {
            BuildSaid = LifeArrives;
            return false;
        }
        // The title comes from the charted journeys first, then from the reader's requests, and is
        // an empty string if neither knows the journey.
        var title = Charts?.Journeys.FirstOrDefault(x => x.Id == build)?.Title
            ?? care.Requests?.FirstOrDefault(r => r.Journey == build)?.Title
            ?? "";
        // Each change gets a fresh id, and its UTC time is also the time passed to
        // LocalMine.Apply.
        var change = new LegacyChange(Guid.NewGuid(), kind, DateTimeOffset.UtcNow, build, null, edit, null, null);
        // A journey counts as active only when the charts know it and its state is "active"; an
        // unknown journey counts as not active.
        var r = LocalMine.Apply(care, change, change.At, title,
            Charts?.Journeys.FirstOrDefault(x => x.Id == build)?.State == "active", MyName);
        // For example, a successful apply while Offline shows the result text followed by "Kept on
        // this PC until the next sync."; a failure shows only the result text.
        BuildSaid = r.Ok && Offline ? $"{r.Said} Kept on this PC until the next sync." : r.Said;
        if (!r.Ok)
        {
            if (journey is not null)
            {
                ExpeditionsNotHere = BuildSaid;
            }
            return false;
        }
        // Queued only after a successful local apply, so a refused change never reaches the sync.
        _store.Queue(change);
        ShowCare(r.Care);
        if (journey is not null)
        {
            ExpeditionsNotHere = BuildSaid;
        }
        _sounds.Choose();
        SyncSoon();
        return true;
    }

    [RelayCommand]
    void AcceptAsked()
    {
        // Does nothing unless a request is waiting on the reader for this journey; DeclineAsked
        // follows the same rule.
        if (MyRequestHere is { Offer: false } q)
        {
            _ = ChangeHelp("answer-asked", new LegacyEdit(null, null, null, null, null,
                "accept", Request: q.Request));
        }
    }

    [RelayCommand]
    void DeclineAsked()
    {
        if (MyRequestHere is { Offer: false } q)
        {
            _ = ChangeHelp("answer-asked", new LegacyEdit(null, null, null, null, null,
                "decline", Request: q.Request));
        }
    }

    [RelayCommand]
    void TakeBackOffer()
    {
        if (MyRequestHere is not { Offer: true } r)
        {
            return;
        }
        // An offer whose request id matches a change still waiting in the store has not gone up
        // yet, so it cannot be taken back until after the sync.
        if (_store.Waiting().Any(w => w.Change.Id == r.Request))
        {
            BuildSaid = "It goes to records.example with the next sync, and can be taken back after that.";
            return;
        }
        _ = ChangeHelp("take-back", new LegacyEdit(null, null, null, null, null, Request: r.Request));
    }

    [RelayCommand]
    void OfferHelp()
    {
        // An offer needs a chosen role; the optional note is passed through LeadWords.
        if (HelpRole is not { } choice)
        {
            BuildSaid = "Choose a responsibility to take on.";
            return;
        }
        if (ChangeHelp("offer", new LegacyEdit(null, null, null, null, null,
            choice, null, LeadWords(HelpNote))))
        {
            // The form is cleared only on success, so a refused offer keeps what the reader
            // entered.
            HelpRole = null;
            HelpNote = "";
        }
    }

    [RelayCommand]
    void GiveArtifact()
    {
        // With no choice, or a key that does not parse as a Guid, the artifact label is shown as
        // the prompt.
        if (EvidenceArtifact is not { } choice || !Guid.TryParse(choice.Key, out var artifact))
        {
            BuildSaid = HelpRules.ArtifactLabel(Adds);
            return;
        }
        if (!EvidenceUnderstood)
        {
            BuildSaid = "Tick the box to say you understand who will see it.";
            return;
        }
        // When the reader's role acts directly, no "why" text is sent and Detail is "at-once";
        // otherwise the reason goes in Body.
        var direct = JourneyRoles.Direct("artifact", Lead?.Role);
        if (ChangeHelp("suggest-evidence", new LegacyEdit(null, null, null, null, null,
            Kind: "artifact", Title: choice.Name,
            Body: direct ? null : LeadWords(EvidenceWhy),
            Detail: direct ? "at-once" : null, Item: artifact)))
        {
            EvidenceArtifact = null;
            EvidenceWhy = "";
            EvidenceUnderstood = false;
        }
    }

    [RelayCommand]
    void RecordCorrection()
    {
        // The correction text goes through LeadWords whatever its length; this command does no
        // empty-text check of its own.
        var direct = JourneyRoles.Direct("correction", Lead?.Role);
        if (ChangeHelp("suggest-evidence", new LegacyEdit(null, null, null, null, null,
            Kind: "correction", Body: LeadWords(EvidenceCorrection),
            Detail: direct ? "at-once" : null)))
        {
            EvidenceCorrection = "";
        }
    }
}
