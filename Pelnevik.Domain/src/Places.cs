namespace Pelnevik.Domain;

/// <summary>One region on the coarse map and the places grouped under it.</summary>
public sealed record PlaceGroupCount(
    string Group,
    IReadOnlyList<PlaceCount> Places)
{
    /// <summary>
    /// Computed on every read, never stored, so it always matches the places listed; an empty group
    /// gives zero.
    /// </summary>
    public int Expeditions => Places.Sum(p => p.Expeditions);
}

/// <summary>One era of the story and how many expeditions it holds.</summary>
public sealed record EraCount(ExploreEra Era, int Expeditions);

/// <summary>One route class and how many expeditions took it.</summary>
public sealed record TypeCount(ExploreType Type, int Expeditions);

/// <summary>
///     The slice of the field compendium the reader chose between. None is the whole compendium.
/// </summary>
public sealed record ExploreFilter(string? Place, string? Era, string? Type, bool Newest)
{
    public static readonly ExploreFilter None = new(null, null, null, false);

    /// <summary>
    /// Place counts only when it has non-blank text, while Era and Type count only when ExploreMap
    /// recognises them, so unknown names leave the filter unnarrowed. Newest never narrows.
    /// </summary>
    public bool Narrowed =>
        !string.IsNullOrWhiteSpace(Place) || ExploreMap.Era(Era) is not null || ExploreMap.Type(Type) is not null;
}
