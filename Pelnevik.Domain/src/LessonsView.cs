using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelnevik.Domain;

/// <summary>A lesson card as the page lays it out — one pass of view shaping. Strings are nullable; null means the page shows nothing.</summary>
public sealed record LessonCardView(LessonRow Lesson, IReadOnlyList<NamedThread> Threads, string FirstAppearance, IReadOnlyList<string> StrengthenedBy, int Stories, LessonRow Earlier)
{
    public string Text => Lesson.Text;
    public string KindName => LessonRules.KindName(Lesson.Kind);

    public string Relevance => Lesson.StillHolds ? "Still active" : "Life changed it";

    /// <summary>
    /// Zero stories gives null so the page omits the count; one gives "1 story", any other count "N
    /// stories".
    /// </summary>
    public string? StoriesSaid => Stories == 0 ? null : $"{Stories} {(Stories == 1 ? "story" : "stories")}";
    public string? StrengthenedSaid => StrengthenedBy.Count == 0 ? null : string.Join(", ", StrengthenedBy);

    /// <summary>"From what you wrote about …" — absent rather than blank when nothing names one.</summary>
    public string? FromThreads => Threads.Count == 0
        ? null
        : "From what you wrote about " + string.Join(", ", Threads.Select(t => t.Name)) + ".";

    /// <summary>
    /// The question mark invites the user to mark the lesson; the check shows it is already marked.
    /// </summary>
    public string PassSaid => Lesson.WorthPassing ? "Worth passing forward ✓" : "Worth passing forward?";
}

/// <summary>Lessons + its spine: suggested lessons to confirm, the durable list, the evolution — or the legacy criterion.</summary>
public sealed record LessonsView(
    string Mode,                           // "all" from the Lessons tab · "legacy" from an inheritor page
    ThreadRow? Lens,                       // a named inheritor, or null for everyone
    IReadOnlyList<LessonCardView> Suggested,
    IReadOnlyList<LessonCardView> Durable,
    IReadOnlyList<LessonCardView> Shown,
    IReadOnlyList<LessonCardView> Evolved,
    IReadOnlyList<ThreadRow> Threads)
{
    /// <summary>
    /// In "legacy" mode the heading ignores Lens; only in other modes does a named inheritor change
    /// it.
    /// </summary>
    public string Heading => Mode switch
    {
        "legacy" => "Lessons worth passing forward",
        _ when Lens is not null => "What " + Lens.Name + " taught me",
        _ => "Lessons"
    };

    public string? Lead => Mode switch
    {
        "legacy" => "What do I hope survives me? Not money. Not resume items. Lessons.",
        _ => "Some lessons arrived quickly. Others took decades."
    };

    /// <summary>
    /// Any mode other than "legacy" falls to the general message, not just "all".
    /// </summary>
    public string Empty => Mode switch
    {
        "legacy" => "Mark a lesson as worth passing forward and it will gather here.",
        _ => "No lessons here yet. Lessons emerge from stories, people, places and time. Pelnevik will never ask you to manufacture wisdom."
    };

    /// <summary>The Durable list the Lessons tab stacks above the evolution — empty on any other surface.</summary>
    public IReadOnlyList<LessonCardView> DurableShown => Mode == "all" && Lens is null ? Durable : Array.Empty<LessonCardView>();
    /// <summary>
    /// Unlike DurableShown, this ignores Lens, so a named-inheritor view in "all" mode still shows
    /// the evolution.
    /// </summary>
    public IReadOnlyList<LessonCardView> EvolvedShown => Mode == "all" ? Evolved : Array.Empty<LessonCardView>();

    /// <summary>
    /// Tests only Shown, so the empty message can appear even while Suggested, DurableShown or
    /// EvolvedShown hold cards.
    /// </summary>
    public bool Nothing => Shown.Count == 0;
}
