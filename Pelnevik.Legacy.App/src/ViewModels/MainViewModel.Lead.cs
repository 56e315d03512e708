/*
 * Handles the leadership side of the chart journey shown in the main view model. LoadLead rebuilds
 * the lead state after each reload and raises change notifications for the properties that depend
 * on it. The lead commands build a LegacyEdit and pass it to ChangeLead. ChangeLead applies the
 * change locally and queues it for sync only if that succeeds. The direction, ending, step-down
 * and relate commands go through ChangeJourney instead. The file ends with the lessons panel
 * toggle, its choice lists and fixed headings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Local;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private void LoadLead(LegacyChartJourney j)
    {
        // Takes the Lead of the journey in _care whose Id matches j, or null when no care is
        // loaded or no journey matches.
        var lead = _care?.Journeys.FirstOrDefault(c => c.Id == j.Id)?.Lead;
        // Notes typed against the previous list are carried over by Suggestion, so a reload keeps
        // them; this expects each Suggestion to appear once, since ToDictionary throws on a
        // repeated key.
        var notes = _leadSuggestions.ToDictionary(s => s.Suggestion, s => s.Note);
        // A waiting suggestion seen before gets its old note back, and a new one gets "". With no
        // lead, the list becomes empty.
        _leadSuggestions = lead?.Waiting
            .Select(w => new LeadSuggestionItem(w) { Note = notes.GetValueOrDefault(w.Suggestion, "") })
            .ToList() ?? new List<LeadSuggestionItem>();
        Lead = lead;
        // The draft starts from the journey's own direction, and is kept while the same journey reloads.
        if (_directionFor != j.Id)
        {
            _directionFor = j.Id;
            DirectionDraft = j.Direction ?? "";
        }
        var who = LeadAskWho;
        // Clears the chosen person when they are no longer among LeadParticipants after the
        // reload, so AskToHelp cannot invite someone who is no longer listed.
        if (who is not null && LeadParticipants.All(p => p.Key != who.Key))
        {
            LeadAskWho = null;
        }
        OnPropertyChanged(nameof(LeadSuggestions));
        OnPropertyChanged(nameof(DirectionText));
        OnPropertyChanged(nameof(DirectionWritten));
        OnPropertyChanged(nameof(DirectionPart));
        OnPropertyChanged(nameof(DirectionAsk));
        LoadHelp();
        // These computed properties read Lead, so each one is raised here for the bindings to
        // refresh.
        foreach (var p in new[] { nameof(PeopleSupporters), nameof(PeopleRoles), nameof(PeoplePart), nameof(PeopleYouAre), nameof(PeopleCanStepDown), nameof(LeadRelates), nameof(RelateButton), nameof(RelateSuggests), nameof(RelateChoices), nameof(LeadUnrelates) })
        {
            OnPropertyChanged(p);
        }
    }

    private bool ChangeLead(string kind, LegacyEdit edit)
    {
        // Without loaded care or a chart journey, nothing is applied; the user sees LifeArrives
        // and the caller gets false.
        if (_care is not { } care || ChartJourney is not { } chart)
        {
            BuildSaid = LifeArrives;
            return false;
        }
        var c = new LegacyChange(Guid.NewGuid(), kind, DateTimeOffset.UtcNow, chart.Id, null, edit, null, null);
        // The change's own At is passed as the apply time, so the local result and the queued
        // change carry one timestamp.
        var done = LocalLead.Apply(care, c, MyName, c.At);
        BuildSaid = done.Ok && Offline ? done.Said + " Kept on this PC until the next sync." : done.Said;
        // A rejected change stops here, before Queue, so only changes that applied locally are
        // ever sent with a sync.
        if (!done.Ok)
        {
            return false;
        }
        _store.Queue(c);
        ShowCare(done.Care);
        _sounds.Choose();
        SyncSoon();
        return true;
    }

    [RelayCommand]
    private void SaveDirection()
    {
        if (!LeadDirects)
        {
            BuildSaid = "Its Founder and Pilots write where it is heading.";
            return;
        }
        if (ChangeJourney("direct", new LegacyEdit(null, null, null, null, null, null, null, DirectionDraft)))
        {
            // The journey id is unchanged, so LoadLead keeps the draft just saved rather than
            // resetting it.
            LoadLead(ChartJourney);
        }
    }

    [RelayCommand]
    private void AcceptOffer(LeadOfferItem? offer)
    {
        if (offer is null)
        {
            return;
        }
        // offer.Request names the offer being answered; DeclineOffer sends the same change with
        // "decline".
        ChangeLead("answer-offer", new LegacyEdit(null, null, null, null, null, "accept", null, null, null, null, null, null, false, null, null, null, null, null, null, null, null, null, false, null, offer.Request));
    }

    [RelayCommand]
    private void DeclineOffer(LeadOfferItem? offer)
    {
        if (offer is null)
        {
            return;
        }
        ChangeLead("answer-offer", new LegacyEdit(null, null, null, null, null, "decline", null, null, null, null, null, null, false, null, null, null, null, null, null, null, null, null, false, null, offer.Request));
    }

    [RelayCommand]
    private void AcceptSuggestion(LeadSuggestionItem? suggestion)
    {
        if (suggestion is null)
        {
            return;
        }
        // The note is trimmed, or sent as null when blank, and suggestion.Suggestion names what is
        // decided.
        ChangeLead("decide", new LegacyEdit(null, null, null, null, null, "accept", null, LeadWords(suggestion.Note), null, null, null, null, false, null, null, null, null, null, null, null, null, null, false, suggestion.Suggestion));
    }

    [RelayCommand]
    private void DeclineSuggestion(LeadSuggestionItem? suggestion)
    {
        if (suggestion is null)
        {
            return;
        }
        ChangeLead("decide", new LegacyEdit(null, null, null, null, null, "decline", null, LeadWords(suggestion.Note), null, null, null, null, false, null, null, null, null, null, null, null, null, null, false, suggestion.Suggestion));
    }

    [RelayCommand]
    private void AskToHelp()
    {
        var who = LeadAskWho;
        if (who is null)
        {
            BuildSaid = "Choose someone to ask.";
            return;
        }
        var role = LeadAskRole;
        if (role is null)
        {
            BuildSaid = "Choose a responsibility to ask them to take on.";
            return;
        }
        if (ChangeLead("invite", new LegacyEdit(null, null, null, null, null, role, null, LeadWords(LeadAskNote), null, null, null, who.Key)))
        {
            // The form is cleared only when ChangeLead succeeds, so a rejected invitation leaves
            // the user's choices in place.
            LeadAskWho = null;
            LeadAskRole = null;
            LeadAskNote = "";
        }
    }

    [RelayCommand]
    private void TakeBackInvitation(LeadInvitationItem? invitation)
    {
        if (invitation is null)
        {
            return;
        }
        // If a change still waiting in the local queue has the invitation's Request as its id, it
        // has not been sent yet, and the take-back is refused with a message.
        if (_store.Waiting().Any(w => w.Change.Id == invitation.Request))
        {
            BuildSaid = "It goes to pelnevik.example with the next sync, and can be taken back after that.";
            return;
        }
        ChangeLead("take-back", new LegacyEdit(null, null, null, null, null, null, null, null, null, null, null, null, false, null, null, null, null, null, null, null, null, null, false, null, invitation.Request));
    }

    [RelayCommand]
    private void EndResponsibility(PeopleHolderItem? holder)
    {
        // Only holders marked CanEnd can be ended; other calls do nothing.
        if (holder is null || !holder.CanEnd)
        {
            return;
        }
        ChangeJourney("end", new LegacyEdit(null, null, null, null, null, null, null, null, null, null, null, holder.Ref));
    }

    [RelayCommand]
    private void StepDownFromJourney()
    {
        if (Lead?.Me is not { } me || _care is not { } care || ChartJourney is not { } chart)
        {
            return;
        }
        // The recorded step-down carries me as its reference; if it fails, nothing else happens.
        if (!ChangeJourney("step-down", new LegacyEdit(null, null, null, null, null, null, null, null, null, null, null, me)))
        {
            return;
        }
        // A second step-down change, with no edit, is applied to the local care only and is not
        // queued, so the view updates at once; a failed result is ignored.
        var done = LocalLead.Apply(care, new LegacyChange(Guid.NewGuid(), "step-down", DateTimeOffset.UtcNow, chart.Id, null, null, null, null), MyName, DateTimeOffset.UtcNow);
        if (done.Ok)
        {
            ShowCare(done.Care);
        }
    }

    [RelayCommand]
    private void RelateJourney()
    {
        // The chosen journey's Key must parse as a Guid; otherwise the user only sees the prompt
        // text.
        if (RelateTo is not { } to || !Guid.TryParse(to.Key, out var target))
        {
            BuildSaid = "Another journey, in any World";
            return;
        }
        // When LeadRelates is true the mode is "at-once"; otherwise no mode is sent.
        if (ChangeJourney("relate", new LegacyEdit(null, null, null, null, null, LeadRelates ? "at-once" : null, null, LeadWords(RelateNote), null, null, null, null, false, null, null, null, null, null, null, null, null, null, false, null, null, target)))
        {
            RelateTo = null;
            RelateSearch = "";
            RelateNote = "";
        }
    }

    [RelayCommand]
    private void UnrelateJourney(HoldsRelated? related)
    {
        // Needs a relation on the item and LeadUnrelates true; otherwise the call does nothing.
        if (related?.Relation is not { } relation || !LeadUnrelates)
        {
            return;
        }
        ChangeJourney("unrelate", new LegacyEdit(null, null, null, null, null, null, null, null, null, null, null, null, false, null, null, null, null, null, null, null, null, null, false, null, null, null, relation));
    }

    /// <summary>
    /// For example, "  soon " becomes "soon", while null, "" or "   " becomes null, so blank notes
    /// are never sent.
    /// </summary>
    private static string? LeadWords(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    public bool IsLessonsOpen
    {
        get => Panel == Panel.Lessons;
        // Setting false opens Panel.None, and Panel.Lessons is passed as the second argument
        // either way.
        set => Open(value ? Panel.Lessons : Panel.None, Panel.Lessons);
    }

    /// <summary>
    /// Built once per view model from the domain rules, pairing each value with its display name.
    /// </summary>
    public IReadOnlyList<LegacyChoice> LessonModes { get; } = Pelnevik.Domain.LessonRules.Modes.Select(m => new LegacyChoice(m.Value, m.Name)).ToList();

    public IReadOnlyList<LegacyChoice> LessonOrigins { get; } = Pelnevik.Domain.LessonRules.Origins.Select(o => new LegacyChoice(o.Value, o.Name)).ToList();

    public IReadOnlyList<LegacyChoice> SeenChoices { get; } = Pelnevik.Domain.Visibility.All.Select(v => new LegacyChoice(v, Pelnevik.Domain.Visibility.Words(v))).ToList();

    /// <summary>
    /// Fixed texts for the lessons panel headings.
    /// </summary>
    public string LessonsSuggestedHeading => "A recurring lesson may be emerging";

    public string LessonsResonate => "Does this resonate?";

    public string LessonsDurableHeading => "Most durable lessons";

    public string LessonsEvolvedHeading => "Lessons life changed";

    public string LessonsAddHeading => "What did life teach you?";

    public string LessonsLensHeading => "Through one thread";

    [RelayCommand]
    private void ShowLessons()
    {
        ShowBuild(Panel.Lessons);
    }
}
