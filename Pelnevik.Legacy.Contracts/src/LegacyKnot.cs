/*
 * Immutable records that describe a knot: its threads, crossings, still-forming threads and
 * worlds, with each thread holding its own state and placement data.
 */
using System;
using System.Collections.Generic;

namespace Pelnevik.Legacy.Contracts;

public sealed record LegacyKnot(
    IReadOnlyList<LegacyKnotThread> Threads,
    IReadOnlyList<LegacyKnotCrossing> Crossings,
    IReadOnlyList<LegacyKnotThread> Forming,
    IReadOnlyList<LegacyKnotWorld> Worlds);

/// <summary>
/// Angle and Lanterns default to null, so Arranged stays false until a caller supplies an Angle.
/// </summary>
public sealed record LegacyKnotThread(
    Guid Id,
    string Name,
    string State,
    string Words,
    string Temperature,
    string Strength,
    bool Inherited,
    bool LooseEnd,
    int Artifacts,
    IReadOnlyList<string> Beads,
    IReadOnlyList<string> Worlds,
    double? Angle = null,
    string? Lanterns = null)
{
    /// <summary>Placed by hand: an arrangement gave the thread its angle.</summary>
    public bool Arranged => Angle is not null;
}
