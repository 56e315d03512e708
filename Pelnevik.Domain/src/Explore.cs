namespace Pelnevik.Domain;

/// <summary>
/// Where each of the three Explore charts begins, so that <see cref="ExploreLists.Charts{T}"/> and
/// <see cref="ExploreLists.UnderWay{T}"/> cannot blur into one another: a journey joins the second chart the moment it has an
/// artifact, and the first chart stops being a list of things that already exist.
/// </summary>
public sealed record JourneyDates(
    string World,
    string State,
    DateTimeOffset ChartedAt,
    DateTimeOffset? ActivatedAt,
    DateTimeOffset? PublishedAt,
    DateTimeOffset? LastLanternAt);

/// <summary>
/// Browse lists ordered newest first. In Charts, seeking keeps only the charted journeys, and
/// published only those with a PublishedAt, which then orders them.
/// Every list is cut after ordering, so the cap keeps the newest rather than the first read.
/// </summary>
public static class ExploreLists
{
    /// <summary>How many of the newest are shown, on every Explore tab, before the rest is told apart.</summary>
    public const int ChartsShown = 200;

    /// <summary>How many of each shelf: Active alone is kept in full; the two resting shelves are one list.</summary>
    public const int BrowseShown = 100;

    /// <summary>
    /// The charts, newest first, within one World: <i>all</i> when none is chosen. They have no Lanterns to order by,
    /// and no searching.
    /// </summary>
    public static IReadOnlyList<T> Charts<T>(IEnumerable<T> all, Func<T, JourneyDates> of, string? world, bool seeking, bool published) =>
        all
            .Where(j => world == null || of(j).World == world)
            .Where(j => (!seeking || of(j).State == "charted") && (!published || of(j).PublishedAt != null))
            .OrderByDescending(j => published ? of(j).PublishedAt : of(j).ChartedAt)
            .Take(ChartsShown).ToList();

    /// <summary>The Expeditions under way, the most recently begun first, else the newest charted.</summary>
    public static IReadOnlyList<T> UnderWay<T>(IEnumerable<T> all, Func<T, JourneyDates> of) =>
        all
            .Where(j => of(j).State == "active")
            .OrderByDescending(j => of(j).ActivatedAt ?? of(j).ChartedAt)
            .Take(BrowseShown).ToList();

    /// <summary>The Seekings and the Resting Expeditions: the freshest Lantern first, else the newest charted.</summary>
    public static IReadOnlyList<T> Gathering<T>(IEnumerable<T> all, Func<T, JourneyDates> of) =>
        all
            .Where(j => of(j).State != "active")
            .OrderByDescending(j => of(j).LastLanternAt ?? of(j).ChartedAt)
            .Take(BrowseShown).ToList();

    /// <summary>
    /// n is printed as given; the caller decides whether the cap was actually reached.
    /// </summary>
    public static string NewestShown(int n) => $"The newest {n} are shown.";
}
