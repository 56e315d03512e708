/*
 * Immutable reference record pairing an angle with three points, compared by value.
 */
namespace Pelnevik.Legacy.Knot;

public sealed record KnotStrand(
    double Angle,
    KnotPoint End,
    KnotPoint C1,
    KnotPoint C2);
