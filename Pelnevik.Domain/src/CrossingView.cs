namespace Pelnevik.Domain;

/// <summary>One item of common ground with its concept name.</summary>
public sealed record CrossingNaming(GatheredRow Gathered, string In, string Names);

/// <summary>One item of common ground with its writing.</summary>
public sealed record CrossingReflection(WritingRow Writing, string Thread);

/// <summary>Two places, what binds them, and their common ground.</summary>
public sealed record CrossingView(
    ThreadRow A,
    ThreadRow B,
    LinkRow Tie,
    IReadOnlyList<(int Year, string Text)> Milestones,
    IReadOnlyList<GatheredRow> Shared,
    IReadOnlyList<CrossingNaming> Naming,
    IReadOnlyList<LessonRow> Lessons,
    IReadOnlyList<PersonRow> People,
    IReadOnlyList<CrossingReflection> Reflections)
{
    /// <summary>
    /// Only the common ground counts: two places with a tie and milestones but nothing shared are
    /// still empty.
    /// </summary>
    public bool Empty => Shared.Count + Naming.Count + Lessons.Count + People.Count + Reflections.Count == 0;
}
