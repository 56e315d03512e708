/*
 * Immutable record of link geometry; LastControl may be null, and Straight defaults to false when
 * omitted.
 */
namespace Pelnevik.Legacy.Knot;

public sealed record KnotWorldLink(
    KnotPoint From,
    KnotPoint Control,
    KnotPoint RingStart,
    double Radius,
    bool Clockwise,
    KnotPoint RingEnd,
    KnotPoint? LastControl,
    KnotPoint To,
    bool Straight = false);
