namespace Pelnevik.Domain;

/// A knot is two threads tied. The page gives one place to see what is kept
/// where they cross, the tie between them, and who and what is in both.
public static class CrossingRules
{
    public const int TitleMax = 200;
    public const int WhenMax = 120;
    public const int BodyMax = 20_000;
    public const int NoteMax = 400;

    public const string Kicker = "Where two threads cross";
    public const string OnKnotHelp = "Press it to open the crossing.";
    public const string NotTied =
        "These two are not tied yet. What you keep here ties them.";
    public const string MilestonesHeading = "Milestones where they meet";
    public const string KeptInBoth = "Kept in both";
    public const string NamingHeading = "Where one already names the other";
    public const string SaidHeading = "What you said about it";
    public const string Empty =
        "Nothing is kept where these two cross yet. The crossing often becomes more "
        + "important than either thread.";
    public const string TaughtHeading = "What it taught";
    public const string WhoHeading = "Who is in both";
    public const string NameIt = "A few words to name it";
    public const string WhenSaid = "When, in your words";
    public const string TellIt = "Tell it";
    public const string KeepInBoth = "Keep it in both";
    public const string WriteAFew = "Write a few words.";
    public const string Kept = "Kept where the two cross.";
    public const string HowHeading = "How they cross";
    public const string NoteSaid = "In a sentence (optional)";
    public const string Save = "Save";
    public const string Saved = "Saved.";
    public const string NotTwo = "Those two threads are not both in your Journey.";

    /// The short name of the crossing on the map.
    public static string OnKnotName(string a, string b) => "Where " + a + " crosses " + b;

    /// The whole label, said once (map, catalogue).
    public static string OnKnot(string a, string b) => OnKnotName(a, b)
        + ". Click to open the crossing.";

    /// The heading, made symmetric: <c>a × b</c>.
    public static string Title(string a, string b) => a + " × " + b;

    /// What the tie says, said plainly.
    public static string TieSaid(CrossingView v)
    {
        // Without a note the sentence ends at the full stop, with no trailing space.
        if (v.Tie is { } k)
        {
            // The sentence follows the edge's own direction, so the thread it starts from is named
            // first whichever side is A.
            var from = k.FromId == v.A.Id ? v.A.Name : v.B.Name;
            var to = k.FromId == v.A.Id ? v.B.Name : v.A.Name;
            return $"{from} {Links.Describe(k.Kind)} {to}.{(k.Note is null ? "" : " " + k.Note)}";
        }
        return NotTied;
    }

    /// "1998 · title" — a milestone in both, dated.
    public static string Milestone(int year, string title) => $"{year} · {title}";

    /// "In Hikoi, naming Whanganui · when" — only what is said, never a score.
    public static string NamingMeta(CrossingNaming n) => $"In {n.In}, naming {n.Names}"
        + (n.Gathered.When is null ? "" : " · " + n.Gathered.When);

    /// "Hikoi · What were you walking through?".
    public static string ReflectionMeta(CrossingReflection r) => r.Thread + " · " + r.Writing.Question;

    /// "What happened where Hikoi and Whanganui cross?".
    public static string Asks(string a, string b) => $"What happened where {a} and {b} cross?";

    /// "text …" — a kind in words, for the form, before it is recognised.
    public static string KindLabel(string a) => a + " …";

    /// The kind's words followed by the other thread's name.
    public static string KindWords(string words, string b) => words + " " + b;

    /// "Hikoi's connections".
    public static string ConnectionsOf(string name) => name + "'s connections";

    /// The accepted edge tying two threads, in either direction.
    public static LinkRow? TieOf(IEnumerable<LinkRow> links, Guid a, Guid b) =>
        links.FirstOrDefault(l => l.Status == "accepted" && l.FromKind == "thread"
            && l.ToKind == "thread"
            && ((l.FromId == a && l.ToId == b) || (l.FromId == b && l.ToId == a)));

    /// Whether two threads are already tied (either direction, any status).
    public static bool Connected(IEnumerable<LinkRow> links, Guid a, Guid b) =>
        links.Any(l => l.FromKind == "thread" && l.ToKind == "thread"
            && ((l.FromId == a && l.ToId == b) || (l.FromId == b && l.ToId == a)));

    public static CrossingView? Of(LifeRows rows, Guid a, Guid b)
    {
        // A thread never crosses itself; asking for a crossing of one thread, or of a thread not
        // in the rows, yields no view.
        if (a == b) return null;
        var ta = rows.Threads.FirstOrDefault(t => t.Id == a);
        if (ta is null) return null;
        var tb = rows.Threads.FirstOrDefault(t => t.Id == b);
        if (tb is null) return null;

        // Only accepted edges count from here on, so a pending or declined filing places nothing
        // at the crossing and names no tie.
        var links = rows.Links.Where(l => l.Status == "accepted").ToList();

        // The artifacts filed under each thread.
        HashSet<Guid> In(Guid t) => links.Where(l => l.FromKind == "artifact"
                && l.ToKind == "thread" && l.ToId == t)
            .Select(l => l.FromId).ToHashSet();

        var inA = In(a);
        var inB = In(b);
        // An artifact filed under both threads is a milestone; one filed under only one is a
        // candidate naming.
        var both = inA.Intersect(inB).ToHashSet();

        // What was kept and filed under either thread, ordered by when it
        // happened, then by when it was kept. An undated piece falls after
        // the dated.
        var filedUnderEither = rows.Gathered
            .Where(g => inA.Contains(g.Id) || inB.Contains(g.Id))
            .OrderBy(g => g.Year ?? 9999)
            .ThenBy(g => g.CreatedAt)
            .ToList();

        var milestones = filedUnderEither
            .Where(g => both.Contains(g.Id))
            .ToList();

        // A piece under one thread counts only if its title or body names the other thread; In is
        // the thread it is filed under, Names the one it mentions.
        var namings = filedUnderEither
            .Where(g => !both.Contains(g.Id))
            .Select(g => inA.Contains(g.Id)
                ? new CrossingNaming(g, ta.Name, tb.Name)
                : new CrossingNaming(g, tb.Name, ta.Name))
            .Where(n => Mentions.Find(n.Gathered.Title + "\n" + n.Gathered.Body, n.Names).Count > 0)
            .ToList();

        // Dated, titled pieces kept in both or naming the other, by year.
        var named = namings.Select(n => n.Gathered.Id).ToHashSet();
        // Pieces without a year or a title are left out here, though they still appear among
        // milestones and namings.
        var near = filedUnderEither
            .Where(g => g.Year is not null && g.Title != null && (both.Contains(g.Id) || named.Contains(g.Id)))
            .OrderBy(g => g.Year)
            .Select(g => (g.Year!.Value, g.Title!))
            .ToList();

        // Accepted lessons filed under both threads.
        HashSet<Guid> LessonsAt(Guid t) => links.Where(l => l.FromKind == "lesson"
                && l.ToKind == "thread" && l.ToId == t)
            .Select(l => l.FromId).ToHashSet();

        var lessonIds = LessonsAt(a)
            .Intersect(LessonsAt(b)).ToHashSet();
        // A lesson needs accepted edges to both threads and its own accepted status; the edges
        // alone are not enough.
        var lessons = rows.LessonsOrNone.Where(l => lessonIds.Contains(l.Id) && l.Status == "accepted")
            .OrderBy(l => l.CreatedAt).ToList();

        // Who is in both: filed under the thread, or tied to what is kept there.
        HashSet<Guid> PeopleAt(Guid t, HashSet<Guid> arts) => links
            .Where(l => l.FromKind == "person" && l.ToKind == "thread" && l.ToId == t)
            .Select(l => l.FromId)
            .Concat(links
                .Where(l => l.FromKind == "artifact" && arts.Contains(l.FromId) && l.ToKind == "person")
                .Select(l => l.ToId))
            .ToHashSet();

        // A person counts for a thread when filed under it directly or tied to an artifact filed
        // there, and must hold for both threads.
        var peopleIds = PeopleAt(a, inA)
            .Intersect(PeopleAt(b, inB)).ToHashSet();
        // The journal owner is dropped, since they would otherwise appear in every crossing.
        var people = rows.People.Where(p => peopleIds.Contains(p.Id) && !p.IsSelf)
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();

        // Step entries are skipped, and a reflection counts only when it mentions the thread it
        // was not written under.
        var where = rows.Writing
            .Where(w => w.Kind != "step" && (w.Thread == a || w.Thread == b))
            .OrderBy(w => w.At)
            .Where(w => Mentions.Find(w.Text, w.Thread == a ? tb.Name : ta.Name).Count > 0)
            .Select(w => new CrossingReflection(w, w.Thread == a ? ta.Name : tb.Name))
            .ToList();

        // The tie is looked up among accepted edges only, so a pending request shows as not tied
        // while Connected still reports it.
        return new(ta, tb, TieOf(links, a, b), near, milestones, namings,
            lessons, people, where);
    }
}
