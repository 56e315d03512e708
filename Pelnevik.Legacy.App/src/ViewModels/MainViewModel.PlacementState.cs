/*
 * Holds the bindable state for the placement, proposal and publish parts of the main view model.
 * Each private field marked [ObservableProperty] makes the CommunityToolkit source generator emit
 * a public property. That property stores the value in the field and raises PropertyChanged when
 * the value changes, so views bind to the generated names rather than to the fields. No logic runs
 * here.
 */
using Velopack;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelnevik.Legacy.App.Services;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Places;
using System.Windows;
using System.Windows.Controls;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The generator drops the leading underscore, so this field becomes PilotPassedText, the same
    /// public name it would get without the prefix.
    /// </summary>
    [ObservableProperty]
    private string _pilotPassedText;

    /// <summary>
    /// The crumb and tag lists start as empty collections, so a binding reads an empty list rather
    /// than null before anything is assigned.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<MapLink> placementCrumbs = [];

    [ObservableProperty]
    private IReadOnlyList<MapLink> placementTags = [];

    [ObservableProperty]
    private string? placementNotPlaced = "∅";

    [ObservableProperty]
    private Town? placementTown;

    [ObservableProperty]
    private string? placementShownAt = "FOUNT";

    [ObservableProperty]
    private bool placementFormOpen;

    [ObservableProperty]
    private string placementOpen = "visible";

    [ObservableProperty]
    private string placementChooseBranch = "HIDDEN";

    /// <summary>
    /// Both choice lists also start empty, so bound lists show no items rather than reading null.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<LegacyChoice> placeBranchChoices = [];

    [ObservableProperty]
    private IReadOnlyList<LegacyChoice> placeOtherChoices = [];

    [ObservableProperty]
    private string? placeBranch = "first";

    [ObservableProperty]
    private string? placeBranch2 = "";

    [ObservableProperty]
    private string? placeBranch3 = "";

    [ObservableProperty]
    private string placePlace = "";

    [ObservableProperty]
    private string placeFrom = "Kansas, KS, USA";

    [ObservableProperty]
    private string placeTo = "Texas, TX, USA";

    [ObservableProperty]
    private string? placeType = "born";

    [ObservableProperty]
    private string proposeTitle = "";

    [ObservableProperty]
    private string? proposeWorld = "";

    [ObservableProperty]
    private string proposeAbout = "Ceasing to exist";

    [ObservableProperty]
    private bool proposeFound;

    /// <summary>
    /// Setting ProposeFrom also raises PropertyChanged for the five names listed. Bindings to those
    /// members then re-read their values each time the suggestion changes, including when it is set
    /// back to null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProposeFrom))]
    [NotifyPropertyChangedFor(nameof(ProposeFromTitle))]
    [NotifyPropertyChangedFor(nameof(ProposeFromUnder))]
    [NotifyPropertyChangedFor(nameof(ProposeFromTarget))]
    [NotifyPropertyChangedFor(nameof(ProposeTitlePlaceholder))]
    private LegacySuggestion? proposeFrom;

    [ObservableProperty]
    private bool publishOpen;

    [ObservableProperty]
    private bool publicationPart;

    [ObservableProperty]
    private string publicationHeading;

    [ObservableProperty]
    private IReadOnlyList<string> publicationLines;

    [ObservableProperty]
    private IReadOnlyList<PublishLight> publishLights;

    [ObservableProperty]
    private string? publicationOpensIt;

    [ObservableProperty]
    private string? publicationGo;

    [ObservableProperty]
    private string? publicationFounderReviews;

    [ObservableProperty]
    private string publishKicker;

    [ObservableProperty]
    private string publishLead;
}
