/*
 * Immutable value-type record of three points, with equality comparing all three.
 */
namespace Pelnevik.Legacy.Knot;

public readonly record struct KnotCurve(
    KnotPoint C1,
    KnotPoint C2,
    KnotPoint End);
