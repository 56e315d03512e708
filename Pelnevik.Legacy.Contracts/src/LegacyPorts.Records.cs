namespace Pelnevik.Legacy.Contracts;

/// <summary>Someone asked, and is waiting.</summary>
public sealed record LegacyInvitation(Guid Request, string Person, string AskedBy, string Role, DateTimeOffset At, bool Mine);

/// <summary>One source as the care register holds it: its place in a thread and its read state.</summary>
public sealed record LegacyCareSource(
    Guid Id, Guid ThreadId, string Thread, string Kind, string Title,
    string When, int? Year, int? YearEnd, string Body, string Reading,
    string? Hash = null, string? Health = null);

/// <summary>
/// A pair of conflicting sources. Record equality is positional, so a crossing of A with B does not
/// equal one of B with A.
/// </summary>
public sealed record LegacyCrossing(string A, string B);
