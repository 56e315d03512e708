namespace Pelnevik.Domain;

// A stored file: its content type, its hash and where it is kept.
public sealed record SourceFile(string ContentType, string Sha256, string StorageKey);

// What was found: a name, a relation and the evidence for it.
public sealed record Found(string Name, string? Relation, string Evidence);
