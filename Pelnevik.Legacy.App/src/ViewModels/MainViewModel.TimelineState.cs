/*
 * Holds the bindable state for thread pages, entry fields for gatherings, people, places and
 * questions, timeline filters, and river-chart layers as partial properties whose change
 * notification the CommunityToolkit source generator fills in. Each generated setter raises
 * PropertyChanging and PropertyChanged only when the new value differs from the old one. Text
 * fields start as empty strings and lists as empty collections, so bindings never read null from
 * them.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Domain;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The list is read-only, so the view updates only when a new list is assigned; the generated
    /// setter compares references and ignores changes made inside the same list.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<string> SyncCounts { get; set; } = [];

    /// <summary>
    /// Assigning a page also re-raises change events for the four dependent properties, so views
    /// bound to them refresh without their own setters running.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasThreadPage))]
    [NotifyPropertyChangedFor(nameof(ThreadAdventurer))]
    [NotifyPropertyChangedFor(nameof(ThreadNavigator))]
    [NotifyPropertyChangedFor(nameof(ThreadPilot))]
    public partial LegacyThreadPage? ThreadPage { get; set; }

    /// <summary>
    /// Computed on each read with no backing field; it refreshes only because ThreadPage's setter
    /// announces it.
    /// </summary>
    public bool HasThreadPage => ThreadPage is not null;

    [ObservableProperty]
    public partial string ThreadSaid { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ThreadNotHere { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ThreadTemperature { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool ThreadBusy { get; set; }

    [ObservableProperty]
    public partial string GatherKind { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string GatherWhen { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string GatherTitle { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string GatherBody { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string GatherPeople { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string GatherPlaces { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string GatherUrl { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string PersonName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string PersonRelation { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool PersonGone { get; set; }

    [ObservableProperty]
    public partial string PlaceName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string PlaceYears { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string QuestionText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial TimelineData? TimelinePage { get; set; }

    /// <summary>
    /// Declared nullable but starts as an empty string, so readers must treat both null and empty
    /// as no key selected.
    /// </summary>
    [ObservableProperty]
    public partial string? TimelineThreadKey { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? TimelinePersonKey { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool TimelineHistory { get; set; }

    [ObservableProperty]
    public partial bool TimelineArcView { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<LegacyChoice> TimelineThreadChoices { get; set; } = [];

    [ObservableProperty]
    public partial IReadOnlyList<LegacyChoice> TimelinePersonChoices { get; set; } = [];

    [ObservableProperty]
    public partial string TimelineHeading { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string TimelineMomentsHeading { get; set; } = string.Empty;

    /// <summary>
    /// The river layers are separate lists, and each is swapped as a whole new list, because, as
    /// with SyncCounts, changes inside a list raise no events.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<RiverThread> RiverThreads { get; set; } = [];

    [ObservableProperty]
    public partial IReadOnlyList<RiverYear> RiverYears { get; set; } = [];

    [ObservableProperty]
    public partial IReadOnlyList<RiverLabel> RiverLabels { get; set; } = [];

    [ObservableProperty]
    public partial IReadOnlyList<RiverPeriod> RiverPeriods { get; set; } = [];

    [ObservableProperty]
    public partial IReadOnlyList<RiverMark> RiverMarks { get; set; } = [];
}
