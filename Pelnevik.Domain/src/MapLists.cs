// Pelnevik/Domain/MapLists.cs — the shapes a *view* reads: the map's grids,
// counts, front row, places, the list and its filter. The domain builds them
// whole (all over these row shapes), so a controller fetches and maps and owns
// nothing — that's the rule. Counts, ambient or filtered, are one function over
// the rows already in hand: a filter narrows what's counted, never how the
// count is read.

namespace Pelnevik.Domain;

public static class MapLists
{
    /// <summary>The most a list holds.</summary>
    public const int Shown = 200;
    /// <summary>The front row each half shows.</summary>
    public const int Front = 6;
    /// <summary>Live means moved within this many days — and stays live until
    /// charted.</summary>
    public const int ActiveDays = 30;
    /// <summary>Places surveyed on the map's front — the rest wait behind
    /// "see all".</summary>
    public const int FrontPlaces = 12;
    /// <summary>The most results a "Find" returns, expeditions and suggestions together.</summary>
    public const int FindMax = 8;

    /// <summary>
    /// Counts for every branch on the map — worlds and charted places — however many
    /// expeditions (in hand) or suggestions may come, whether or not any carry a branch.
    /// Zeroed branches included.
    /// </summary>
    public static IReadOnlyDictionary<string, BranchCount> Counts<T, S>(
        IEnumerable<T> journeys, Func<T, JourneyPlacing> of,
        IEnumerable<S> suggestions, Func<S, SuggestionFacts> said)
    {
        var placed = new Dictionary<string, int>();
        // A journey on several branches counts once for each branch it carries, so branch totals
        // can add up to more than the number of journeys.
        foreach (var d in journeys.SelectMany(j => of(j).Branches))
            placed[d] = placed.GetValueOrDefault(d) + 1;
        var suggested = suggestions.GroupBy(s => said(s).Branch).ToDictionary(g => g.Key, g => g.Count());
        // Keys come from the atlas alone, so branches with no journeys still appear with zero, and
        // counts for branches the atlas lacks are dropped.
        return ExploreMap.Branches.ToDictionary(b => b.Key, b =>
            new BranchCount(b, placed.GetValueOrDefault(b.Key), suggested.GetValueOrDefault(b.Key)));
    }

    /// <summary>Counts per era: how many journeys' span falls within it.</summary>
    public static IReadOnlyList<EraCount> Eras<T>(IEnumerable<T> journeys, Func<T, JourneyPlacing> of)
    {
        // Only journeys with both ends of their span are counted; one with an open end counts
        // toward no era.
        var spans = journeys.Select(of).Where(s => s.From is not null && s.To is not null).ToList();
        return ExploreMap.Eras.Select(era => new EraCount(era, spans.Count(s => era.Overlaps(s.From, s.To)))).ToList();
    }

    /// <summary>Counts per type: how many journeys are typed each.</summary>
    public static IReadOnlyList<TypeCount> Types<T>(IEnumerable<T> journeys, Func<T, JourneyPlacing> of)
    {
        var typed = journeys.Select(of).Where(p => p.Type is not null)
            .GroupBy(p => p.Type!).ToDictionary(g => g.Key, g => g.Count());
        return ExploreMap.Types.Select(t => new TypeCount(t, typed.GetValueOrDefault(t.Key))).ToList();
    }

    /// <summary>The groups of places — spellings of one place grouped;
    /// expeditions only, for which the places tally is the map.</summary>
    public static IReadOnlyList<PlaceGroupCount> Places(IEnumerable<string> places)
        => places
            .GroupBy(p => p, StringComparer.OrdinalIgnoreCase).Select(g => new PlaceCount(g.First(), g.Count()))
            .GroupBy(p => ExploreMap.PlaceGroup(p.Place), StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new PlaceGroupCount(g.Key,
                g.OrderBy(p => p.Place, StringComparer.OrdinalIgnoreCase).ToList())).ToList();

    /// <summary>What the map's front shows: the most-surveyed groups, ties alphabetive.</summary>
    public static IReadOnlyList<PlaceGroupCount> FrontOf(IReadOnlyList<PlaceGroupCount> groups)
        => groups.OrderByDescending(g => g.Expeditions)
            .ThenBy(g => g.Group, StringComparer.OrdinalIgnoreCase).Take(FrontPlaces).ToList();

    /// <summary>Up to six expeditions lately stirred — while they live: stops
    /// changed in the last <see cref="ActiveDays"/> days and not yet charted.</summary>
    public static IReadOnlyList<T> Active<T>(IEnumerable<T> journeys, Func<T, JourneyPlacing> of, DateTimeOffset now)
    {
        var since = now.AddDays(-ActiveDays);
        // A charted journey never counts as active, however recently it moved. Since is inclusive,
        // so one moved exactly thirty days ago still counts.
        return journeys.Where(j => { var p = of(j); return p.State != "charted" && p.LastMoved >= since; })
            .OrderByDescending(j => of(j).LastMoved).Take(Front).ToList();
    }

    /// <summary>Somewhere on this branch.</summary>
    public static Func<JourneyPlacing, bool> InBranch(string key) => p => p.On(key);

    /// <summary>At this place — any part of its name, case ignored.</summary>
    public static Func<JourneyPlacing, bool> InPlace(string place) => p => p.Place is not null && p.Place.Contains(place, StringComparison.OrdinalIgnoreCase);

    /// <summary>Within this era's span.</summary>
    public static Func<JourneyPlacing, bool> InEra(ExploreEra era) => p => era.Overlaps(p.From, p.To);

    /// <summary>Of this type.</summary>
    public static Func<JourneyPlacing, bool> OfType(ExploreType type) => p => p.Type == type.Key;

    /// <summary>Of this theme, within the span its eras cover.</summary>
    public static Func<JourneyPlacing, bool> InTheme(ExploreTheme theme)
    {
        var eras = theme.Eras.Select(ExploreMap.Era).OfType<ExploreEra>().ToList();
        // From is the earliest era start and to the latest era end, so eras 1200–1300 and
        // 1500–1600 admit anything starting 1200–1600, the gap included.
        int? from = eras.Count == 0 ? null : eras.Min(e => e.From);
        int? to = eras.Count == 0 ? null : eras.Max(e => e.To);
        // A theme whose eras all fail to resolve has no span, and then only the theme key is
        // checked. Otherwise a journey with no From fails the span test, since a lifted comparison
        // with null is false.
        return p => Array.IndexOf(p.Themes, theme.Key) >= 0 && (from is null || p.From >= from && p.From <= to);
    }

    /// <summary>The expeditions placed on no map yet of this kind — the
    /// Unplaced halves, newest to oldest, up to <see cref="Shown"/>.</summary>
    public static IReadOnlyList<T> Unplaced<T>(IEnumerable<T> journeys, Func<T, JourneyPlacing> of, string kind)
        => journeys.Where(j => { var p = of(j); return p.World == kind && p.Branch is null; })
            .OrderByDescending(j => of(j).ChartedAt).Take(Shown).ToList();

    /// <summary>The list under a scope and filter: the places, eras and types
    /// present within the scope, then the filter's narrowing, the newest charted
    /// capped at <see cref="Shown"/>, ordered by newest or by last moved.</summary>
    public static MapListing<T> List<T>(IEnumerable<T> journeys, Func<T, JourneyPlacing> of,
        Func<JourneyPlacing, bool> scope, ExploreFilter filter)
    {
        // The scope is materialised once because it is read again for places, eras, types and the
        // filters.
        var all = journeys.Where(j => scope(of(j))).ToList();
        var places = all.Select(j => of(j).Place).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        // Only the eras and types actually present in scope — the menu names
        // no value absent from the list.
        var eras = ExploreMap.Eras.Where(era => all.Any(j => era.Overlaps(of(j).From, of(j).To))).ToList();
        var types = ExploreMap.Types.Where(t => all.Any(j => of(j).Type == t.Key)).ToList();

        var shown = all;
        // An empty or null place filter means no narrowing; it is not a match-everything
        // substring.
        if (filter.Place is { Length: > 0 }) shown = shown.Where(j => MapLists.InPlace(filter.Place!)(of(j))).ToList();
        // An unknown era or type key resolves to null and is ignored rather than emptying the
        // list.
        var era = ExploreMap.Era(filter.Era);
        if (era is not null) shown = shown.Where(j => MapLists.InEra(era)(of(j))).ToList();
        var type = ExploreMap.Type(filter.Type);
        if (type is not null) shown = shown.Where(j => MapLists.OfType(type)(of(j))).ToList();

        // The cap keeps the newest charted first, whatever the final order; sorting by last moved
        // then reorders only those kept, so an old but recently moved journey past the cap never
        // appears.
        var cut = shown.OrderByDescending(j => of(j).ChartedAt).Take(MapLists.Shown);
        var ordered = filter.Newest ? cut.OrderByDescending(j => of(j).ChartedAt) : cut.OrderByDescending(j => of(j).LastMoved);
        return new MapListing<T>(ordered.ToList(), places, eras, types);
    }

    /// <summary>
    /// What the map offers beside its journeys: nothing once the filter
    /// narrows; else suggestions on a branch that exists and passes, the first
    /// <see cref="Shown"/> in atlas and title order, then shown by watchers,
    /// patterns last, then title.
    /// </summary>
    public static IReadOnlyList<S> Suggestions<S>(IEnumerable<S> suggestions, Func<S, SuggestionFacts> said, Func<string, bool> branches, ExploreFilter filter)
    {
        // Once the filter narrows, suggestions are dropped entirely rather than filtered, since
        // they carry no place, era or type to match.
        if (filter.Narrowed) return [];
        return suggestions.Where(s => branches(said(s).Branch) && ExploreMap.Branch(said(s).Branch) != null)
            .OrderBy(s => said(s).Sort, StringComparer.Ordinal).ThenBy(s => said(s).Title, StringComparer.CurrentCulture)
            .Take(Shown).OrderByDescending(s => said(s).Watchers).ThenBy(s => said(s).Pattern)
            .ThenBy(s => said(s).Title, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>Worth starting: suggestions shaped by the atlas — the most
    /// watched on a real branch, then one per world in turn, worlds and numbers
    /// one to four, each world's by watchers then newest — the first picks
    /// first; worlds empty, picks from the rest.</summary>
    public static IReadOnlyList<S> WorthStarting<S>(IEnumerable<S> shown, Func<S, SuggestionFacts> said)
    {
        var onMap = shown.Where(s => ExploreMap.Branch(said(s).Branch) is not null).ToList();
        var ranked = onMap.Where(s => said(s).Watchers > 0)
            .OrderByDescending(s => said(s).Watchers).ThenBy(s => said(s).Title, StringComparer.CurrentCulture).Take(18).ToList();
        var picks = ranked.OrderByDescending(s => said(s).Watchers).ThenBy(s => said(s).Title, StringComparer.CurrentCulture).Take(Front).ToList();
        // Six watched suggestions fill the front row alone; only when fewer than six have watchers
        // do the unwatched fill the gap.
        if (picks.Count >= Front) return picks;
        // Reference or default equality decides what counts as taken, so ranked must hold the same
        // instances as onMap.
        var taken = ranked.ToHashSet();
        // Patterns and anything already ranked are left out, so no suggestion appears twice in the
        // front row.
        var rest = onMap.Where(s => !said(s).Pattern && !taken.Contains(s)).OrderByDescending(s => said(s).CreatedAt).Take(Shown).ToList();

        var index = ExploreMap.Branches.Select((b, i) => (key: b.Key, i: i)).ToDictionary(x => x.key, x => x.i);
        // Something to start matters more than everything to start — each
        // world's suggestions' groups, worlds then numbers, else branch order.
        var queues = rest.GroupBy(s => ExploreMap.Branch(said(s).Branch)!.Kind)
            .OrderBy(g => Worlds.Of(g.Key)?.Number ?? 99)
            .Select(g => g.OrderBy(s => index[said(s).Branch]).ThenBy(s => said(s).Title, StringComparer.CurrentCulture).ToList()).ToList();
        int want = Front - picks.Count;
        var pick = new List<S>();
        // Round-robin across worlds: pass i takes the i-th suggestion of every queue still that
        // long, so each world gets one before any gets a second. With queues of 3, 1 and 2 and
        // four wanted, picks are A0, B0, C0, A1.
        for (int i = 0; pick.Count < want && queues.Any(g => g.Count > i); i++)
            foreach (var g in queues.Where(g => g.Count > i)) if (pick.Count < want) pick.Add(g[i]);
        return picks.Concat(pick).ToList();
    }

    /// <summary>
    /// Seek expeditions and suggestions by title: at least two letters after
    /// trimming, at most eighty, title keys holding the query's key as a
    /// contiguous run. Those starting with it come first, then by title; capped
    /// at eight in all, expeditions before suggestions.
    /// </summary>
    public static (IReadOnlyList<T> Journeys, IReadOnlyList<S> Suggestions) Find<T, S>(string words, IEnumerable<T> journeys, Func<T, string> title, IEnumerable<S> suggestions, Func<S, string> suggested)
    {
        var clean = (words ?? "").Trim();
        // Length is tested before keying so a huge input is never keyed; the key is checked again
        // because keying may shrink it below two.
        if (clean.Length < 2 || clean.Length > 80) return ([], []);
        var key = ExpeditionTitles.Key(clean);
        if (key.Length < 2) return ([], []);

        // Rank by prefix — ordering only, never the seek: query "26" still
        // matches "2601 — the Llano".
        var ownJ = journeys.Select(j => (j, k: ExpeditionTitles.Key(title(j))))
            .Where(x => x.k.Contains(key, StringComparison.Ordinal)).OrderBy(x => x.k.StartsWith(key, StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(x => title(x.j), StringComparer.CurrentCulture).Take(FindMax).Select(x => x.j).ToList();
        // Suggestions get only the slots journeys left: five journeys leave three, and eight leave
        // none, as Take(0) yields nothing.
        var ownS = suggestions.Select(s => (s, k: ExpeditionTitles.Key(suggested(s))))
            .Where(x => x.k.Contains(key, StringComparison.Ordinal)).OrderBy(x => x.k.StartsWith(key, StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(x => suggested(x.s), StringComparer.CurrentCulture).Take(FindMax - ownJ.Count).Select(x => x.s).ToList();
        return (ownJ, ownS);
    }
}
