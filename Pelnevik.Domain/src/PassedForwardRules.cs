/*
 * Builds the read-only "passed forward" view of a life from its rows. Read keeps acknowledged
 * threads that pass Lifecycle.InKnot, narrows them by who is looking, and resolves accepted links
 * into one InfluenceLine per visible thread. It then sorts those lines into groups (inherited,
 * strengthened, passed on, grown, still being written) and writes a few short sentences from them.
 * The constants and Things hold the wording and the limits of the five-things letter.
 */
namespace Pelnevik.Domain;

// Passed forward. Influence is what the links EVIDENCE, never one direction: one thread grew
// from another, was given to a person, was strengthened by living — and a thread that
// outlives its kin is not input anyone made.
public static class PassedForwardRules
{
    public static PassedForwardView Read(LifeRows rows, string viewer, DateTimeOffset now)
    {
        // Any viewer other than "family" or "stranger" becomes null, which is read below as the
        // owner's own view: every thread, and the larger cap on the grown list.
        viewer = viewer is "family" or "stranger" ? viewer : null; // your own link reads naturally when no one else reads
        var threads = LifeFacts.Of(rows).Where((ThreadFacts s) => s.Thread.Acknowledged && Lifecycle.InKnot(s.Thread.State)).ToList();
        // Family sees family and public threads, strangers only public ones, and the owner sees
        // all of them.
        var visible = viewer switch { "family" => threads.Where((ThreadFacts s) => s.Thread.Visibility is "family" or "public"), "stranger" => threads.Where((ThreadFacts s) => s.Thread.Visibility == "public"), _ => threads };
        // ToDictionary throws on a duplicate thread id. Names resolve only against counted threads
        // the viewer can see.
        var byId = visible.ToDictionary((ThreadFacts s) => s.Thread.Id, (ThreadFacts s) => s.Thread);
        var links = rows.Links.Where((LinkRow l) => l.Status == "accepted").ToList();
        // ToDictionary throws if two people share an id.
        var people = rows.People.ToDictionary((PersonRow p) => p.Id);
        // Up to eight people other than the self, by name, with no filtering by viewer.
        var named = people.Values.Where((PersonRow p) => !p.IsSelf).OrderBy((PersonRow p) => p.Name).Take(8).ToList();
        InfluenceLine Node(ThreadRow t)
        {
            // Each helper keeps only links that start at a thread and whose named end is known, so
            // a hidden thread or an unknown person is dropped rather than shown by id.
            IEnumerable<string> From(IEnumerable<LinkRow> xs) => xs.Where((LinkRow l) => l.FromKind == "thread" && byId.ContainsKey(l.FromId)).Select((LinkRow l) => byId[l.FromId].Name);
            IEnumerable<string> To(IEnumerable<LinkRow> xs) => xs.Where((LinkRow l) => l.FromKind == "thread" && byId.ContainsKey(l.ToId)).Select((LinkRow l) => byId[l.ToId].Name);
            IEnumerable<string> Who(IEnumerable<LinkRow> xs) => xs.Where((LinkRow l) => l.FromKind == "thread" && people.ContainsKey(l.ToId)).Select((LinkRow l) => people[l.ToId].Name);
            var inheritedFrom = Who(links.Where((LinkRow l) => l.FromKind == "thread" && l.FromId == t.Id && l.ToKind == "person" && l.Kind == "inherited-from")).ToList();
            // The thread's own InheritedFrom name is a fallback, used only when no inherited-from
            // link names a person.
            if (inheritedFrom.Count == 0 && t.InheritedFrom is { } n) inheritedFrom.Add(n);
            // In argument order: distinct threads that influenced or led to this one, distinct
            // threads it links to by any kind, people it was passed to, and threads it influenced,
            // which is not de-duplicated.
            return new(t, inheritedFrom,
                From(links.Where((LinkRow l) => l.FromKind == "thread" && l.ToKind == "thread" && (l.Kind == "influenced" || l.Kind == "led") && l.ToId == t.Id)).Distinct().ToList(),
                To(links.Where((LinkRow l) => l.FromKind == "thread" && l.ToKind == "thread" && l.FromId == t.Id)).Distinct().ToList(),
                Who(links.Where((LinkRow l) => l.FromKind == "thread" && l.ToKind == "person" && l.Kind == "passed-to" && l.FromId == t.Id)).ToList(),
                To(links.Where((LinkRow l) => l.FromKind == "thread" && l.ToKind == "thread" && l.Kind == "influenced" && l.FromId == t.Id)).ToList());
        }
        var nodes = visible.Select((ThreadFacts s) => (Facts: s, Node: Node(s.Thread))).ToList();
        var inherited = nodes.Where(entry => entry.Facts.Thread.Inherited).Select(entry => entry.Node).ToList();
        // At least two entries in Changed, most first, at most six.
        var strengthened = nodes.Where(entry => entry.Node.Changed.Count >= 2).OrderByDescending(entry => entry.Node.Changed.Count).Select(entry => entry.Node).Take(6).ToList();
        var passed = nodes.Where(entry => entry.Node.PassedTo.Count > 0).Select(entry => entry.Node).ToList();
        // Sorting by a bool descending puts legacy threads first, then more connections first; the
        // cap is 7 for another viewer and 12 for the owner.
        var grown = nodes.Where(entry => entry.Facts.Thread.State is "legacy" or "intertwined" || entry.Facts.Thread.EnduredAt is not null || entry.Facts.Thread.Inherited || entry.Node.PassedTo.Count > 0).OrderByDescending(entry => entry.Facts.Thread.State == "legacy").ThenByDescending(entry => entry.Facts.Connections)
            .Select(entry => entry.Node).Take(viewer is not null ? 7 : 12).ToList();
        var persisted = grown.Select((InfluenceLine p) => p.Thread.Id).ToHashSet();
        // Example: an active thread with no Steps, three Artifacts, and work ten days ago is
        // labelled "Growing"; with no Steps and two Artifacts it would be "Incomplete".
        var earlier = nodes.Where(entry => entry.Facts.Thread.State is "active" or "pulled" or "rediscovered" && entry.Facts.Thread.EnduredAt is null)
            .Where(entry => persisted.Contains(entry.Facts.Thread.Id) || entry.Node.StrengthenedBy.Count > 0 || entry.Node.AppliedIn.Count > 0 || entry.Facts.Thread.LastWorkedAt > now.AddDays(-30))
            .OrderByDescending(entry => entry.Facts.Thread.LastWorkedAt)
            .Select(entry => new StillBeingWritten(entry.Facts.Thread, entry.Facts.Thread.State == "rediscovered" ? "Awake again" : entry.Facts.Steps != 0 || entry.Facts.Artifacts > 2 ? entry.Facts.Thread.LastWorkedAt > now.AddDays(-14) ? "Growing" : "Active" : "Incomplete")).Take(6).ToList();
        // At most seven sentences: two inherited, two strengthened, two passed on, and one thread
        // still being written.
        var reading = new List<string>();
        foreach (var l in inherited.Take(2)) reading.Add("You inherited " + l.Thread.Name + (l.InheritedFrom.Count > 0 ? " from " + l.InheritedFrom[0] : "") + ".");
        // Inherited threads are left out here because they already have an inherited sentence.
        foreach (var l in grown.Where((InfluenceLine p) => p.StrengthenedBy.Count > 0 && !p.Thread.Inherited).Take(2)) reading.Add("You strengthened " + l.Thread.Name + ".");
        foreach (var l in passed.Take(2)) reading.Add($"You passed {l.Thread.Name} forward{(l.PassedTo.Count > 0 ? " to " + string.Join(" and ", l.PassedTo.Take(2)) : "")}.");
        if (earlier.Count > 0) reading.Add("You started a thread that is still being written: " + earlier[0].Thread.Name + ".");
        // Oldest first, up to five lessons that are accepted, still hold and are worth passing.
        var lessons = rows.LessonsOrNone.Where((LessonRow l) => l.WorthPassing && l.Status == "accepted" && l.StillHolds).OrderBy((LessonRow l) => l.CreatedAt).Take(5).ToList();
        // The count is taken over all counted threads before the viewer filter, not over the
        // visible ones.
        return new(inherited, strengthened, passed, earlier, grown, threads.Count, reading, lessons, viewer, named);
    }

    // The letter asks five, plainly; a blank answer is a real answer.
    public const string LetterQuestion = "If someone only learned five things from your life, what would you want them to know?";
    public const string Lead = "Some accomplishments are remembered.\nSome lessons are carried forward.\nSome threads outlive us.";
    public const string NothingYet = "What you pass forward is earned over time. As threads endure, are handed down or passed on, they will gather here. Nothing has to be finished first.";
    /// <summary>
    /// Things uses this as its cap: "  a ", "" and null become just "a", and each kept answer is
    /// cut to 400 characters.
    /// </summary>
    public const int LetterThings = 5;
    public const string LetterKept = "Kept. Each one is a lesson worth passing forward; tie them to the stories that taught them in Lessons.";

    // Five, by word: trimmed, no empties, each capped like a thread, an empty list where
    // none were given — never ten and never a blank.
    public static IReadOnlyList<string> Things(IEnumerable<string> things)
        => (things ?? System.Array.Empty<string>()).Select(t => (t ?? "").Trim()).Where(t => t.Length > 0).Take(LetterThings).Select(t => t[..Math.Min(t.Length, 400)]).ToList();
}
