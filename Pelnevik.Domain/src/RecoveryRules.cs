/*
 * Builds the recovery view from one person's life rows. It finds thin time periods, loose threads,
 * people and places that keep being mentioned without their own story, themes that recur alongside
 * several threads, and a question that changes each day. Artifact text and free writing are merged
 * once into `texts`, which is scanned for every person and place. The local helpers share the
 * `now` passed in, so every age and gap is measured from the same moment. `Question` and `WordsOf`
 * are separate helpers that `Read` does not call.
 */
namespace Pelnevik.Domain;

public static class RecoveryRules
{
    public const string Lead = "Sometimes the most important stories are the ones we haven't thought about in years.";

    public static RecoveryView Read(LifeRows rows, DateTimeOffset now)
    {
        var facts = LifeFacts.Of(rows);

        // Title and body are joined so that mention and theme searches cover both.
        var dated = rows.Gathered.Select(a => new { a.Id, a.Kind, Text = $"{a.Title}\n{a.Body}", a.Year, a.YearEnd, a.CreatedAt })
            .ToList();

        var texts = dated.Select(d => (d.Text, d.CreatedAt))
            .Concat(rows.Writing.Select(w => (w.Text, CreatedAt: w.At)))
            .ToList();

        // Maps each artifact id to the threads it is filed under, keeping only accepted
        // artifact-to-thread links; themes later use it to find the threads a story belongs to.
        var filed = rows.Links
            .Where(l => l.Status == "accepted")
            .Where(l => l.FromKind == "artifact" && l.ToKind == "thread")
            .GroupBy(l => l.FromId)
            .ToDictionary(g => g.Key, g => g.Select(l => l.ToId).ToList());

        var names = facts.ToDictionary(f => f.Thread.Id, f => f.Thread.Name);

        // Rounds down to whole years or months. For example, 800 days gives 800/365.25 = 2.19, so
        // "2 years ago"; 400 days gives "a year ago"; 90 days gives 2.96, so "2 months ago";
        // anything under 60 days, including a future time, gives "recently".
        string? Ago(DateTimeOffset? at)
        {
            if (at is null) return null;
            var days = (now - at.Value).TotalDays;
            return days >= 730 ? $"{(int)(days / 365.25)} years ago"
                : days >= 365 ? "a year ago"
                : days >= 60 ? $"{(int)(days / 30.4)} months ago"
                : "recently";
        }

        // Adds up every match of the name across all texts. `last` is the newest date of any text
        // with at least one match, or null if none matched.
        int Count(IEnumerable<(string Text, DateTimeOffset CreatedAt)> texts, string name, out DateTimeOffset? last)
        {
            var n = 0; last = null;
            foreach (var (text, at) in texts)
            {
                var c = Mentions.Find(text, name).Count;
                if (c == 0) continue;
                n += c;
                if (last is null || at > last) last = at;
            }
            return n;
        }

        // 1. Time periods. Sparse decades.
        var datedSpans = dated.Where(d => d.Year is not null).Select(d => (d.Year!.Value, d.YearEnd)).ToList();
        var periods = new List<ThinPeriod>();
        // Spans come from dated artifacts, places with a start year, and threads with a start year
        // (open-ended). Gaps are sought between the birth year and the current year, and the first
        // three are kept; a gap of three or more years reads as very little documented.
        foreach (var gap in Gaps.Find(datedSpans.Concat(rows.Places.Where(p => p.FromYear is not null).Select(p => (p.FromYear!.Value, p.ToYear))).Concat(facts.Where(f => f.Thread.BeganYear is not null).Select(f => (f.Thread.BeganYear!.Value, (int?)null))).ToList(), rows.BirthYear, now.Year, minYears: 2).Take(3))
            periods.Add(new ThinPeriod(gap.Label, gap.Years >= 3 ? "Very little documented." : "Nothing written yet.", gap.From, gap.To));

        // A decade holding one to three dated stories is thin; 1987 falls in 1980. The first two
        // such decades are taken before the overlap check, so one covered by a gap is dropped and
        // not replaced.
        foreach (var decade in dated.Where(d => d.Year is not null).GroupBy(d => d.Year!.Value / 10 * 10).Where(g => { var n = g.Count(); return n >= 1 && n <= 3; }).OrderBy(g => g.Key).Take(2))
            if (!periods.Any(m => m.From <= decade.Key + 9 && m.To >= decade.Key))
                periods.Add(new ThinPeriod($"The {decade.Key}s", $"Only {decade.Count()} {(decade.Count() == 1 ? "story" : "stories")} recovered.", decade.Key, decade.Key + 9));

        // 2. Loose threads. A thread is loose when it is still being talked about and has
        //    nothing written under it. "You mention a place often, but have not written a
        //    detailed story about it yet."
        var openOn = rows.Questions.Where(q => q.Status == "open").OrderBy(q => q.CreatedAt).ToList();
        var loose = new List<LooseThread>();
        // Checks run in priority order, and `continue` keeps each thread to a single entry: an
        // open question about it, then three or more mentions with no artifacts, then a recovery
        // thread with fewer than three artifacts.
        foreach (var s in facts.Where(s => s.Thread.Acknowledged && Lifecycle.InKnot(s.Thread.State)))
        {
            var cue = openOn.FirstOrDefault(x => x.AboutKind == "thread" && x.AboutId == s.Thread.Id);
            if (cue is not null) { loose.Add(new LooseThread(s.Thread, "There is a question still open here.", cue.Text)); continue; }
            if (s.Mentions >= 3 && s.Artifacts == 0) { loose.Add(new LooseThread(s.Thread, $"Mentioned {s.Mentions} times. Never documented.")); continue; }
            if (s.Thread.IsRecovery && s.Artifacts < 3) loose.Add(new LooseThread(s.Thread, s.Artifacts == 0 ? "Remembered, but nothing gathered yet." : "Only a fragment so far."));
        }

        // 3-5. People and places that keep coming up and never become a story of their own.
        var links = rows.Links.Where(l => l.Status == "accepted").ToList();
        var people = new List<ForgottenOne>();
        foreach (var p in rows.People.Where(p => !p.IsSelf))
        {
            var mentioned = Count(texts, p.Name, out var last);
            var linkedStories = links.Count(l => l.FromKind == "artifact" && l.ToKind == "person" && l.ToId == p.Id);
            // A person never touched falls back to their creation time.
            var untouchedForAYear = (p.LastTouchedAt ?? p.CreatedAt) < now.AddDays(-365);
            // Two mentions with at most one linked story is enough, as are many linked stories
            // left untouched for a year; someone no longer present with no linked story always
            // qualifies.
            if ((mentioned >= 2 && (linkedStories <= 1 || untouchedForAYear)) || (!p.Present && linkedStories == 0))
                people.Add(new ForgottenOne(p.Id, p.Name, mentioned, linkedStories, Ago(last ?? p.LastTouchedAt), $"What do you remember about {p.Name}?"));
        }
        var places = new List<ForgottenOne>();
        foreach (var p in rows.Places)
        {
            var mentioned = Count(texts, p.Name, out var last);
            var linkedStories = links.Count(l => l.FromKind == "artifact" && l.ToKind == "place" && l.ToId == p.Id);
            // Same rule as for people but without the age test; a place that no longer exists
            // counts when nothing links to it.
            if ((mentioned >= 2 && linkedStories <= 1) || (!p.StillExists && linkedStories == 0))
                places.Add(new ForgottenOne(p.Id, p.Name, mentioned, linkedStories, Ago(last ?? p.LastTouchedAt), "What happened there?"));
        }

        // 6. Unexpected connections. A theme that keeps co-occurring with the same threads
        //    while not yet being its own thread: "Football stories often appear alongside Dad."
        var threadNames = facts.Select(s => s.Thread.Name.ToLowerInvariant()).ToHashSet();
        // Each theme found in a story carries that story's threads. Per theme, distinct named
        // threads are collected, up to five; a theme needs at least three to count, and at most
        // four themes are kept.
        var themePairs = dated.SelectMany(d => Mentions.ThemesIn(d.Text).Select(t => (theme: t, files: filed.GetValueOrDefault(d.Id, new()))))
            .Where(x => !threadNames.Contains(x.theme.ToLowerInvariant()))
            .GroupBy(x => x.theme)
            .Select(g => new UnexpectedConnection(g.Key, g.SelectMany(x => x.files).Distinct().Where(names.ContainsKey).Select(id => names[id]).Take(5).ToList()))
            .Where(c => c.While.Count >= 3).Take(4).ToList();

        // The rotating trigger: a different doorway each day.
        var queue = Triggers.SelectMany(t => t.Questions.Select(q => (Category: t.Name, Question: q))).ToList();
        // Whole UTC days since the Unix epoch, taken modulo the 12 flattened questions. For
        // example, day 19000 gives 19000 % 12 = 4, the second Places question; it changes at UTC
        // midnight.
        var trigger = queue[(int)(now.ToUnixTimeSeconds() / 86400 % queue.Count)];

        // Open questions come first and the total is capped at 12, so twelve or more open
        // questions leave no room for the newest resting ones.
        return new RecoveryView(
            periods,
            loose.Take(6).ToList(),
            people.OrderByDescending(p => p.Mentioned).Take(6).ToList(),
            places.OrderByDescending(p => p.Mentioned).Take(6).ToList(),
            openOn.Concat(rows.Questions.Where(q => q.Status == "resting").OrderByDescending(q => q.CreatedAt).Take(6)).Take(12).ToList(),
            themePairs,
            new RecoveryTrigger(trigger.Category, trigger.Question));
    }

    // The questions are the proven bank, as readable doorways.
    public static readonly (string Name, string[] Questions)[] Triggers =
    [
        ("People", ["Who did you spend the most time with?", "Who do you miss?", "Who taught you something important?"]),
        ("Places", ["Where did you feel most alive?", "What place do you still think about?", "Where did everything change?"]),
        ("Objects", ["What was your first car?", "Do you still remember your first uniform?", "What object would instantly bring back memories?"]),
        ("Cultural Anchors", ["What song takes you back instantly?", "What television show did everyone talk about?", "What major event do you remember watching unfold?"]),
    ];

    // Every door with its doorways, built from the trigger bank.
    public static IReadOnlyList<MemoryDoorway> Doorways { get; } =
        Triggers.Select(t => new MemoryDoorway(t.Name, t.Questions)).ToList();

    /// <summary>
    /// Trimming first means trailing spaces do not hide an existing mark: "Who? " becomes "Who?"
    /// and "Who" becomes "Who?". The result is capped at 400 characters.
    /// </summary>
    public static string Question(string text)
    {
        var q = text.Trim();
        q = q.EndsWith('?') ? q : q + "?";
        return q[..Math.Min(q.Length, 400)];
    }

    // Words a writer would actually use for a theme, so a question about Football can
    // mention "matches" as well as "football" without us hard-coding a dictionary of
    // everything. Just the theme itself when it is not a known one.
    public static IReadOnlyList<string> WordsOf(string theme)
        => Mentions.Themes.FirstOrDefault(t => t.Theme.Equals(theme, StringComparison.OrdinalIgnoreCase)).Words ?? [theme];
}
