/*
 * Runs the photo table of a moment, opening of links, Look again, and the Life Charts map. The
 * table shows a moment's photos in batches, and keep or skip choices go through Change and are
 * then read back from _store. OpenLink can park a link in _pendingLink and _linkAfterSync until a
 * sync makes its target known; OpenWaitingLink then opens it again. The map rebuilds from its
 * route key in MapAt, while _mapLoading holds back LoadMap as filters are reset. Edits to care or
 * charts are applied on this PC first, then queued in _store, and SyncSoon is asked for.
 */
namespace Pelnevik.Legacy.App.ViewModels;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.Canvas;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Sorting;

public sealed partial class MainViewModel : ObservableObject
{
  /// <summary>The next batch of Photos at the table: the ones after those already on the table,
  /// in their order.</summary>
  private void ShowOnTable(int count)
  {
    MomentItem? t = TableMoment;
    if (t is null)
      return;
    IReadOnlyDictionary<string, string> choices = _store.Choices();
    // The count is the total wanted on the table, not a batch size. With 12 already shown and
    // count 24, Skip(12).Take(12) adds photos 12 to 23; a count at or below what is shown adds
    // nothing.
    int already = TablePhotos.Count;
    List<TablePhotoItem> added = t.Moment.Photos
      .Skip(already).Take(count - already)
      .Select(p => new TablePhotoItem(p))
      .ToList();
    foreach (TablePhotoItem item in added)
    {
      // Each new item takes its kept or skipped look from the choices read once before the loop.
      item.Stand(choices);
      TablePhotos.Add(item);
    }

    // Compares the moment's photo count with the table after the additions, so the last batch
    // turns the "more" flag off.
    HasMoreOnTable = t.Moment.Photos.Count > TablePhotos.Count;
    RefreshTableCaptions();
    // Thumbnails are requested only for this batch, after its items are already in TablePhotos,
    // and each image is set on its item as it arrives.
    LoadThumbs(added, p => p.Path, (p, image) => p.Image = image, 240);
  }

  [RelayCommand]
  private void ShowMoreOnTable()
    => ShowOnTable(TablePhotos.Count + TableAtATime);

  [RelayCommand]
  private void TogglePhoto(TablePhotoItem? photo)
  {
    if (photo is null || TableMoment is null)
      return;
    IReadOnlyDictionary<string, string> choices = _store.Choices();
    // Only a photo whose state is exactly "kept" is skipped; any other state, including none,
    // becomes kept. Keys compare case-insensitively.
    Dictionary<string, string> changes = (PhotoChoices.SlotState(photo.Photo, choices) == "kept"
      ? PhotoChoices.Skip(photo.Photo)
      : PhotoChoices.Keep(photo.Photo))
      .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
    List<MomentPhoto> all = TableMoment.Moment.Photos.ToList();
    // Slot follows the photo's place in the whole moment, not on the table; if the photo is not
    // found, Slot stays as it was.
    int at = all.IndexOf(photo.Photo);
    if (at >= 0)
      Slot = at;
    LookingAt = photo.Path;
    Change(changes);
    // Choices are read again because Change has just altered them.
    photo.Stand(_store.Choices());
  }

  [RelayCommand]
  private void KeepRest()
    => DecideRest(keep: true);

  [RelayCommand]
  private void SkipRest()
    => DecideRest(keep: false);

  /// <summary>Keep or skip every Photo at the table that has no choice yet, in one batch.
  /// A Photo with a Not is skipped, also when keeping.</summary>
  private void DecideRest(bool keep)
  {
    MomentItem? t = TableMoment;
    if (t is null)
      return;
    IReadOnlyDictionary<string, string> choices = _store.Choices();
    Dictionary<string, string> changes = new(StringComparer.OrdinalIgnoreCase);
    foreach (MomentPhoto photo in t.Moment.Photos)
    {
      // Photos that already have any state keep it; only undecided ones join the batch.
      if (PhotoChoices.SlotState(photo, choices) is not null)
        continue;
      // Keeping applies only when the photo has no Not; otherwise the photo is skipped either way.
      // Later entries for the same key overwrite earlier ones in changes.
      IEnumerable<KeyValuePair<string, string>> part = keep && photo.Not is null
        ? PhotoChoices.Keep(photo)
        : PhotoChoices.Skip(photo);
      foreach ((string key, string to) in part)
        changes[key] = to;
    }

    // When every photo is already decided, Change is not called at all.
    if (changes.Count == 0)
      return;
    Change(changes);
    // Refreshes every table item, not just the changed ones, from the choices as they stand after
    // Change.
    choices = _store.Choices();
    foreach (TablePhotoItem item in TablePhotos)
      item.Stand(choices);
    if (OneAtATime)
      Show(t.Moment.Photos.Count);
  }

  /// <summary>Open a link this PC holds: a journey, a thread, a person or a place, or one of the
  /// pages of the Journey screen. A link naming something this PC does not hold waits once for the
  /// next sync before it is shown.</summary>
  public void OpenLink(string link)
  {
    // A null result means the text is not a link form Legacy reads; nothing else runs.
    LegacyLinkTarget? target = LegacyLinks.Read(link);
    if (target is null)
    {
      Status = "That link is not one Legacy opens.";
      return;
    }

    // Nothing known yet (the very first sync has not finished): wait for it, then open the link.
    if (!_started || Journey is null)
    {
      // Only the latest waiting link is kept; a newer one replaces it.
      _pendingLink = link;
      return;
    }

    CloseMenus();
    if (IsTableOpen)
      CloseTable();
    // A page link carries no id, so no holding check is needed. An unknown page closes menus and
    // any open table, then does nothing more.
    if (target.Id is null)
    {
      _pendingLink = null;
      switch (target.Page)
      {
        case "knot":
          ShowKnot();
          ClearSelection();
          return;
        case "people":
          ShowPeople();
          return;
        case "places":
          ShowPlaces();
          return;
        case "expeditions":
          YourExpeditions();
          return;
        default:
          return;
      }
    }

    Guid id = target.Id.Value;
    // Threads, people and places count as held if the Journey or _life has the id; any other page
    // is looked up among the expeditions, and a missing ExpeditionsPage counts as not held.
    bool held = target.Page switch
    {
      "thread" => Journey.Threads.Any(t => t.Id == id) || _life.Threads.Any(t => t.Id == id),
      "people" => Journey.People.Any(p => p.Id == id) || _life.People.Any(p => p.Id == id),
      "places" => Journey.Places.Any(p => p.Id == id) || _life.Places.Any(p => p.Id == id),
      _ => ExpeditionsPage?.Expeditions.Any(e => e.Id == id) == true,
    };

    // Not held here: one wait for the next sync settles it.
    if (!held && !_linkAfterSync && SignedIn && !Offline)
    {
      // _linkAfterSync makes this a single wait. When the link comes back through OpenWaitingLink
      // after the sync, a target still missing falls through to the message below. When signed out
      // or offline, the message shows at once.
      _pendingLink = link;
      _linkAfterSync = true;
      SyncSoon();
      return;
    }

    // Both waiting flags clear on every path from here, so a finished link is not opened again.
    _pendingLink = null;
    _linkAfterSync = false;
    if (!held)
    {
      Status = target.Page switch
      {
        "thread" => "That thread is not in the Journey signed in on this PC.",
        "people" => "That person is not in the Journey signed in on this PC.",
        "places" => "That place is not in the Journey signed in on this PC.",
        _ => "That journey is not among those in your care on this PC. Your Expeditions shows the ones that are.",
      };
      // A missing journey still opens Your Expeditions, so the ones that are held are in view.
      if (target.Page == "expeditions")
        YourExpeditions();
      return;
    }

    switch (target.Page)
    {
      case "thread":
        ShowKnot();
        Focus(id);
        return;
      case "people":
        ShowKnot();
        ChooseHolder(id);
        return;
      case "places":
        // A place link picks its holder without switching to the Knot first, unlike a person link.
        ChooseHolder(id);
        return;
      default:
        YourExpeditions();
        FocusJourney(id);
        return;
    }
  }

  /// <summary>The link that arrived before this PC knew its Journey, opened once that Journey is known.</summary>
  private void OpenWaitingLink()
  {
    // The link is run through OpenLink again, which clears it or, while a sync is still awaited,
    // keeps it waiting.
    string? link = _pendingLink;
    if (link is not null)
      OpenLink(link);
  }

  public string LookAgainLabel => "Look again";
  public string LookAgainOnThisPc => "Legacy reads each new or changed source by its words, here on this PC, and reconstructs what its sources hold. What is inside a picture or a document is not read here.";
  private void LoadLookAgain(LegacyChartJourney j)
  {
    LegacyCareJourney? c = _care?.Journeys.FirstOrDefault(c => c.Id == j.Id);
    // The Look again part shows only when this PC has the journey in care, that care Sees it, and
    // Problem finds nothing wrong for the journey's state and the lead's role.
    LookAgainPart = c?.Sees == true && JourneyLookAgain.Problem(j.State, Lead?.Role) is null;
    // Empty when the journey is not in care; a fixed line when no sources have come in; otherwise
    // the rules word what is still unread.
    LookAgainWaits = c is null ? ""
      : c.Sources.Count == 0 ? "Nothing has been contributed yet. When people contribute their threads, the Expedition reads every source gathered in them."
      : LookAgainRules.Waits(JourneyLookAgain.Unread(c), c.Reconstruction is not null);
  }

  /// <summary>Look again, on this PC, at what is new in the journey's care: Legacy reads each new or
  /// changed source by its words and reconstructs what its sources hold.</summary>
  [RelayCommand]
  private void LookAgain()
  {
    LegacyChartJourney? journey = ChartJourney;
    if (journey is null)
      return;
    // Checks run in order: state and role first, then care on this PC, then the reading itself;
    // each failure only sets BuildSaid.
    string? problem = JourneyLookAgain.Problem(journey.State, Lead?.Role);
    if (problem is not null)
    {
      BuildSaid = problem;
      return;
    }

    if (_care?.Journeys.FirstOrDefault(c => c.Id == journey.Id) is not { } c)
    {
      BuildSaid = "What it holds comes to this PC while it is in your care: follow it, or light a Lantern for it, and it comes with the next sync.";
      return;
    }

    // The current local year goes into the reading along with the care entry and title.
    var done = JourneyLookAgain.Read(c, journey.Title, DateTime.Now.Year);
    if (done.Work is not { } work)
    {
      BuildSaid = done.Said;
      return;
    }

    // A "look-again" change for this journey whose edit carries only the work from the reading.
    var change = new LegacyChange(Guid.NewGuid(), "look-again", DateTimeOffset.UtcNow, journey.Id, null, new LegacyEdit(
      null, null, null, null, null, null, null, null, null, null, null, null,
      false, null, null, null, null, null, null, null, null, null, false, null, null, null, null, null, null, null, null, null, null, work, null, null), null, null);
    // The change is tried on the local care first; if it fails, nothing is queued and the care
    // shown is unchanged.
    LocalLookAgain.Done applied = LocalLookAgain.Apply(_care, change, change.At);
    if (!applied.Ok)
    {
      BuildSaid = applied.Said;
      return;
    }

    _store.Queue(change);
    ShowCare(applied.Care);
    // Offline, the message adds that the result stays on this PC until the next sync.
    BuildSaid = Offline ? done.Said + " Kept on this PC until the next sync." : done.Said;
    _sounds.Choose();
    SyncSoon();
  }

  /// <summary>Showing the Life Charts' map.</summary>
  public bool IsMap => ChartsShow == MapMode;
  public bool IsMapHome => IsMap && MapAt == MapHome;
  /// <summary>
  /// Any route that begins with the branch prefix counts as a branch page of the map.
  /// </summary>
  public bool IsMapBranch => IsMap && MapAt.StartsWith(MapBranch, StringComparison.Ordinal);
  public bool IsMapFindShown => MapFound.Count > 0;

  /// <summary>Whether the Charts panel shows the map; setting it opens the map's home.</summary>
  public bool IsMapShown
  {
    // The setter ignores the value given: it always opens the map's home and then announces the
    // change.
    get => Panel == Panel.Charts && ChartsShow == MapMode;
    set
    {
      ShowMap();
      OnPropertyChanged(nameof(IsMapShown));
    }
  }
  public string MapFindLabel { get; } = "Find a person, place, ship, event or idea";
  public string MapFindHint { get; } = "Abraham Lincoln, Route 66, steam locomotives…";
  public string MapClearSaid { get; } = "Clear";
  public string MapSuggestHeading { get; } = "Suggest a subject";
  public string MapSuggestSays { get; } = "Pelnevik's editor checks every suggestion before it shows here. A named person must be a public figure in public life or have died 50 years ago or more; a family is only ever a pattern.";
  public string MapSuggestSubject { get; } = "The subject";
  public string MapSuggestWhat { get; } = "What it is";
  public string MapSuggestNamed { get; } = "A named subject: one Expedition many people can join";
  public string MapSuggestPatternSaid { get; } = "A pattern: something each person starts about their own";
  public string MapSuggestWhyLabel { get; } = "Why it is worth exploring (optional)";
  public string MapSuggestIt { get; } = "Suggest it";

  public IReadOnlyList<LegacyChoice> MapJumps { get; }

  /// <summary>Back to the map's home.</summary>
  [RelayCommand]
  private void ShowMap()
    => OpenMap(MapHome);

  /// <summary>Open a map part from its route key: a Journey, what is under way, or a place on the map.</summary>
  [RelayCommand]
  private void OpenMap(string? target)
  {
    // Route keys are tried in order: journey, suggestion, under way; anything else is taken as a
    // map place. A journey or suggestion key with an unreadable Guid does nothing.
    if (target is null)
      return;
    if (target.StartsWith(MapJourney, StringComparison.Ordinal))
    {
      if (Guid.TryParse(target[MapJourney.Length..], out Guid journey))
        OpenChartJourney(journey);
      return;
    }

    // A suggestion route opens the page that starts a journey from it.
    if (target.StartsWith(MapProposed, StringComparison.Ordinal))
    {
      if (Guid.TryParse(target[MapProposed.Length..], out Guid suggestion))
        SuggestJourney(suggestion);
      return;
    }

    if (target == MapUnderWay)
    {
      ShowUnderWay();
      return;
    }

    // Opening a map place starts it clean: filters, Find text and the last message are cleared.
    MapAt = target;
    ClearMapFilters();
    MapFind = "";
    BuildSaid = "";
    ShowCharts(MapMode, false);
  }

  /// <summary>Toggle a filter of the Life Charts search, or set its order.</summary>
  [RelayCommand]
  private void MapFilter(string? key)
  {
    if (key is null)
      return;
    // The key splits at its first colon: "order:newest" gives name "order" and value "newest", so
    // MapNewest turns on. With no colon, or one at the start, the whole key is the name and the
    // value is empty.
    int colon = key.IndexOf(':');
    (string name, string value) = colon > 0 ? (key[..colon], key[(colon + 1)..]) : (key, "");
    // LoadMap returns early while _mapLoading is set, so the property changes made here do not
    // each rebuild the map; LoadCharts runs once after. Picking the value already set clears that
    // filter.
    _mapLoading = true;
    switch (name)
    {
      case MapPlaces:
        MapFilterPlace = MapFilterPlace == value ? "" : value;
        break;
      case MapEras:
        MapFilterEra = MapFilterEra == value ? "" : value;
        break;
      case MapTypes:
        MapFilterType = MapFilterType == value ? "" : value;
        break;
      case "order":
        MapNewest = value == "newest";
        break;
    }

    _mapLoading = false;
    LoadCharts();
  }

  [RelayCommand]
  private void ClearMap()
  {
    ClearMapFilters();
    LoadCharts();
  }

  private void ClearMapFilters()
  {
    _mapLoading = true;
    MapFilterPlace = MapFilterEra = MapFilterType = "";
    MapNewest = false;
    _mapLoading = false;
  }

  /// <summary>
  /// A place, era or type that ExploreMap does not recognise becomes null in the filter.
  /// </summary>
  private ExploreFilter MapFilterNow => new(
    ExploreMap.CleanPlace(MapFilterPlace),
    ExploreMap.Era(MapFilterEra)?.Key,
    ExploreMap.Type(MapFilterType)?.Key,
    MapNewest);

  private string MapBack => "Back to " + _mapTitle;

  private void LoadMap(LegacyCharts c)
  {
    if (_mapLoading)
      return;
    IReadOnlyList<LegacyChartJourney> journeys = c.Journeys;
    IReadOnlyList<LegacySuggestion> shown = c.Suggestions ?? [];
    Func<LegacyChartJourney, JourneyPlacing> of = LocalCharts.Placing;
    // Heading, notes, filter rows and flags are reset before the builder runs, so a page that does
    // not set them shows none.
    MapCrumbs = [];
    MapLeadNote = MapListHeading = MapListCount = "";
    MapFilterRows = [];
    MapFiltered = false;
    MapSuggestPatternsOnly = false;
    string at = MapAt;
    var sections = new List<MapSection>();
    // The builders fill sections through load, passed by ref. The first matching route wins, and
    // any key that matches none, or whose part does not parse, falls back to Discover.
    var load = new MapLoad(journeys, of, shown, sections);
    if (at.StartsWith(MapKind, StringComparison.Ordinal)
      && Worlds.Of(at[MapKind.Length..]) is { } hub)
      Kind(hub, ref load);
    else if (at.StartsWith(MapBranch, StringComparison.Ordinal) && ExploreMap.Branch(at[MapBranch.Length..]) is { } branch)
      Branch(branch, ref load);
    else if (at is MapPlaces or MapEras or MapTypes)
      Door(at, ref load);
    else if (at.StartsWith(MapPlace, StringComparison.Ordinal)
      && ExploreMap.CleanPlace(at[MapPlace.Length..]) is { } placeKey)
      Family(MapPlaces, placeKey, null, null, ref load);
    else if (at.StartsWith(MapEra, StringComparison.Ordinal)
      && ExploreMap.Era(at[MapEra.Length..]) is { } era)
      Family(MapEras, null, era, null, ref load);
    else if (at.StartsWith(MapType, StringComparison.Ordinal)
      && ExploreMap.Type(at[MapType.Length..]) is { } kind)
      Family(MapTypes, null, null, kind, ref load);
    else if (at == MapThemes)
      Themes(ref load);
    else if (at.StartsWith(MapTheme, StringComparison.Ordinal)
      && ExploreMap.Theme(at[MapTheme.Length..]) is { } theme)
      Theme(theme, ref load);
    else
      Discover(ref load);
    MapSections = load.sections;
    // The heading as built becomes the title that MapBack names.
    _mapTitle = ChartsHeading;
    OnPropertyChanged(nameof(ChartsBack));
    FindOnMap();
  }

  /// <summary>Search the map's home for what is typed in Find.</summary>
  private void FindOnMap()
  {
    // Search runs only at the map's home with charts loaded; anywhere else the results are
    // emptied.
    if (!IsMapHome || Charts is not { } c)
    {
      MapFound = [];
      return;
    }

    var (journeys, shown) = MapLists.Find(MapFind, c.Journeys, j => j.Title, c.Suggestions ?? [], s => s.Title);
    // Each result carries a route key that OpenMap can follow: journeys under the journey prefix,
    // suggestions under the suggestion prefix, labelled with their branch name or the raw branch.
    MapFound = [.. journeys.Select(j => new MapLink(j.Title, "Expedition", MapJourney + j.Id))
      .Concat(shown.Select(s => new MapLink(s.Title, MapRules.FoundSuggestion(ExploreMap.Branch(s.Branch)?.Name ?? s.Branch), MapProposed + s.Id)))];
  }

  /// <summary>Apply a change to the Life Charts on this PC and queue it for the next sync.</summary>
  private bool ChangeMap(string kind, LegacyEdit edit)
  {
    // Without charts on this PC, nothing is applied or queued and the caller gets false.
    if (Charts is not { } chart)
    {
      BuildSaid = LifeArrives;
      return false;
    }

    LegacyChange change = new(Guid.NewGuid(), kind, DateTimeOffset.UtcNow, null, null, edit, null, null);
    // The change is applied locally first; only a successful change is queued and synced.
    LocalCharts.Done done = LocalCharts.Apply(chart, LanternLog, change, MyName, change.At, false);
    BuildSaid = done.Ok && Offline ? done.Said + " Kept on this PC until the next sync." : done.Said;
    if (!done.Ok)
      return false;
    _store.Queue(change);
    // Charts is replaced only when Apply returned a different object.
    if (!ReferenceEquals(done.Charts, chart))
      Charts = done.Charts;
    _sounds.Choose();
    SyncSoon();
    return true;
  }

  /// <summary>Watch or stop watching a suggestion — the map's Watch button.</summary>
  [RelayCommand]
  private void WatchSuggestion(Guid id)
  {
    // The suggestion's current Watching value goes into the edit with its id; a suggestion that is
    // not found counts as not watched.
    bool watching = Charts?.Suggestions?.FirstOrDefault(s => s.Id == id)?.Watching ?? false;
    ChangeMap("watch", new LegacyEdit(
      null, null, null, null, null, null, null, null, null, null, null, null,
      watching, null, null, null, null, null, null, null, null, null, false, id, null, null, null, null, null, null, null, null, null, null, null, null));
  }
}
