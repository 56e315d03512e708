/*
 * Carries one care journey as an immutable positional record with value-based equality. Its first
 * sixteen members are required, and the nine after them are optional.
 */
using Pelnevik.Domain;

namespace Pelnevik.Legacy.Contracts;

/// <summary>
/// The optional members default to null when omitted. Equality compares list members by reference,
/// so two journeys whose lists hold equal contents are unequal.
/// </summary>
public sealed record LegacyCareJourney(
    Guid Id, string Title, string About, string World, string WorldName,
    string Care, string Facts, IReadOnlyList<string> Reaches, bool Sees, bool Yours,
    IReadOnlyList<string> Threads, IReadOnlyList<LegacyCareSource> Sources,
    string Reconstruction, IReadOnlyList<string> KnownPeople,
    IReadOnlyList<string> KnownPlaces, IReadOnlyList<LegacyCrossing> Crossings,
    TrailFacts? Trail = null, int? Me = null, DateTimeOffset? ReconstructedAt = null,
    LegacyLead? Lead = null, IReadOnlyList<LegacyClaim>? Claims = null,
    LegacyClaimCount? ClaimCount = null, LegacyReadiness? Readiness = null,
    IReadOnlyList<Guid>? MyThreads = null, IReadOnlyList<LegacyPublication>? Publications = null);
