namespace Pelnevik.Domain;

/// <summary>One leg of the map. The patch's topic, named, with the step that holds its answer.</summary>
public sealed record NavigatorStep(Guid Id, string Text, int Position, Guid? Artifact);

/// <summary>Every answer to one question, latest first.</summary>
public sealed record NavigatorQuestion(string Kind, string Question, IReadOnlyList<NavigatorAnswer> Answers);

/// <summary>
/// One dated reply to a question; the containing list keeps the latest first.
/// </summary>
public sealed record NavigatorAnswer(string Text, DateTimeOffset At);

/// <summary>A memory that somewhere said <paramref name="Question"/> had this answer.</summary>
public sealed record NavigatorSaid(string Question, string Answer);

/// <summary>
/// Everything the Navigator shows, already worked out.
/// </summary>
public sealed record NavigatorView(
    IReadOnlyList<NavigatorStep> Steps,
    IReadOnlyList<NavigatorQuestion> Questions,
    IReadOnlyList<NavigatorSaid> Beginnings,
    string? Then, string? Now,
    IReadOnlyList<Gap> Gaps,
    IReadOnlyList<string> Themes,
    IReadOnlyList<LessonRow> Lessons);
