/*
 * Holds what was read out of a source's own words: people, places, dated mentions, events and
 * themes, plus an optional quote and an Inside flag.
 */
using Pelnevik.Domain;

namespace Pelnevik.Domain;

/// <summary>What is in the words themselves.</summary>
public sealed record SourceReading(
    IReadOnlyList<Found> People,
    IReadOnlyList<Found> Places,
    IReadOnlyList<Dated> Dates,
    IReadOnlyList<EventFound> Events,
    IReadOnlyList<string> Themes,
    string? Quote,
    bool Inside)
{
    /// <summary>
    /// Shared reading with every list empty rather than null, no quote and Inside false.
    /// </summary>
    public static readonly SourceReading Empty =
        new(Array.Empty<Found>(), Array.Empty<Found>(), Array.Empty<Dated>(),
            Array.Empty<EventFound>(), Array.Empty<string>(), null, false);
}

/// <summary>
/// End is optional, so a mention may carry a single Year or a span.
/// </summary>
public sealed record Dated(int Year, int? End, string Label, string Evidence);
public sealed record EventFound(string Title, int? Year, string Evidence);
