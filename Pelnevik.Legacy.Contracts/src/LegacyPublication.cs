/*
 * Immutable publication record; the trailing Snapshot member defaults to null.
 */
namespace Pelnevik.Legacy.Contracts;

public sealed record LegacyPublication(
    Guid Id, int Number, DateTimeOffset At, string Hash, IReadOnlyList<string> Keys,
    string? Snapshot = null);
