using System.Diagnostics.CodeAnalysis;

namespace Pelnevik.Domain;

/// <summary>
/// A row of the <c>person</c> table.
/// </summary>
[ExcludeFromCodeCoverage(Justification = "Trivial data records")]
public sealed record PersonRow(
    Guid Id,
    string Name,
    string Relation,
    string KnownSince,
    string Notes,
    bool Present,
    // The migration's additions.
    bool IsSelf,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastTouchedAt,
    // Connect's addition.
    string? Visibility = null
);
