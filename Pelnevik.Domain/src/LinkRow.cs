using System.Diagnostics.CodeAnalysis;

namespace Pelnevik.Domain;

/// <summary>
/// One row of the <c>link</c> table. A link joins two artifacts:
/// <c>FromKind</c>/<c>FromId</c> on one side and
/// <c>ToKind</c>/<c>ToId</c> on the other. <c>Status</c> is
/// <c>accepted</c> unless given otherwise.
/// </summary>
[ExcludeFromCodeCoverage(Justification = "Trivial data records")]
public sealed record LinkRow(
    string FromKind,
    Guid FromId,
    string ToKind,
    Guid ToId,
    string Kind,
    string Status = "accepted",
    string? Note = null
);
