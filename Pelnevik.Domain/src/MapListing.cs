/*
 * Immutable generic record holding journeys together with place, era and type lists.
 */
namespace Pelnevik.Domain;

public sealed record MapListing<T>(
    IReadOnlyList<T> Journeys,
    IReadOnlyList<string> Places,
    IReadOnlyList<ExploreEra> Eras,
    IReadOnlyList<ExploreType> Types);
