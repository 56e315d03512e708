/*
 * Turns the open thread's navigator model and the current journey into the bindable values,
 * choices and commands of two panels: the thread navigator and the Explore placement form.
 * LoadPilot rebuilds the navigator from `_life` and `OpenThread`, and because most navigator
 * values are computed on each read, it raises their change notifications itself. The commands
 * check their form input, then hand an edit to ChangeThread and clear the form only when that call
 * returns true. LoadPlacement builds breadcrumbs, tags and branch choices for a journey, and
 * refills the form fields only when a different journey arrives.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    // ---- Thread Navigator ------------------

    public IReadOnlyList<PilotConnectionItem> PilotConnections
      => Pilot is null ? new List<PilotConnectionItem>()
        : Pilot.Connections.Select(c => new PilotConnectionItem(c.Other, c.OtherName,
            c.Said(Pilot.Name), c.Note)).ToList();

    public bool PilotHasConnections => PilotConnections.Count > 0;
    public string PilotNoneSaid => Pilot is null ? "" : PilotRules.None(Pilot.Name);
    /// <summary>
    /// True only when a pilot exists and has no connections, so with no pilot at all neither the
    /// list nor the "none" text shows.
    /// </summary>
    public bool PilotNone => Pilot is not null && !PilotHasConnections;

    public string PilotNetSaid
      => Pilot is null ? "" : PilotRules.NetSaid(Pilot.Name, Pilot.Connections.Count);

    /// <summary>
    /// Each connection becomes one line from the centre to its own point, found by index and total
    /// count, so the order of Connections fixes where each line falls.
    /// </summary>
    public IReadOnlyList<PilotLineItem> PilotNetLines
      => Pilot is null ? new List<PilotLineItem>()
        : Pilot.Connections
          .Select((_, i) => PilotRules.Point(i, Pilot.Connections.Count))
          .Select(p => new PilotLineItem(PilotRules.CenterX, PilotRules.CenterY, p.X, p.Y))
          .ToList();

    /// <summary>
    /// The dot's left and top are the point minus half of Dot, so it sits centred on the point; a
    /// point at X 100 with a Dot of 12 gives a left edge of 94. The label is centred on X by
    /// LabelWidth and starts 14 above LabelY.
    /// </summary>
    public IReadOnlyList<PilotDotItem> PilotNetDots
      => Pilot is null ? new List<PilotDotItem>()
        : Pilot.Connections
          .Select((c, i) => (c, p: PilotRules.Point(i, Pilot.Connections.Count)))
          .Select(x => new PilotDotItem(x.c.Other, x.c.OtherName,
            x.p.X - PilotDotItem.Dot / 2, x.p.Y - PilotDotItem.Dot / 2, x.p.X - PilotDotItem.LabelWidth / 2, x.p.LabelY - 14))
          .ToList();

    /// <summary>
    /// The centre marker is 22 across, so subtracting 11 centres it on CenterX and CenterY.
    /// </summary>
    public double PilotCenterLeft => PilotRules.CenterX - (22.0 / 2);

    public double PilotCenterTop => PilotRules.CenterY - (22.0 / 2);

    public double PilotCenterLabelLeft => PilotRules.CenterX - PilotDotItem.CenterLabelWidth / 2;

    /// <summary>
    /// Puts the centre label 5 below the marker's bottom edge.
    /// </summary>
    public double PilotCenterLabelTop => PilotRules.CenterY + (22.0 / 2) + 5;

    public IReadOnlyList<string> PilotChains
      => Pilot?.Chains.Select(PilotRules.ChainLine).ToList() ?? new List<string>();

    public bool PilotHasChains => PilotChains.Count > 0;
    /// <summary>
    /// With no open thread this is empty. Otherwise the first entry has an empty key for a new
    /// thread, followed by every other acknowledged thread sorted by name, ignoring case, and keyed
    /// by its Guid text.
    /// </summary>
    public IReadOnlyList<LegacyChoice> PilotOthers
      => OpenThread is System.Guid id
        ? new List<LegacyChoice>
          {
              new("", "A new thread, named below"),
          }
            .Concat(_life.Threads.Where(t => t.Id != id && t.Acknowledged)
              .OrderBy(t => t.Name, System.StringComparer.OrdinalIgnoreCase)
              .Select(t => new LegacyChoice(t.Id.ToString(), t.Name)))
            .ToList()
        : Array.Empty<LegacyChoice>();

    /// <summary>
    /// Built once, when the view model is created.
    /// </summary>
    public IReadOnlyList<LegacyChoice> PilotKinds { get; } = Pelnevik.Domain.Links.ThreadKinds.Select(kind
      => new LegacyChoice(kind.Kind, PilotRules.KindLabel(kind.Kind))).ToList();

    public string PilotKindLabel
      => Pilot is null ? "" : PilotRules.KindLabel(Pilot.Name);

    /// <summary>
    /// Shows the question when there is no pilot or the thread is not marked inherited.
    /// </summary>
    public string PilotInheritedLine => Pilot is null || !Pilot.Inherited
      ? "Did this thread exist before you?"
      : PilotRules.InheritedLine(Pilot.Name, Pilot.InheritedFrom);

    /// <summary>
    /// Matches only a non-null PassedTo that has at least one entry; otherwise the line is empty
    /// and PilotHasPassed is false.
    /// </summary>
    public string PilotPassedLine => Pilot is { PassedTo: { Count: > 0 } p }
      ? PilotRules.PassedLine(p.Select(q => q.Name)) : "";

    public bool PilotHasPassed => PilotPassedLine.Length > 0;
    public string PilotHeading => "What else did this affect?";
    public string PilotLeadsHeading => "Where it leads";
    public string PilotChainSaid => "A chain of influence";
    public string PilotConnectHeading => "Connect threads";
    public string PilotWhichThread => "Which thread";
    public string PilotNotInKnot => "Or a thread not yet in your knot";
    public string PilotHoldsSaid => "What the crossing holds (optional)";
    public string PilotHoldsPlaceholder => "The day she graduated, I thought of Dad.";
    public string PilotConnectThem => "Connect them";
    public string PilotInfluenceHeading => "Follow the influence";
    public string PilotLegacyHeading => "Inherited and passed on";
    public string PilotExistedBefore => "It existed before me";
    public string PilotCameFromSaid => "Where it came from (optional)";
    public string PilotCameFromPlaceholder => "Grandpa, my mother's family…";
    public string PilotKeepInherited => "Keep it";
    public string PilotPassedSaid => "Passed to";
    public string PilotPassedPlaceholder => "Who carries it on? Daughter, students…";
    public string PilotPassedButton => "Passed to them";

    /// <summary>
    /// Must run whenever the open thread or thread mode changes, since the computed navigator
    /// values below depend on it.
    /// </summary>
    private void LoadPilot()
    {
      // The drafts are the questions' answers — the navigator
      // answers in a column that is not rebuilt per keystroke.
      foreach (var q in PilotQuestions) _navDrafts[q.Kind] = q.Draft;
      // Compared before `_pilotFor` is updated, so it tells whether the thread differs from the
      // last load.
      var threadChanged = OpenThread != _pilotFor;
      _pilotFor = OpenThread;
      // Outside "pilot" mode Pilot is null, which empties every navigator list.
      Pilot = _pilotFor is { } id && ThreadMode == "pilot"
        ? PilotRules.Of(_life, id) : null;
      PilotQuestions.Clear();
      if (Pilot is { } p)
      {
        foreach (var q in p.Questions)
          PilotQuestions.Add(new NavQuestionItem(q.Kind, q.Question, q.Answers,
              _navDrafts.GetValueOrDefault(q.Kind, "")));
        PilotInherited = p.Inherited;
        PilotCameFrom = p.InheritedFrom ?? "";
      }
      // Reselects the first choice, the new-thread entry, when the thread changed or the old
      // choice is no longer offered.
      if (threadChanged || PilotOther is not { } o || !PilotOthers.Contains(o))
        PilotOther = PilotOthers.FirstOrDefault();
      // Clears the note, the new-thread name and the passed-to text together, so input typed for
      // one thread does not carry over to the next.
      if (threadChanged)
        PilotNote = PilotOtherName = PilotPassedText = "";
      // These properties are computed on read and raise nothing on their own, so any new one that
      // depends on Pilot has to be added to this list.
      foreach (var name in new[] { nameof(PilotConnections), nameof(PilotHasConnections), nameof(PilotNoneSaid),
        nameof(PilotNone), nameof(PilotNetSaid), nameof(PilotNetLines), nameof(PilotNetDots),
        nameof(PilotChains), nameof(PilotHasChains), nameof(PilotOthers), nameof(PilotKindLabel),
        nameof(PilotInheritedLine), nameof(PilotPassedLine), nameof(PilotHasPassed),
        nameof(ThreadPilot) })
        OnPropertyChanged(name);
    }

    [RelayCommand]
    private void OpenPilotThread(System.Guid? id)
    {
      // Does nothing for a null id, no journey, or an id that is not among the journey's threads.
      if (id is System.Guid t && Journey is { } j
        && j.Threads.Any(x => x.Id == t)) Focus(t);
    }

    [RelayCommand]
    private void OpenPilotDot(PilotDotItem? dot)
    {
      // A null dot passes a null id, which OpenPilotThread ignores.
      OpenPilotThread(dot?.Id);
    }

    [RelayCommand]
    private void OpenPilotCrossing(PilotConnectionItem? crossing)
    {
      // Needs an open thread as the first end of the crossing.
      if (crossing is not null && OpenThread is System.Guid given)
        OpenCrossing(given, crossing.Other);
    }

    [RelayCommand]
    private void ConnectThreads()
    {
      // The new-thread entry has an empty key, so it leaves `chosen` null and the typed name is
      // used instead.
      var chosen = PilotOther?.Key is { Length: > 0 } k && System.Guid.TryParse(k, out var id)
        ? id : (System.Guid?)null;
      var named = chosen is null ? PilotOtherName.Trim() : "";
      // Neither an existing thread nor a name: show the prompt and send no edit.
      if (chosen is null && named.Length == 0)
      { ThreadSaid = "Which thread does it touch?"; return; }
      // A fresh Guid is made only for a thread that does not exist yet; an existing thread is
      // passed as Other.
      if (ChangeThread(id => Change("thread-connect", new LegacyEdit(id, Other: chosen,
          Name: named.Length == 0 ? null : named, New: chosen is null ? Guid.NewGuid() : null,
          Kind: PilotKind, Body: PilotNote))))
      {
        PilotNote = PilotOtherName = "";
        // After a successful connect the kind returns to "influenced" and the selection returns to
        // the first choice.
        PilotKind = "influenced";
        PilotOther = PilotOthers.FirstOrDefault();
      }
    }

    [RelayCommand]
    private void KeepPilotInherited()
    {
      System.Guid? who = null;
      // When the box is unticked, `from` is empty, so no person is looked up and the edit carries
      // Gone true with no name.
      var from = PilotInherited ? PilotCameFrom.Trim() : "";
      if (from.Length > 0)
      {
        // Only the first part that LifeReader.Split returns is matched against people; a null
        // result from Named stops the command with no edit.
        if (Named(LifeReader.Split(from).FirstOrDefault() ?? "", "person",
            _life.People.Select(p => (p.Id, p.Name))) is not { } people)
          return;
        who = people.FirstOrDefault();
      }
      ChangeThread(id => Change("thread-inherited", new LegacyEdit(id, Person: who,
          Gone: !PilotInherited, Name: from.Length == 0 ? null : from)));
    }

    [RelayCommand]
    private void PassThreadOn()
    {
      // Blank text shows a prompt and stops before any lookup.
      if (string.IsNullOrWhiteSpace(PilotPassedText)) { ThreadSaid = "Who carries it on?"; return; }
      if (Named(PilotPassedText, "person",
          _life.People.Select(p => (p.Id, p.Name))) is not { } people) return;
      // The text is cleared only when the change succeeds, so a failed edit keeps what was typed.
      if (ChangeThread(id => Change("thread-passed",
        new LegacyEdit(id, People: people)))) PilotPassedText = "";
    }

    public string PlacementHeading => "On Explore";

    /// <summary>
    /// Crumbs are filled only when the journey's branch resolves, so this also tells whether the
    /// journey is placed.
    /// </summary>
    public bool PlacementPlaced => PlacementCrumbs.Count > 0;

    public bool PlacementHasTags => PlacementTags.Count > 0;

    public string PlacementBranchSaid => "Branch";

    public string PlacementAlsoSaid => "Also under (optional)";

    public string PlacementAndSaid => "And under (optional)";

    public string PlacementPlacesSaid => "Places it covers, smallest first";

    public string PlacementPlacesHint => "Madison, Indiana";

    public string PlacementYearsSaid => "Years it covers";

    public string PlacementFromSaid => "From the year";

    public string PlacementToSaid => "To the year";

    public string PlacementFromWord => "From";

    public string PlacementToWord => "To";

    public string PlacementTypeSaid => "Kind of Expedition";

    public string PlacementOnlyWritten
      => "A place comes only from what you write here, never from where a photograph was taken.";

    public string PlacementKeep => "Keep where it sits";

    public int PlacementPlaceMax => 200;

    /// <summary>
    /// The first entry has an empty key for "no kind"; `!` relies on Type returning a value for
    /// each key that TypeKeys lists.
    /// </summary>
    public IReadOnlyList<LegacyChoice> PlaceTypeChoices { get; } =
      new List<LegacyChoice> { new("", "No kind of Expedition") }
        .Concat(ExploreMap.TypeKeys.Select(key
          => new LegacyChoice(key, ExploreMap.Type(key)!.Name))).ToList();

    private void LoadPlacement(LegacyChartJourney journey)
    {
      var world = Worlds.NameOf(journey.World);
      var branch = ExploreMap.Branch(journey.Branch);
      // The not-placed text is set only when the branch key does not resolve.
      PlacementNotPlaced = branch is null ? PlacementWords.NotPlaced(world) : null;
      var onTheWay = new List<MapLink>();
      if (branch is not null)
        PlacementCrumbs = new MapLink[]
          { new("Explore", null, MapHome), new("›"), new(world, null, MapKind + journey.World),
            new("›"), new(branch.Name, null, MapBranch + branch.Key) };
      else PlacementCrumbs = System.Array.Empty<MapLink>();
      // Unknown or null second and third branches are dropped by OfType.
      foreach (var also in new[] { journey.Branch2, journey.Branch3 }
        .Select(ExploreMap.Branch).OfType<ExploreBranch>())
        onTheWay.Add(new MapLink(also.Name, null, MapBranch + also.Key));
      if (journey.Place is { } parish)
        onTheWay.Add(new MapLink(parish, null, MapPlace + parish));
      var years = ExploreMap.Years(journey.From, journey.To);
      // A null or empty year range adds no tag.
      if (years is not null && years.Length > 0) onTheWay.Add(new MapLink(years));
      if (ExploreMap.Type(journey.Type) is { } kind)
        onTheWay.Add(new MapLink(kind.Name, null, MapType + kind.Key));
      // With no main branch the tags stay empty, even when other fields resolved.
      PlacementTags = branch is null ? new List<MapLink>() : onTheWay;
      PlacementOpen = PlacementWords.Open(branch is not null);
      PlacementChooseBranch = PlacementWords.ChooseBranch(world);
      var others = ExploreMap.BranchesOf(journey.World)
        .Select(b => new LegacyChoice(b.Key, b.Name)).ToList();
      PlaceBranchChoices = Same(PlaceBranchChoices, others);
      PlaceOtherChoices = Same(PlaceOtherChoices,
        new[] { new LegacyChoice("", "Nothing else") }.Concat(others).ToArray());
      // Form fields are refilled only for a different journey, so reloading the same journey keeps
      // edits that are in progress.
      if (journey.Id != _placementFor)
      {
        _placementFor = journey.Id;
        PlaceBranch = journey.Branch;
        PlaceBranch2 = journey.Branch2 ?? "";
        PlaceBranch3 = journey.Branch3 ?? "";
        PlacePlace = journey.Place ?? "";
        PlaceFrom = journey.From?.ToString() ?? "";
        PlaceTo = journey.To?.ToString() ?? "";
        PlaceType = journey.Type ?? "";
        // An unplaced journey opens the form straight away.
        PlacementFormOpen = branch is null;
      }
      LocateTown(journey);
    }
}
