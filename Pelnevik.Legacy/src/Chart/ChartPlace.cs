using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Chart;

/// <summary>
/// One remembered place the chart will draw: where it is in projected map space, how far its glow reaches,
/// and whether the eye may jump to it.
/// </summary>
public sealed record ChartPlace(LegacyEntity Place, double X, double Y, double GlowKm, bool Exact);

/// <summary>
/// These helpers are pure functions over journey data. Projection into map space goes through
/// Mercator.
/// </summary>
public static class ChartPlaces
{
    /// <summary>A journey's places as chart places: the ones with a position, projected into map space.</summary>
    public static IReadOnlyList<ChartPlace> From(LegacyJourney? journey) =>
        journey?.Places.Where(static p => LegacyPlaces.IsPosition(p.Latitude, p.Longitude))
               .Select(static p => new ChartPlace(p, Mercator.X(p.Longitude!.Value), Mercator.Y(p.Latitude!.Value),
                   GlowKm(p.Precision), Exact(p.Precision))).ToList() ?? [];

    /// <summary>How far a place's glow reaches, in kilometres of ground, by its precision (a point is about
    /// what a fix is worth, a region is much wider).</summary>
    public static double GlowKm(string precision) => precision switch
    {
        "point" => 0.15,
        "area" => 1.5,
        "town" => 5,
        "region" => 80,
        _ => 5,
    };

    /// <summary>The place the eye may jump to: a point or an area is a remembered anchor, a town or a region
    /// is too soft.</summary>
    public static bool Exact(string precision) => precision is "point" or "area";

    /// <summary>Whether a place falls in the given year: null when the place carries no years at all,
    /// otherwise whether the year lies within its span (an open end reaches without limit).</summary>
    public static bool? InYear(LegacyEntity place, int year) => place.Year is null && place.ToYear is null
        ? null
        : (place.Year ?? int.MinValue) <= year && year <= (place.ToYear ?? int.MaxValue);

    /// <summary>The year span the timeline scrubs: the first and last year any place carries, or null when
    /// there are no years or only a single one.</summary>
    public static (int First, int Last)? Years(IEnumerable<ChartPlace> places)
    {
        // Both ends of each place's span count, and missing years are dropped by OfType.
        var years = places.SelectMany(p => new[] { p.Place.Year, p.Place.ToYear })
                          .OfType<int>().ToList();
        // One distinct year, or several places sharing the same year, gives null, because there is
        // nothing to scrub.
        return years.Count > 0 && years.Min() < years.Max() ? (years.Min(), years.Max()) : null;
    }

    /// <summary>A route for the selected place: the places linked to it (or to the threads of the expedition
    /// it names), ordered by year, undated last, then by name. Fewer than two places is the empty route.</summary>
    public static IReadOnlyList<ChartPlace> Voyage(LegacyJourney? journey,
        IReadOnlyList<ChartPlace> places, Guid? selected)
    {
        // If the selected id is not among the drawable places, the route is empty, even when that
        // id has links.
        if (journey is null || selected is not { } id || !places.Any(p => p.Place.Id == id)) return [];
        // When the selection names an expedition, its threads become the route's seeds. Otherwise
        // the seed is the selected place itself.
        var from = journey.Expeditions.FirstOrDefault(e => e.Id == id)?.Threads.ToHashSet() ?? [id];
        var linked = journey.Links.Where(l => from.Contains(l.FromId) || from.Contains(l.ToId))
                            .Select(l => from.Contains(l.FromId) ? l.ToId : l.FromId).ToHashSet();
        // OrderBy puts undated places after dated ones, and a stable ThenBy on Year then sorts the
        // dated places.
        var route = places.Where(p => linked.Contains(p.Place.Id))
                          .OrderBy(p => p.Place.Year is null ? 1 : 0).ThenBy(p => p.Place.Year)
                          .ThenBy(p => p.Place.Name).ToList();
        return route.Count < 2 ? [] : route;
    }

    /// <summary>The scale bar's size in kilometres: the largest of 5/2/1 x 10^n that fits the width budget,
    /// computed on the ground distance so the same bar is the same bar anywhere the pane is.</summary>
    public static double ScaleBarKm(double pixelsPerKm, double maxPixels)
    {
        // The 1e-9 floor on pixels per kilometre guards the division when the scale is zero.
        var km = maxPixels / Math.Max(pixelsPerKm, 1e-9);
        // For example, a budget of 340 km gives a power of 100, and the first multiple that fits
        // is 2 × 100 = 200 km.
        var power = Math.Pow(10, Math.Floor(Math.Log10(km)));
        // First always finds a match, because 1 × power is never more than km whenever km is
        // positive.
        return new[] { 5, 2, 1 }.Select(m => m * power).First(v => v <= km);
    }

    /// <summary>The graticule step in degrees at a zoom: 30 degrees at world zoom down to a quarter degree
    /// when zoomed in close.</summary>
    public static double GraticuleStep(double zoom) =>
        zoom < 2.5 ? 30 : zoom < 4 ? 10 : zoom < 5.5 ? 5 : zoom < 7 ? 2 : zoom < 8.5 ? 1 : zoom < 10 ? 0.5 : 0.25;
}
