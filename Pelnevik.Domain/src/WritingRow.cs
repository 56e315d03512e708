namespace Pelnevik.Domain;

/// <summary>A capsule as read back, ready for the Diary rendering. <paramref name="Text"/> is the exact
/// stored text — never trimmed or normalised — so the living-record page can print it verbatim.</summary>
public sealed record WritingRow(
    string Text,
    DateTimeOffset At,
    string? Kind = null,        // "note" | "response" | "answer"; null = a plain note
    string? Question = null,    // the question that prompted it — a response's lead line
    Guid? Id = null,            // the record's id — what a thread's timeline hangs off
    Guid? Thread = null,        // the thread it belongs to
    int? Position = null,       // its order on that thread — only meaningful where Thread is set
    Guid? Artifact = null);     // the artifact it carries — after its text
