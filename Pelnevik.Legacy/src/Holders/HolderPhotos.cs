using Pelnevik.Legacy.Chart;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Places;
using Pelnevik.Legacy.Sources;

namespace Pelnevik.Legacy.Holders;

/// <summary>
/// What one holder's map has on it: the photographs a person is named in, and the ones taken
/// where a place is. Two separate questions, so two lists — a person's photograph that lands
/// nowhere interesting still belongs to the person, and a photograph taken at a place stands
/// there whoever is in it.
/// </summary>
public static class HolderPhotos
{
    /// <summary>The most photographs one map shows.</summary>
    public const int Most = 24;

    /// <summary>Photographs of a person, oldest first. Matched on the name, trimmed and
    /// ignoring case.</summary>
    public static IReadOnlyList<IndexedFile> Of(LegacyEntity person, IEnumerable<IndexedFile> files) =>
        Order(files.Where(f => f.People?.Any(n => Same(n, person.Name)) == true));

    /// <summary>Photographs taken within a place's reach of it; none for a region or a place
    /// without coordinates (<see cref="Reach"/>).</summary>
    public static IReadOnlyList<IndexedFile> At(LegacyEntity place, IEnumerable<IndexedFile> files)
    {
        // A region, or a place lacking either coordinate, returns an empty list before any file is
        // read.
        if (Reach(place) is not { } reach || place.Latitude is not { } lat || place.Longitude is not { } lon)
            return [];
        // Files without both coordinates are never placed, however close the place is.
        return Order(files.Where(f => f.Latitude is { } fileLat && f.Longitude is { } fileLon
                                      && Gazetteer.Kilometres(lat, lon, fileLat, fileLon) <= reach));
    }

    /// <summary>How close is close enough to count as this place, and <c>null</c> for a
    /// region, whose point is its centroid and could be anywhere in it. One and a half times
    /// the glow for the place's precision, and never under 0.3 km.</summary>
    public static double? Reach(LegacyEntity place) => place.Precision == "region"
        ? null
        : Math.Max(0.3, ChartPlaces.GlowKm(place.Precision) * 1.5);

    /// <summary>Those two at once.</summary>
    public static IReadOnlyList<IndexedFile> With(IEnumerable<IndexedFile> found, IEnumerable<IndexedFile> mentioned) =>
        Order(found.Concat(mentioned));

    /// <summary>
    /// Only photos are kept, and duplicates are dropped by path ignoring case, keeping the first;
    /// so in With a found file wins over the same one mentioned. Sorting comes before Take, so the
    /// 24 kept are the oldest, by Taken or else Modified.
    /// </summary>
    private static IReadOnlyList<IndexedFile> Order(IEnumerable<IndexedFile> files) =>
        files.Where(f => f.Kind == "photo")
             .DistinctBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
             .OrderBy(f => f.Taken ?? f.Modified)
             .Take(Most)
             .ToList();

    /// <summary>
    /// Both names are trimmed, so " Anna " matches "anna"; the comparison follows the current
    /// culture.
    /// </summary>
    private static bool Same(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.CurrentCultureIgnoreCase);
}
