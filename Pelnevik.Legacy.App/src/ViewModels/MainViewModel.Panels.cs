/*
 * Runs the main window's panels, crossing links and recorder wiring. The constructor seeds sound
 * and sign-in email from the vault, ties the reveal timer to RevealNext, and moves recorder events
 * onto the window's dispatcher. Panel is one value, so each IsXOpen flag reads it and writes it
 * through Open, and the widths and the Escape key follow from it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.App.Services;
using Pelnevik.Legacy.Canvas;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Linking;
using Pelnevik.Legacy.Local;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Sorting;
using Pelnevik.Legacy.Sources;
using Panel = Pelnevik.Legacy.App.ViewModels.Panel;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>The main window's face.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly PelnevikClient _client;
    private readonly LocalStore _store;
    private readonly Vault _vault;
    private readonly Sounds _sounds;

    public MainViewModel(PelnevikClient client, LocalStore store, Vault vault, Sounds sounds,
        Microsoft365 microsoft365)
    {
        _microsoft365 = microsoft365;
        _client = client;
        _store = store;
        _vault = vault;
        _sounds = sounds;
        // A missing email becomes an empty string, so the sign-in box never starts out null.
        soundOn = vault.SoundOn;
        signInEmail = vault.Email ?? "";
        _revealTimer = new DispatcherTimer { Interval = RevealStep };
        _revealTimer.Tick += (_, _) => RevealNext();
        // The recorder speaks from the microphone's own thread, so what it says is brought to the window's.
        _recorder.Level += level => System.Windows.Application.Current.Dispatcher.InvokeAsync(() => RecordingLevel = level);
        _recorder.Stopped += problem => System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            if (problem is not null) VoiceProblem = problem;
            FinishRecording();
        });
        // One kind for each entry of LegacyRecordTypes.All, in that order, with "observation" as
        // the starting choice.
        foreach (var k in LegacyRecordTypes.All) RecordKinds.Add(new RecordKind(k, LegacyRecordTypes.Name(k), RecordPrompt(k)));
        recordType = "observation";
    }

    /// <summary>
    /// Unchecking a flag tries to close only its own panel, so a stale false from one panel's
    /// binding cannot shut another that is open.
    /// </summary>
    public bool IsSelectOpen { get => Panel == Panel.Select; set => Open(value ? Panel.Select : Panel.None, Panel.Select); }

    [RelayCommand]
    private void SaveCrossingTie() => ChangeCrossing("crossing-tie", (a, b) => new LegacyEdit(
        Thread: a, Other: b, Kind: CrossingKind, Body: CrossingNote));

    [RelayCommand]
    private void OpenCrossingPart(Guid? id)
    {
        // A null id, as when there is no crossing, does nothing.
        if (id is { } one) Focus(one);
    }

    [RelayCommand]
    private void OpenCrossingA() => OpenCrossingPart(Crossing?.A.Id);

    [RelayCommand]
    private void OpenCrossingB() => OpenCrossingPart(Crossing?.B.Id);

    [RelayCommand]
    private void OpenCrossingConnections(string? which)
    {
        // Anything but "b", null included, picks side A.
        var id = which == "b" ? Crossing?.B.Id : Crossing?.A.Id;
        if (id is not { } one) return;
        Focus(one);
        ThreadMode = "pilot";
    }

    [RelayCommand]
    private void OpenKnotCrossing(LegacyKnotCrossing? crossing)
    {
        // A null crossing is ignored.
        if (crossing is not null) OpenCrossing(crossing.A, crossing.B);
    }
    public bool IsCreateOpen { get => Panel == Panel.Create; set => Open(value ? Panel.Create : Panel.None, Panel.Create); }
    public bool IsSyncOpen { get => Panel == Panel.Sync; set => Open(value ? Panel.Sync : Panel.None, Panel.Sync); }

    /// <summary>The timeline wears a wider drawer.</summary>
    public bool IsPanelOpen => Panel != Panel.None;
    /// <summary>
    /// With a panel open the canvas starts 30 past the drawer's edge, which is 570 for most panels
    /// and 1130 for the timeline.
    /// </summary>
    public double PanelWidth => Panel == Panel.Timeline ? 1100 : 540;

    /// <summary>How far the canvas is pushed over.</summary>
    public double CanvasLeft => IsPanelOpen ? PanelWidth + 30 : 0;

    /// <summary>How far the panel to the right pushes the canvas back, by the room the panel
    /// needs.</summary>
    public double CanvasRight => Selected is null && FocusedJourney is null ? 0
        : HasThreadSelected || HasHolderSelected ? 520
        : HasJourneyFocused ? 480
        : 430;

    /// <summary>
    /// For example, with Create open, setting IsSelectOpen to false asks for None for Select; Panel
    /// is not Select, so Create stays.
    /// </summary>
    private void Open(Panel to, Panel which) { if (to == Panel.None && Panel != which) return; Panel = to; }

    [RelayCommand]
    private void ClosePanel() => Panel = Panel.None;

    /// <summary>The Escape key, which belongs to whoever is on top.</summary>
    [RelayCommand]
    private void Escape()
    {
        // Each press peels off only the topmost layer, in this order: table, arranging, panel,
        // then the selection.
        if (IsTableOpen) CloseTable();
        else if (IsArranging) IsArranging = false;
        else if (Panel != Panel.None) Panel = Panel.None;
        else ClearSelection();
    }
}
