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
    [ObservableProperty] private HorizonView horizonPage = new(null, null, []);

    /// <summary>
    /// Starts as two empty lists, never null, so the page can bind to it before any data has
    /// arrived.
    /// </summary>
    [ObservableProperty] private RecoveryView recoveryPage = new([], []);

    /// <summary>
    /// Starts empty, never null, so the page can bind to it at once.
    /// </summary>
    [ObservableProperty] private PassedForwardView passedPage = new([]);

    [ObservableProperty] private string? buildSaid;

    // The page for one horizon card.
    [ObservableProperty] private string? horizonName;
    [ObservableProperty] private bool horizonBeyond;
    [ObservableProperty] private string? letterText;
    [ObservableProperty] private string? carriedQuestion;
    [ObservableProperty] private string? passedViewer;
    [ObservableProperty] private string? thing1;
    [ObservableProperty] private string? thing2;
    [ObservableProperty] private string? thing3;
    [ObservableProperty] private string? thing4;
    [ObservableProperty] private string? thing5;

    // The Doorway Room — one doorway at a time.
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasDoorway))] private Doorway? doorway;
    /// <summary>
    /// Holds the words for the doorway in Doorway; HasDoorway is raised only when Doorway itself
    /// changes, not when these words change.
    /// </summary>
    [ObservableProperty] private string? doorwayWords;

    // The caption.
    [ObservableProperty] private string? captionText;
    [ObservableProperty] private string? captionSaid;
    [ObservableProperty] private bool captionUnkept;

    /// <summary>Whether any caption has been kept at the cursor.</summary>
    [ObservableProperty] private bool hasOwnCaption;
    [ObservableProperty] private string? takeCaptionBackSaid;

    [ObservableProperty] private string? momentCaptionText;
    [ObservableProperty] private string? momentCaptionSaid;
    [ObservableProperty] private bool momentCaptionUnkept;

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
    [ObservableProperty] private bool showChart;
    /// <summary>
    /// Fitted, one-year and year range act together: ChartYear is meant to stay between
    /// ChartYearFrom and ChartYearTo, and HasChartYears tells whether that range exists at all.
    /// </summary>
    [ObservableProperty] private bool chartFitted;
    [ObservableProperty] private bool chartOneYear;
    [ObservableProperty] private double chartYear;
    [ObservableProperty] private int chartYearFrom;
    [ObservableProperty] private int chartYearTo;
    [ObservableProperty] private bool hasChartYears;
    [ObservableProperty] private string? chartSummary;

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

    [ObservableProperty] private LegacyCharts? charts;
    [ObservableProperty] private LegacyShared? shared;
    [ObservableProperty] private string? chartsShow;
    [ObservableProperty] private string? chartsWorld;
    [ObservableProperty] private bool chartsSeeking;
    [ObservableProperty] private bool chartsPublished;
    [ObservableProperty] private string? worldsKey;
    [ObservableProperty] private string? chartsKicker;
    [ObservableProperty] private string? chartsHeading;
    [ObservableProperty] private string? chartsLead;
    [ObservableProperty] private string? chartsEmpty;
    [ObservableProperty] private string? chartsFull;
    /// <summary>
    /// Starts empty, not null, so the card list binds before the first read.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ChartCard> chartCards = [];
    [ObservableProperty] private IReadOnlyList<ChartFilter> chartFilters = [];

    /// <summary>The open Journey — null while the shelf itself shows.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsChartList), nameof(IsChartJourney))]
    private LegacyChartJourney? chartJourney;

    // The WORLDS page.
    [ObservableProperty] private IReadOnlyList<WorldDoorItem> worldDoors = [];
    /// <summary>
    /// Each list pairs with a "None" line shown when that list is empty.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ChartCard> worldUnderWay = [];
    [ObservableProperty] private IReadOnlyList<ChartCard> worldGathering = [];
    [ObservableProperty] private IReadOnlyList<ChartCard> worldReachingIn = [];
    [ObservableProperty] private string? worldUnderWayNone;
    [ObservableProperty] private string? worldGatheringNone;
    [ObservableProperty] private string? worldReachingInNone;
    [ObservableProperty] private string? worldChartedIn;
    [ObservableProperty] private string? worldChartsSays;
    [ObservableProperty] private IReadOnlyList<LegacyChoice> worldOthers = [];

    // SHARED.
    [ObservableProperty] private IReadOnlyList<SharedOwnerItem> sharedOwners = [];
    [ObservableProperty] private IReadOnlyList<SentItem> sharedSent = [];

    // Journey Page.
    [ObservableProperty] private string? journeyPageKicker;
    [ObservableProperty] private string? journeyPageTitle;
    [ObservableProperty] private string? journeyPageAbout;
    [ObservableProperty] private IReadOnlyList<LegacyFact> journeyPageFacts = [];
    [ObservableProperty] private string? journeyPageCharted;
    [ObservableProperty] private string? journeyPageRelated;
    [ObservableProperty] private string? journeyPageFollow;
    [ObservableProperty] private bool journeyPageFollowing;
    [ObservableProperty] private IReadOnlyList<JourneyUse> journeyPageUses = [];
    [ObservableProperty] private string? journeyPageLit;
    [ObservableProperty] private bool journeyPageSeeking;
    [ObservableProperty] private bool journeyPageGathering;
    [ObservableProperty] private string? journeyPageHeld;
    [ObservableProperty] private bool canLightJourney;
    [ObservableProperty] private IReadOnlyList<LegacyChoice> journeyLightCounts = [];
    [ObservableProperty] private string? journeyLightCountKey;
    [ObservableProperty] private string? journeyLightNote;
    [ObservableProperty] private bool journeyLightAnonymous;
    [ObservableProperty] private EvidenceView claimsPart = new(null, false);
    [ObservableProperty] private IReadOnlyList<ClaimGroupRow> claimGroups = [];
    [ObservableProperty] private IReadOnlyList<ClaimWaitingRow> claimsWaiting = [];
    [ObservableProperty] private string claimType = "source";
    [ObservableProperty] private string? claimText;
    [ObservableProperty] private string? claimSourceTitle;
    [ObservableProperty] private string? claimSourceKind;
    [ObservableProperty] private string? claimSourceUrl;
    [ObservableProperty] private string? claimSourceWhere;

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

    /// <summary>The line the CONNECTIONS view shows.</summary>
    [ObservableProperty] private string? connectionsSaid;

    /// <summary>
    /// A search is underway — the button is disabled until it finishes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LookForConnectionsCommand))]
    private bool lookingForConnections;

    /// <summary>The thread this PC offered.</summary>
    [ObservableProperty] private LegacyChoice? _contributeThread;

    /// <summary>Told once what the choice means.</summary>
    [ObservableProperty] private bool _contributeUnderstood;

    /// <summary>Whether this PC is offline.</summary>
    [ObservableProperty] private bool offline;

    /// <summary>Whether the small sounds play.</summary>
    [ObservableProperty] private bool soundOn;

    /// <summary>Which view shows.</summary>
    [ObservableProperty] private Panel panel = Panel.Menu;

    /// <summary>Whether this PC is signed in at all.</summary>
    [ObservableProperty] private bool signedIn;

    /// <summary>Which step of signing in is showing.</summary>
    [ObservableProperty] private SignInStep signInStep = SignInStep.Email;
    [ObservableProperty] private string? signInEmail;
    [ObservableProperty] private string? signInCode;
    [ObservableProperty] private string? signInMessage;

    // CREATE and its sub-choices
    [ObservableProperty] private CreateStep createStep = CreateStep.Purpose;
    [ObservableProperty] private string? createPurpose;
    [ObservableProperty] private string? createKind;
    [ObservableProperty] private string? createWorld;
    [ObservableProperty] private string? createTitle;
    [ObservableProperty] private string? createMessage;
    [ObservableProperty] private string? evidenceSaid;
    [ObservableProperty] private bool creating;

    /// <summary>
    /// The Crossing Room's read.
    /// </summary>
    [ObservableProperty] private CrossingView? _crossing;

    [ObservableProperty] private string _crossingTitle = "";
    [ObservableProperty] private string _crossingWhen = "";
    [ObservableProperty] private string _crossingBody = "";
    [ObservableProperty] private string _crossingKind = "";

    [ObservableProperty] private string _crossingNote = "";

    [ObservableProperty] private string _crossingSaid = "";

    [ObservableProperty] private bool _crossingHowOpen;

    /// <summary>How many sides the page has opened this visit.</summary>
    [ObservableProperty] private int _crossingOpened;

    /// <summary>The two Journey ids of the open page.</summary>
    private (Guid A, Guid B)? _crossingPair;

    // --- Files & the Journey in memory ---------------------------------
    private readonly PelnevikClient _client;
    private readonly LocalStore _store;
    private readonly Vault _vault;
    private readonly Sounds _sounds;
    private IReadOnlyList<IndexedFile> _files = [];
    /// <summary>
    /// Local files grouped under a Guid key. It starts as an empty dictionary, so a lookup never
    /// finds a null map.
    /// </summary>
    private IReadOnlyDictionary<Guid, IReadOnlyList<IndexedFile>> _local
        = new Dictionary<Guid, IReadOnlyList<IndexedFile>>();

    /// <summary>The mirrored Journey — null until the first sync lands.</summary>
    [ObservableProperty] private LegacyJourney? journey;

    /// <summary>The drawn sky, built from the Journey.</summary>
    [ObservableProperty] private Sky? sky;

    /// <summary>Lit star ids.</summary>
    [ObservableProperty] private IReadOnlySet<Guid>? lit;

    /// <summary>Which star is chosen.</summary>
    [ObservableProperty] private Guid? selected;

    /// <summary>The emerging threads.</summary>
    [ObservableProperty] private IReadOnlyList<Guid>? emerging;

    /// <summary>The status line.</summary>
    [ObservableProperty] private string status = L.App.Ready;

    /// <summary>What the update line last said.</summary>
    [ObservableProperty] private string updateSaid = L.App.UpdateWaiting;

    // What waits to be preserved, one at a time.
    private readonly Queue<LegacyPreserveTarget> _toPreserve = [];
    private bool _preserving;

    /// <summary>The sharing page's search hint.</summary>
    [ObservableProperty] private string? sharedSearching;

    // --- PAGE CHROME: the header menus ---------------------------------
    [ObservableProperty] private bool isExploreMenuOpen;
    [ObservableProperty] private bool isBuildMenuOpen;
    [ObservableProperty] private bool isSettingsMenuOpen;
    [ObservableProperty] private bool isYouMenuOpen;

    /// <summary>A line that fades by itself.</summary>
    [ObservableProperty] private string? notice;
    /// <summary>
    /// Made only when a notice is first shown, and used again for later notices.
    /// </summary>
    private DispatcherTimer? _noticeTimer;

    // The help dialog's role and note.
    [ObservableProperty] private string? helpRole;
    [ObservableProperty] private string? helpNote;

    // --- EVIDENCE --------------------------------------------------------
    [ObservableProperty] private LegacyChoice? evidenceArtifact;
    [ObservableProperty] private string? evidenceWhy;
    [ObservableProperty] private bool evidenceUnderstood;
    [ObservableProperty] private string? evidenceCorrection;
    [ObservableProperty] private string? beginName;
    [ObservableProperty] private ClosingView? closingPage;
    [ObservableProperty] private LegacyPeoplePage? peoplePage;
    [ObservableProperty] private LegacyPlacesPage? placesPage;
    [ObservableProperty] private string? listNotHere;

    // --- ACCOUNT ---------------------------------------------------------
    [ObservableProperty] private string devCode = "";
    [ObservableProperty] private bool signingIn;
    [ObservableProperty] private string displayName = "";

    // --- LIVE UPDATES ----------------------------------------------------
    private string? _pending;
    /// <summary>
    /// Shows one queued line every three seconds, so lines in _toReveal come out spaced apart
    /// rather than all at once.
    /// </summary>
    private readonly DispatcherTimer _revealTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly Queue<RevealLine> _toReveal = [];

    [ObservableProperty] private bool showExpeditions;
    /// <summary>
    /// CareJourneys, HasCareJourneys and the other names listed depend on this page, so they are
    /// raised again each time it is replaced.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CareJourneys), nameof(HasCareJourneys),
        nameof(NoCareJourneys), nameof(CanvasLead), nameof(MoreSaid), nameof(KeptNote))]
    private LegacyExpeditionsPage? expeditionsPage;
    [ObservableProperty] private string? expeditionsNotHere;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(FocusedJourneyId), nameof(HasJourneyFocused),
        nameof(JourneyKicker), nameof(JourneyReaches), nameof(JourneyNotSeen), nameof(JourneyThreads))]
    private LegacyCareExpedition? focusedJourney;

    // --- the Care/Expedition surface ------------------------------------
    // The Care read for the Expeditions page.
    private LegacyCare? _care;

    // --- Sources & the people -------------------------------------------
    private const string SourcesKey = "file-sources";
    private const string PendingKey = "linked-pending";
    private const string FactsKey = "linked-facts";

    private readonly PublicReadCheck _linkCheck;

    private readonly PreservationWriter _preservation;

    // --- Microsoft 365 Source Adapter ------------------------------------
    /// <summary>The Microsoft 365 file reader.</summary>
    private readonly Microsoft365 _microsoft365;

    /// <summary>True while the Add Source card is open.</summary>
    [ObservableProperty] private bool addingSource;

    /// <summary>What the last pass did.</summary>
    [ObservableProperty] private string? filesSaid;

    /// <summary>The copies note.</summary>
    [ObservableProperty] private string? waitingCopies;

    /// <summary>
    /// Google Drive is chosen by default. LinkHeading, LinkHowTo and LinkSteps follow from the
    /// provider, so they are raised again when it changes.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsLinking), nameof(LinkHeading),
        nameof(LinkHowTo), nameof(LinkSteps))] private Domain.FileProvider linkProvider = Domain.FileProvider.GoogleDrive;
    [ObservableProperty] private string? linkUrl;
    [ObservableProperty] private LinkThreadChoice? linkThread;
    /// <summary>
    /// While a check runs, CheckLinkCommand and AddArtifactCommand are asked again whether they can
    /// run, so an artifact cannot be added partway through a check.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(CheckLinkCommand),
        nameof(AddArtifactCommand))] private bool linkChecking;
    [ObservableProperty] private string? linkTitle;
    [ObservableProperty] private string? linkFound;
    [ObservableProperty] private string? linkWhy;

    /// <summary>
    /// LinkVerified and LinkFailed come from this result. A new result also reopens
    /// AddArtifactCommand, which depends on it.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(LinkVerified), nameof(LinkFailed))]
    [NotifyCanExecuteChangedFor(nameof(AddArtifactCommand))] private PublicRead? linkRead;

    /// <summary>Whether a check is underway.</summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(CheckLinksAgainCommand))]
    private bool checkingLinks;

    [ObservableProperty] private string? lineageRelation;

    [ObservableProperty] private string? lineageName;
    [ObservableProperty] private string? recordSource;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasHolderPage), nameof(IsPersonOpen), nameof(IsPlaceOpen))]
    private LegacyHolderPage? holderPage;
    [ObservableProperty] private string? holderNotHere;
    [ObservableProperty] private bool holderBusy;

    /// <summary>The holder's kind (Person/Place).</summary>
    [ObservableProperty] private string? holderKind;
    [ObservableProperty] private string? holderTitle;
    [ObservableProperty] private string? holderWhen;
    [ObservableProperty] private string? holderBody;
    [ObservableProperty] private string? holderThread;
    [ObservableProperty] private string? holderQuestion;

    [ObservableProperty] private string? tieThread;
    [ObservableProperty] private string? newName;
    [ObservableProperty] private string? newDetail;
    [ObservableProperty] private bool newGone;

    [ObservableProperty] private string? holderSaid;

    // --- HOLDS, KNOT, ARRANGING ---------------------------------------
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HoldsThreadsShown), nameof(HoldsNoThreads),
        nameof(HoldsNoRelations), nameof(HoldsPath), nameof(HoldsReconstructed), nameof(HoldsTimelineMore),
        nameof(HoldsLanternsSay), nameof(HoldsThreadsPart), nameof(HoldsHasGiven), nameof(HoldsTrailPart),
        nameof(HoldsJournalPart), nameof(HoldsJournalOpen), nameof(HoldsJournalKept))]
    private HoldsView? holds;
    /// <summary>
    /// Which thread's whole timeline is open in HOLDS; null while none is.
    /// </summary>
    private Guid? _holdsWholeTimeline;
    [ObservableProperty] private LegacyKnot? knot;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ArrangeSaid))] private bool isArranging;
    [ObservableProperty] private string? arrangeStatus;
    [ObservableProperty] private bool isArranged;

    // --- LANTERNS ---------------------------------------------------------
    [ObservableProperty] private LegacyLanternLog? lanternLog;
    [ObservableProperty] private string? lanternsHeld;
    [ObservableProperty] private IReadOnlyList<LanternEntry>? lanternsReceived;
    [ObservableProperty] private IReadOnlyList<LanternEntry>? lanternsGiven;
    [ObservableProperty] private IReadOnlyList<LanternEntry>? lanternsFound;
    [ObservableProperty] private IReadOnlyList<LanternEntry>? lanternsGifts;
    [ObservableProperty] private IReadOnlyList<LegacyChoice>? lightThreads;
    [ObservableProperty] private IReadOnlyList<LegacyChoice>? lightCounts;
    [ObservableProperty] private string? lightThreadKey;
    [ObservableProperty] private string? lightCountKey;
    [ObservableProperty] private string? lightNote;
    [ObservableProperty] private bool lightAnonymous;
    [ObservableProperty] private bool canLight;
    [ObservableProperty] private string? lightNotNow;

    // --- LEAD -------------------------------------------------------------
    [ObservableProperty][NotifyPropertyChangedFor(nameof(LeadDirects), nameof(LeadModerates),
        nameof(LeadReviewSays), nameof(LeadNothingWaits), nameof(LeadClaimsWait), nameof(LeadOffers),
        nameof(LeadSuggestions), nameof(LeadParticipants), nameof(LeadNobodyYet), nameof(LeadInvitations),
        nameof(LeadHasOffers), nameof(LeadHasSuggestions), nameof(LeadCanAsk), nameof(DirectionPart),
        nameof(DirectionAsk))]
    private LegacyLead? lead;
    [ObservableProperty] private string? directionDraft;
    /// <summary>
    /// The id the direction draft belongs to, so a draft is not carried over to a different lead.
    /// </summary>
    private Guid? _directionFor;
    [ObservableProperty] private LegacyChoice? leadAskWho;
    [ObservableProperty] private string? leadAskRole;
    [ObservableProperty] private string? leadAskNote;
    private IReadOnlyList<LeadSuggestionItem>? _leadSuggestions;
    [ObservableProperty] private string? relateSearch;
    [ObservableProperty] private LegacyChoice? relateTo;
    [ObservableProperty] private string? relateNote;

    // --- LESSONS ----------------------------------------------------------
    [ObservableProperty] private LessonsView? lessonsPage;
    [ObservableProperty] private string? lessonsMode;
    [ObservableProperty] private Guid? lessonsLens;
    [ObservableProperty] private IReadOnlyList<LessonItem>? lessonsSuggested;
    [ObservableProperty] private IReadOnlyList<LessonItem>? lessonsShown;
    [ObservableProperty] private IReadOnlyList<LessonItem>? lessonsDurable;
    [ObservableProperty] private IReadOnlyList<LessonItem>? lessonsEvolved;
    [ObservableProperty] private IReadOnlyList<ThreadChip>? lessonsLensThreads;
    [ObservableProperty] private string? newLesson;
    [ObservableProperty] private string? newLessonKind;
    [ObservableProperty] private IReadOnlyList<PickThread>? newLessonThreads;

    private LifeRows? _life;
    /// <summary>
    /// Lantern counts keyed by Guid; null until they have been read.
    /// </summary>
    private Dictionary<Guid, int>? _lanterns;
    /// <summary>
    /// Tells "not read yet" apart from "read and empty", since _life can be null in both cases.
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

    [ObservableProperty] private string questionText = "";

    // The Master Timeline.
    [ObservableProperty] private TimelineData? timelinePage;

    [ObservableProperty] private string? timelineThreadKey;
    [ObservableProperty] private string? timelinePersonKey;
    [ObservableProperty] private bool timelineHistory;
    [ObservableProperty] private bool timelineArcView;
    [ObservableProperty] private IReadOnlyList<LegacyChoice>? timelineThreadChoices;
    [ObservableProperty] private IReadOnlyList<LegacyChoice>? timelinePersonChoices;
    [ObservableProperty] private string? timelineHeading;
    [ObservableProperty] private string? timelineMomentsHeading;
    [ObservableProperty] private IReadOnlyList<RiverThread>? riverThreads;
    [ObservableProperty] private IReadOnlyList<RiverYear>? riverYears;
    [ObservableProperty] private IReadOnlyList<RiverLabel>? riverLabels;
    [ObservableProperty] private IReadOnlyList<RiverPeriod>? riverPeriods;
    [ObservableProperty] private IReadOnlyList<RiverMark>? riverMarks;
    [ObservableProperty] private IReadOnlyList<RiverDense>? riverDense;
    [ObservableProperty] private IReadOnlyList<string>? timelineMoments;
    [ObservableProperty] private IReadOnlyList<string>? timelineWorld;
    [ObservableProperty] private IReadOnlyList<string>? timelineArc;
    [ObservableProperty] private double riverWidth;
    [ObservableProperty] private double riverHeight;
    [ObservableProperty] private double riverTop;
    [ObservableProperty] private double riverLength;
    /// <summary>
    /// Set while the river timeline is being drawn, so a drawing is not started again from within
    /// itself.
    /// </summary>
    private bool _drawingTimeline;

    // --- RECORDING --------------------------------------------------------
    [ObservableProperty][NotifyPropertyChangedFor(nameof(TellSaid))] private bool isRecording;
    [ObservableProperty] private string? recordingSaid;
    [ObservableProperty] private double recordingLevel;
    [ObservableProperty] private string? voiceProblem;
    [ObservableProperty] private bool writingDown;
    private readonly Recorder _recorder;
    private readonly MediaPlayer _player;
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
    private readonly HashSet<string> _writingDown;

    /// <summary>
    /// The most items laid on the table at one time. HasMoreOnTable shows when more are left over.
    /// </summary>
    public const int TableAtATime = 120;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsKnotShown))][NotifyPropertyChangedFor(nameof(IsTableOpen))] private MomentItem? tableMoment;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowAll))] private bool oneAtATime;
    [ObservableProperty] private bool hasMoreOnTable;
    [ObservableProperty] private int slot;
    [ObservableProperty] private string? lookingAt;
    [ObservableProperty] private ImageSource? bigImage;
    [ObservableProperty] private string? lookingName;
    [ObservableProperty] private string? lookingWhen;
    [ObservableProperty] private string? lookingNot;
    [ObservableProperty] private string? lookingState;
    [ObservableProperty] private string? position;
    [ObservableProperty] private string? repeatsSaid;
    [ObservableProperty] private bool hasSlotStrip;
    [ObservableProperty] private bool atEnd;
    [ObservableProperty] private string? endSaid;
    [ObservableProperty] private string? pickUpSaid;
    [ObservableProperty] private MomentItem? nextMoment;
    [ObservableProperty] private bool canUndo;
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

    [ObservableProperty] private bool _lookAgainPart;

    [ObservableProperty] private string? _lookAgainWaits;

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
    public const string MapUnderWay = "under-way";

    [ObservableProperty] private string? mapAt;
    [ObservableProperty] private string? mapFilterPlace;
    [ObservableProperty] private string? mapFilterEra;
    [ObservableProperty] private string? mapFilterType;
    [ObservableProperty] private bool mapNewest;
    [ObservableProperty] private IReadOnlyList<MapLink>? mapCrumbs;
    [ObservableProperty] private IReadOnlyList<MapSection>? mapSections;
    [ObservableProperty] private string? mapLeadNote;
    [ObservableProperty] private string? mapListHeading;
    [ObservableProperty] private string? mapListCount;
    [ObservableProperty] private IReadOnlyList<MapFilterRow>? mapFilterRows;
    [ObservableProperty] private bool mapFiltered;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsMapFindShown))] private IReadOnlyList<MapLink>? mapFound;
    [ObservableProperty] private string? mapFind;
    [ObservableProperty] private string? mapSuggestTitle;
    [ObservableProperty] private bool mapSuggestPattern;
    [ObservableProperty] private string? mapSuggestWhy;
    [ObservableProperty] private bool mapSuggestPatternsOnly;
    [ObservableProperty] private string? mapSuggestHint;
    private string? _mapTitle;
    /// <summary>
    /// Set while the map is loading, so a second load does not overlap the first.
    /// </summary>
    private bool _mapLoading;

    // --- THREAD MODES: navigator and pilot -----------------------------
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ThreadAdventurer), nameof(ThreadNavigator), nameof(ThreadPilot))]
    private string? _threadMode;
    [ObservableProperty] private string? _navStepText;
    [ObservableProperty] private LegacyChoice? _navRestsOn;
    [ObservableProperty] private string? _navLessonText;
    [ObservableProperty] private string? _navLessonKind;
    [ObservableProperty] private NavigatorView? _navigator;
    /// <summary>
    /// Navigator drafts kept under a string key, so text already typed survives switching to a
    /// different step.
    /// </summary>
    private readonly Dictionary<string, string> _navDrafts;
    [ObservableProperty] private PilotView? _pilot;
    [ObservableProperty] private string? _pilotKind;
    [ObservableProperty] private LegacyChoice? _pilotOther;
    [ObservableProperty] private string? _pilotOtherName;
    [ObservableProperty] private string? _pilotNote;
    [ObservableProperty] private bool _pilotInherited;
    [ObservableProperty] private string? _pilotCameFrom;
    [ObservableProperty] private string? _pilotPassedText;
    /// <summary>
    /// The thread the pilot form belongs to; null while none is.
    /// </summary>
    private Guid? _pilotFor;

    // --- PLACEMENT ----------------------------------------------------------
    [ObservableProperty] private IReadOnlyList<MapLink>? placementCrumbs;
    [ObservableProperty] private IReadOnlyList<MapLink>? placementTags;
    [ObservableProperty] private string? placementNotPlaced;
    [ObservableProperty] private Town? placementTown;
    [ObservableProperty] private string? placementShownAt;
    [ObservableProperty] private bool placementFormOpen;
    [ObservableProperty] private string? placementOpen;
    [ObservableProperty] private string? placementChooseBranch;
    [ObservableProperty] private IReadOnlyList<LegacyChoice>? placeBranchChoices;
    [ObservableProperty] private IReadOnlyList<LegacyChoice>? placeOtherChoices;
    [ObservableProperty] private string? placeBranch;
    [ObservableProperty] private string? placeBranch2;
    [ObservableProperty] private string? placeBranch3;
    [ObservableProperty] private string? placePlace;
    [ObservableProperty] private string? placeFrom;
    [ObservableProperty] private string? placeTo;
    [ObservableProperty] private string? placeType;
    private Guid? _placementFor;
    /// <summary>
    /// Static, so the towns gazetteer is loaded once for every instance, and later callers wait on
    /// the same task.
    /// </summary>
    private static Task<Gazetteer>? _townsLoading;

    // --- PROPOSE ------------------------------------------------------------
    public const string ProposeMode = "propose";
    [ObservableProperty] private string? proposeTitle;
    [ObservableProperty] private string? proposeWorld;
    [ObservableProperty] private string? proposeAbout;
    [ObservableProperty] private bool proposeFound;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasProposeFrom), nameof(ProposeFromTitle),
        nameof(ProposeFromUnder), nameof(ProposeFromTarget), nameof(ProposeTitlePlaceholder))]
    private LegacySuggestion? proposeFrom;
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
    [ObservableProperty] private bool publishOpen;
    [ObservableProperty] private bool publicationPart;
    [ObservableProperty] private string? publicationHeading;
    [ObservableProperty] private IReadOnlyList<string>? publicationLines;
    [ObservableProperty] private IReadOnlyList<PublishLight>? publishLights;
    [ObservableProperty] private string? publicationOpensIt;
    [ObservableProperty] private string? publicationGo;
    [ObservableProperty] private string? publicationFounderReviews;
    [ObservableProperty] private string? publishKicker;
    [ObservableProperty] private string? publishLead;
    [ObservableProperty] private string? publishNotFounder;
    [ObservableProperty] private IReadOnlyList<PublishAreaItem>? publishAreas;
    [ObservableProperty] private string? publishReadyHeading;
    [ObservableProperty] private string? publishReadySays;
    [ObservableProperty] private string? publishButton;
    [ObservableProperty] private bool publishCanPublish;
    [ObservableProperty] private bool publishFounder;
    [ObservableProperty] private string? publishSummaryDraft;
    [ObservableProperty] private string? publishModel;
    /// <summary>
    /// Which publish areas are ticked, keyed by name. _publishFor records which item these ticks
    /// belong to.
    /// </summary>
    private readonly Dictionary<string, bool> _publishTicks;
    private Guid? _publishFor;

    // --- RECORD -------------------------------------------------------------
    [ObservableProperty] private string? recordType;
    [ObservableProperty] private string? recordText;
    [ObservableProperty] private string? recordSourceUrl;
    [ObservableProperty] private string? recordSaid;
    [ObservableProperty] private bool recording;

    /// <summary>
    /// Lets only one sync run at a time; a sync that starts later waits for the one already
    /// running.
    /// </summary>
    private readonly SemaphoreSlim _syncing;
    /// <summary>
    /// Ids to open once the connection comes back.
    /// </summary>
    private readonly HashSet<Guid> _openWhenBack;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsRelinking), nameof(LinkHeading),
        nameof(LinkActionText), nameof(ChoosesThread))]
    private Guid? relinkItem;
    [ObservableProperty] private string? selectQuery;
    [ObservableProperty] private string? selectFilter;
    [ObservableProperty] private string? selectEmpty;

    // --- SETTINGS -----------------------------------------------------------
    private LegacySettings? _settingsSynced;
    [ObservableProperty] private LegacySettings? _accountSettings;
    [ObservableProperty] private string? _settingsSaid;
    [ObservableProperty] private string? _setName;
    [ObservableProperty] private string? _setBirthYear;
    [ObservableProperty] private string? _setRegion;
    [ObservableProperty] private string? _setPronouns;
    [ObservableProperty] private string? _setBiography;
    [ObservableProperty] private string? _inviteName;
    [ObservableProperty] private string? _inviteEmail;
    [ObservableProperty] private string? _inviteCircle;
    [ObservableProperty] private string? _publicHandle;
    [ObservableProperty] private string? _twoStepCode;
    [ObservableProperty] private ImageSource? _twoStepQr;
    [ObservableProperty] private string? _twoStepKey;
    /// <summary>
    /// TwoStepAsking depends on this flag, so it is raised again when the flag changes.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(TwoStepAsking))] private bool _twoStepSettingUp;
    /// <summary>
    /// HasRecoveryCodes and RecoveryCodesText come from this list, which stays null until codes are
    /// issued.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasRecoveryCodes), nameof(RecoveryCodesText))]
    private IReadOnlyList<string>? _recoveryCodes;
    [ObservableProperty] private bool _accountBusy;

    // --- SHARED PAGE --------------------------------------------------------
    private LegacyShared? _sharedSynced;
    [ObservableProperty] private LegacySharedPage? sharedPage;
    [ObservableProperty] private string? sharedPageDescription;
    [ObservableProperty] private string? sharedPageLit;
    [ObservableProperty] private IReadOnlyList<string>? sharedPageSteps;
    [ObservableProperty] private IReadOnlyList<LegacyFact>? sharedPageMeaning;
    [ObservableProperty] private IReadOnlyList<SharedGatheredItem>? sharedPageGathered;
    [ObservableProperty] private IReadOnlyList<string>? sharedPageLessons;
    [ObservableProperty] private IReadOnlyList<string>? sharedPagePlaces;
    [ObservableProperty] private string? sharedLightSays;
    [ObservableProperty] private string? sharedYouLit;
    [ObservableProperty] private string? sharedSinceQuiet;
    [ObservableProperty] private IReadOnlyList<string>? sharedSince;
    [ObservableProperty] private string? sharedHeldSaid;
    [ObservableProperty] private bool canLightShared;
    [ObservableProperty] private IReadOnlyList<LegacyChoice>? sharedLightCounts;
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

    // --- MOMENTS ------------------------------------------------------------
    public const int MomentsAtATime = 12;
    [ObservableProperty] private bool hasMoreMoments;
    [ObservableProperty] private string? momentsSaid;
    private readonly PictureEye _eye;
    private IReadOnlyList<Moment>? _moments;
    private int _momentsShown;
    private Gazetteer? _towns;

    // --- READING AND SYNC ---------------------------------------------------
    [ObservableProperty] private bool reading;
    [ObservableProperty] private string? syncProgress;
    [ObservableProperty] private string? syncSaid;
    [ObservableProperty] private IReadOnlyList<string>? syncCounts;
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
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasThreadPage), nameof(ThreadAdventurer),
        nameof(ThreadNavigator), nameof(ThreadPilot))]
    private LegacyThreadPage? threadPage;
    [ObservableProperty] private string? threadSaid;
    [ObservableProperty] private string? threadNotHere;
    [ObservableProperty] private string? threadTemperature;
    [ObservableProperty] private bool threadBusy;
    [ObservableProperty] private string? gatherKind;
    [ObservableProperty] private string? gatherWhen;
    [ObservableProperty] private string? gatherTitle;
    [ObservableProperty] private string? gatherBody;
    [ObservableProperty] private string? gatherPeople;
    [ObservableProperty] private string? gatherPlaces;
    [ObservableProperty] private string? gatherUrl;
    [ObservableProperty] private string? personName;
    [ObservableProperty] private string? personRelation;
    [ObservableProperty] private bool personGone;
    [ObservableProperty] private string? placeName;
    [ObservableProperty] private string? placeYears;
}
