using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Sources;
using Pelnevik.Legacy.Sorting;
using Pelnevik.Legacy.Chart;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    // Starts a theme under the given name, then shows it: the thread with
    // the new id, or failing that the one whose name matches.
    [RelayCommand]
    private void MakeTheme(string? theme)
    {
        var uid = Guid.NewGuid();
        var said = Build("theme", new() {
            New = uid,
            Name = theme
        });
        // A null or failed answer leaves the panel and focus as they were and tells nothing.
        if (said is null || !said.Ok) return;
        // Build may file the theme under a different id, so the thread is also looked up by its
        // cleaned name, ignoring case.
        var t = _life.Threads.FirstOrDefault(t => t.Id == uid)
             ?? _life.Threads.FirstOrDefault(t => string.Equals(
                    t.Name, LifeNames.CleanName(theme), StringComparison.OrdinalIgnoreCase));
        if (t is null) return;
        Panel = Panel.None;
        Focus(t.Id);
        Tell(said.Said);
    }

    // The five answers that were written, one to a line, go to Build as a
    // legacy letter; once it is kept the boxes are cleared.
    [RelayCommand]
    private void KeepLegacyLetter()
    {
        // Blank answers are left out and the rest trimmed, so the letter holds no empty lines.
        var words = string.Join("\n", new[] { Thing1, Thing2, Thing3, Thing4, Thing5 }
                                          .Where(t => !string.IsNullOrWhiteSpace(t))
                                          .Select(t => t.Trim()));
        var said = Build("legacy-letter", new() { New = Guid.NewGuid(), Body = words });
        // The boxes are cleared only when Build reports success, so a failed keep loses nothing
        // that was written.
        if (said is not null && said.Ok) (Thing1, Thing2, Thing3, Thing4, Thing5) = ("", "", "", "", "");
    }


    private CaptionContext CaptionPlaces =>
        new(_towns, Journey?.Places ?? Array.Empty<LegacyEntity>());

    // The words last written down from what was said about the photo at this path.
    private string? SpokenWords(string path) =>
        Spoken.LatestWords(_store.Recordings().GetValueOrDefault(path, []));

    // Fills the caption box for a photo of the open moment. Showing a
    // caption never writes it down.
    private void ShowCaption(IndexedFile file)
    {
        var m = TableMoment;
        if (m is null) return;
        var kept = _store.Captions();
        // A photo's own caption comes first, then the moment's kept caption, then a draft from
        // places and spoken words, as Captions.Of decides.
        var s = Captions.Of(file, kept, Captions.MomentCaption(m.Moment, kept),
                                  CaptionPlaces, SpokenWords(file.Path));
        // The flag is up while the box is filled from code, so the write is not taken as typing;
        // it must drop again before the person types.
        _settingCaption = true;
        CaptionText = s.Text;
        _settingCaption = false;
        _captionTyped = false;
        // A caption that came from an explainer or from spoken words counts as not yet kept, so
        // the box shows as unkept until the person keeps it.
        _captionKeptText = s.Source is CaptionSource.Drafted or CaptionSource.Spoken ? "" : s.Text;
        CaptionSaid = s.Said;
        CaptionUnkept = CaptionText.Trim() != _captionKeptText;
        HasOwnCaption = s.Source == CaptionSource.Yours;
        var moment = Captions.MomentCaption(m.Moment, kept);
        TakeCaptionBackSaid = moment is { Length: > 0 }
            ? "Use the moment's caption instead" : "Take my caption back";
    }

    [RelayCommand]
    private void KeepCaption()
    {
        var m = TableMoment; var path = LookingAt;
        if (m is null || path is null) return;
        var kept = _store.Captions();
        _store.Caption(Captions.GivePhoto(path, CaptionText,
            Captions.MomentCaption(m.Moment, kept)));
        _captionTyped = false;
        RefreshCaption();
    }

    [RelayCommand]
    private void TakeCaptionBack()
    {
        var m = TableMoment; var path = LookingAt;
        if (m is null || path is null) return;
        _store.Caption(Captions.GivePhoto(path, "",
            Captions.MomentCaption(m.Moment, _store.Captions())));
        _captionTyped = false;
        RefreshCaption();
    }

    // The caption box follows the photo on screen, or the repeat of it
    // that is being looked at.
    private void RefreshCaption()
    {
        if (CurrentPhoto is not { } p || LookingAt is not { } path) return;
        // When the path matches no repeat, the main photo's file is shown instead.
        ShowCaption(path == p.Path
            ? p.File : p.Repeats.FirstOrDefault(r => r.Path == path) ?? p.File);
        RefreshTableCaptions();
    }

    // Keeps what was typed in the caption box under the photo being looked
    // at, when it differs from what was already kept.
    private void KeepTypedCaption()
    {
        // Only typed words are kept; a caption that was only shown is never written down here.
        if (!_captionTyped || TableMoment is not { } m || LookingAt is not { } path) return;
        // The flag is cleared before the compare, so a second call for the same typing never
        // writes twice.
        _captionTyped = false;
        // Typing that ends at the kept text again writes nothing, so moving between photos does
        // not rewrite unchanged captions.
        if (CaptionText.Trim() == _captionKeptText) return;
        _store.Caption(Captions.GivePhoto(path, CaptionText,
            Captions.MomentCaption(m.Moment, _store.Captions())));
    }

    // The moment's caption box: its kept caption, or a draft made from when
    // and where its photos were taken.
    private void ShowMomentCaption()
    {
        var m = TableMoment;
        if (m is null) return;
        var kept = _store.Captions();
        var moment = Captions.MomentCaption(m.Moment, kept);
        _settingCaption = true;
        MomentCaptionText = moment ?? Captions.ForMoment(m.Moment, CaptionPlaces);
        _settingCaption = false;
        _momentCaptionTyped = false;
        // With no kept caption the kept text is empty, so a draft shows as unkept until it is
        // kept.
        _momentCaptionKeptText = moment ?? "";
        MomentCaptionUnkept = MomentCaptionText.Trim() != _momentCaptionKeptText;
        MomentCaptionSaid = moment is not null
            ? "Given to every photo here without a caption of its own."
            : MomentCaptionText.Length == 0
                ? "Nothing says when or where these were taken. A caption written here goes on every photo of the moment."
                : "Drafted from when and where these were taken, and the names in them. Keep it to give it to every photo here without a caption of its own.";
        // Only a kept moment caption goes onto the moment; a draft stays in the box and is not
        // given to its photos.
        m.Caption = moment;
    }

    [RelayCommand]
    private void KeepMomentCaption()
    {
        if (TableMoment is not { } m) return;
        _store.Caption(Captions.GiveMoment(m.Moment, MomentCaptionText, _store.Captions()));
        _momentCaptionTyped = false;
        ShowMomentCaption();
        // Any photo without a caption of its own shows what the moment now
        // says; a photo's own words stay.
        if (OneAtATime && !AtEnd) RefreshCaption(); else RefreshTableCaptions();
    }

    // Type, then keep, as the per-photo caption box does: by the time you
    // move on or turn the page the words are already a moment's caption.
    private void KeepTypedMomentCaption()
    {
        if (!_momentCaptionTyped || TableMoment is not { } m) return;
        _momentCaptionTyped = false;
        // Only a real change becomes the moment's caption; untouched or drafted words that were
        // never edited are not kept.
        if (MomentCaptionText.Trim() == _momentCaptionKeptText) return;
        _store.Caption(Captions.GiveMoment(m.Moment, MomentCaptionText, _store.Captions()));
    }
    // Every chip in the table and in one-at-a-time follows this, so a
    // change of moment caption lands wherever those photos are showing,
    // without reloading and without putting the grid back at the top.
    private void RefreshTableCaptions()
    {
        // With no moment open or no photos in the table there is nothing to redo.
        if (TableMoment is not { } m || TablePhotos.Count == 0) return;
        var kept = _store.Captions();
        var moment = Captions.MomentCaption(m.Moment, kept);
        var said = _store.Recordings();
        foreach (var p in TablePhotos)
        {
            var s = Captions.Of(p.Photo.File, kept, moment, CaptionPlaces,
                                Spoken.LatestWords(said.GetValueOrDefault(p.Path, [])));
            // Explainer text and empty captions show no chip on the photo.
            p.Caption = s.Source == CaptionSource.Drafted || s.Text.Length == 0 ? null : s.Text;
        }
    }

    /// <summary>
    /// The slider year is rounded to a whole year and shown only when a single year is picked and
    /// there are years.
    /// </summary>
    public int? ChartYearShown => ChartOneYear && HasChartYears
        ? (int?)Math.Round(ChartYear) : null;

    // The bar is full-width so a title past one line isn't clipped, and
    // steps in with the letters.
    public Thickness ChartBarMargin => new(CanvasLeft + 36, 0, CanvasRight + 36, 14);

    private void UpdateChart()
    {
        var places = Pelnevik.Legacy.Chart.ChartPlaces.From(Journey);
        var placed = Journey?.Places.Count ?? 0;
        // Places the chart cannot place are counted apart; for 5 places with 3 on the chart it
        // reads "3 of your 5 places are on the chart."
        ChartSummary =
            placed is 0 ? "No places in your Journey yet."
          : places.Count != placed
                ? $"{places.Count} of your {placed} places are on the chart. " +
                  $"Your PC can find where the {(placed - places.Count is 1 ? "other one is" : "others are")}."
          : placed is 1 ? "Your one place is on the chart."
                : $"All {placed} of your places are on the chart.";
        // With no dated places there is no year range, and the year slider is hidden.
        if (Pelnevik.Legacy.Chart.ChartPlaces.Years(places) is (var first, var last))
        {
            ChartYearFrom = first;
            ChartYearTo = last;
            // A year outside the new range goes back to the first year, so the slider is never
            // left past either end.
            if (ChartYear < first || ChartYear > last) ChartYear = first;
            HasChartYears = true;
        }
        else
        {
            HasChartYears = false;
        }
        OnPropertyChanged(nameof(ChartYearShown));
    }

    // Whether the charts page is open; setting it opens or closes it.
    public bool IsChartsOpen
    {
        get => Panel == Panel.Charts;
        // Closing sets the panel to none only in the sense Open gives its second argument, the
        // panel being closed.
        set => Open(value ? Panel.Charts : Panel.None, Panel.Charts);
    }

    // Headings on the worlds page and the shared list.
    public string WorldUnderWayHeading => "Journeys under way";
    public string WorldGatheringHeading => "Charted, gathering support";
    public string WorldReachingInHeading => "Reaching in from other Worlds";
    public string WorldChartsHeading => "On the charts";
    public string WorldOthersHeading => "The other Worlds";
    public string SharedSentHeading => "What you added to others' threads";

    public bool IsChartsList => ChartsShow == ChartsMode;
    public bool IsJourneyList => ChartsShow is ChartsMode or UnderWayMode or GatheringMode;
    public bool IsUnderWay => ChartsShow == UnderWayMode;
    public bool IsGathering => ChartsShow == GatheringMode;
    public bool IsWorldsAll => ChartsShow == WorldsMode && WorldsKey is null;
    public bool IsWorldPage => ChartsShow == WorldsMode && WorldsKey is not null;
    public bool IsSharedList => ChartsShow == SharedMode && SharedPage is null;
    public bool IsChartList => ChartJourney is null;
    public bool IsChartJourney => ChartJourney is not null;

    // Selecting and the charts are exploring; every other panel is building.
    public bool IsExploreActivity => Panel is Panel.Select or Panel.Charts;

    // "here" beside the activity in use, null beside the other one.
    public string? ExploreHere => IsExploreActivity ? "here" : null;
    public string? BuildHere => IsExploreActivity ? null : "here";

    // The charts page's switches: each reads whether its list is showing,
    // and setting it shows that list.
    public bool IsWorldsShown { get => Panel == Panel.Charts && ChartsShow == WorldsMode; set { ShowWorlds(null); OnPropertyChanged(nameof(IsWorldsShown)); } }
    public bool IsChartedShown { get => Panel == Panel.Charts && ChartsShow == ChartsMode; set { ShowCharted(); OnPropertyChanged(nameof(IsChartedShown)); } }
    public bool IsExpeditionsShown { get => Panel == Panel.Charts && ChartsShow is UnderWayMode or GatheringMode; set { ShowUnderWay(); OnPropertyChanged(nameof(IsExpeditionsShown)); } }

    // Tells the view that every explore flag may have changed.
    private void ExploreChanged() { foreach (var f in ExploreFlags) OnPropertyChanged(f); }

    // Words on a journey's page.
    public string JourneyPromise => "There is more to your story than you currently know.";

    public string JourneySevenHeading => "The seven Worlds";
    public string JourneyLanternsHeading => "Lanterns";
    public string JourneyLanternsSay => "A Lantern is not a vote and not a promise to do the work: it says someone wants this story to go on, and it stays lit.";

    public string JourneySeekingHeading => "Seeking a Founder";
    public string JourneySeekingSays => "The person who finds something worth exploring is often not the one who can do the work. A Founder says: I will begin this journey. Then others can contribute their threads, and anyone can fund it to make it an Expedition.";
    public string JourneyBecomeFounder => "Become its Founder";
    public string JourneyLightFor => "A word for its leadership (optional)";
    public string JourneyAnonymous => "Don't name me to its leadership";

    public string ChartsBack => ChartsShow switch
    {
        ChartsMode => "Back to the charts",
        UnderWayMode => "Back to Expeditions under way",
        GatheringMode => "Back to Expeditions gathering support",
        MapMode => MapBack,
        _ => "Back to " + (Pelnevik.Domain.Worlds.Of(WorldsKey) is { } w ? w.Name : "the seven Worlds"),
    };

    /// <summary>
    /// Charted clears every filter first, so it always opens on the whole list.
    /// </summary>
    [RelayCommand] private void ShowCharted() { ChartsWorld = null; ChartsSeeking = ChartsPublished = false; ShowCharts(ChartsMode); }
    [RelayCommand] private void ShowUnderWay() => ShowCharts(UnderWayMode);
    [RelayCommand] private void ShowGathering() => ShowCharts(GatheringMode);
    /// <summary>
    /// An unknown key gives null, which opens the list of all Worlds.
    /// </summary>
    [RelayCommand] private void ShowWorlds(string? key) { WorldsKey = Pelnevik.Domain.Worlds.Of(key)?.Key; ShowCharts(WorldsMode); }
    [RelayCommand] private void ShowShared() => ShowCharts(SharedMode);

    // A place on a World's own page: "What you care about" and "Economy"
    // lead to these lists, filtered the way the filter row above them would.
    [RelayCommand] private void ShowChartedIn(string? key) { ChartsWorld = Pelnevik.Domain.Worlds.Of(key)?.Key; ChartsSeeking = ChartsPublished = false; ShowCharts(ChartsMode); }

    // Opening the charts page lands it at the top of the list even when it
    // already holds a journey's page (its back button said "the charts" then,
    // while the page underneath still held the journey).
    private void ShowCharts(string mode, bool keepSharedPage = false)
    {
        // This is read before ShowBuild changes the panel; only a page already open is reloaded
        // here.
        var wasOpen = Panel == Panel.Charts;
        ChartsShow = mode;
        ChartJourney = null;
        // The shared page is dropped unless the caller asks to keep it, so another list never
        // opens inside a shared page.
        if (!keepSharedPage) SharedPage = null;
        ShowBuild(Panel.Charts);
        if (wasOpen) LoadCharts();
    }

    [RelayCommand]
    private void ChartsFilter(string? key)
    {
        // Seeking and published each toggle and exclude each other; a World key toggles that
        // World, and all clears everything.
        if (key is null or "all") { ChartsWorld = null; ChartsSeeking = ChartsPublished = false; }
        else if (key == "seeking") { ChartsSeeking = !ChartsSeeking; ChartsPublished = false; }
        else if (key == "published") { ChartsPublished = !ChartsPublished; ChartsSeeking = false; }
        else ChartsWorld = ChartsWorld == key ? null : key;
        LoadCharts();
    }

    // Opens a journey's page from the copy of the charts held here.
    [RelayCommand]
    private void OpenChartJourney(Guid id)
    {
        // An id missing from the copy leaves no journey open, and the list shows again.
        ChartJourney = Charts?.Journeys.FirstOrDefault(j => j.Id == id);
        PublishOpen = false;
        BuildSaid = "";
        JourneyLightNote = "";
        JourneyLightAnonymous = false;
        LoadCharts();
    }

    [RelayCommand]
    private void ChartsBackToList()
    {
        ChartJourney = null;
        BuildSaid = "";
        LoadCharts();
    }

    // Fills the charts page from the copy of the charts this device holds;
    // with no copy yet it says so and shows no lists.
    private void LoadCharts()
    {
        // The back label depends on the mode and World, so it is raised on every load.
        OnPropertyChanged(nameof(ChartsBack));
        ChartsKicker = ""; ChartsEmpty = ChartsFull = "";
        ChartFilters = Array.Empty<ChartFilter>();
        // The shared list and the propose page are filled without the copy check, since they have
        // loads of their own.
        if (ChartsShow == SharedMode) { LoadShared(); return; }
        if (ChartsShow == ProposeMode)
        {
            ListNotHere = Charts is null ? LifeArrives : "";
            LoadPropose();
            return;
        }
        if (Charts is not { } copy)
        {
            ListNotHere = LifeArrives;
            ChartCards = Array.Empty<ChartCard>();
            WorldDoors = Array.Empty<WorldDoorItem>();
            MapSections = Array.Empty<MapSection>();
            return;
        }
        ListNotHere = "";
        // An open journey's page: refresh it from this copy, so a refresh
        // of the charts keeps the page rather than stepping back.
        if (ChartJourney is { } open)
        {
            // A journey no longer in the copy falls through to the list for the current mode.
            ChartJourney = copy.Journeys.FirstOrDefault(j => j.Id == open.Id);
            if (ChartJourney is { } page) { LoadJourneyPage(page); return; }
        }
        if (ChartsShow == WorldsMode) { LoadWorlds(copy); return; }
        if (ChartsShow == MapMode) { LoadMap(copy); return; }
        var world = Pelnevik.Domain.Worlds.Of(ChartsWorld);
        if (ChartsShow == ChartsMode)
        {
            ChartsHeading = ChartsSeeking ? "Seeking a Founder"
                          : ChartsPublished ? "Published"
                          : world is null ? "On the charts" : Pelnevik.Domain.ExploreRules.ChartedIn(world.Name);
            ChartsLead = "Every journey here was charted by a Lantern: someone wanted its story to go on. It stays for good. " +
                "Anyone can support it, follow it, or take responsibility for it as its Founder. Charted is not published: " +
                "until its Founder publishes a journey, what it holds is seen by the people building it. Published ones are open to the world, and still being built.";
            IReadOnlyList<LegacyChartJourney> shown =
                Pelnevik.Domain.ExploreLists.Charts(copy.Journeys, LocalCharts.Dates, world?.Key, ChartsSeeking, ChartsPublished);
            ChartCards = shown.Select(j => new ChartCard(j, false)).ToList();
            ChartsEmpty = shown.Count > 0 ? "" : ChartsPublished
                ? "Nothing here is published yet. A journey's Founder publishes it when it is ready to be open to the world."
                : "Nothing is charted here yet.";
            // Exactly 200 cards is taken as the list having been cut to the newest, and a note
            // says so.
            ChartsFull = shown.Count == Pelnevik.Domain.ExploreLists.ChartsShown ? Pelnevik.Domain.ExploreLists.NewestShown(Pelnevik.Domain.ExploreLists.ChartsShown) : "";
            var every = world is null && !ChartsSeeking && !ChartsPublished;
            ChartFilters = new[] {
                new ChartFilter("all", "All", every),
                new ChartFilter("seeking", "Seeking a Founder", ChartsSeeking),
                new ChartFilter("published", "Published", ChartsPublished)
            }.Concat(Pelnevik.Domain.Worlds.All.Select(w => new ChartFilter(w.Key, w.Name,
                world?.Key == w.Key))).ToList();
            return;
        }
        // Any mode not handled above is taken as under way unless it is gathering.
        bool gathering = ChartsShow == GatheringMode;
        ChartsHeading = gathering ? "Expeditions gathering support" : "Expeditions under way";
        ChartsLead = gathering
            ? "Charted journeys: some seeking a Founder, some waiting to be funded. A Lantern says someone wants one to go on; it never costs money and never signs you up for the work."
            : "Expeditions someone has begun: the threads people contribute are being read, and what they hold put back together.";
        IReadOnlyList<LegacyChartJourney> asked = gathering
            ? Pelnevik.Domain.ExploreLists.Gathering(copy.Journeys, LocalCharts.Dates)
            : Pelnevik.Domain.ExploreLists.UnderWay(copy.Journeys, LocalCharts.Dates);
        ChartCards = asked.Select(j => new ChartCard(j, true)).ToList();
        ChartsEmpty = asked.Count > 0 ? "" : gathering
            ? "No Expedition is gathering support yet."
            : "No Expedition is under way yet. One is under way once someone begins it.";
        // Expedition lists are held to 100, so exactly 100 shows the same newest-only note.
        ChartsFull = asked.Count == Pelnevik.Domain.ExploreLists.BrowseShown ? Pelnevik.Domain.ExploreLists.NewestShown(Pelnevik.Domain.ExploreLists.BrowseShown) : "";
    }

    // Fills one journey's page from the copy of the charts: its heading, facts,
    // Worlds and Lanterns, then what it holds and the parts read beside it.
    private void LoadJourneyPage(LegacyChartJourney j)
    {
        var world = Pelnevik.Domain.Worlds.NameOf(j.World);
        bool published = j.PublishedAt is not null;
        JourneyPageKicker = ExploreRules.Kicker(j.State, j.Number, published, world);
        JourneyPageTitle = j.Title;
        JourneyPageAbout = NonBlank(j.About);
        ChartsKicker = JourneyPageKicker;
        ChartsHeading = j.Title;
        ChartsLead = JourneyPageAbout ?? "";
        // A journey in a state with no Founder is seeking one, so it names none.
        JourneyPageFacts = [
            new LegacyFact("Founder", JourneyStates.HasFounder(j.State) ? j.Founder : ExploreRules.SeekingHeading),
            .. j.Stewards.Count > 0 ? new[] { new LegacyFact("Stewards", string.Join(", ", j.Stewards)) } : [],
            new LegacyFact("Contributors", j.Contributors.ToString("N0")),
            .. JourneyStates.Contributions(j.ContributionModel) is { Length: > 0 } model
                ? new[] { new LegacyFact("Contributions", model) } : []];
        JourneyPageCharted = ExploreRules.ChartedLine(j.ChartedAt.ToLocalTime(), NonBlank(j.Commissioner)!,
            j.ActivatedAt?.ToLocalTime(), j.PublishedAt?.ToLocalTime(), j.Followers);
        // The Worlds of the journeys it is related to, each named once; a related journey missing
        // from this copy is left out.
        JourneyPageRelated = ExploreRules.RelatedTo([.. (j.Related ?? [])
            .Select(id => Charts?.Journeys.FirstOrDefault(o => o.Id == id)).OfType<LegacyChartJourney>()
            .Select(o => Pelnevik.Domain.Worlds.NameOf(o.World)).Distinct()]);
        JourneyPageFollowing = j.Following;
        JourneyPageFollow = j.Following ? ExploreRules.Following : ExploreRules.Follow;
        // Uses holds one count of threads for each World, in the Worlds' own order; a World past
        // the end of it has none.
        JourneyPageUses = [.. Pelnevik.Domain.Worlds.All.Select((w, i) => new JourneyUse(w.Name, j.Uses.ElementAtOrDefault(i)))];
        JourneyPageLit = LanternRules.Lit(j.Supporters);
        JourneyPageSeeking = j.State == JourneyStates.Charted;
        JourneyPageGathering = j.State != JourneyStates.Active;
        var held = LanternLog?.Held ?? 0;
        JourneyPageHeld = LanternRules.Held(held);
        // Lighting needs both a lantern log and at least one lantern held, as on a shared page.
        CanLightJourney = LanternLog is not null && held > 0;
        JourneyLightCounts = Same(JourneyLightCounts,
            LanternRules.CountChoices(held).Select(n => new LegacyChoice(n.ToString(), LanternRules.Count(n))).ToList());
        // The chosen count must be one of the offered choices; otherwise the first is taken, or
        // none when none are offered.
        if (JourneyLightCounts.All(c => c.Key != JourneyLightCountKey)) JourneyLightCountKey = JourneyLightCounts.FirstOrDefault()?.Key;
        LoadHolds(j);
    }
}
