/*
 * Immutable positional records describing shared threads; trailing parameters have defaults, so
 * callers may omit them.
 */
namespace Pelnevik.Legacy.Contracts;

public sealed record LegacySharedThread(Guid Id, string Name, string Owner, string? State = null);

public sealed record LegacyShared(
    IReadOnlyList<LegacySharedOwner> Owners,
    IReadOnlyList<LegacySent>       Sent,
    IReadOnlyList<LegacySharedPage>? Pages   = null,
    string?                   Version = null,
    bool                      Same    = false)
{
    /// <summary>
    /// Being const, this value is compiled into any assembly that references it.
    /// </summary>
    public const string Held = "X-Legacy-Shared";
}
