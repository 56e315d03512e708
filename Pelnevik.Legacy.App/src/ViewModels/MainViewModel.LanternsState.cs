/*
 * Declares the main view model's bindable state as fields that the MVVM Toolkit source generator
 * turns into public properties raising change notifications. Holds and Lead each also re-announce
 * a set of dependent properties whenever they change, so views bound to those derived members
 * refresh without extra code. The list fields start as empty arrays, so bindings see an empty
 * collection rather than null before anything is assigned.
 */
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using Pelnevik.Legacy.App.Services;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// NewDetail and NewGone start empty and false, and their generated setters raise
    /// PropertyChanged only when the assigned value differs from the current one.
    /// </summary>
    [ObservableProperty] string newDetail = "";
    [ObservableProperty] bool newGone;

    /// <summary>Everything Holds speaks to Dock — threads, relations, path.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HoldsThreadsShown))]
    [NotifyPropertyChangedFor(nameof(HoldsNoThreads))]
    [NotifyPropertyChangedFor(nameof(HoldsNoRelations))]
    [NotifyPropertyChangedFor(nameof(HoldsPath))]
    [NotifyPropertyChangedFor(nameof(HoldsReconstructed))]
    [NotifyPropertyChangedFor(nameof(HoldsTimelineMore))]
    [NotifyPropertyChangedFor(nameof(HoldsLanternsSay))]
    [NotifyPropertyChangedFor(nameof(HoldsThreadsPart))]
    [NotifyPropertyChangedFor(nameof(HoldsHasGiven))]
    [NotifyPropertyChangedFor(nameof(HoldsTrailPart))]
    [NotifyPropertyChangedFor(nameof(HoldsJournalPart))]
    [NotifyPropertyChangedFor(nameof(HoldsJournalOpen))]
    [NotifyPropertyChangedFor(nameof(HoldsJournalKept))]
    HoldsView holds = HoldsView.None;
    /// <summary>
    /// Knot is nullable and starts unset, and no other property is re-announced when it changes.
    /// </summary>
    [ObservableProperty] LegacyKnot? knot;
    /// <summary>
    /// Changing IsArranging also raises PropertyChanged for ArrangeSaid, so a binding to that
    /// member follows the flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ArrangeSaid))]
    bool isArranging;
    [ObservableProperty] string arrangeStatus;
    [ObservableProperty] bool isArranged;
    [ObservableProperty] LegacyLanternLog? lanternLog;
    [ObservableProperty] string lanternsHeld;
    /// <summary>
    /// Each lantern list raises its notification only when a different list is assigned, not when
    /// the contents of the current list change.
    /// </summary>
    [ObservableProperty] IReadOnlyList<LanternEntry> lanternsReceived = System.Array.Empty<LanternEntry>();
    [ObservableProperty] IReadOnlyList<LanternEntry> lanternsGiven = System.Array.Empty<LanternEntry>();
    [ObservableProperty] IReadOnlyList<LanternEntry> lanternsFound = System.Array.Empty<LanternEntry>();
    [ObservableProperty] IReadOnlyList<LanternEntry> lanternsGifts = System.Array.Empty<LanternEntry>();
    [ObservableProperty] IReadOnlyList<LegacyChoice> lightThreads = System.Array.Empty<LegacyChoice>();
    [ObservableProperty] IReadOnlyList<LegacyChoice> lightCounts = System.Array.Empty<LegacyChoice>();
    [ObservableProperty] string? lightThreadKey;
    [ObservableProperty] string? lightCountKey;
    [ObservableProperty] string lightNote;
    [ObservableProperty] bool lightAnonymous;
    [ObservableProperty] bool canLight;
    [ObservableProperty] string lightNotNow;

    /// <summary>
    /// When Arrange has observed the holder, Lead can say where this holder is and what its peers want, having promised nothing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LeadDirects))]
    [NotifyPropertyChangedFor(nameof(LeadModerates))]
    [NotifyPropertyChangedFor(nameof(LeadReviewSays))]
    [NotifyPropertyChangedFor(nameof(LeadNothingWaits))]
    [NotifyPropertyChangedFor(nameof(LeadClaimsWait))]
    [NotifyPropertyChangedFor(nameof(LeadOffers))]
    [NotifyPropertyChangedFor(nameof(LeadSuggestions))]
    [NotifyPropertyChangedFor(nameof(LeadParticipants))]
    [NotifyPropertyChangedFor(nameof(LeadNobodyYet))]
    [NotifyPropertyChangedFor(nameof(LeadInvitations))]
    [NotifyPropertyChangedFor(nameof(LeadHasOffers))]
    [NotifyPropertyChangedFor(nameof(LeadHasSuggestions))]
    [NotifyPropertyChangedFor(nameof(LeadCanAsk))]
    [NotifyPropertyChangedFor(nameof(DirectionPart))]
    [NotifyPropertyChangedFor(nameof(DirectionAsk))]
    LegacyLead? lead;
    [ObservableProperty] string directionDraft;
    /// <summary>
    /// LeadAskWho is nullable and starts unset, and unlike Lead it re-announces no other property
    /// when it changes.
    /// </summary>
    [ObservableProperty] LegacyChoice? leadAskWho;
}
