using System;
using System.Collections.Generic;

namespace Pelnevik.Domain;

/// <summary>
/// What's in a life, as loaded at the edge and handed to the engine in one piece. The graph
/// is a closed, shared vocabulary — threads, people, places, questions, something gathered,
/// something written, links, mentions, lessons and reaches — and this record carries all of
/// it. The tick and the instruments read the same lists.
/// </summary>
public sealed record LifeRows(
    IReadOnlyList<ThreadRow> Threads,
    IReadOnlyList<GatheredRow> Gathered,
    IReadOnlyList<LinkRow> Links,
    IReadOnlyList<PersonRow> People,
    IReadOnlyList<PlaceRow> Places,
    IReadOnlyList<QuestionRow> Questions,
    IReadOnlyList<WritingRow> Writing,
    // Defaulted on the row carriers because life grows new loads round by round, and a
    // record with optional-later members must not break every constructor in every other
    // project while it is still being wired.
    IReadOnlyList<MentionRow>? Mentions = null,
    IReadOnlyList<LessonRow>? Lessons = null,
    // marks.reach is a stored fact too, for the same reason as a link or a mention. The
    // loader resolves which world holds for this body; the engine only reads it.
    IReadOnlyList<ReachRow>? Reaches = null,
    // The loader's draw: the birth year, or null when it has not been given.
    int? BirthYear = null)
{
    /// <summary>
    /// Readers go through this instead of Mentions, so a life built without mentions reads as an
    /// empty list rather than null. A life given an explicit list, even an empty one, gets that
    /// list back unchanged.
    /// </summary>
    public IReadOnlyList<MentionRow> MentionsOrNone => Mentions ?? Array.Empty<MentionRow>();

    /// <summary>
    /// Same rule as MentionsOrNone: a null Lessons comes back as an empty list, so callers never
    /// branch on null. The fallback is a fresh cast of Array.Empty, not a stored member, so Lessons
    /// itself stays null.
    /// </summary>
    public IReadOnlyList<LessonRow> LessonsOrNone => Lessons ?? Array.Empty<LessonRow>();

    /// <summary>
    /// Same rule again for Reaches. An empty result here means either that no reach rows were
    /// loaded or that the loader gave none. The engine cannot tell these apart and treats both as
    /// no reach facts.
    /// </summary>
    public IReadOnlyList<ReachRow> ReachesOrNone => Reaches ?? Array.Empty<ReachRow>();

    /// <summary>The thread with this id, or null when the life holds none.</summary>
    public ThreadRow? ThreadOn(Guid id) => Threads.FirstOrDefault(t => t.Id == id);

    /// <summary>
    /// A life with nothing in it, so the signals have one definition of "nothing yet".
    /// </summary>
    public static readonly LifeRows Empty = new(
        Array.Empty<ThreadRow>(),
        Array.Empty<GatheredRow>(),
        Array.Empty<LinkRow>(),
        Array.Empty<PersonRow>(),
        Array.Empty<PlaceRow>(),
        Array.Empty<QuestionRow>(),
        Array.Empty<WritingRow>());
}

// The row records below repeat ThreadRow.cs, GatheredRow.cs, LinkRow.cs, PersonRow.cs, PlaceRow.cs,
// QuestionRow.cs, WritingRow.cs and MentionRow.cs, whose fuller copies the callers fit; they stay out of the build.
#if LIFE_ROW_REPEATS
/// <summary>
/// One thread as the door gate and the ledger read it: identity, kind, the tender kinds,
/// status, and its label.
/// </summary>
public sealed record ThreadRow(
    Guid Id,
    string Kind,
    bool Wonder,
    bool Worldview,
    bool Question,
    string Status,
    string? Label,
    DateTimeOffset CreatedAt,
    // The Pelnevik.Store defaults: an optional-later member with the store's own default keeps
    // a growing row from breaking every carrier in every other project meanwhile.
    string Visibility = "private",
    Guid? EvolvedFrom = null);

/// <summary>
/// One gathered thing as the ledger reads it. <see cref="WorthDoing"/>,
/// <see cref="RemindMe"/> and <see cref="Dated"/> are the same epistemic call as a
/// thread's <c>Question</c>, spelled for gathered things because that is what the ledger
/// needs of them.
/// </summary>
public sealed record GatheredRow(
    Guid Id,
    string Kind,
    bool WorthDoing,
    bool RemindMe,
    bool Dated,
    string Status,
    string Content,
    DateTimeOffset CreatedAt,
    // As on ThreadRow: the Pelnevik.Store defaults, an optional-later member.
    string Visibility = "private",
    Guid? EvolvedFrom = null);

/// <summary>
/// What the door lets into the graph between threads: a kind, both ends, a status and how
/// sure it is.
/// </summary>
public sealed record LinkRow(
    Guid Id,
    string Kind,
    Guid From,
    Guid To,
    string Status,
    double? Confidence,
    DateTimeOffset CreatedAt);

/// <summary>
/// A person, loaded beside the threads rather than dressed as one: a name, whether they are
/// known, an optional note and visibility.
/// </summary>
public sealed record PersonRow(
    Guid Id,
    string Kind,
    string Name,
    bool Known,
    string? Note,
    string? Visibility,
    DateTimeOffset CreatedAt);

/// <summary>
/// A place — the same boundary shape as a person, nothing else, until something earns more.
/// </summary>
public sealed record PlaceRow(
    Guid Id,
    string Kind,
    string Name,
    bool Known,
    string? Note,
    string? Visibility,
    DateTimeOffset CreatedAt);

/// <summary>
/// A question, its text, and whether it has been asked. The loader supplies both sides.
/// </summary>
public sealed record QuestionRow(
    Guid Id,
    string Kind,
    string Text,
    bool Asked,
    string Status,
    DateTimeOffset CreatedAt,
    // As on ThreadRow: the Pelnevik.Store defaults, an optional-later member.
    string Visibility = "private",
    Guid? EvolvedFrom = null);

/// <summary>
/// Writing by the doer. It is not a thread.
/// </summary>
public sealed record WritingRow(
    Guid Id,
    string Kind,
    string Content,
    string Status,
    DateTimeOffset CreatedAt,
    // As on ThreadRow: the Pelnevik.Store defaults, an optional-later member.
    string Visibility = "private",
    Guid? EvolvedFrom = null);

/// <summary>
/// One mention, as the verbs and the ledger read it: which thread, which person, how
/// sure, and whether named outright or only in passing.
/// </summary>
public sealed record MentionRow(
    Guid Id,
    Guid Thread,
    Guid Person,
    string Kind,
    string Status,
    double Confidence,
    bool Implicit_,
    DateTimeOffset CreatedAt);
#endif

/// <summary>
/// One lesson as the doer wrote it: its text and kind, whether it was worth passing on,
/// and whether it still holds.
/// </summary>
public sealed record LessonRow(
    Guid Id,
    string Text,
    string Kind,
    string Status,
    bool WorthPassing,
    bool StillHolds,
    DateTimeOffset CreatedAt,
    // As on ThreadRow: the Pelnevik.Store defaults, an optional-later member.
    string Visibility = "private",
    Guid? EvolvedFrom = null);

/// <summary>
/// One marks.reach row: which thread, and the world the loader resolved for it; the engine
/// never picks between worlds.
/// </summary>
public sealed record ReachRow(Guid Thread, string World);
