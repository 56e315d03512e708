/*
 * Immutable record in which Angle and Radius default to null, and equality compares Threads by
 * list reference, not contents.
 */
namespace Pelnevik.Legacy.Knot;

public sealed record KnotWorldSpot(
    Guid Id,
    IReadOnlyList<Guid> Threads,
    double Width,
    double? Angle = null,
    double? Radius = null);
