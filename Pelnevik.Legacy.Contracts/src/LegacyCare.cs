/*
 * Declares immutable positional records with value equality; LegacyCare bundles groups, journeys
 * and counts with optional request, suggestion and reviewing lists.
 */
namespace Pelnevik.Legacy.Contracts;

public sealed record LegacyHolder(string Ref, string Name, string Role);
public sealed record LegacyRelation(Guid Id, Guid Other, string Note);

/// <summary>
/// The three trailing lists default to null rather than empty, so callers must null-check them
/// before enumerating.
/// </summary>
public sealed record LegacyCare(
    IReadOnlyList<LegacyCareGroup> Groups,
    IReadOnlyList<LegacyCareJourney> Journeys,
    int Asked, int Review, string KeptNote, int More,
    string? Version = null, bool Same = false,
    IReadOnlyList<LegacyMyRequest>? Requests = null,
    IReadOnlyList<LegacyMySuggestion>? Suggestions = null,
    IReadOnlyList<LegacyReviewing>? Reviewing = null)
{
    public const string Held = "X-Legacy-Care";
}
public sealed record LegacyCareGroup(string Key, string Name, string Help);

public sealed record LegacyMyRequest(
    Guid Journey, string Title, Guid Request, string Role,
    string? Note, string? AskedBy, DateTimeOffset At,
    bool Offer);
