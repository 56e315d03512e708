using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace Pelnevik.Domain;

/// <summary>
/// One row of the Gathered screen. <c>When</c> is the display-ready date
/// string (<c>"Aug 1953"</c>, <c>"Jun 2021, +1"</c>).
/// </summary>
[ExcludeFromCodeCoverage(Justification = "Trivial data records")]
public sealed record GatheredRow(
    Guid Id,
    string Kind,
    string Title,
    string Body,
    string When,
    int? Year,
    int? YearEnd,
    string FileType,
    string? Url,
    DateTimeOffset CreatedAt,

    // Connect's addition.
    string? Visibility = null,

    // Record types' additions.
    string? Provider = null,
    string? SourceStatus = null,
    DateTimeOffset? VerifiedAt = null,
    bool Preserved = false,
    string? FileName = null,

    // Storage tiering's additions.
    bool WarmCopy = false,
    DateTimeOffset? RestoredAt = null,
    int? RestoreCostCents = null
)
{
    /// <summary>True when the row has a provider.</summary>
    public bool IsLinked => Provider is not null;

    /// <summary>How the row's bytes are held, one word for the label.</summary>
    public string Health => ArtifactHealth.Of(SourceStatus, Preserved, WarmCopy, RestoredAt);
}
