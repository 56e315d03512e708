/*
 * Builds what a pilot thread's page shows from the world's rows, together with the page's fixed
 * wording and the layout of its ring of connected threads. Of looks the thread up through
 * LifeReader, turns its connections into pilot rows, files its written answers under the
 * navigator's pilot questions, gathers the people it was passed to, and asks Chains for its onward
 * chains of influence. Point places the touched threads evenly around an ellipse on a 400 by 300
 * canvas.
 */
namespace Pelnevik.Domain;

/// <summary>What the pilot thread shows: connections, then the chains.</summary>
public sealed record PilotView(
    string Name,
    IReadOnlyList<PilotConnection> Connections,
    IReadOnlyList<IReadOnlyList<string>> Chains,
    IReadOnlyList<NavigatorQuestion> Questions,
    bool Inherited,
    string InheritedFrom,
    IReadOnlyList<PersonRow> PassedTo);

/// <summary>The pilot's wording.</summary>
public static class PilotRules
{
    public const int NoteMax = 1000, PassedMax = 300, FromMax = 200;
    public const string Heading = "What else did this affect?";
    public const string OpenCrossing = "Open the crossing";
    public const string LeadsHeading = "Where it leads";
    public const string ChainSaid = "A chain of influence";

    public const double NetWidth = 400, NetHeight = 300;
    /// <summary>
    /// The centre is the middle of the canvas, and the radii leave 65 and 45 units of margin on
    /// each side.
    /// </summary>
    public const double CenterX = 200, CenterY = 150, RadiusX = 135, RadiusY = 105;

    public const string ConnectHeading = "Connect threads";
    public const string WhichThread = "Which thread";
    public const string NewNamedBelow = "A new thread, named below";
    public const string NotInKnot = "Or a thread not yet in your knot";
    public const string HoldsSaid = "What the crossing holds (optional)";
    public const string HoldsPlaceholder = "The day she graduated, I thought of Dad.";
    public const string ConnectThem = "Connect them";
    public const string WhichTouches = "Which thread does it touch?";
    public const string InfluenceHeading = "Follow the influence";
    public const string LegacyHeading = "Inherited and passed on";
    public const string AskInherited =
        "Did this thread exist before you? Say so under “About this thread”.";
    public const string AskInheritedHere = "Did this thread exist before you?";
    public const string ExistedBefore = "It existed before me";
    public const string CameFrom = "Where it came from (optional)";
    public const string CameFromPlaceholder = "Grandpa, my mother's family…";
    public const string KeepInherited = "Keep it";
    public const string PassedSaid = "Passed to";
    public const string PassedPlaceholder = "Who carries it on? Daughter, students…";
    public const string PassedButton = "Passed to them";
    public const string PassedKept = "Passed forward, noted.";
    public const string WhoCarries = "Who carries it on?";

    public static string None(string name) =>
        name + " does not cross another thread yet. When it does, the knot begins.";
    public static string NetSaid(string name, int threads) =>
        $"{name} and the {threads} threads it touches";
    public static string OpenOther(string name) => "Open " + name;
    public static string ChainLine(IEnumerable<string> steps) => string.Join(" → ", steps);

    public static PilotPoint Point(int i, int n)
    {
        // Angles start at the top (minus a quarter turn) and step evenly; Math.Max guards n of
        // zero. For n = 4 and i = 0: a is -π/2, so x = 200 and y = 45.
        var a = 2 * Math.PI * i / Math.Max(1, n) - Math.PI / 2;
        var x = CenterX + RadiusX * Math.Cos(a);
        var y = CenterY + RadiusY * Math.Sin(a);
        // The third value sits 24 below points in the lower half and 14 above the rest, so i = 0
        // of 4 gives 31 and i = 2 gives y = 255 and 279.
        return new PilotPoint(x, y, y + (y > CenterY ? 24 : -14));
    }

    public static string KindLabel(string name) => name + "…";
    public static string Connected(string a, string b) => a + " and " + b + " are connected.";
    public static string KindOf(string kind) =>
        Links.ThreadKinds.Any(k => k.Kind == kind) ? kind : "related";

    public static string InheritedLine(string name, string from) =>
        name + " existed before you" + (from is null ? "" : ": it came from " + from) + ".";
    public static string InheritedKept(string name, bool on) =>
        name + (on ? " existed before you, noted." : " began with you, noted.");
    public static string PassedLine(IEnumerable<string> names) =>
        "Passed to " + string.Join(", ", names) + ".";

    /// <summary>Walk the links onward from a thread: directed, no cycles.</summary>
    public static IReadOnlyList<IReadOnlyList<string>> Chains(LifeRows rows, Guid start)
    {
        // Thread ids must be unique, since ToDictionary throws on a repeated key.
        var threads = rows.Threads.ToDictionary(t => t.Id);
        // Only accepted thread-to-thread links count, grouped into a list of targets per source
        // thread.
        var next = rows.Links
            .Where(l => l.FromKind == "thread" && l.ToKind == "thread" && l.Status == "accepted")
            .GroupBy(l => l.FromId).ToDictionary(g => g.Key, g => g.Select(l => l.ToId).ToList());
        var chains = new List<List<Guid>>();

        void Walk(List<Guid> path)
        {
            // A step never returns to a thread already on the path, which keeps the walk finite,
            // and skips targets missing from the thread rows.
            var nexts = next.GetValueOrDefault(path[^1], [])
                .Where(n => !path.Contains(n) && threads.ContainsKey(n)).ToList();
            // A path ends at a dead end or at five threads, and is kept only when it holds at
            // least two, so a start with no onward links yields no chains.
            if (nexts.Count == 0 || path.Count >= 5)
            {
                if (path.Count >= 2) chains.Add(path);
                return;
            }
            // At most three branches are followed from each thread, which bounds the walk.
            foreach (var n in nexts.Take(3))
            {
                // Each branch gets its own copy so sibling paths do not share a list.
                var q = new List<Guid>(path);
                q.Add(n);
                Walk(q);
            }
        }

        if (threads.ContainsKey(start)) Walk([start]);
        // Longest chains win, and ties keep walk order: with A→B, B→C and A→D from A, the result
        // is A, B, C then A, D.
        return chains.OrderByDescending(c => c.Count)
            .Take(3).Select(c => c.Select(id => threads[id].Name).ToList()).ToList();
    }

    /// <summary>The pilot thread's show, from the world's rows.</summary>
    public static PilotView? Of(LifeRows rows, Guid thread)
    {
        var view = LifeReader.Thread(rows, thread);
        // Null when LifeReader finds no such thread.
        if (view is null) return null;
        var t = view.Thread;

        var connections = view.Connections.Select(c => new PilotConnection(
            c.Other.Id, c.Other.Name, c.Link.Kind,
            c.Link.FromId == thread, c.Link.Note)).ToList();

        // Answers are this thread's kinded writing other than "step", newest first; each question
        // keeps that order, and kinds outside PilotQuestions are dropped.
        var answers = rows.Writing.Where(w => w.Thread == thread && w.Kind is not null and not "step")
            .OrderByDescending(w => w.At).ToList();
        var questions = NavigatorRules.PilotQuestions.Select(q => new NavigatorQuestion(
            q.Kind, q.Question,
            answers.Where(a => a.Kind == q.Kind)
                .Select(a => new NavigatorAnswer(a.Text, a.At)).ToList())).ToList();

        // The set collapses repeated passed-to links, so each person appears once, sorted by name
        // ignoring case.
        var passedIds = rows.Links.Where(l =>
            l.FromKind == "thread" && l.FromId == thread
            && l.ToKind == "person" && l.Kind == "passed-to")
            .Select(l => l.ToId).ToHashSet();
        var passed = rows.People.Where(p => passedIds.Contains(p.Id))
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();

        return new PilotView(t.Name, connections, Chains(rows, thread), questions,
            t.Inherited, t.InheritedFrom, passed);
    }
}

/// <summary>One item of a publication.</summary>
public sealed record PublicationItem(
    string Key, string Kind, string Text,
    string? Label = null, string? By = null, string? When = null,
    IReadOnlyList<string>? Notes = null)
{
    /// <summary>
    /// The values Kind may hold.
    /// </summary>
    public const string Evidence = "evidence", Recovery = "recovery",
        Reflection = "reflection", Voice = "voice";

    /// <summary>
    /// Gives an empty list in place of null Notes, so callers can always enumerate.
    /// </summary>
    public IReadOnlyList<string> NotesOrNone => Notes ?? Array.Empty<string>();
}
