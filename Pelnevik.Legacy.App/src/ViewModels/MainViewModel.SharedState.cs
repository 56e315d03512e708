/*
 * Holds the bindable state a main view model keeps for recovery codes, account activity, a shared
 * page, and moments and sync progress. The MVVM Toolkit source generator turns each annotated
 * field into a public property that raises change notifications. Views bind to those generated
 * properties rather than to these fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Pelnevik.Legacy.Contracts;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Drawing = System.Drawing;


namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Setting RecoveryCodes also raises notifications for HasRecoveryCodes and RecoveryCodesText,
    /// so anything bound to those values refreshes with it. The list starts empty, but the type
    /// still allows null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRecoveryCodes))]
    [NotifyPropertyChangedFor(nameof(RecoveryCodesText))]
    private IReadOnlyList<string>? _recoveryCodes = [];
    [ObservableProperty]
    private bool _accountBusy;
    [ObservableProperty]
    private LegacySharedPage? sharedPage;
    /// <summary>
    /// Starts as an empty string, so a bound view shows blank text before any page arrives.
    /// </summary>
    [ObservableProperty] private string sharedPageDescription = "";

    [ObservableProperty]
    private string? sharedPageLit;
    
    [ObservableProperty]
    private IReadOnlyList<string>? sharedPageSteps;
    /// <summary>
    /// These lists start empty, so a view bound before any page loads sees zero items. Only
    /// assigning a new list through the generated property raises a notification.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<LegacyFact> sharedPageMeaning = [];
    [ObservableProperty] private IReadOnlyList<SharedGatheredItem> sharedPageGathered = [];
    [ObservableProperty] private IReadOnlyList<string> sharedPageLessons = [];
    [ObservableProperty] private IReadOnlyList<string> sharedPagePlaces = [];
    [ObservableProperty] private string? sharedLightSays;
    [ObservableProperty] private string sharedYouLit = "";
    [ObservableProperty] private string sharedSinceQuiet = "";
    [ObservableProperty] private IReadOnlyList<string> sharedSince = [];
    [ObservableProperty] private string? sharedHeldSaid;
    [ObservableProperty] private bool canLightShared;
    [ObservableProperty] private IReadOnlyList<LegacyChoice> sharedLightCounts = [];
    [ObservableProperty] private string? sharedLightCountKey;
    [ObservableProperty] private string? sharedLightNote;
    [ObservableProperty] private bool sharedLightAnonymous;
    [ObservableProperty] private string? sharedLightWord;
    [ObservableProperty] private string? sharedAnonymousSaid;
    [ObservableProperty] private bool canRemember;
    [ObservableProperty] private string? sharedRememberTitle;
    [ObservableProperty] private string? sharedRememberWhen;
    [ObservableProperty] private string? sharedRememberBody;
    [ObservableProperty] private string? sharedRememberSees;
    [ObservableProperty] private string? sharedSendTo;
    /// <summary>
    /// The generated property names drop a leading underscore and capitalise the first letter, so
    /// hasMoreMoments becomes HasMoreMoments.
    /// </summary>
    [ObservableProperty] private bool hasMoreMoments;
    [ObservableProperty] private string? momentsSaid;
    [ObservableProperty] private bool reading;
    [ObservableProperty] private string? syncProgress;
    [ObservableProperty] private string? syncSaid;
}
