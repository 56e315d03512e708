
/*
 * Immutable positional records with value equality that carry claims, their citations and
 * supporters, three counts and a source input; none define behavior.
 */
namespace Pelnevik.Legacy.Contracts;

/// <summary>
/// Parameters after Review default to null when omitted; record equality compares the Citations and
/// Supporters list references, not their items.
/// </summary>
public sealed record LegacyClaim(Guid Id, string Type, string Text, string Person, bool Mine, DateTimeOffset At, string Review, DateTimeOffset? RetypedAt = null, string? DecisionNote = null, IReadOnlyList<LegacyCitation>? Citations = null, IReadOnlyList<LegacySupport>? Supporters = null);
public sealed record LegacyCitation(Guid Id, string Kind, string Title, string Link, string Where, string Person, bool Mine, string Review, DateTimeOffset At, string? DecisionNote = null);
public sealed record LegacySupport(string Person, string Note, bool Mine);
public sealed record LegacyClaimCount(int Claims, int Citations, int EvidenceRequested);
/// <summary>
/// Unlike the citation record, this carries no id, person, review or timestamp.
/// </summary>
public sealed record LegacySourceInput(string Kind, string Title, string Url, string Where);
