/*
 * Immutable record that bundles a journey's name and timestamp with read-only lists of its parts.
 */
using System;
using System.Collections.Generic;

namespace Pelnevik.Legacy.Contracts;

/// <summary>
/// Knot is optional and defaults to null; People and Places share the LegacyEntity type.
/// </summary>
public sealed record LegacyJourney(
    string Name,
    DateTimeOffset At,
    IReadOnlyList<LegacyWorld> Worlds,
    IReadOnlyList<LegacyThread> Threads,
    IReadOnlyList<LegacyEntity> People,
    IReadOnlyList<LegacyEntity> Places,
    IReadOnlyList<LegacyLink> Links,
    IReadOnlyList<LegacyExpedition> Expeditions,
    IReadOnlyList<LegacyRecord> Records,
    LegacyKnot? Knot = null);
