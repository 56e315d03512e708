namespace Pelnevik.Domain;

public sealed record FoundPage(string Title, string Url, string Snippet);

/// <summary>
/// SourceTitle and SourceUrl default to null when a proposal has no grounding page.
/// </summary>
public sealed record ProposedConnection(
    Guid From,
    Guid To,
    string Kind,
    string Why,
    // Optional provenance: the page this proposal was grounded in.
    string? SourceTitle = null,
    string? SourceUrl = null);
