namespace Pelnevik.Legacy.Journey;

/// <summary>
/// A claim on the evidence board, as the reader shows it. The citations under a claim
/// are the items it is backed with.
/// </summary>
public sealed record EvidenceClaim(
    Guid Id,
    string Type,
    string Label,
    string? Status,
    string Text,
    string? Evidence,
    string? Opportunity,
    IReadOnlyList<EvidenceCitation> Citations,
    IReadOnlyList<string> Voices,
    string? By,
    bool Mine,
    bool Supports,
    bool Supporting,
    bool CanCite,
    bool CanRetype)
{
    /// <summary>The label, followed by the status when there is one.</summary>
    public string Heading => Status is not null ? Label + " · " + Status : Label;
}

/// <summary>A quotation or a reference a claim is backed with.</summary>
public sealed record EvidenceCitation(Guid Id, string Title, string Line, string? Link, bool Mine);

/// <summary>A named group of claims, drawn in order.</summary>
public sealed record EvidenceGroup(string Group, string Name, IReadOnlyList<EvidenceClaim> Claims);
