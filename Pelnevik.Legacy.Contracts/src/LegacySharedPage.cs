/*
 * Declares immutable positional records that carry shared-page, owner and sent-item data, built
 * from strings, nested legacy records and a domain impact type.
 */
using Pelnevik.Domain;
namespace Pelnevik.Legacy.Contracts;

/// <summary>
/// Generated record equality compares these list members by reference, so pages whose lists have
/// equal contents but are separate instances are not equal.
/// </summary>
public sealed record LegacySharedPage(
    Guid Id, string Owner, string Name, string State, bool Inherited, string? InheritedFrom,
    string Description, int LanternPeople, IReadOnlyList<string> Steps, IReadOnlyList<LegacyFact> Meaning,
    IReadOnlyList<LegacyGathered> Gathered, IReadOnlyList<string> Lessons, IReadOnlyList<LegacyNamed> Places,
    bool CanContribute, LegacyMyLast? MyLast);

public sealed record LegacyMyLast(int Lanterns, DateTimeOffset At, LanternImpact Impact);

public sealed record LegacySharedOwner(string Name, IReadOnlyList<LegacySharedThread> Threads);

public sealed record LegacySent(string Title, string Owner, string Status);
