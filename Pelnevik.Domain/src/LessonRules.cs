using Pelnevik.Domain;

namespace Pelnevik.Domain;

/// <summary>
/// The lesson rules, in one place.
///
/// A *lesson* is something I learned from a whole episode. Every rule here is about that, and
/// about what a lesson is *worth* to the people around it.
///
/// A lesson is never from one hand. It is mine (I earned it), *inherited* (it was handed to
/// me before I was old enough to know any other way), or *passed forward* (I handed it on).
/// The word *legacy* does not name a kind. It is the view that gathers up everything I marked
/// as worth passing forward, whatever its origin, and says: here is what I want to survive me.
///
/// Every lesson is a card that can be clicked: what it is *about* (its threads), what made it a
/// lesson (one moment), and what it has become (the evolution).
/// </summary>
public static class LessonRules
{
    // ---- The other views ----

    public const string All = "all";
    public const string Personal = "personal";
    public const string Inherited = "inherited";
    public const string PassedForward = "passed-forward";

    /// <summary>
    /// The legacy view: what I hope survives me. No new kind, just a view: every lesson
    /// I marked as worth passing forward, whatever its origin.
    /// </summary>
    public const string Legacy = "legacy";

    /// <summary>Lessons render in full, so the ceiling is generous, but it is a ceiling.</summary>
    public const int Most = 400;

    // ---- Words that stay ----

    /// <summary>The heading over a suggestion.</summary>
    public const string SuggestedHeading = "A recurring lesson may be emerging";

    public const string Resonate = "Does this resonate?";

    /// <summary>The heading over durable lessons.</summary>
    public const string DurableHeading = "Most durable lessons";

    /// <summary>The heading over lessons that have been lived differently later.</summary>
    public const string EvolvedHeading = "Lessons life changed";

    public const string AddHeading = "What did life teach you?";
    public const string LensHeading = "Through one thread";

    /// <summary>The prompt over a lesson nobody has said out loud yet.</summary>
    public const string NeedsText = "What did it teach?";

    public const string Kept = "A lesson, kept.";
    public const string Yours = "The lesson is yours.";
    public const string LetGo = "Let go.";
    public const string SaysNow = "What does it say now?";
    public const string BothKept = "Both are kept: what you believed then, and what you believe now.";

    public const string Marked = "Marked as worth passing forward.";
    public const string Unmarked = "No longer marked to pass forward.";

    public const string NotYours = "That lesson is not in your Journey any more.";

    public static string Seen(string visibility) => "Who can see it: " + Visibility.Words(visibility) + ".";

    // ---- Pure functions ----

    public static string Mode(string mode) => mode is Personal or Inherited or PassedForward or Legacy ? mode : All;

    /// <summary>
    /// Any kind not named here, null included, reads as personal.
    /// </summary>
    public static string KindOf(string kind) => kind is Inherited or PassedForward ? kind : Personal;

    public static string KindName(string kind) => kind switch
    {
        Inherited => "Inherited",
        PassedForward => "Passed forward",
        _ => "Learned",
    };

    /// <summary>
    /// Clean a lesson's words to fit. (Unlike a *named* thing, nothing here is the user's
    /// identity, so there is no slug to reserve; a lesson is free text.)
    /// </summary>
    public static string? Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        // Past the ceiling the trimmed text is cut at 400 characters; a 450-character lesson keeps
        // its first 400. Blank or whitespace-only text becomes null.
        return t.Length <= Most ? t : t[..Most];
    }

    /// <summary>
    /// The lessons, for the page. Accepted lessons are the truths that stand; suggestions wait
    /// for a word. Each lesson comes out as a card: its threads (by being about them), its
    /// episode (in threads through time), and the earlier lesson it has grown out of.
    /// </summary>
    public static LessonsView Read(LifeRows rows, string mode, Guid? lens)
    {
        var look = Mode(mode);
        // Rejected lessons never reach any list, and creation order here sets the order of the
        // suggestions.
        var lessons = rows.LessonsOrNone.Where(l => l.Status != "rejected").OrderBy(l => l.CreatedAt).ToList();
        var links = rows.Links.Where(l => l.FromKind == "lesson" && l.ToKind == "thread").ToList();
        // The same facts as every other page.
        var summaries = LifeFacts.Of(rows).ToDictionary(s => s.Thread.Id);

        // Only acknowledged threads are offered as lenses, though a lens may still name any
        // summarised thread.
        var threads = summaries.Values.Where(s => s.Thread.Acknowledged)
            .Select(s => s.Thread).OrderBy(t => t.Name).ToList();
        // A lens id that names no thread in the summaries leaves the lens unset, so every card
        // shows rather than none.
        var lensRow = lens is { } g && summaries.TryGetValue(g, out var lt) ? lt.Thread : null;
        var byId = lessons.ToDictionary(l => l.Id);

        LessonCardView Card(LessonRow l)
        {
            // Links to threads missing from the summaries are dropped, and a lesson linked twice
            // to one thread counts it once. Threads with no first year sort last, behind any real
            // year.
            var inThreads = links
                .Where(x => x.FromId == l.Id && summaries.ContainsKey(x.ToId))
                .Select(x => summaries[x.ToId])
                .DistinctBy(s => s.Thread.Id)
                .OrderBy(s => s.FirstYear ?? 9999).ThenBy(s => s.Thread.CreatedAt)
                .ToList();

            var kept = inThreads.Select(s => new NamedThread(s.Thread.Id, s.Thread.Name)).ToList();
            var first = inThreads.FirstOrDefault()?.Thread.Name;
            var also = inThreads.Skip(1).Select(s => s.Thread.Name).ToList();
            // Stories add up across threads, so a story shared by two threads counts twice: 3 and
            // 4 give 7.
            var stories = inThreads.Sum(s => s.Stories);

            // What it teaches, and what it has since become.
            var evolved = l.EvolvedFrom is { } e ? byId.GetValueOrDefault(e) : null;
            return new LessonCardView(l, kept, first, also, stories, evolved);
        }

        // Only accepted lessons feed the durable, evolved and shown lists; suggestions are carded
        // but kept apart.
        var cards = lessons.Where(l => l.Status == "accepted").Select(Card).ToList();
        var suggested = lessons.Where(l => l.Status == "suggested").Select(Card).ToList();

        // Lessons that keep showing up, and the ones life has since changed.
        var durable = cards.Where(c => c.Threads.Count >= 2 && c.Lesson.StillHolds)
            .OrderByDescending(c => c.Threads.Count).Take(6).ToList();
        // Evolved cards ignore the lens and the view, like the durable ones.
        var evolvedCards = cards.Where(c => c.Earlier is not null).ToList();

        // The view's own rule, once: every lens and every list then reads one list.
        var shown = cards
            .Where(c => lensRow is null || c.Threads.Any(x => x.Id == lensRow.Id))
            .Where(c => look switch
            {
                Personal => c.Lesson.Kind == Personal,
                Inherited => c.Lesson.Kind == Inherited,
                PassedForward => c.Lesson.Kind == PassedForward,
                Legacy => c.Lesson.WorthPassing,
                _ => true,
            })
            .OrderByDescending(c => c.Threads.Count).ThenBy(c => c.Lesson.CreatedAt)
            .ToList();

        return new LessonsView(
            look, lensRow, suggested, durable, shown, evolvedCards, threads);
    }

    /// <summary>The views of the page, in order, with their own names for the chips.</summary>
    public static readonly IReadOnlyList<(string Value, string Name)> Modes =
    [
        (All, "All"),
        (Personal, "Personal"),
        (Inherited, "Inherited"),
        (PassedForward, "Passed forward"),
        (Legacy, "What I hope survives me"),
    ];

    /// <summary>The ways a lesson can be something life handed along.</summary>
    public static readonly IReadOnlyList<(string Value, string Name)> Origins =
    [
        (Personal, "I learned it myself"),
        (Inherited, "It was handed down to me"),
        (PassedForward, "I passed it on"),
    ];
}
