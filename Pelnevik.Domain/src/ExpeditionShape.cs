namespace Pelnevik.Domain;

/// A star in a drawn shape: a key, its label, its kind and its weight.
public sealed record ShapeStar(string Key, string Label, string Kind, int Weight);
/// <summary>
/// A and B are positions in the Stars list, not keys.
/// </summary>
public sealed record ShapeLine(int A, int B);
public sealed record ExpeditionShape(
    IReadOnlyList<ShapeStar> Stars,
    IReadOnlyList<ShapeLine> Lines)
{
    /// <summary>
    /// Shared empty shape for when there is nothing to draw.
    /// </summary>
    public static readonly ExpeditionShape Empty = new([], []);
}
