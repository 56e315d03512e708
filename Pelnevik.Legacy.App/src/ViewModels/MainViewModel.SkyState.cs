/*
 * Holds the bindable state of the main window: the sky and its lit stars, the selection, sign-in,
 * expeditions and the Add Source link card. The CommunityToolkit generator turns each field into a
 * property whose setter raises PropertyChanged, and some setters also notify derived properties or
 * command CanExecute.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.Canvas;
using Sky = Pelnevik.Legacy.Canvas.Sky;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// null! only satisfies the nullable compiler check, so reading this before it is assigned
    /// yields null.
    /// </summary>
    [ObservableProperty] private Sky sky = null!;
    /// <summary>
    /// Starts as an empty set rather than null, and only assigning a new set raises a change, since
    /// adding to the same set does not notify.
    /// </summary>
    [ObservableProperty] private IReadOnlySet<Guid> lit = new HashSet<Guid>();
    /// <summary>Which star is chosen.</summary>
    [ObservableProperty] private Guid? selected;
    /// <summary>The emerging threads.</summary>
    [ObservableProperty] private IReadOnlyList<Guid> emerging = [];
    /// <summary>Whether this PC is offline.</summary>
    [ObservableProperty] private bool offline;
    /// <summary>Whether the small sounds play.</summary>
    [ObservableProperty] private bool soundOn;
    /// <summary>Whether this PC is signed in at all.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SignedOut))] private bool signedIn;
    /// <summary>
    /// These strings also start as null! and hold null until first assigned.
    /// </summary>
    [ObservableProperty] private string signInEmail = null!;
    [ObservableProperty] private string signInCode = null!;
    [ObservableProperty] private string signInMessage = null!;
    [ObservableProperty] private bool signingIn;
    [ObservableProperty] private bool showExpeditions;

    /// <summary>
    /// Setting the page also refreshes the six listed derived properties, so bindings built on it
    /// update together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CareJourneys), nameof(HasCareJourneys), nameof(NoCareJourneys), nameof(CanvasLead), nameof(MoreSaid), nameof(KeptNote))]
    private LegacyExpeditionsPage? expeditionsPage;

    [ObservableProperty] private string expeditionsNotHere = null!;

    /// <summary>
    /// Changing the focused journey re-raises each dependent journey property.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FocusedJourneyId), nameof(HasJourneyFocused), nameof(JourneyKicker), nameof(JourneyReaches), nameof(JourneyNotSeen), nameof(JourneyThreads))]
    private LegacyCareExpedition? focusedJourney;

    /// <summary>True while the Add Source card is open.</summary>
    [ObservableProperty] private bool addingSource;
    /// <summary>What the last pass did.</summary>
    [ObservableProperty] private string filesSaid = null!;
    /// <summary>The copies note.</summary>
    [ObservableProperty] private string waitingCopies = null!;

    /// <summary>
    /// A new provider refreshes the link card's heading, steps and linking flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLinking), nameof(LinkHeading), nameof(LinkHowTo), nameof(LinkSteps))]
    private FileProvider linkProvider;

    [ObservableProperty] private string linkUrl = null!;
    [ObservableProperty] private LinkThreadChoice linkThread;

    /// <summary>
    /// Toggling this makes both commands re-evaluate CanExecute whenever a check starts or ends.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckLinkCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddArtifactCommand))]
    private bool linkChecking;

    [ObservableProperty] private string linkTitle = null!;
    [ObservableProperty] private string linkFound = null!;
}
