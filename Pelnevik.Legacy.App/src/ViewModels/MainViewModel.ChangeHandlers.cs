/*
 * Records voice notes about the photo being viewed, and keeps computed bindings and open panels in
 * step when observable properties change. A note starts in TellAboutIt, a one-second dispatcher
 * timer updates its running time, and FinishRecording stores it, refreshes the list if the photo
 * is still shown, then starts transcription off the UI thread. LeaveVoice ends any note being made
 * and any playback. The On…Changed partial methods are the CommunityToolkit hooks that run after a
 * generated property setter stores a new value; most raise notifications for properties computed
 * from that value, and some reload the open panel's data.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Discovery;

using Pelnevik.Legacy.Canvas;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
	[ObservableProperty] private IReadOnlyList<RiverDense> riverDense = [];
	// Timeline: the picked Expedition's events over one shared ruler.
	[ObservableProperty] private IReadOnlyList<string> timelineMoments = [];
	[ObservableProperty] private IReadOnlyList<string> timelineWorld = [];
	[ObservableProperty] private IReadOnlyList<string> timelineArc = [];
	[ObservableProperty] private double riverWidth, riverHeight, riverTop, riverLength;

	/// <summary>
	/// NotifyPropertyChangedFor makes each IsRecording change also notify TellSaid, so the button's
	/// words switch between "Stop" and the prompt.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(TellSaid))] private bool isRecording;

	/// <summary>The words on the button that starts and stops a voice note.</summary>
	public string TellSaid => IsRecording ? "Stop" : "Tell me about this one";

	[ObservableProperty] private string recordingSaid = "";
	[ObservableProperty] private double recordingLevel;
	[ObservableProperty] private string? voiceProblem;
	[ObservableProperty] private bool writingDown;

	/// <summary>What was said about the photo being looked at, oldest first.</summary>
	public System.Collections.ObjectModel.ObservableCollection<RecordingItem> PhotoRecordings { get; } = [];

	/// <summary>
	/// Starts a voice note about the photo being looked at; pressed again, stops it, keeps it and
	/// writes it down.
	/// </summary>
	[RelayCommand]
	private void TellAboutIt()
	{
		// A non-null _recordingNow means a note is running, so a second press ends it instead of
		// starting another.
		if (_recordingNow is not null)
		{
			FinishRecording();
			return;
		}
		if (LookingAt is not { } path) return;
		// Stops any playback before recording. Because _recordingNow is null at this point, the
		// FinishRecording call inside returns at once.
		LeaveVoice();
		// A fresh GUID in "N" form (32 hex digits, no hyphens) names the file. Its name without
		// extension later becomes the recording's Id.
		var file = System.IO.Path.Combine(_store.RecordingsFolder, Guid.NewGuid().ToString("N") + ".wav");
		// Start returns problem text, or null on success; on failure nothing is remembered and
		// IsRecording stays false.
		VoiceProblem = _recorder.Start(file);
		if (VoiceProblem is not null) return;
		_recordingNow = (path, file, DateTimeOffset.Now);
		IsRecording = true;
		// The timer and its Tick handler are created only once and reused across notes, so ticks
		// never stack up.
		if (_recordingClock is null)
		{
			_recordingClock = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
			_recordingClock.Tick += (_, _) => TellTime();
		}
		// Shows the first time at once rather than a second later, on the first tick.
		TellTime();
		_recordingClock.Start();
	}

	/// <summary>How long the voice note has run, against the longest it may.</summary>
	private void TellTime()
	{
		// The m\:ss format turns a 75-second span into "1:15".
		if (_recordingNow is { } now)
			RecordingSaid = $"Recording: {DateTimeOffset.Now - now.Item3:m\\:ss} of {Legacy.Sorting.Spoken.Longest:m\\:ss}.";
	}

	/// <summary>Ends the voice note being made, if one is, keeps it with its photo and writes it down.</summary>
	private void FinishRecording()
	{
		if (_recordingNow is not { } now) return;
		// Cleared before anything else, so a nested or repeated call returns at the guard above.
		_recordingNow = null;
		_recordingClock?.Stop();
		var seconds = _recorder.Stop();
		IsRecording = false;
		RecordingLevel = 0;
		RecordingSaid = "";
		var (path, file, at) = now;
		var recording = new Legacy.Sorting.Recording(System.IO.Path.GetFileNameWithoutExtension(file), path, file, seconds, null, at);
		_store.AddRecording(recording);
		// Refreshes the list only when the user is still on the note's photo.
		if (LookingAt == path) ShowRecordings(path);
		// Transcription runs without being awaited, so the UI is not held while it works.
		_ = WriteDownAsync(recording);
	}

	/// <summary>Writes a kept voice note down on this PC, and sets its words when any were heard.</summary>
	private async Task WriteDownAsync(Legacy.Sorting.Recording recording)
	{
		// The set holds Ids being transcribed; Add returns false for one already in it, so the
		// same note is never written down twice at once.
		if (!_writingDown.Add(recording.Id)) return;
		WritingDown = true;
		// Task.Run keeps the transcriber off the UI thread. Called from the UI thread, as by
		// FinishRecording, the lines after the await resume there, so bound properties are set
		// safely.
		var words = await Task.Run(() => Services.Transcriber.WriteDown(recording.File));
		_writingDown.Remove(recording.Id);
		// Stays true while any other note is still being written down.
		WritingDown = _writingDown.Count > 0;
		if (words is null) return;
		_store.SetRecordingWords(recording.Id, words);
		// The words are stored either way, but the view is only touched if the same photo is still
		// shown.
		if (LookingAt != recording.Path) return;
		ShowRecordings(recording.Path);
		// What was said becomes the caption's draft, unless words typed for it are kept first.
		KeepTypedCaption();
		RefreshCaption();
	}

	/// <summary>Leaving a photo ends the voice about it: a voice note being made is kept, and listening stops.</summary>
	private void LeaveVoice()
	{
		FinishRecording();
		_player.Stop();
		// Clears the flag on the item that was playing, so its row stops showing as playing.
		if (_playingNow is { } playing) playing.Playing = false;
		_playingNow = null;
	}

	/// <summary>Lists what was said about the photo at <paramref name="path"/>.</summary>
	private void ShowRecordings(string path)
	{
		PhotoRecordings.Clear();
		// A photo with no notes gets an empty list instead of a missing key.
		foreach (var recording in _store.Recordings().GetValueOrDefault(path, []))
			PhotoRecordings.Add(new RecordingItem(recording));
	}

	partial void OnPassedViewerChanged(string value)
	{
		if (Panel == Panel.PassedForward)
			LoadBuild(Panel.PassedForward);
	}

	partial void OnCaptionTextChanged(string value)
	{
		// _settingCaption is raised while code fills the caption itself, so only real typing marks
		// it typed.
		if (_settingCaption) return;
		_captionTyped = true;
		// Compared trimmed, so added spaces alone do not mark the caption as unkept.
		CaptionUnkept = value.Trim() != _captionKeptText;
	}

	partial void OnMomentCaptionTextChanged(string value)
	{
		if (_settingCaption) return;
		_momentCaptionTyped = true;
		MomentCaptionUnkept = value.Trim() != _momentCaptionKeptText;
	}

	partial void OnShowChartChanged(bool value)
	{
		FrameChanged();
		_sounds.Choose();
	}

	/// <summary>
	/// ChartYearShown depends on both ChartOneYear and ChartYear, so either change notifies it.
	/// </summary>
	partial void OnChartOneYearChanged(bool value) => OnPropertyChanged("ChartYearShown");

	partial void OnChartYearChanged(double value) => OnPropertyChanged("ChartYearShown");

	partial void OnChartsChanged(LegacyCharts? value)
	{
		if (Panel == Panel.Charts)
			LoadCharts();
	}

	partial void OnSharedChanged(LegacyShared? value)
	{
		// Shared data feeds the charts only in SharedMode. The return just skips the Lanterns
		// check, which cannot match when Charts is open.
		if (Panel == Panel.Charts && ChartsShow == SharedMode)
		{
			LoadCharts();
			return;
		}
		if (Panel == Panel.Lanterns)
			LoadLanterns();
	}

	partial void OnChartsShowChanged(string value)
	{
		// Every listed property is computed from ChartsShow; a new one that depends on it has to
		// be added here.
		foreach (var c in new[] { "IsChartsList", "IsJourneyList", "IsUnderWay", "IsGathering", "IsWorldsAll", "IsWorldPage", "IsSharedList", "IsSharedPage", "IsMap", "IsMapHome", "IsMapBranch", "IsProposePage" })
			OnPropertyChanged(c);
		ExploreChanged();
	}

	partial void OnWorldsKeyChanged(string value)
	{
		OnPropertyChanged("IsWorldsAll");
		OnPropertyChanged("IsWorldPage");
	}

	partial void OnClaimTypeChanged(string value) => OnPropertyChanged("ClaimTypeMeans");

	partial void OnCreateStepChanged(CreateStep value)
	{
		OnPropertyChanged("AtGoal");
		OnPropertyChanged("AtTaxonomy");
		OnPropertyChanged("AtEvidence");
		// Clears text left from the previous step.
		CreateMessage = "";
	}

	partial void OnCreateKindChanged(string value)
	{
		// A chosen kind brings its own world into the create form.
		CreateWorld = Pelnevik.Legacy.Canvas.ExpeditionKinds.Of(value).World;
		OnPropertyChanged("CreateExample");
	}

	partial void OnSelectedChanged(Guid? value)
	{
		OnPropertyChanged("HasSelection");
		OnPropertyChanged("CanvasRight");
		OnPropertyChanged("ChartBarMargin");
		RefreshRecords();
	}

	partial void OnSoundOnChanged(bool value) => _vault.SoundOn = value;

	partial void OnPanelChanged(Panel value)
	{
		OnPropertyChanged("IsSelectOpen");
		OnPropertyChanged("IsCreateOpen");
		OnPropertyChanged("IsSyncOpen");
		OnPropertyChanged("IsPeopleOpen");
		OnPropertyChanged("IsPlacesOpen");
		OnPropertyChanged("IsPeopleShown");
		OnPropertyChanged("IsSettingsOpen");
		OnPropertyChanged("IsCrossingOpen");
		BuildChanged();
		OnPropertyChanged("IsPanelOpen");
		OnPropertyChanged("IsKnotShown");
		OnPropertyChanged("PanelWidth");
		OnPropertyChanged("CanvasLeft");
		OnPropertyChanged("ChartBarMargin");
		// Plays the sound only when a panel opens, not when all close.
		if (value != Panel.None)
			_sounds.Choose();
		if (value == Panel.Select)
			RebuildChoices();
		if (value == Panel.Sync)
			RefreshSync();
		if (value is Panel.People or Panel.Places)
			LoadList(value);
		if (value == Panel.Settings)
			FillSettingsForm();
		// Leaving the build panels drops the doorway they use.
		if (IsBuildPanel(value))
			LoadBuild(value);
		else
			Doorway = null;
		// Opening Create the first time, or again after a finished run, starts a fresh creation
		// rather than showing the Done step.
		if (value == Panel.Create && (CreateStep == CreateStep.Done || CreateKind == null))
			StartCreate();
		// Switching away from Create ends any preview it started.
		if (value != Panel.Create && CreatePreviewing)
			EndPreview();
	}

	partial void OnSignInStepChanged(SignInStep value)
	{
		OnPropertyChanged("AskingEmail");
		OnPropertyChanged("AskingCode");
		OnPropertyChanged("AskingTwoStep");
	}

	partial void OnShowExpeditionsChanged(bool value)
	{
		FrameChanged();
		OnPropertyChanged("ShowKnotCanvas");
		// When pages have not arrived yet, a reason is shown and the selection is kept; otherwise
		// toggling clears a focused journey.
		if (value && ExpeditionsPage is null)
		{
			ExpeditionsNotHere = SignedIn ? "Your Expeditions arrive with the next sync with pelnevik.world." : "Sign in to see your Expeditions.";
			return;
		}
		if (FocusedJourney is not null)
			ClearSelection();
	}

	partial void OnFocusedJourneyChanged(LegacyCareExpedition? value)
	{
		OnPropertyChanged("HasSelection");
		OnPropertyChanged("CanvasRight");
		OnPropertyChanged("HasPageSelected");
		OnPropertyChanged("ChartBarMargin");
	}

	partial void OnLinkUrlChanged(string value) => DropCheck();

	partial void OnIsArrangingChanged(bool value)
	{
		OnPropertyChanged("ArrangeLabel");
		ArrangeStatus = "";
		if (value)
			ClearSelection();
	}

	partial void OnLanternLogChanged(LegacyLanternLog? value)
	{
		if (Panel == Panel.Lanterns)
			LoadLanterns();
	}

	/// <summary>
	/// The toolkit calls both the one-value and old-and-new overloads on each change, so both of
	/// these handlers run.
	/// </summary>
	partial void OnLanternLogChanged(LegacyLanternLog? oldValue, LegacyLanternLog? newValue)
	{
		if (Panel == Panel.Charts && (ChartJourney is not null || IsSharedPage))
			LoadCharts();
	}

	partial void OnLanternsReceivedChanged(IReadOnlyList<LanternEntry> value) => OnPropertyChanged("LanternsReceivedEmpty");

	partial void OnLanternsGivenChanged(IReadOnlyList<LanternEntry> value) => OnPropertyChanged("LanternsGivenEmpty");

	partial void OnRelateSearchChanged(string value) => OnPropertyChanged("RelateChoices");

	partial void OnLessonsModeChanged(string value)
	{
		if (!string.IsNullOrEmpty(value) && Panel == Panel.Lessons)
			LoadLessons();
	}

	partial void OnLessonsLensChanged(Guid? value)
	{
		OnPropertyChanged("LessonsLensed");
		if (Panel == Panel.Lessons)
			LoadLessons();
	}

	partial void OnOneAtATimeChanged(bool value)
	{
		if (TableMoment is null) return;
		if (value)
		{
			// Clamps the slot to the last photo: Slot 5 with 3 photos shows index 2.
			Show(Math.Min(Slot, TableMoment.Moment.Photos.Count - 1), null);
			return;
		}
		// Keeps typed caption words before the grid is rebuilt.
		KeepTypedCaption();
		RefreshGrid();
	}

	partial void OnMapAtChanged(string value)
	{
		OnPropertyChanged("IsMapHome");
		OnPropertyChanged("IsMapBranch");
	}

	partial void OnMapFindChanged(string value) => FindOnMap();

	partial void OnThreadModeChanged(string value) => LoadNavigator();

	partial void OnPlacementCrumbsChanged(IReadOnlyList<MapLink> value) => OnPropertyChanged("PlacementPlaced");

	partial void OnPlacementTagsChanged(IReadOnlyList<MapLink> value) => OnPropertyChanged("PlacementHasTags");

	partial void OnProposeTitleChanged(string value)
	{
		if (IsProposePage)
			ChartsHeading = ProposeHeading;
		MarkLikely();
	}

	partial void OnProposeWorldChanged(string value)
	{
		// _proposeSetting marks changes made by code, so only a user's pick counts as a chosen
		// world.
		if (!_proposeSetting)
			_proposeWorldChosen = true;
	}

	partial void OnPublishOpenChanged(bool value) => OnPropertyChanged("JourneyShown");

	partial void OnPublishLightsChanged(IReadOnlyList<PublishLight> value) => OnPropertyChanged("PublicationHasLights");

	partial void OnRecordTypeChanged(string value)
	{
		OnPropertyChanged("RecordPromptText");
		OnPropertyChanged("RecordNeedsSource");
	}

	partial void OnSelectQueryChanged(string value) => RebuildChoices();

	partial void OnSelectFilterChanged(string value) => RebuildChoices();

	partial void OnAccountSettingsChanged(LegacySettings? value) => SettingsChanged();

	partial void OnTwoStepSettingUpChanged(bool value) => OnPropertyChanged("TwoStepOff");

	partial void OnSharedPageChanged(LegacySharedPage? value)
	{
		OnPropertyChanged("IsSharedPage");
		OnPropertyChanged("IsSharedList");
	}
}
