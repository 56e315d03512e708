namespace Pelnevik.Domain;

/// <summary>A hero off the map, with where that hero was last sent.</summary>
public sealed record JourneyPlacing(
    string World,
    string State,
    string? Branch,
    string? Branch2,
    string? Branch3,
    string? Place,
    int? From,
    int? To,
    string Type,
    DateTimeOffset ChartedAt,
    DateTimeOffset LastMoved)
{
    /// <summary>Every slot the hero is on, in order; a hero may be away on three at once.</summary>
    public IEnumerable<string> Branches => new[] { Branch, Branch2, Branch3 }.OfType<string>().Distinct();

    /// <summary>
    /// Compares each slot directly, so a null argument matches any empty slot.
    /// </summary>
    public bool On(string branch) => Branch == branch || Branch2 == branch || Branch3 == branch;

    /// <summary>The keys of the curated themes that hold one of the hero's slots.</summary>
    public string[] Themes => ExploreMap.Themes.Where(t => t.Branches.Any(On)).Select(t => t.Key).ToArray();
}

/// <summary>The local facts a suggestion's worth is read from.</summary>
public sealed record SuggestionFacts(
    string Branch,
    string Title,
    string Sort,
    int Watchers,
    DateTimeOffset CreatedAt)
{
    /// <summary>
    /// Exact, case-sensitive match; "Pattern" or padded text does not count.
    /// </summary>
    public bool Pattern => Sort == "pattern";
}
