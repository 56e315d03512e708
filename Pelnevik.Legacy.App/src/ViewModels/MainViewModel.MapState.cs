/*
 * Holds map-browsing and thread-guidance state for the main view model as fields that the
 * CommunityToolkit source generator turns into public properties. Each generated setter raises
 * PropertyChanging and PropertyChanged only when the new value differs from the old one. Every map
 * string and list field starts empty rather than null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The generator drops the leading underscore and capitalizes, so this field becomes
    /// LookAgainWaits; fields without the underscore, such as mapAt, become MapAt.
    /// </summary>
    [ObservableProperty]
    private string _lookAgainWaits;

    [ObservableProperty]
    private string mapAt = "";

    [ObservableProperty]
    private string mapFilterPlace = "";

    [ObservableProperty]
    private string mapFilterEra = "";

    [ObservableProperty]
    private string mapFilterType = "";

    /// <summary>
    /// Starts true, so the newest ordering is the initial choice until changed.
    /// </summary>
    [ObservableProperty]
    private bool mapNewest = true;

    [ObservableProperty]
    private IReadOnlyList<MapLink> mapCrumbs = [];

    [ObservableProperty]
    private IReadOnlyList<MapSection> mapSections = [];

    [ObservableProperty]
    private string mapLeadNote = "";

    [ObservableProperty]
    private string mapListHeading = "";

    [ObservableProperty]
    private string mapListCount = "";

    [ObservableProperty]
    private IReadOnlyList<MapFilterRow> mapFilterRows = [];

    [ObservableProperty]
    private bool mapFiltered;

    /// <summary>
    /// Setting MapFound also raises a change for IsMapFindShown, so bindings to that property
    /// refresh with the results.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMapFindShown))]
    private IReadOnlyList<MapLink> mapFound = [];

    [ObservableProperty]
    private string mapFind = "";

    [ObservableProperty]
    private string mapSuggestTitle = "";

    [ObservableProperty]
    private bool mapSuggestPattern;

    [ObservableProperty]
    private string mapSuggestWhy = "";

    [ObservableProperty]
    private bool mapSuggestPatternsOnly;

    [ObservableProperty]
    private string mapSuggestHint = "";

    /// <summary>
    /// One ThreadMode change raises notifications for ThreadAdventurer, ThreadNavigator and
    /// ThreadPilot as well.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ThreadAdventurer))]
    [NotifyPropertyChangedFor(nameof(ThreadNavigator))]
    [NotifyPropertyChangedFor(nameof(ThreadPilot))]
    private string _threadMode;

    [ObservableProperty]
    private string _navStepText;

    /// <summary>
    /// Starts as NotAnswered until a choice is set.
    /// </summary>
    [ObservableProperty]
    private LegacyChoice _navRestsOn = LegacyChoice.NotAnswered;

    [ObservableProperty]
    private string _navLessonText;

    [ObservableProperty]
    private string _navLessonKind;

    [ObservableProperty]
    private NavigatorView _navigator;

    [ObservableProperty]
    private PilotView _pilot;

    [ObservableProperty]
    private string _pilotKind;

    /// <summary>
    /// Starts as NotAnswered, like NavRestsOn.
    /// </summary>
    [ObservableProperty]
    private LegacyChoice _pilotOther = LegacyChoice.NotAnswered;

    [ObservableProperty]
    private string _pilotOtherName;

    [ObservableProperty]
    private string _pilotNote;

    [ObservableProperty]
    private bool _pilotInherited;

    [ObservableProperty]
    private string _pilotCameFrom;
}
