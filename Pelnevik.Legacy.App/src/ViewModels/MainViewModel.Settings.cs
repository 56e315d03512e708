/*
 * Settings panel of the main view model: it presents the account settings this PC holds as
 * bindable properties, and turns each settings command into a change that is applied here first
 * and then queued for sync. KeepSettings takes settings from a sync and replays the still-waiting
 * local changes on top. ChangeSettings checks a new change against the current settings, queues it
 * in the store, replaces AccountSettings with the result and asks for a sync. Most display
 * properties are computed from AccountSettings on each read and hold no state, so SettingsChanged
 * rebuilds the circle list and raises their change notifications. FillSettingsForm copies the
 * settings into the editable form fields.
 */
namespace Pelnevik.Legacy.App.ViewModels;

using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// One item per circle member. SettingsChanged clears and refills this collection rather than
    /// replacing it, so bindings keep the same instance.
    /// </summary>
    public ObservableCollection<CircleItem> SettingsCircle { get; } = new();

    /// <summary>
    /// Builds a new list on every read. Each waiting upload's sender and thread go through
    /// SettingsRules.AddedTo to make its caption. An empty list stands in when the settings are not
    /// known yet.
    /// </summary>
    public IReadOnlyList<UploadItem> SettingsWaiting =>
        AccountSettings?.Waiting.Select(w => new UploadItem(w.Id, SettingsRules.AddedTo(w.From, w.Thread), w.Title, w.Body)).ToList()
        ?? new List<UploadItem>();

    /// <summary>
    /// Reads SettingsWaiting, so each check builds that list again.
    /// </summary>
    public bool SettingsNoUploads => SettingsWaiting.Count == 0;

    /// <summary>
    /// Built once when the view model is constructed, from the fixed circle table in SettingsRules.
    /// </summary>
    public IReadOnlyList<LegacyChoice> SettingsCircles { get; } = SettingsRules.Circles.Select(c => new LegacyChoice(c.Key, c.Words)).ToList();
    public IReadOnlyList<LegacyChoice> SettingsCircleChoices { get; }

    /// <summary>
    /// Derived from _life, not from AccountSettings, so anything that changes _life has to raise
    /// this property's notification itself.
    /// </summary>
    public string SettingsSharedLine => SettingsRules.SharedLine(SettingsRules.Shared(_life));

    /// <summary>
    /// Complementary pair for visibility bindings: exactly one of them is true at any moment.
    /// </summary>
    public bool SettingsKnown => AccountSettings is not null;
    public bool SettingsNotKnown => AccountSettings is null;

    /// <summary>
    /// Open only when both the public flag is true and a handle exists; a handle alone is not
    /// enough.
    /// </summary>
    public bool IsPublicOpen => AccountSettings is { PublicPelnevik: true, Handle: not null };

    /// <summary>
    /// Empty text whenever the public page is not open.
    /// </summary>
    public string PublicOpenAt =>
        AccountSettings?.Handle is { } handle && IsPublicOpen ? SettingsRules.OpenAt(handle) : "";

    /// <summary>
    /// The same button opens the page the first time and saves handle changes once it is open.
    /// </summary>
    public string PublicButton => IsPublicOpen ? "Save" : "Open my public Pelnevik";

    public string SettingsSignedInAs =>
        AccountSettings is { } settings ? SettingsRules.SignedInAs(settings.Email) : "";

    public string SettingsByCode =>
        AccountSettings is { } settings ? SettingsRules.ByCode(settings.Email) : "";

    /// <summary>
    /// These three cover two-step sign-in. On depends only on TwoStepSince being set. When it is
    /// not set, TwoStepSettingUp decides between Off and Asking. With no settings all three are
    /// false.
    /// </summary>
    public bool TwoStepOn => AccountSettings is { TwoStepSince: not null };

    public bool TwoStepOff => AccountSettings is { TwoStepSince: null } && !TwoStepSettingUp;
    public bool TwoStepAsking => AccountSettings is { TwoStepSince: null } && TwoStepSettingUp;

    /// <summary>
    /// The stored moment is converted to local time before it is worded.
    /// </summary>
    public string TwoStepOnSaid =>
        AccountSettings?.TwoStepSince is { } since ? SettingsRules.TwoStepOnSince(since.ToLocalTime()) : "";

    public bool HasRecoveryCodes => RecoveryCodes.Count > 0;
    /// <summary>
    /// One recovery code per line, for display and copying.
    /// </summary>
    public string RecoveryCodesText => string.Join(Environment.NewLine, RecoveryCodes);

    /// <summary>
    /// Each login shows its provider, plus " · " and the email when one exists. A login with no
    /// email shows just the provider name.
    /// </summary>
    public IReadOnlyList<string> SettingsLogins =>
        AccountSettings?.Logins.Select(l => l.Provider + (l.Email is null ? "" : " · " + l.Email)).ToList()
        ?? new List<string>();

    public bool SettingsHasLogins => SettingsLogins.Count > 0;

    /// <summary>
    /// Fixed interface text for the settings panel. These properties never raise change
    /// notifications.
    /// </summary>
    public string SettingsHeading => "Settings";
    public string SetIdentityHeading => "Identity";
    public string SetDisplayName => "Display name";
    public string SetBirthYearSaid => "Birth year";
    public string SetHomeRegion => "Home region";
    public string SetRegionPlaceholder => "Eastern Kentucky";
    public string SetPronounsSaid => "Pronouns (optional)";
    public string SetAboutYou => "A few lines about you";
    public string SetBirthYearHint => "Your birth year helps Pelnevik notice missing years and offer what was happening around a time. It is never shown to anyone.";
    public string SetSave => "Save";
    public string SetPreferencesHeading => "Thread preferences";
    public string SetMemoryHeading => "Memory recovery";
    public string SetSourcesHeading => "Sources";
    public string SetSourcesSaid => "Where the Adventurer gathers from: what you write and tell Pelnevik; on this PC the folders, mail and calendars you add under Your Files; and the files you link there from your own Microsoft 365, Google Drive or Dropbox. What is read on this PC stays on it; nothing from it goes to pelnevik.world.";
    public string SetOpenYourPc => "Your Files";
    public string SetFamilyUploads => "Family uploads";
    public string SetNoUploads => "When someone you share a thread with adds a memory to it, it waits here until you keep it.";
    public string SetKeepIt => "Keep it";
    public string SetNotThisOne => "Not this one";
    public string SetPrivacyHeading => "Privacy";
    public string SetPrivacySaid => "Everything in Pelnevik is private until you say otherwise. Each thread, story, lesson, person and place has its own Who can see it: Private, Family, Selected people or Public. A story follows its thread unless you give it its own.";
    public string SetEverythingPrivate => "Make everything private again";
    public string SetSharingHeading => "Sharing";
    public string SetSharingSaid => "Family sees what you mark Family. Selected people see only the things you choose for them.";
    public string SetInviteName => "Name";
    public string SetInviteEmail => "Email";
    public string SetInviteCircle => "Circle";
    public string SetInvite => "Invite";
    public string SetPublicHeading => "Public Pelnevik";
    public string SetPublicSaid => "Optional. Your public page shows only what you have marked Public: threads, stories, lessons, places, and what has endured.";
    public string SetAddress => "pelnevik.world/";
    public string SetClosePublic => "Close it";
    public string SetAccountHeading => "Account";
    public string SetHowYouSignIn => "How you sign in";
    public string SetTwoStepHeading => "Two-step sign-in";
    public string SetTwoStepOffSaid => "After the code we email you, a code from an app on your phone as well.";
    public string SetSetItUp => "Set it up";
    public string SetCodeYourAppShows => "The code your app shows";
    public string SetCodeFromApp => "A code from your app";
    public string SetTurnItOn => "Turn it on";
    public string SetTurnItOff => "Turn it off";
    public string SetNewRecoveryCodes => "New recovery codes";
    public string SetKeepCodes => "Keep these somewhere safe";
    public string SetKeepCodesSaid => "Each one lets you in once if your phone is not at hand. They will not be shown again.";
    public string SetSigningInWith => "Signing in with";
    public string SetEveryDevice => "Every device";
    public string SetSignOutElsewhere => "Sign out everywhere else";
    public string SettingsArrive => "Settings arrive with the next sync from pelnevik.world.";

    [RelayCommand]
    private void ShowSettings()
    {
        // Closes open menus, and the table if it is open, before the panel switches.
        CloseMenus();
        if (IsTableOpen) CloseTable();
        // Resets transient state: the last message, any recovery codes shown earlier, and a
        // two-step setup that was left half done.
        SettingsSaid = "";
        RecoveryCodes = Array.Empty<string>();
        TwoStepSettingUp = false;
        Panel = Panel.Settings;
    }

    // learn the settings the journey has kept, holding on to what is still
    // waiting to go up; the edits stamped on top of the mirror are this PC's
    // own journey and stay
    private void KeepSettings(LegacySettings? synced, IEnumerable<(LegacyChange Change, DateTimeOffset At)> waiting)
    {
        // The synced copy is kept apart from the rebased settings that the panel shows.
        _settingsSynced = synced;
        // Rebase replays the waiting changes with their times over the synced settings. Edits made
        // on this PC that have not been uploaded yet therefore survive a sync that does not
        // include them.
        AccountSettings = synced is null ? null : LocalSettings.Rebase(synced, waiting);
        SettingsChanged();
    }

    private void FillSettingsForm()
    {
        var settings = AccountSettings;
        // With no settings the form fields are left as they are.
        if (settings is null) return;
        SetName = settings.Name;
        // A missing birth year becomes an empty field rather than "0".
        SetBirthYear = settings.BirthYear?.ToString() ?? "";
        SetRegion = settings.Region ?? "";
        SetPronouns = settings.Pronouns ?? "";
        SetBiography = settings.Biography ?? "";
        PublicHandle = settings.Handle ?? "";
        // Each preference is ticked when its key appears in the settings' On set. Both lists are
        // emptied first so repeated fills do not duplicate entries.
        SettingsThreadPrefs.Clear();
        foreach (var (key, title) in SettingsRules.ThreadPreferences)
            SettingsThreadPrefs.Add(new WorldTick(key, title, settings.On.Contains(key)));
        SettingsMemoryPrefs.Clear();
        foreach (var (key, title) in SettingsRules.MemoryPreferences)
            SettingsMemoryPrefs.Add(new WorldTick(key, title, settings.On.Contains(key)));
    }

    private void SettingsChanged()
    {
        // Every rebuilt item gets MoveCircle as its callback for circle changes.
        SettingsCircle.Clear();
        foreach (var member in AccountSettings?.Circle ?? Array.Empty<LegacyCircleMember>())
            SettingsCircle.Add(new CircleItem(member, MoveCircle));
        // Raises notifications for every property computed from AccountSettings, so bound views
        // read them again.
        foreach (var name in new[] { nameof(SettingsWaiting), nameof(SettingsNoUploads),
                                     nameof(SettingsSharedLine),
                                     nameof(SettingsKnown), nameof(SettingsNotKnown),
                                     nameof(IsPublicOpen), nameof(PublicOpenAt), nameof(PublicButton),
                                     nameof(SettingsSignedInAs), nameof(SettingsByCode),
                                     nameof(TwoStepOn), nameof(TwoStepOff), nameof(TwoStepAsking),
                                     nameof(TwoStepOnSaid),
                                     nameof(SettingsLogins), nameof(SettingsHasLogins) })
            OnPropertyChanged(name);
    }

    // the same arrangement as capturing a book here or on the web: the change
    // is decided against what this PC holds of the settings, lands on that
    // straight away, and starts its way to pelnevik.world the next time the PC is
    // open and online
    private bool ChangeSettings(string kind, LegacyEdit edit)
    {
        var settings = AccountSettings;
        // Before the first sync there is nothing to decide against. The user is told settings are
        // on their way, and nothing is queued.
        if (settings is null)
        {
            SettingsSaid = SettingsArrive;
            return false;
        }
        // A fresh id and a UTC timestamp; the edit carries the payload for this kind.
        var change = new LegacyChange(Guid.NewGuid(), kind, DateTimeOffset.UtcNow, null, null, edit, null, null);
        // Checked against the local copy, with the current local year passed in.
        var decided = LocalSettings.Apply(settings, change, DateTime.Now.Year);
        // A refused change leaves AccountSettings as it was, queues nothing and shows the refusal
        // text.
        if (!decided.Ok)
        {
            SettingsSaid = decided.Said;
            return false;
        }
        // Making everything private also rewrites the life data when it is loaded. If that part is
        // refused, the life data stays as it was, but the settings change still goes ahead.
        if (kind == "everything-private" && _lifeKnown)
        {
            var ruled = LocalLife.Apply(_life, change, change.At);
            if (ruled is { Ok: true })
            {
                _life = ruled.Rows;
                _store.SaveLife(_life, Lanterns());
                ShowLife();
            }
        }
        // Queued in the store before the in-memory settings are replaced.
        _store.Queue(change);
        AccountSettings = decided.Settings;
        // When offline, the confirmation adds that the change waits on this PC.
        SettingsSaid = Offline ? decided.Said + " Kept on this PC until the next sync." : decided.Said;
        _sounds.Choose();
        SyncSoon();
        return true;
    }

    [RelayCommand]
    private void SaveIdentity()
    {
        // A trimmed number becomes the birth year; anything else, including an empty field,
        // becomes null. For example " 1952 " gives 1952 and "abc" gives null.
        var birthYear = int.TryParse(SetBirthYear.Trim(), out var number) ? (int?)number : null;
        // On success the form is filled again from the updated settings, so it shows the values as
        // they were decided.
        if (ChangeSettings("identity", new(
            null, null, null, null, null, null, SetPronouns, SetBiography, null, null, SetName, SetRegion,
            false, null, null, null, null, birthYear)))
            FillSettingsForm();
    }

    [RelayCommand]
    private void SavePreferences()
    {
        // Gathers every ticked key from both the thread and memory groups into one list for the
        // change.
        var on = SettingsThreadPrefs.Concat(SettingsMemoryPrefs).Where(p => p.On).Select(p => p.Key).ToList();
        ChangeSettings("preferences", new(
            null, null, null, null, null, null, null, null, null, null, null, null,
            false, null, null, null, null, null, null, null, null, null,
            false, null, null, null, null, null, null, null, null, null, on));
    }

    [RelayCommand]
    private void OpenYourPc()
    {
        // Sends the user to the sync panel, where Your Files lives.
        Panel = Panel.Sync;
    }

    [RelayCommand]
    private void KeepUpload(UploadItem? upload)
    {
        // A null upload is ignored. Keeping and letting go use the same change kind; they differ
        // only in the flag at the thirteenth position, false here.
        if (upload is not null)
            ChangeSettings("upload-decide", new(
                null, null, null, null, null, null, null, null, null, null, null, null,
                false, null, null, null, null, null, null, null, null, null,
                false, null, null, null, null, upload.Id));
    }

    [RelayCommand]
    private void LetUploadGo(UploadItem? upload)
    {
        // Same as KeepUpload except that the thirteenth flag is true, which marks the upload as
        // turned down.
        if (upload is not null)
            ChangeSettings("upload-decide", new(
                null, null, null, null, null, null, null, null, null, null, null, null,
                true, null, null, null, null, null, null, null, null, null,
                false, null, null, null, null, upload.Id));
    }

    [RelayCommand]
    private void MakeEverythingPrivate()
    {
        // SettingsSharedLine is computed from _life, which this change can rewrite, so its
        // notification is raised here.
        if (ChangeSettings("everything-private", new()))
            OnPropertyChanged(nameof(SettingsSharedLine));
    }

    /// <summary>
    /// Posted through the dispatcher rather than run inline, so the circle change happens after the
    /// current event has finished. ChangeSettings ends in SettingsChanged, which clears
    /// SettingsCircle and rebuilds every CircleItem, and that includes the item whose circle was
    /// just moved. If there is no Application, nothing is queued.
    /// </summary>
    private void MoveCircle(CircleItem who, string circle) => Application.Current?.Dispatcher.BeginInvoke(() =>
        ChangeSettings("circle-change", new(
            null, null, null, null, null, circle, null, null, null, null, null, null,
            false, null, null, null, null, null, null, null, null, null,
            false, null, null, who.Id)));

    [RelayCommand]
    private void StopSharingWith(CircleItem? who)
    {
        // A null item is ignored; the member is identified by its id.
        if (who is not null)
            ChangeSettings("circle-remove", new(
                null, null, null, null, null, null, null, null, null, null, null, null,
                false, null, null, null, null, null, null, null, null, null,
                false, null, null, who.Id));
    }

    [RelayCommand]
    private void InviteToCircle()
    {
        // The invite carries a new id made here on the PC, which lets the queued change be
        // recognised when it reaches pelnevik.world. After a successful invite the form goes back
        // to empty fields and the "family" circle.
        if (ChangeSettings("circle-invite", new(
            null, null, null, null, Guid.NewGuid(), InviteCircle, null, null, null, null, InviteName, InviteEmail)))
        {
            // The fields are reset only on success, so a refused invite keeps what was typed.
            InviteEmail = InviteName = "";
            InviteCircle = "family";
        }
    }

    [RelayCommand]
    private void OpenPublic()
    {
        // After success the handle field is reloaded from the settings, so it shows the handle as
        // it was decided rather than as it was typed.
        if (ChangeSettings("public-pelnevik", new(
            null, null, null, null, null, null, null, null, null, null, PublicHandle)))
            PublicHandle = AccountSettings?.Handle ?? "";
    }
}
