namespace Pelnevik.Legacy.Discovery;

/// <summary>A proposal surfaced to the user.</summary>
public sealed record Suggestion(
    Guid   Id,
    string Key,
    string Kind,
    string Title,
    string Evidence,
    string Payload,
    string Status = "open");
