namespace Pelnevik.Domain;

/// <summary>A source that mentions a thread — an Other Source whose Artifact links to it. Not
/// a capsule: there's no text; <paramref name="Excerpt"/> is the source's own title. <paramref name="At"/>
/// is when the source last spoke — drives the "N ago" age, like a recollection's WrittenAt drives its own.</summary>
public sealed record MentionRow(
    Guid Thread,
    Guid Source,
    int? Year,
    DateTimeOffset At,
    string? Excerpt);
