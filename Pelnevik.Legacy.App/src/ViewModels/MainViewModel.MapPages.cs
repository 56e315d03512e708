using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject {
    /// <summary>The whole exploration surface.</summary>
    void Discover(ref MapLoad load) {
        SetChartsHeader("Discover", "Explore",
            "Every Expedition being built, and every subject still waiting for someone to begin it. Come in by the kind of subject, by place, by era, or by the kind of Expedition. Each way in says how much is behind it.",
            []);

        // Counted once.
        var counts = MapLists.Counts(load.journeys, load.of, load.shown, LocalCharts.Said);

        load.sections.Add(new MapSection("by-kind", "By kind of subject", new MapGroupsBody(Worlds.All
            .Select(w => new MapGroup(w.Name, null, MapKind + w.Key, ExploreMap.BranchesOf(w.Key)
                .Select(b => new MapLink(b.Name, MapRules.Count(counts[b.Key].Expeditions, counts[b.Key].Suggestions),
                    MapBranch + b.Key)).ToList())).ToList())));

        // Only the front of the place groups shows here; "Every place" opens the full list.
        var places = MapLists.FrontOf(MapLists.Places(load.journeys.Select(j => j.Place).OfType<string>()));
        load.sections.Add(new MapSection("by-place", "By place", new MapLinksBody(places.Select(g => new MapLink(g.Group,
                MapRules.Expeditions(g.Expeditions), MapPlace + g.Group)).ToList())) { Empty =
            places.Count == 0 ? "No Expedition names a place yet. A Founder names one when placing an Expedition on Explore." : null,
            More = new("Every place", null, MapPlaces) });

        load.sections.Add(new MapSection("by-type", "By kind of Expedition", new MapLinksBody(MapLists.Types(load.journeys, load.of)
            .Select(t => new MapLink(t.Type.Name, MapRules.TypeLine(t.Type, t.Expeditions), MapType + t.Type.Key)).ToList())));
        load.sections.Add(new MapSection("by-era", "By era", new MapChipsBody(MapLists.Eras(load.journeys, load.of).Select(e =>
            new MapLink(e.Era.Name, e.Expeditions > 0 ? e.Expeditions.ToString() : null, MapEra + e.Era.Key, empty: e.Expeditions == 0)).ToList())));
        load.sections.Add(new MapSection(MapThemes, "Themes", new MapLinkCardsBody(Themes())));
        // Activity is judged against the current UTC time, so the same data can list differently
        // from one load to the next.
        var movement = MapLists.Active(load.journeys, load.of, DateTimeOffset.UtcNow);
        load.sections.Add(new MapSection("active", "Active now",
            new MapCardsBody(movement.Select(j => ToMapCard(j, true)).ToList())) { Empty =
            movement.Count == 0 ? MapRules.NoneActive(MapLists.ActiveDays) : null, More = movement.Count == 0
                ? new("Every Expedition under way", null, MapUnderWay) : null });
        load.sections.Add(new MapSection("worth", "Worth starting",
            new MapSuggestionsBody(MapLists.WorthStarting(load.shown, LocalCharts.Said).Select(s => ToMapSuggestion(s, true)).ToList())) {
            Lead = "Subjects nobody has begun yet. The ones most people would join come first." });
        load.sections.Add(new MapSection("rule", "How a subject finds its kind",
            new MapRuleBody(ExploreMap.KindRule.Select(r => new MapLink(Worlds.NameOf(r.Kind), "when it " + r.When + ".")).ToList())) {
            Lead = "A subject that could fit two kinds takes the first that fits. It belongs under" });
    }

    /// <summary>Every theme, as a link card with its facts and what it says.</summary>
    internal static IReadOnlyList<MapLink> Themes() =>
        ExploreMap.Themes.Select(t => new MapLink(t.Name, MapRules.ThemeFacts(t), MapTheme + t.Key, t.Says)).ToList();

    /// <summary>One kind of subject — its branches with their counts, then what sits on no branch yet.</summary>
    void Kind(PelnevikWorld k, ref MapLoad load) {
        SetChartsHeader("Kind of subject", k.Name,
            MapRules.KindLead(ExploreMap.KindRule.First(r => r.Kind == k.Key).When),
            [new MapLink(k.Name)]);
        var counts = MapLists.Counts(load.journeys, load.of, load.shown, LocalCharts.Said);
        load.sections.Add(new MapSection("branches", "", new MapLinkCardsBody(ExploreMap.BranchesOf(k.Key)
            .Select(b => new MapLink(b.Name, MapRules.BranchFacts(counts[b.Key].Expeditions, counts[b.Key].Suggestions), MapBranch + b.Key, b.Holds + ".")).ToList())));
        var unplaced = MapLists.Unplaced(load.journeys, load.of, k.Key);
        // The unplaced section is added only when something sits on no branch, so an empty kind
        // shows branches alone.
        if (unplaced.Count > 0)
            load.sections.Add(new MapSection("unplaced", "Not on a branch yet", new MapCardsBody(unplaced.Select(j => ToMapCard(j, false)).ToList()))
            { Lead = MapRules.UnplacedSays(k.Name) });
    }

    /// <summary>One branch — every Expedition in it, then the subjects waiting to begin there.</summary>
    void Branch(ExploreBranch b, ref MapLoad load) {
        var world = Worlds.Of(b.Kind);
        SetChartsHeader(world.Name, b.Name, b.Holds + ".", [new MapLink(world.Name, null, MapKind + world.Key), new MapLink(b.Name)]);
        // The filter is read once and reused for the listing, the query rows and the suggestions,
        // so all three agree.
        var was = MapFilterNow;
        var gathered = MapLists.List(load.journeys, load.of, MapLists.InBranch(b.Key), was);
        Query("Expeditions here", gathered, was, true, true, true, ref load);
        // An empty result reads differently when filters are on, so the reader knows to clear them
        // rather than think the branch is bare.
        load.sections.Add(new MapSection("cards", "", new MapCardsBody(gathered.Journeys.Select(j => ToMapCard(j, false)).ToList())) { Empty =
            gathered.Journeys.Count > 0 ? null : was.Narrowed
                ? "None of the Expeditions here match. Clear the filters to see them all."
                : "No Expedition sits here yet. Start one from a subject below, or suggest a subject of your own." });
        // Suggestions that name this branch sit after what has begun, never mixed in with it.
        var waiting = MapLists.Suggestions(load.shown, LocalCharts.Said, key => key == b.Key, was);
        load.sections.Add(new MapSection("waiting", "Waiting for someone to begin",
            new MapSuggestionsBody(waiting.Select(s => ToMapSuggestion(s, false)).ToList())) {
            // When narrowed, the count is hidden, because suggestions carry no place or years and
            // the filters leave them out.
            Count = was.Narrowed ? null : waiting.Count.ToString(),
            Lead = was.Narrowed ? "Subjects waiting to begin have no place or years yet, so filters leave them out." : null,
            More = was.Narrowed ? new("Show them", null, MapBranch + b.Key) : null,
            Empty = !was.Narrowed && waiting.Count == 0 ? "Nothing is suggested here yet." : null });
        // The suggest form follows the branch: a patterns-only branch forces the pattern choice
        // on, while other branches leave the current choice as it was.
        MapSuggestPatternsOnly = b.PatternsOnly;
        if (b.PatternsOnly) MapSuggestPattern = true;
        MapSuggestHint = MapRules.SuggestHint(b.PatternsOnly);
    }

    /// <summary>One way in across every kind of subject — every place, era, or kind of Expedition, with its count.</summary>
    void Door(string door, ref MapLoad load) {
        SetChartsHeader(MapRules.DoorName(door), MapRules.ExploreBy(door),
            "A way across every kind of subject. Each choice says how many Expeditions are behind it.",
            [new MapLink(MapRules.ByDoor(door)!)]);
        if (door == MapPlaces) {
            var places = MapLists.Places(load.journeys.Select(j => j.Place).OfType<string>());
            // Each place group lists its own count, and sub-places spelled the same as the group,
            // ignoring case, are left out so the group isn't repeated under itself.
            load.sections.Add(new MapSection("places", "", new MapGroupsBody(places.Select(g => new MapGroup(g.Group, g.Expeditions.ToString(), MapPlace + g.Group,
                g.Places.Where(p => !string.Equals(p.Place, g.Group, StringComparison.OrdinalIgnoreCase))
                    .Select(p => new MapLink(p.Place, p.Expeditions.ToString(), MapPlace + p.Place)).ToList())).ToList())) { Empty =
                places.Count == 0 ? "No Expedition names a place yet. A Founder names places when placing an Expedition on Explore." : null });
            return;
        }
        if (door == MapEras) {
            load.sections.Add(new MapSection("eras", "", new MapLinksBody(MapLists.Eras(load.journeys, load.of)
                .Select(e => new MapLink(e.Era.Name, MapRules.EraLine(e.Era, e.Expeditions), MapEra + e.Era.Key, empty: e.Expeditions == 0)).ToList())));
            return;
        }
        // Any door that is neither places nor eras falls through to kinds of Expedition.
        load.sections.Add(new MapSection("types", "", new MapLinksBody(MapLists.Types(load.journeys, load.of)
            .Select(t => new MapLink(t.Type.Name, MapRules.TypeDoorLine(t.Type, t.Expeditions), MapType + t.Type.Key, empty: t.Expeditions == 0)).ToList())));
    }

    /// <summary>One place, era, or kind of Expedition — every Expedition placed in it, across every kind of subject.</summary>
    void Family(string family, string? place, ExploreEra? era, ExploreType? type, ref MapLoad load) {
        // With no place and no era, a type must be given; otherwise the null-forgiving access
        // throws.
        var heading = place ?? era?.Name ?? type!.Name;
        SetChartsHeader(MapRules.DoorName(family), heading, era is null ? type is null
            ? "Expeditions that name this place, from every kind of subject." : MapRules.DoorType(type) : MapRules.DoorEra(era),
            [new MapLink(MapRules.ByDoor(family)!, target: family), new MapLink(heading)]);
        // The axis this page stands on is fixed by its heading, so the filter leaves it out.
        var session = MapFilterNow;
        // The filter drops whichever axis this page is fixed by, so a stale place, era or type
        // from another page can't empty this listing.
        var filter = session with { Place = family == MapPlaces ? null : session.Place, Era = family == MapEras ? null : session.Era, Type = family == MapTypes ? null : session.Type };
        var gathered = MapLists.List(load.journeys, load.of,
            place is not null ? MapLists.InPlace(place) : era is not null ? MapLists.InEra(era) : MapLists.OfType(type!),
            filter);
        // The row for the fixed axis is switched off here too, matching the filter above; offering
        // it would show a choice the filter ignores.
        Query("Expeditions", gathered, filter, family != MapPlaces, family != MapEras, family != MapTypes, ref load);
        load.sections.Add(new MapSection("cards", "", new MapCardsBody(gathered.Journeys.Select(j => ToMapCard(j, true)).ToList())) { Empty =
            gathered.Journeys.Count == 0 ? "No Expedition is here yet." : null,
            More = gathered.Journeys.Count == 0 ? new("Explore by another way in", null, MapHome) : null });
    }

    void Themes(ref MapLoad load) {
        SetChartsHeader("Curated", "Themes",
            "A theme gathers what belongs together across kinds of subject. Each says who looks after it and when it is next reviewed.",
            [new MapLink("Themes")]);
        load.sections.Add(new MapSection(MapThemes, "", new MapLinkCardsBody(Themes())));
    }

    /// <summary>One theme — every Expedition it gathers, then the subjects waiting to begin on its branches.</summary>
    void Theme(ExploreTheme t, ref MapLoad load) {
        SetChartsHeader(MapRules.ThemeKicker, t.Name, t.Says, [new MapLink("Themes", null, MapThemes), new MapLink(t.Name)]);
        var was = MapFilterNow;
        var gathered = MapLists.List(load.journeys, load.of, MapLists.InTheme(t), was);
        Query("Expeditions", gathered, was, true, true, true, ref load);
        load.sections.Add(new MapSection("cards", "", new MapCardsBody(gathered.Journeys.Select(j => ToMapCard(j, true)).ToList())) {
            Lead = MapRules.ThemeGathers(t),
            Empty = gathered.Journeys.Count > 0 ? null : was.Narrowed
                ? "None of the Expeditions here match. Clear the filters to see them all." : MapRules.NoneInTheme });
        // Suggestions on any of the theme's branches wait after what has begun, as on a branch.
        var waiting = MapLists.Suggestions(load.shown, LocalCharts.Said, t.Branches.Contains, was);
        load.sections.Add(new MapSection("waiting", "Waiting for someone to begin",
            new MapSuggestionsBody(waiting.Select(s => ToMapSuggestion(s, true)).ToList())) {
            Count = was.Narrowed ? null : waiting.Count.ToString(),
            Lead = was.Narrowed ? "Subjects waiting to begin have no place or years yet, so filters leave them out." : null,
            Empty = !was.Narrowed && waiting.Count == 0 ? "Nothing is suggested here yet." : null });
    }

    /// <summary>The filter rows a listing offers — place, era, and kind of Expedition (only those present in
    /// the listing), then the order. A caller passes false for the ones its page is already fixed by.</summary>
    void Query(string heading, MapListing<LegacyChartJourney> listing, ExploreFilter filter,
        bool places, bool eras, bool types, ref MapLoad load) {
        MapListHeading = heading;
        MapListCount = listing.Journeys.Count.ToString();
        // Each row offers "any" first, then what the listing actually holds.
        var rows = new List<MapFilterRow>();
        // Each row starts with an "any" choice, selected when that axis is unset; place matching
        // ignores case, like place grouping.
        if (places && listing.Places.Count > 0) rows.Add(new("Place", [new(MapPlace, "Anywhere", filter.Place is null),
            .. listing.Places.Select(p => new ChartFilter(MapPlace + p, p, string.Equals(filter.Place, p, StringComparison.OrdinalIgnoreCase)))]));
        if (eras && listing.Eras.Count > 0) rows.Add(new("Era", [new(MapEra, "Any time", filter.Era is null),
            .. listing.Eras.Select(e => new ChartFilter(MapEra + e.Key, e.Name, filter.Era == e.Key))]));
        if (types && listing.Types.Count > 0) rows.Add(new("Kind of Expedition", [new(MapType, "Any kind", filter.Type is null),
            .. listing.Types.Select(t => new ChartFilter(MapType + t.Key, t.Name, filter.Type == t.Key))]));
        // The order row always appears, even on an empty listing, with "Most active first" as the
        // default.
        rows.Add(new("Order", [new("order:", "Most active first", !filter.Newest), new("order:newest", "Newest first", filter.Newest)]));
        // The filtered flag counts a newest-first order as filtered even when nothing is narrowed,
        // so a change of order is still marked.
        MapFilterRows = rows; MapFiltered = filter.Narrowed || filter.Newest;
    }

    /// <summary>
    /// Blank or whitespace text becomes null; anything else is trimmed, so "  x " gives "x".
    /// </summary>
    internal static string? NonBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    void SetProgress(string? p) => SyncProgress = p!;

    /// <summary>What a map page is built from — the journeys, how each is placed, the suggestions shown —
    /// and the sections it adds.</summary>
    private record struct MapLoad(IReadOnlyList<LegacyChartJourney> journeys, Func<LegacyChartJourney, JourneyPlacing> of,
        IReadOnlyList<LegacySuggestion> shown, List<MapSection> sections);

    /// <summary>What was there before the last save — one step, no history: the state before, the slot it
    /// belongs to, and where the reader was looking when it happened.</summary>
    private sealed record Undoable(IReadOnlyDictionary<string, string> Before, int Slot, string? LookingAt);
}
