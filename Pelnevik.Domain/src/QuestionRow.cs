namespace Pelnevik.Domain;

/// <summary>A question thread row, ready for the UI. Shared by open questions, the current question,
/// and the per-target list.</summary>
public sealed record QuestionRow(
    Guid Id,
    string Text,
    string AboutKind,        // "state" | "period" | "object" | "entity"
    Guid? AboutId,
    string Status,           // "open" | "trying" | "understood" | "parked"
    DateTimeOffset CreatedAt);
