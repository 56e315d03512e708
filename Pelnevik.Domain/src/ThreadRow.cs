/*
 * Defines an immutable positional record holding one thread's data, compared by value under C#
 * record semantics.
 */
namespace Pelnevik.Domain;

/// <summary>
/// Parameters from Reflection onward are optional, so callers may omit them: Origin defaults to
/// "person", Visibility to "private", Steps to 0, and the others to null.
/// </summary>
public sealed record ThreadRow(
    Guid Id,
    string Name,
    string Description,
    string State,
    string Temperature,
    bool Acknowledged,
    bool Inherited,
    string InheritedFrom,
    string BeganLabel,
    int? BeganYear,
    bool IsRecovery,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastWorkedAt,
    string? Reflection = null,
    string Origin = "person",
    DateTimeOffset? RestUntil = null,
    DateTimeOffset? ArchivedAt = null,
    DateTimeOffset? EnduredAt = null,
    DateTimeOffset? PulledAt = null,
    DateTimeOffset? StateSince = null,
    string Visibility = "private",
    int Steps = 0,
    DateTimeOffset? LastActivityAt = null);
