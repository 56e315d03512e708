/*
 * Holds the observable state of the main view model: link-check results, four menu flags, notice,
 * help and evidence inputs, and the open holder page with its edit fields. CommunityToolkit's
 * ObservableProperty generates each property, and the partial On...Changed hooks run after a value
 * changes. The menu hooks keep at most one menu open, and the holder hook raises change
 * notifications for the properties that depend on the current page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Linking;
using Pelnevik.Domain;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    public partial string LinkWhy { get; set; }

    /// <summary>
    /// A new read result refreshes LinkVerified and LinkFailed, and re-queries AddArtifactCommand's
    /// CanExecute so the add command tracks the latest read.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LinkVerified))]
    [NotifyPropertyChangedFor(nameof(LinkFailed))]
    [NotifyCanExecuteChangedFor(nameof(AddArtifactCommand))]
    public partial PublicRead? LinkRead { get; set; }

    /// <summary>
    /// Each change re-queries CheckLinksAgainCommand's CanExecute, so the command's state follows
    /// whether a check is running.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckLinksAgainCommand))]
    public partial bool CheckingLinks { get; set; }

    [ObservableProperty]
    public partial bool IsExploreMenuOpen { get; set; }

    /// <summary>
    /// Only opening (true) closes the other menus. Setting them to false fires their own hooks with
    /// false, which do nothing, so the hooks never call each other in a loop. For example, with
    /// Build open, setting Explore true sets Build false and Build's hook returns at once.
    /// ExploreWorlds is then raised by name so its list refreshes each time the menu opens.
    /// </summary>
    partial void OnIsExploreMenuOpenChanged(bool value)
    {
        if (value)
        {
            IsBuildMenuOpen = false;
            IsSettingsMenuOpen = false;
            IsYouMenuOpen = false;
            OnPropertyChanged("ExploreWorlds");
        }
    }

    [ObservableProperty]
    public partial bool IsBuildMenuOpen { get; set; }

    /// <summary>
    /// Follows the same close-the-others rule as the Explore hook, but raises no extra
    /// notification.
    /// </summary>
    partial void OnIsBuildMenuOpenChanged(bool value)
    {
        if (value)
        {
            IsExploreMenuOpen = false;
            IsSettingsMenuOpen = false;
            IsYouMenuOpen = false;
        }
    }

    [ObservableProperty]
    public partial bool IsSettingsMenuOpen { get; set; }

    partial void OnIsSettingsMenuOpenChanged(bool value)
    {
        if (value)
        {
            IsExploreMenuOpen = false;
            IsBuildMenuOpen = false;
            IsYouMenuOpen = false;
        }
    }

    [ObservableProperty]
    public partial bool IsYouMenuOpen { get; set; }

    partial void OnIsYouMenuOpenChanged(bool value)
    {
        if (value)
        {
            IsExploreMenuOpen = false;
            IsBuildMenuOpen = false;
            IsSettingsMenuOpen = false;
        }
    }

    /// <summary>A line that fades by itself.</summary>
    [ObservableProperty]
    public partial string Notice { get; set; }

    [ObservableProperty]
    public partial string? HelpRole { get; set; }

    [ObservableProperty]
    public partial string HelpNote { get; set; }

    [ObservableProperty]
    public partial LegacyChoice EvidenceArtifact { get; set; }

    [ObservableProperty]
    public partial string EvidenceWhy { get; set; }

    [ObservableProperty]
    public partial bool EvidenceUnderstood { get; set; }

    [ObservableProperty]
    public partial string EvidenceCorrection { get; set; }

    [ObservableProperty]
    public partial string BeginName { get; set; } = "";

    [ObservableProperty]
    public partial ClosingView? ClosingPage { get; set; }

    [ObservableProperty]
    public partial LegacyPeoplePage PeoplePage { get; set; }

    [ObservableProperty]
    public partial LegacyPlacesPage PlacesPage { get; set; }

    [ObservableProperty]
    public partial string ListNotHere { get; set; }

    /// <summary>
    /// Null means no holder page is open. The attributes refresh the three flags that depend on
    /// this property.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHolderPage))]
    [NotifyPropertyChangedFor(nameof(IsPersonOpen))]
    [NotifyPropertyChangedFor(nameof(IsPlaceOpen))]
    public partial LegacyHolderPage? HolderPage { get; set; }

    /// <summary>
    /// The names in this array are plain strings that the compiler does not check. Renaming any of
    /// these properties without updating this list stops their bindings from refreshing when a page
    /// opens or closes.
    /// </summary>
    partial void OnHolderPageChanged(LegacyHolderPage? value)
    {
        OnPropertyChanged(nameof(HasHolderPage));
        OnPropertyChanged(nameof(IsPersonOpen));
        OnPropertyChanged(nameof(IsPlaceOpen));
        foreach (var c in new[] { "LineageChoices", "IsPeopleShown", "IsKnotShown", "GatheredHeading", "GatheredEmpty", "ThreadsHeading", "NoThreadsSaid", "MakeThreadLabel", "PhotosSaid", "ShowEmptyChair", "ShowMakeThread" })
            OnPropertyChanged(c);
    }

    [ObservableProperty]
    public partial string HolderSaid { get; set; }

    [ObservableProperty]
    public partial string HolderNotHere { get; set; }

    [ObservableProperty]
    public partial bool HolderBusy { get; set; }

    /// <summary>The holder's kind (Person/Place).</summary>
    [ObservableProperty]
    public partial string HolderKind { get; set; }

    [ObservableProperty]
    public partial string HolderTitle { get; set; }

    [ObservableProperty]
    public partial string HolderWhen { get; set; }

    [ObservableProperty]
    public partial string HolderBody { get; set; } = "";

    [ObservableProperty]
    public partial string? HolderThread { get; set; }

    [ObservableProperty]
    public partial string HolderQuestion { get; set; }

    [ObservableProperty]
    public partial string LineageRelation { get; set; }

    [ObservableProperty]
    public partial string LineageName { get; set; }

    [ObservableProperty]
    public partial string? TieThread { get; set; }

    [ObservableProperty]
    public partial string NewName { get; set; }
}
