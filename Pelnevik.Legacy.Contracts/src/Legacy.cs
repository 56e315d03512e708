using System;
using System.Collections.Generic;

namespace Pelnevik.Legacy.Contracts;

/// <summary>
/// What chosen expeditions and artifacts give back when they are heard from once more.
/// Time is always passed in, never read.
/// </summary>
public sealed record LegacyNotice(
    Guid Id,
    Guid Artifact,
    string Title,
    string Expedition,
    string Role,
    IReadOnlyList<string> Lines,
    DateTimeOffset At);

/// <summary>
/// The outcome of a legacy sync: one outcome per change, together with the payload
/// that was synced.
/// </summary>
public sealed record LegacySyncAnswer(
    IReadOnlyList<LegacyChangeOutcome> Outcomes,
    LegacySync Payload);

/// <summary>
/// A line added to an artifact when its expedition is heard from. Id and time are
/// required inputs.
/// </summary>
public sealed record LegacyRecord(
    Guid Id,
    Guid ExpeditionId,
    string Type,
    string Text,
    DateTimeOffset At,
    string? Source = null);

/// <summary>
/// Start an expedition: its title, purpose, world and the threads it follows.
/// </summary>
public sealed record LegacyNewExpedition(
    string Title,
    string Purpose,
    string World,
    IReadOnlyList<Guid> Threads);

/// <summary>
/// A record to add to an expedition, with an optional source and source URL.
/// </summary>
public sealed record LegacyNewRecord(
    string Type,
    string Text,
    string? Source = null,
    string? SourceUrl = null);

/// <summary>
/// An artifact's position: the two coordinates, the precision they carry, and who
/// placed it.
/// </summary>
public sealed record LegacyPosition(
    double Latitude,
    double Longitude,
    string Precision,
    string PlacedBy);
