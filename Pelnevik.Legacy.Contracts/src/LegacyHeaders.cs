/*
 * Immutable positional records that carry a lantern being given and a lantern being found, each
 * stamped with a DateTimeOffset.
 */
namespace Pelnevik.Legacy.Contracts;

public sealed record LegacyLanternGiven(
    Guid        Thread,
    string      ThreadName,
    string      Owner,
    int         Lanterns,
    string      Note,
    DateTimeOffset At,
    string      Expedition,
    Pelnevik.Domain.LanternImpact Impact);

/// <summary>
/// Thread here is a plain string, unlike the Guid Thread in LegacyLanternGiven.
/// </summary>
public sealed record LegacyLanternFound(string What, string Thread, DateTimeOffset At);
