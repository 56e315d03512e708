/*
 * Holds the bindable state for claims, connections, item creation and the crossing view. Each
 * field is marked for the MVVM toolkit's source generator, which turns it into a public property
 * that raises change notifications. The generated setters are the only way this state reaches the
 * view.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.VisualBasic;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// When the generated LookingForConnections property changes, it also raises CanExecuteChanged
    /// on LookForConnectionsCommand, so bound controls ask again whether that command may run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LookForConnectionsCommand))]
    private bool lookingForConnections;

    /// <summary>
    /// Starts as an empty array rather than null, so a bound list shows no rows until it is
    /// replaced.
    /// </summary>
    [ObservableProperty] private System.Collections.Generic.IReadOnlyList<LegacyChoice> journeyLightCounts = System.Array.Empty<LegacyChoice>();

    [ObservableProperty] private string? journeyLightCountKey = "archived";

    [ObservableProperty] private string journeyLightNote = "Shows no personal letters unless you're signed in. Changes the number shown, not the ones already in the vault.";

    [ObservableProperty] private bool journeyLightAnonymous = true;

    /// <summary>
    /// Starts as what the sidebar shows with no text open.
    /// </summary>
    [ObservableProperty] private Pelnevik.Legacy.Journey.EvidenceView claimsPart = Pelnevik.Legacy.Journey.EvidenceView.None;

    /// <summary>
    /// The empty collection expression gives bindings an empty list instead of null; the same holds
    /// for ClaimsWaiting below.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ClaimGroupRow> claimGroups = [];

    [ObservableProperty] private IReadOnlyList<ClaimWaitingRow> claimsWaiting = [];

    [ObservableProperty] private string claimText = "I earned the reward for these items.";

    [ObservableProperty] private string claimSourceTitle;

    [ObservableProperty] private string claimSourceKind;

    [ObservableProperty] private string claimSourceUrl = "";

    [ObservableProperty] private string claimSourceWhere = "";

    /// <summary>The line the CONNECTIONS view shows.</summary>
    [ObservableProperty] private string connectionsSaid = "";

    /// <summary>Told once what the choice means.</summary>
    [ObservableProperty] private bool _contributeUnderstood = true;

    [ObservableProperty] private string createPurpose = "";

    [ObservableProperty]
    private string createKind;

    [ObservableProperty] private string createWorld = string.Empty;

    [ObservableProperty] private string createTitle = "";

    [ObservableProperty] private string createMessage = "";

    [ObservableProperty] private string evidenceSaid = "";

    [ObservableProperty] private bool creating;

    /// <summary>
    /// The Crossing Room's read.
    /// </summary>
    [ObservableProperty] private CrossingView? _crossing;

    /// <summary>
    /// The generator drops the leading underscore, so this field becomes the CrossingTitle
    /// property; the neighbouring underscored fields are named the same way.
    /// </summary>
    [ObservableProperty] private string _crossingTitle = "";

    [ObservableProperty] private string _crossingWhen = "";

    [ObservableProperty] private string _crossingBody = "";

    [ObservableProperty] private string _crossingNote = "";

    [ObservableProperty] private string _crossingSaid = "";

    /// <summary>
    /// Starts true, so the generated CrossingHowOpen property reads true until something sets it.
    /// </summary>
    [ObservableProperty] private bool _crossingHowOpen = true;

    /// <summary>How many sides the page has opened this visit.</summary>
    [ObservableProperty] private int _crossingOpened;
}
