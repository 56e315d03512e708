namespace Pelnevik.Domain;

/// <summary>A capsule as read back, ready for the Diary rendering. <paramref name="Text"/> is the exact
/// stored text — never trimmed or normalised — so the living-record page can print it verbatim.</summary>
public sealed record WritingRow(
    string Text,
    DateTimeOffset At,
    string? Kind = null,        // "note" | "response" | "answer"; null = a plain note (see model 4.14)
    string? Question = null,    // the question that prompted it — a response's lead line (model 4.14)
    Guid? Id = null,            // the record's id — what a thread's timeline hangs off (model 4.14)
    Guid? Thread = null,        // the thread it belongs to (model 4.14/4.17)
    int? Position = null,       // its order on that thread — only meaningful where Thread is set (model 4.14)
    Guid? Artifact = null);     // the artifact it carries — after its text (model 4.17)
