/*
 * Immutable positional record holding one place's name, kind, optional year range and coordinates,
 * precision, notes and timestamps.
 */
namespace Pelnevik.Domain;

/// <summary>
/// Visibility is the only optional parameter, so callers may omit it and get null.
/// </summary>
public sealed record PlaceRow(
    Guid Id,
    string Name,
    string Kind,
    string? YearsLabel,
    int? FromYear,
    int? ToYear,
    bool StillExists,
    string? Notes,
    double? Latitude,
    double? Longitude,
    string Precision,
    string PlacedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastTouchedAt,
    string? Visibility = null);
