using Pelnevik.Domain;
using System;
using System.Collections.Generic;

namespace Pelnevik.Legacy.Contracts;

/// <summary>An entity as the legacy client understands it (compatibility contract).</summary>
public sealed record LegacyEntity(
    Guid Id, string Kind, string Name, string Detail, int? Year,
    double? Latitude = null, double? Longitude = null, string? Precision = null,
    string? PlacedBy = null, int? ToYear = null, bool StillExists = true);

/// <summary>A typed connection as the legacy client understands it.</summary>
public sealed record LegacyLink(string FromKind, Guid FromId, string ToKind, Guid ToId, string Kind);

/// <summary>An expedition as the legacy client understands it.</summary>
public sealed record LegacyExpedition(
    Guid Id, string Title, string Purpose, string World, string State, bool Founder,
    IReadOnlyList<Guid> Threads);

/// <summary>The whole sync snapshot, in the legacy shape.</summary>
public sealed record LegacySync(
    LegacyJourney Journey,
    LegacyCare Care,
    DateTimeOffset At,
    LifeRows? Life = null,
    IReadOnlyList<LegacyLanterns>? Lanterns = null,
    LegacyLanternLog? LanternLog = null,
    LegacyCharts? Charts = null,
    LegacyShared? Shared = null,
    LegacySettings? Settings = null,
    IReadOnlyList<LegacyNotice>? Notices = null);
