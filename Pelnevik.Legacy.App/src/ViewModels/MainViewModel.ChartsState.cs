/*
 * Holds the bindable state for the charts, world, sharing and journey views. Each private field is
 * turned into a public property by the CommunityToolkit source generator, and that property raises
 * change notifications when a new value is assigned. Text fields start with default wording and
 * list fields start empty, so a view bound to them shows something before any data arrives.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Legacy.Contracts;
using Velopack;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    private string chartsLead = "no journeys are yet recorded.";

    [ObservableProperty]
    private string chartsEmpty = "you aren't away. the raft is still.";

    /// <summary>
    /// A composite format string with one placeholder: N2 renders the number with two decimals and
    /// group separators, so 1234.5 becomes 1,234.50 in a culture that groups with commas.
    /// </summary>
    [ObservableProperty]
    private string chartsFull = "by sea, it would take {0:N2} years to reach the sea edge.";

    /// <summary>
    /// Lists start as empty collections rather than null, so a bound items control has nothing to
    /// enumerate instead of a null source. The notification fires only when a whole new list is
    /// assigned to the property.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<ChartCard> chartCards = [];

    [ObservableProperty]
    private IReadOnlyList<ChartFilter> chartFilters = [];

    /// <summary>
    /// Null means no journey is selected. Assigning this also raises change notices for IsChartList
    /// and IsChartJourney, so bindings to those re-read them whenever the selection changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChartList))]
    [NotifyPropertyChangedFor(nameof(IsChartJourney))]
    private LegacyChartJourney? chartJourney;

    [ObservableProperty]
    private IReadOnlyList<WorldDoorItem> worldDoors = [];

    [ObservableProperty]
    private IReadOnlyList<ChartCard> worldUnderWay = [];

    [ObservableProperty]
    private IReadOnlyList<ChartCard> worldGathering = [];

    [ObservableProperty]
    private IReadOnlyList<ChartCard> worldReachingIn = [];

    [ObservableProperty]
    private string worldUnderWayNone = "nothing under way. open a door to map one.";

    [ObservableProperty]
    private string worldGatheringNone = "nobody here yet.";

    [ObservableProperty]
    private string worldReachingInNone = "no journeys headed this way.";

    /// <summary>
    /// Uses the same single-number N2 placeholder as ChartsFull.
    /// </summary>
    [ObservableProperty]
    private string worldChartedIn = "the places in Pelnevik for {0:N2} years.";

    [ObservableProperty]
    private string worldChartsSays = "here you can open doors to the places that chart in Pelnevik. open one to map it; each settles itself around you as it forms.";

    [ObservableProperty]
    private IReadOnlyList<LegacyChoice> worldOthers = [];

    [ObservableProperty]
    private IReadOnlyList<SharedOwnerItem> sharedOwners = [];

    [ObservableProperty]
    private IReadOnlyList<SentItem> sharedSent = [];

    [ObservableProperty]
    private string journeyPageKicker = "journey";

    [ObservableProperty]
    private string journeyPageTitle = "A journey";

    /// <summary>
    /// Nullable, unlike most text here, so a binding may receive null.
    /// </summary>
    [ObservableProperty]
    private string? journeyPageAbout = "options for this journey";

    [ObservableProperty]
    private IReadOnlyList<LegacyFact> journeyPageFacts = [];

    [ObservableProperty]
    private string journeyPageCharted = "First charted in Pelnevik in 2000-01-01T00:00:00+00:00.";

    [ObservableProperty]
    private string? journeyPageRelated = "across Pelnevik";

    [ObservableProperty]
    private string journeyPageFollow = "### Follow traveler for updates";

    /// <summary>
    /// Starts false, as do the other flags below.
    /// </summary>
    [ObservableProperty]
    private bool journeyPageFollowing;

    [ObservableProperty]
    private IReadOnlyList<JourneyUse> journeyPageUses = [];

    [ObservableProperty]
    private string journeyPageLit = "lights and colors";

    [ObservableProperty]
    private bool journeyPageSeeking;

    [ObservableProperty]
    private bool journeyPageGathering;

    [ObservableProperty]
    private string journeyPageHeld = "set out in that many of these during a session.";

    [ObservableProperty]
    private bool canLightJourney;
}
