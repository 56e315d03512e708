/*
 * Holds the bindable state of the main view model for the publish, records, select, settings,
 * invite and two-step sign-in areas as plain fields. The CommunityToolkit source generator turns
 * each [ObservableProperty] field into a public property whose setter raises PropertyChanged only
 * when the new value differs from the old one.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    // ------------------------------------------------------------------
    // Publish area.
    // ------------------------------------------------------------------

    [ObservableProperty]
    private string? publishNotFounder;

    /// <summary>
    /// The generated setter compares with the default equality comparer, which for a list is
    /// normally reference equality, so only assigning a different list instance raises a change
    /// notification.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<PublishAreaItem> publishAreas;

    [ObservableProperty]
    private string publishReadyHeading;

    [ObservableProperty]
    private string publishReadySays;

    [ObservableProperty]
    private string publishButton;

    [ObservableProperty]
    private bool publishCanPublish;

    [ObservableProperty]
    private bool publishFounder;

    [ObservableProperty]
    private string publishSummaryDraft;

    [ObservableProperty]
    private string? publishModel;

    // ------------------------------------------------------------------
    // Records area.
    // ------------------------------------------------------------------

    [ObservableProperty]
    private string recordType;

    /// <summary>
    /// The record inputs start as empty strings, so bound text boxes begin blank instead of holding
    /// null.
    /// </summary>
    [ObservableProperty]
    private string recordText = "";

    [ObservableProperty]
    private string recordSource = "";

    [ObservableProperty]
    private string recordSourceUrl = "";

    [ObservableProperty]
    private string recordSaid;

    [ObservableProperty]
    private bool recording;

    /// <summary>
    /// Whenever RelinkItem changes, the generator also raises PropertyChanged for IsRelinking and
    /// the other three names listed, so bindings that depend on them refresh. A null value means no
    /// relink is in progress.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRelinking))]
    [NotifyPropertyChangedFor(nameof(LinkHeading))]
    [NotifyPropertyChangedFor(nameof(LinkActionText))]
    [NotifyPropertyChangedFor(nameof(ChoosesThread))]
    private Guid? relinkItem;

    /// <summary>A relink is under way: the same artifact gets a new source location.</summary>
    public bool IsRelinking => RelinkItem is not null;

    // ------------------------------------------------------------------
    // Select area.
    // ------------------------------------------------------------------

    [ObservableProperty]
    private string selectQuery = "";

    /// <summary>
    /// The select filter starts at "all".
    /// </summary>
    [ObservableProperty]
    private string selectFilter = "all";

    [ObservableProperty]
    private string selectEmpty;

    // ------------------------------------------------------------------
    // Settings area.
    // ------------------------------------------------------------------

    [ObservableProperty]
    private LegacySettings? _accountSettings;

    /// <summary>
    /// The generator strips the leading underscore, so this field becomes SettingsSaid, named the
    /// same way as the properties from the unprefixed fields above.
    /// </summary>
    [ObservableProperty]
    private string _settingsSaid;

    [ObservableProperty]
    private string _setName;

    /// <summary>
    /// The birth year is kept as text that starts empty, so a text box can bind to it directly.
    /// </summary>
    [ObservableProperty]
    private string _setBirthYear = "";

    [ObservableProperty]
    private string _setRegion;

    [ObservableProperty]
    private string _setPronouns;

    [ObservableProperty]
    private string _setBiography;

    // ------------------------------------------------------------------
    // Invites and account.
    // ------------------------------------------------------------------

    [ObservableProperty]
    private string _inviteName;

    [ObservableProperty]
    private string _inviteEmail;

    /// <summary>
    /// New invites default to the "family" circle.
    /// </summary>
    [ObservableProperty]
    private string _inviteCircle = "family";

    [ObservableProperty]
    private string _publicHandle;

    // ------------------------------------------------------------------
    // Two-step sign-in setup.
    // ------------------------------------------------------------------

    [ObservableProperty]
    private string _twoStepCode = "";

    /// <summary>
    /// The QR image may be null, so a binding to it can show nothing.
    /// </summary>
    [ObservableProperty]
    private ImageSource? _twoStepQr;

    [ObservableProperty]
    private string _twoStepKey;

    /// <summary>
    /// Setting TwoStepSettingUp also raises PropertyChanged for TwoStepAsking.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TwoStepAsking))]
    private bool _twoStepSettingUp;
}
