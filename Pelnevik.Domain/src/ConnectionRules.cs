/*
 * Input records for connection work: an optional focus id, threads, existing from-to links, and
 * optional proposals and found pages.
 */
namespace Pelnevik.Domain;

public sealed record ConnectionLinked(Guid From, Guid To);

public sealed record ConnectionInput(
    Guid? Focus,
    IReadOnlyList<ConnectionThread> Threads,
    IReadOnlyList<ConnectionLinked> Linked,
    IReadOnlyList<ProposedConnection>? Proposed = null,
    IReadOnlyList<FoundPage>? Found = null);
