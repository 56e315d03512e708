/*
 * Gathers the fixed settings and wording for a three-mode view of one thread: length limits, mode
 * keys, interface text and the question sets. Small helpers turn those keys into labels, with a
 * fallback for unknown input. Of builds a NavigatorView for one thread out of LifeRows. It orders
 * the story steps, groups the answers under the four base questions and picks the newest "then"
 * and "now" text. It also reads the gathered artifacts and lessons linked to the thread and
 * derives gaps and themes from those artifacts. The two records below phrase a connection between
 * two threads and hold a plotted point.
 */
namespace Pelnevik.Domain;

public static class NavigatorRules
{
    /* ===== Limits ===== */

    public const int StepMax = 600;
    public const int QuestionMax = 400;


    /* ===== The three modes ===== */

    public const string Adventurer = "adventurer";
    public const string Navigator = "navigator";
    public const string Pilot = "pilot";


    /* ===== Words ===== */

    public const string ModesSaid = "Three ways to work this thread";
    public const string StoryHeading = "The story, as you tell it";
    public const string ByMeaning = "Arrange it by meaning, not by date.";
    public const string NoSteps = "No steps yet. Start with the first thing that comes to mind: “Dad taught me that I was capable.”";
    public const string StepPlaceholder = "Joined the Navy";
    public const string StepSaid = "The next step of the story";
    public const string RestsOn = "Something gathered it rests on";
    public const string RestsOnNothing = "Rests on nothing gathered";
    public const string AddStep = "Add the step";
    public const string Up = "Up";
    public const string Down = "Down";
    public const string TakeOut = "Take out";
    public const string WriteStep = "Write the step in a sentence.";
    public const string StepKept = "A step of the story, kept.";
    public const string StepMoved = "The story is arranged.";
    public const string StepTaken = "Taken out of the story.";
    public const string NoStep = "That step is not in the story any more.";

    public const string MeaningHeading = "What did this mean?";
    public const string KeepIt = "Keep it";
    public const string WriteAnswer = "Write as much or as little as you like.";
    public const string Kept = "Kept.";
    public const string ThenNowHeading = "Then and now";
    public const string Then = "Then";
    public const string Now = "Now";

    public const string NoticesHeading = "What Navigator notices";
    public const string RememberFirst = "What do you remember first?";

    public const string LessonsHeading = "What it taught";
    public const string LessonEmerging = "A lesson may be emerging:";
    public const string ItDoes = "It does";
    public const string InMyWords = "In my words";
    public const string NotReally = "Not really";
    public const string LessonPlaceholder = "Confidence grows through action.";
    public const string LessonSaid = "A lesson";
    public const string KeepLesson = "Keep the lesson";

    public static readonly (string Kind, string Question)[] Questions =
    [
        ("meaning", "Why did this matter?"),
        ("changed", "What changed?"),
        ("then", "What did I believe then?"),
        ("now", "What do I believe now?")
    ];

    public static readonly (string Kind, string Question)[] PilotQuestions =
    [
        ("affected", "What else did this affect?"),
        ("again", "Where does this show up again?"),
        ("inherited", "What inherited this idea?"),
        ("emerged", "What emerged because of this?")
    ];

    public static readonly (string Kind, string Name)[] LessonKinds =
    [
        ("personal", "I learned it"),
        ("inherited", "It was handed down"),
        ("passed-forward", "I passed it on")
    ];

    /// <summary>
    /// Any key other than navigator or pilot, null included, shows as Adventurer.
    /// </summary>
    public static string ModeName(string mode) => mode switch
    {
        Navigator => "Navigator",
        Pilot => "Pilot",
        _ => "Adventurer"
    };

    public static string ModeDoes(string mode) => mode switch
    {
        Navigator => "understand",
        Pilot => "connect",
        _ => "gather"
    };

    /// <summary>
    /// Checks both question sets, so "again" comes back as "again", while "beginning" or an unknown
    /// kind comes back as "meaning".
    /// </summary>
    public static string KindOf(string kind) =>
        (Questions.Concat(PilotQuestions).Any(q => q.Kind == kind)) ? kind : "meaning";

    /// <summary>
    /// Zero answers leave the question bare, and Answered("What changed?", 2) gives "What changed?
    /// · 2".
    /// </summary>
    public static string Answered(string question, int answers) => answers == 0 ? question : $"{question} · {answers}";

    public static string GapSays(Gap g) => $"There is a gap here, {g.Label}.";

    public static string ThemeSays(string theme) => $"{theme} comes up again and again in what you gathered here.";

    /// <summary>
    /// Fewer than two dated items yield no gaps. Otherwise Gaps.Find gets the latest end year,
    /// taking YearEnd where set and Year where not. For (1990, null) and (1995, 1998) that is 1998.
    /// At most three gaps are kept.
    /// </summary>
    public static IReadOnlyList<Gap> GapsOf(IReadOnlyCollection<(int Year, int? YearEnd)> dated) =>
        dated.Count < 2
            ? []
            : Gaps.Find(dated, new int?(), dated.Max(d => d.YearEnd ?? d.Year), 2).Take(3).ToList();

    /// <summary>
    /// A theme counts once for each time ThemesIn yields it across all items, and it needs two or
    /// more to stay. The list is ordered by count, most frequent first. The thread's own name is
    /// dropped, ignoring case, before the top five are taken, so dropping it does not shorten the
    /// list while other themes remain.
    /// </summary>
    public static IReadOnlyList<string> ThemesOf(
        IEnumerable<(string Title, string Body)> gathered,
        string threadName) =>
        gathered
            .SelectMany(g => Mentions.ThemesIn(g.Title + "\n" + g.Body))
            .GroupBy(t => t)
            .Where(g => g.Count() >= 2)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .Where(t => !t.Equals(threadName, StringComparison.OrdinalIgnoreCase))
            .Take(5)
            .ToList();

    /// <summary>
    /// Unknown kinds, and "personal", read as "learned".
    /// </summary>
    public static string LessonKind(string kind) => kind switch
    {
        "inherited" => "inherited",
        "passed-forward" => "passed forward",
        _ => "learned"
    };

    public static NavigatorView Of(LifeRows rows, Guid thread)
    {
        // A thread that is not found gives an empty name, and ThemesOf then compares themes
        // against that.
        var name = rows.Threads.FirstOrDefault(t => t.Id == thread)?.Name ?? "";
        var own = rows.Writing.Where(w => w.Thread == thread).ToList();
        // Steps with a position come first in ascending order, and steps without one go last,
        // oldest first. A step without a position is numbered by its place in this sorted list, so
        // one sorted third gets 3.
        var steps = own
            .Where(w => w.Kind == "step")
            .OrderBy(w => w.Position ?? int.MaxValue)
            .ThenBy(w => w.At)
            .Select((w, i) => new NavigatorStep(w.Id!.Value, w.Text, w.Position ?? i + 1, w.Artifact))
            .ToList();

        // Every writing with a kind other than "step" counts as an answer, newest first, so the
        // Then and Now lookups below return the latest text. Writing with no kind is left out
        // entirely.
        var answers = own
            .Where(w => w.Kind != null && w.Kind != "step")
            .OrderByDescending(w => w.At)
            .ToList();
        // Only the four base questions are listed, so answers of pilot kinds do not appear here.
        var questions = Questions
            .Select(q => new NavigatorQuestion(
                q.Kind,
                q.Question,
                answers.Where(a => a.Kind == q.Kind)
                    .Select(a => new NavigatorAnswer(a.Text, a.At))
                    .ToList()))
            .ToList();
        // "beginning" answers carry their own question text, or an empty one if it is missing.
        var said = answers
            .Where(a => a.Kind == "beginning")
            .Select(a => new NavigatorSaid(a.Question ?? "", a.Text))
            .ToList();

        // An artifact belongs to the thread only through an accepted link from that artifact to
        // this thread.
        var gatheredIds = rows.Links
            .Where(l => l.FromKind == "artifact" && l.ToKind == "thread" && l.ToId == thread && l.Status == "accepted")
            .Select(l => l.FromId)
            .ToHashSet();
        var gathered = rows.Gathered.Where(g => gatheredIds.Contains(g.Id)).ToList();

        // Lesson links count whatever their status. The lesson's own status then drops rejected
        // lessons, and the rest are listed oldest first.
        var lessonIds = rows.Links
            .Where(l => l.FromKind == "lesson" && l.ToKind == "thread" && l.ToId == thread)
            .Select(l => l.FromId)
            .ToHashSet();
        var lessons = rows.LessonsOrNone
            .Where(l => lessonIds.Contains(l.Id) && l.Status != "rejected")
            .OrderBy(l => l.CreatedAt)
            .ToList();

        // Then and Now are null when no such answer exists, and only gathered items with a year
        // feed the gaps.
        return new NavigatorView(
            steps,
            questions,
            said,
            Then: answers.FirstOrDefault(a => a.Kind == "then")?.Text,
            Now: answers.FirstOrDefault(a => a.Kind == "now")?.Text,
            Gaps: GapsOf(gathered.Where(g => g.Year != null)
                .Select(g => (Year: g.Year!.Value, YearEnd: g.YearEnd)).ToList()),
            ThemesOf(gathered.Select(g => (g.Title, g.Body)), name),
            Lessons: lessons);
    }
}

/// <summary>One connection between this thread and another.</summary>
public sealed record PilotConnection(
    Guid Other,
    string OtherName,
    string Kind,
    bool Outward,
    string Note)
{
    /// <summary>
    /// The Outward flag decides which side comes first. With self "Faith", OtherName "Family" and
    /// Outward false, the sentence reads "Family", then the described kind, then "Faith."
    /// </summary>
    public string Said(string self) => $"{(Outward ? self : OtherName)} {Links.Describe(Kind)} {(Outward ? OtherName : self)}.";
}

/// <summary>A plotted point, with the height of its label.</summary>
public sealed record PilotPoint(double X, double Y, double LabelY);
