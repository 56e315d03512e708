using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.App.Assets;
using Pelnevik.Legacy.App.Controls;
using Pelnevik.Legacy.App.Services;
using Pelnevik.Legacy.Canvas;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Linking;
using Pelnevik.Legacy.Local;
using Pelnevik.Legacy.Places;
using Pelnevik.Legacy.Sorting;
using Pelnevik.Legacy.Sources;
using Microsoft.Win32;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>
/// The whole window.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The menu choice that brings archived threads into the list.</summary>
    public const string ShowArchivedName = "Show Archived Threads";

    // Books — the BOOKS page.
    [ObservableProperty]
    private bool booksPart;
    /// <summary>
    /// Null until the BOOKS page has something to show; bindings must allow a missing list.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<BookRow>? books;
    [ObservableProperty] private string? booksMakeLabel;
    [ObservableProperty] private string? booksState;

    /// <summary>The tiles for HORIZON.</summary>
    [ObservableProperty] private HorizonView horizonPage = new([], [], [], [], [], [], [], [], [], []);

    /// <summary>
    /// Starts as empty lists and an empty trigger, never null, so the page can bind to it before
    /// any data has arrived.
    /// </summary>
    [ObservableProperty] private RecoveryView recoveryPage = new([], [], [], [], [], [], new RecoveryTrigger("", ""));

    /// <summary>
    /// Starts empty, never null, so the page can bind to it at once.
    /// </summary>
    [ObservableProperty] private PassedForwardView passedPage = new([], [], [], [], [], 0, [], [], null, []);

    [ObservableProperty] private string? buildSaid;

    // The page for one horizon card.
    [ObservableProperty] private string? horizonName;

    // The Doorway Room — one doorway at a time.

    // The caption.

    /// <summary>
    /// The caption text as last kept. Typed text is compared against it to decide whether
    /// CaptionUnkept should be set, so it starts as an empty string rather than null.
    /// </summary>
    private string _captionKeptText = "";
    /// <summary>
    /// The same kept copy as above, for the moment caption, compared against MomentCaptionText.
    /// </summary>
    private string _momentCaptionKeptText = "";
    /// <summary>
    /// Set while code writes the caption itself, so a change made by code is not mistaken for
    /// typing and does not mark the caption as unkept.
    /// </summary>
    private bool _settingCaption;
    /// <summary>
    /// Whether the caption has been typed into since it was last set; kept apart from the moment
    /// caption, which has its own flag.
    /// </summary>
    private bool _captionTyped;
    private bool _momentCaptionTyped;

    // Charted.

    /// <summary>The CHARTS modes.</summary>
    public const string ChartsMode = "charts";
    /// <summary>
    /// The CHARTS mode names are plain strings compared as keys, so a changed spelling stops that
    /// mode from matching. UnderWayMode shares its text with MapUnderWay.
    /// </summary>
    public const string UnderWayMode = "under-way";
    public const string GatheringMode = "gathering";
    public const string WorldsMode = "worlds";
    public const string SharedMode = "shared";

    /// <summary>
    /// The charts as last synced, kept apart from Charts so a fresh read can be compared with what
    /// was already shown.
    /// </summary>
    private LegacyCharts? _chartsSynced;

    // The WORLDS page.

    // SHARED.

    // Journey Page.
    [ObservableProperty] private string claimType = "source";

    // The sync clock.
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(5) };
    private DateTimeOffset? _lastSynced;
    private DateTimeOffset? _lastTried;
    /// <summary>
    /// Counts failed syncs in a row; a success is expected to put it back to zero.
    /// </summary>
    private int _failures;
    /// <summary>
    /// Whether the window is in front, which a tick can use to choose how often to sync.
    /// </summary>
    private bool _inFront;
    /// <summary>
    /// Set once, so the clock and the first sync are started only a single time.
    /// </summary>
    private bool _started;

    /// <summary>The thread this PC offered.</summary>
    [ObservableProperty] private LegacyChoice? _contributeThread;

    /// <summary>Which view shows.</summary>
    [ObservableProperty] private Panel panel = Panel.None;

    /// <summary>Which step of signing in is showing.</summary>
    [ObservableProperty] private SignInStep signInStep = SignInStep.Email;

    // CREATE and its sub-choices
    [ObservableProperty] private CreateStep createStep = CreateStep.Goal;

    [ObservableProperty] private string _crossingKind = "";

    /// <summary>The two Journey ids of the open page.</summary>
    private (Guid A, Guid B)? _crossingPair;

    // --- Files & the Journey in memory ---------------------------------
    private IReadOnlyList<IndexedFile> _files = [];
    /// <summary>
    /// Local files grouped under a Guid key. It starts as an empty dictionary, so a lookup never
    /// finds a null map.
    /// </summary>
    private IReadOnlyDictionary<Guid, IReadOnlyList<IndexedFile>> _local
        = new Dictionary<Guid, IReadOnlyList<IndexedFile>>();

    /// <summary>The mirrored Journey — null until the first sync lands.</summary>
    [ObservableProperty] private LegacyJourney? journey;

    /// <summary>The status line.</summary>
    [ObservableProperty] private string status = L.App.Ready;

    /// <summary>What the update line last said.</summary>
    [ObservableProperty] private string updateSaid = L.App.UpdateWaiting;

    // What waits to be preserved, one at a time.
    private readonly Queue<LegacyPreserveTarget> _toPreserve = [];
    private bool _preserving;

    // --- PAGE CHROME: the header menus ---------------------------------

    /// <summary>
    /// Made only when a notice is first shown, and used again for later notices.
    /// </summary>
    private DispatcherTimer? _noticeTimer;

    // The help dialog's role and note.

    // --- EVIDENCE --------------------------------------------------------

    // --- ACCOUNT ---------------------------------------------------------
    [ObservableProperty] private string devCode = "";
    [ObservableProperty] private string displayName = "";

    // --- LIVE UPDATES ----------------------------------------------------
    private string? _pending;
    /// <summary>
    /// Shows one queued line every three seconds, so lines in _toReveal come out spaced apart
    /// rather than all at once.
    /// </summary>
    private readonly DispatcherTimer _revealTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly Queue<RevealLine> _toReveal = [];

    // --- the Care/Expedition surface ------------------------------------
    // The Care read for the Expeditions page.
    private LegacyCare? _care;

    // --- Sources & the people -------------------------------------------
    private const string SourcesKey = "file-sources";
    private const string PendingKey = "linked-pending";
    private const string FactsKey = "linked-facts";

    private readonly PublicReadCheck _linkCheck = new();

    private readonly PreservationWriter _preservation = new();

    // --- Microsoft 365 Source Adapter ------------------------------------
    /// <summary>The Microsoft 365 file reader.</summary>
    private readonly Microsoft365 _microsoft365;

    // --- HOLDS, KNOT, ARRANGING ---------------------------------------
    /// <summary>
    /// Which thread's whole timeline is open in HOLDS; null while none is.
    /// </summary>
    private Guid? _holdsWholeTimeline;

    // --- LANTERNS ---------------------------------------------------------

    // --- LEAD -------------------------------------------------------------
    /// <summary>
    /// The id the direction draft belongs to, so a draft is not carried over to a different lead.
    /// </summary>
    private Guid? _directionFor;
    private IReadOnlyList<LeadSuggestionItem>? _leadSuggestions = [];

    // --- LESSONS ----------------------------------------------------------

    private LifeRows? _life = LifeRows.Empty;
    /// <summary>
    /// Lantern counts keyed by Guid; empty until they have been read.
    /// </summary>
    private Dictionary<Guid, int>? _lanterns = new();
    /// <summary>
    /// Tells "not read yet" apart from "read and empty", since _life is empty in both cases.
    /// </summary>
    private bool _lifeKnown;
    private bool _wholeSynced;
    /// <summary>
    /// The text shown while the Journey has not yet arrived on this PC.
    /// </summary>
    private const string NotHereYet = "Your Journey has not reached this PC yet. Wait for the first sync with pelnevik.example.";
    /// <summary>
    /// The background task in progress. _again records that more work was asked for while it ran,
    /// so one more pass follows instead of a second task at the same time.
    /// </summary>
    private Task? _background;
    private bool _again;

    // The Master Timeline.

    /// <summary>
    /// Set while the river timeline is being drawn, so a drawing is not started again from within
    /// itself.
    /// </summary>
    private bool _drawingTimeline;

    // --- RECORDING --------------------------------------------------------
    private readonly Recorder _recorder = new();
    private readonly MediaPlayer _player = new();
    private DispatcherTimer? _recordingClock;
    /// <summary>
    /// The recording in progress, as two strings and its start time; null while nothing is being
    /// recorded.
    /// </summary>
    private (string, string, DateTimeOffset)? _recordingNow;
    private RecordingItem? _playingNow;
    /// <summary>
    /// Items being written down, held as a set so the same item is not added twice.
    /// </summary>
    private readonly HashSet<string> _writingDown = [];

    /// <summary>
    /// The most items laid on the table at one time. HasMoreOnTable shows when more are left over.
    /// </summary>
    public const int TableAtATime = 120;
    /// <summary>
    /// Steps that can be undone, newest first. CanUndo mirrors whether any remain.
    /// </summary>
    private readonly Stack<Undoable> _undo = new();
    /// <summary>
    /// Goes up with each picture load, so a load that finishes late can see it is out of date and
    /// drop its picture.
    /// </summary>
    private int _pictureToken;
    private string? _pendingLink;
    /// <summary>
    /// A link asked for before the Journey was here, kept in _pendingLink and opened once the sync
    /// completes.
    /// </summary>
    private bool _linkAfterSync;

    // --- MAP ----------------------------------------------------------------
    public const string MapMode = "map";
    /// <summary>
    /// The map address is built from these prefixes, which end in a colon and take an id after
    /// them, such as "place:" followed by the id. The names without a colon are list pages, and
    /// they must stay different from the prefixes.
    /// </summary>
    public const string MapHome = "home";
    public const string MapKind = "kind:";
    public const string MapBranch = "branch:";
    public const string MapPlace = "place:";
    public const string MapEra = "era:";
    public const string MapType = "type:";
    public const string MapThemes = "themes";
    public const string MapTheme = "theme:";
    public const string MapPlaces = "place";
    public const string MapEras = "era";
    public const string MapTypes = "type";
    public const string MapJourney = "journey:";
    public const string MapProposed = "proposed:";
    public const string MapUnderWay = "under-way";

    private string? _mapTitle;
    /// <summary>
    /// Set while the map is loading, so a second load does not overlap the first.
    /// </summary>
    private bool _mapLoading;

    // --- THREAD MODES: navigator and pilot -----------------------------
    /// <summary>
    /// Navigator drafts kept under a string key, so text already typed survives switching to a
    /// different step.
    /// </summary>
    private readonly Dictionary<string, string> _navDrafts = [];
    /// <summary>
    /// The thread the pilot form belongs to; null while none is.
    /// </summary>
    private Guid? _pilotFor;

    // --- PLACEMENT ----------------------------------------------------------
    private Guid? _placementFor;
    /// <summary>
    /// Static, so the towns gazetteer is loaded once for every instance, and later callers wait on
    /// the same task.
    /// </summary>
    private static Task<Gazetteer>? _townsLoading;

    // --- PROPOSE ------------------------------------------------------------
    public const string ProposeMode = "propose";
    /// <summary>
    /// Where to go back to after proposing, with the line to show on arriving there.
    /// </summary>
    private string? _proposeBackMode;
    private string? _proposeBackSaid;
    /// <summary>
    /// Becomes true once a world has been picked by hand, so a suggested world does not overwrite
    /// that choice.
    /// </summary>
    private bool _proposeWorldChosen;
    /// <summary>
    /// Set while code fills in the propose fields, so those changes are not treated as input from
    /// the person.
    /// </summary>
    private bool _proposeSetting;

    // --- PUBLISHING ---------------------------------------------------------
    /// <summary>
    /// Which publish areas are ticked, keyed by name. _publishFor records which item these ticks
    /// belong to.
    /// </summary>
    private readonly Dictionary<string, bool> _publishTicks = [];
    private Guid? _publishFor;

    // --- RECORD -------------------------------------------------------------

    /// <summary>
    /// Lets only one sync run at a time; a sync that starts later waits for the one already
    /// running.
    /// </summary>
    private readonly SemaphoreSlim _syncing = new(1, 1);
    /// <summary>
    /// Ids to open once the connection comes back.
    /// </summary>
    private readonly HashSet<Guid> _openWhenBack = [];

    // --- SETTINGS -----------------------------------------------------------
    private LegacySettings? _settingsSynced;

    // --- SHARED PAGE --------------------------------------------------------
    private LegacyShared? _sharedSynced;

    // --- MOMENTS ------------------------------------------------------------
    public const int MomentsAtATime = 12;
    private readonly PictureEye _eye = new();
    private IReadOnlyList<Moment>? _moments;
    private int _momentsShown = MomentsAtATime;
    private Gazetteer? _towns;

    // --- READING AND SYNC ---------------------------------------------------
    /// <summary>
    /// Views over the file, gathered and connections lists. They stay null until they are made, so
    /// check before filtering them.
    /// </summary>
    private ICollectionView? _fromFiles;
    private ICollectionView? _fromGathered;
    private ICollectionView? _fromConnections;
    /// <summary>
    /// Whether the lists are filtered to show a single thread.
    /// </summary>
    private bool _showingThread;

    // --- THREAD PAGE --------------------------------------------------------
}
