/*
 * Immutable record shapes for a knot model: crossings pair two ids with a kind and note, worlds
 * list thread ids, and an arrangement gives angles to threads and angle-radius places to worlds.
 */
namespace Pelnevik.Legacy.Contracts;

public sealed record LegacyKnotCrossing(Guid A, Guid B, string Kind, string Note);

public sealed record LegacyKnotWorld(
    Guid Id,
    string Name,
    IReadOnlyList<Guid> Threads,
    double? Angle = null,
    double? Radius = null,
    string? Href = null)
{
    /// <summary>Placed by hand: an arrangement gave the world its angle and radius.</summary>
    public bool Arranged => Angle is not null && Radius is not null;
}

public sealed record LegacyArrangement(
    IReadOnlyList<LegacyThreadPlace> Threads,
    IReadOnlyList<LegacyWorldPlace> Worlds);

public sealed record LegacyThreadPlace(Guid Id, double Angle);

/// <summary>
/// Setting both Angle and Radius on a world makes it Arranged, so a world with only one of them set
/// still counts as unplaced.
/// </summary>
public sealed record LegacyWorldPlace(Guid Id, double Angle, double Radius);
