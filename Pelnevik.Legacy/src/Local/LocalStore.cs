/*
 * Declares immutable records: a source with scan time and file count, an outbox entry wrapping a
 * change with an optional problem, and a thread-path pairing.
 */
using Microsoft.Data.Sqlite;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Local;

public sealed record LocalSource(
    string Id, string Kind, string Name, string Path, DateTimeOffset AddedAt, DateTimeOffset? ScannedAt, int Files);
public sealed record OutboxItem(long Id, LegacyChange Change, DateTimeOffset CreatedAt, string? Problem)
{
    public Guid ChangeId => Change.Id;
    /// <summary>
    /// A change with no expedition gives Guid.Empty here rather than null.
    /// </summary>
    public Guid ExpeditionId => Change.Expedition ?? Guid.Empty;
    public LegacyNewRecord? Record => Change.Record;
}
public sealed record ThreadFile(Guid Thread, string Path, DateTimeOffset At);
