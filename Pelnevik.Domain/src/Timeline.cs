/*
 * Lays out a life timeline from LifeRows. Read gathers the drawn threads, dated artifacts and
 * dated places, and gives each year a width from its artifact count. It folds runs of three or
 * more quiet years into one fixed-width gap. Rows, period bands, world anchors, events and peak
 * years are then all placed against that one year-to-x map. Arc turns thread milestones into an
 * ordered phrase list, and AliveIn reads back the rows Read produced to answer a tapped year.
 */
namespace Pelnevik.Domain;

public static class Timeline
{
    public const double Pad = 24;

    /// <summary>
    /// A year with n artifacts is BaseYear + PerEvent * min(n, 5) wide: 0 gives 22, 2 gives 58, and
    /// 5 or more give 112. Unexplored is the total width of one collapsed quiet run, not a per-year
    /// width.
    /// </summary>
    public const double BaseYear = 22, PerEvent = 18, Unexplored = 96;

    public const double RowHeight = 30, PeriodBand = 34;

    public const string Heading = "Timeline";
    public const string Lead = "Every thread has a history.\nSome overlap.\nSome disappear.\nSome never ended.";
    public const string NothingDated = "Nothing is dated yet. People rarely remember years first; they remember periods.";
    public const string Footnote = "Rich years are wider; quiet years shorter. Equal significance, not equal time. Tap a year to see only the threads alive then.";
    public const string ArcHeading = "A story arc, not a resume";
    public const string MomentsHeading = "Moments that mattered";
    public const string HistoryHeading = "History and life, colliding";
    public const string DenseHeading = "What was happening all at once?";
    public const string WorldHappening = "What was happening in the world";
    public const string ArcOfIt = "The arc of it";

    public static string RecoverQuestion(int from, int to) =>
        $"What's the first thing you remember from {from} to {to}?";

    /// <summary>Threads that are actually drawn: acknowledged and in the living knot.</summary>
    private static List<ThreadFacts> Drawn(LifeRows rows) =>
        LifeFacts.Of(rows).Where(s => s.Thread.Acknowledged && Lifecycle.InKnot(s.Thread.State)).ToList();

    /// <summary>Acknowledged threads for the filter list, named.</summary>
    public static IReadOnlyList<ThreadRow> Threads(LifeRows rows) =>
        rows.Threads.Where(t => t.Acknowledged).OrderBy(t => t.Name).ToList();

    /// <summary>
    /// Lists everyone except the self person, by name.
    /// </summary>
    public static IReadOnlyList<PersonRow> People(LifeRows rows) =>
        rows.People.Where(p => !p.IsSelf).OrderBy(p => p.Name).ToList();

    public static TimelineData? Read(LifeRows rows, int now, Guid? onlyThread = null, Guid? person = null,
        bool history = false)
    {
        var drawn = Drawn(rows);
        // Only accepted links are used, both for an artifact's thread label and for the person
        // filter.
        var links = rows.Links.Where(l => l.Status == "accepted").ToList();
        var artifacts = rows.Gathered.Where(a => a.Year is not null)
            .Select(a => (a.Id, a.Title, a.Kind, Year: a.Year!.Value, End: a.YearEnd)).ToList();
        var places = rows.Places.Where(p => p.FromYear is not null).OrderBy(p => p.FromYear).ToList();
        // Maps each artifact id to the thread ids it links to, in link order; Make labels an event
        // with the first of these that is a drawn thread.
        var threadOf = links.Where(l => l.FromKind == "artifact" && l.ToKind == "thread")
            .GroupBy(l => l.FromId).ToDictionary(g => g.Key, g => g.Select(l => l.ToId).ToList());
        // Names are captured before the onlyThread filter, so an event can still be labelled with
        // a thread that has no row in the filtered view.
        var names = drawn.ToDictionary(s => s.Thread.Id, s => s.Thread.Name);
        if (onlyThread is { } only) drawn = drawn.Where(s => s.Thread.Id == only).ToList();
        HashSet<Guid>? personArtifacts = person is not { } pid ? null
            : links.Where(l => l.FromKind == "artifact" && l.ToKind == "person" && l.ToId == pid)
                .Select(l => l.FromId).ToHashSet();

        // Candidate years are thread first and last years, artifact years and place start years,
        // kept only when after 1850 and not later than now.
        int[] pointYears = [.. drawn.SelectMany(s => new[] { s.FirstYear, s.LastYear })
            .Concat(artifacts.Select(a => (int?)a.Year)).Concat(places.Select(p => p.FromYear))
            .Where(y => y > 1850 && y <= now).Select(y => y!.Value)];
        if (pointYears.Length == 0) return null;

        // Birth year only pulls the start earlier, and only when it is after 1850; the end is
        // always now.
        var first = Math.Min(pointYears.Min(), rows.BirthYear is > 1850 and var b ? b : pointYears.Min());
        var last = now;

        // Per-year event counts decide each year's width.
        var perYear = artifacts.GroupBy(a => a.Year).ToDictionary(g => g.Key, g => g.Count());
        // Only threads with a FirstYear get a row, ordered by start year and then name.
        // Non-dormant threads run to now. Dormant ones stop at LastYear, never before FirstYear.
        var rowsIn = drawn.Where(s => s.FirstYear is not null)
            .OrderBy(s => s.FirstYear).ThenBy(s => s.Thread.Name)
            .Select(s =>
            {
                var ongoing = s.Thread.State != "dormant";
                var to = ongoing ? last : Math.Max(s.FirstYear!.Value, s.LastYear ?? s.FirstYear!.Value);
                return new RowInput(s.Thread, s.FirstYear!.Value, to, ongoing);
            }).ToList();

        var segments = new List<TimelineSegment>();
        double x = Pad;
        var xOf = new Dictionary<int, (double X, double W)>();

        // Clamps the year into range and returns its left edge, or its right edge when end is set;
        // years missing from the map fall back to Pad.
        double At(int year, bool end = false) =>
            xOf.TryGetValue(Math.Clamp(year, first, last), out var at) ? at.X + (end ? at.W : 0) : Pad;

        for (var y = first; y <= last;)
        {
            // A year is quiet when it has no artifacts and no place starts in it.
            var quiet = !perYear.ContainsKey(y) && !places.Any(p => p.FromYear == y);
            // a run of quiet years inside an otherwise-lived stretch collapses together
            var runEnd = y;
            if (quiet)
            {
                while (runEnd + 1 <= last
                       && !perYear.ContainsKey(runEnd + 1) && !places.Any(p => p.FromYear == runEnd + 1))
                    runEnd++;
            }

            var lifelines = rowsIn.Count(r => YearHasLife(r, y));
            // A quiet run of 1999 to 2003 gives runEnd - y = 4, so it takes one 96-wide segment,
            // and each year maps to a 19.2-wide slice. Runs of one or two quiet years go to the
            // else branch at BaseYear each.
            if (quiet && runEnd - y >= 2)
            {
                segments.Add(new(y, runEnd, x, Unexplored, true, 0, lifelines));
                for (var i = y; i <= runEnd; i++)
                    xOf[i] = (x + Unexplored * (i - y) / (runEnd - y + 1), Unexplored / (runEnd - y + 1));
                x += Unexplored;
                y = runEnd + 1;
            }
            else
            {
                // Only artifacts count here, so a year with just a place start is the minimum 22
                // wide.
                var count = perYear.GetValueOrDefault(y);
                var width = BaseYear + PerEvent * Math.Min(count, 5);
                segments.Add(new(y, y, x, width, false, count, lifelines));
                xOf[y] = (x, width);
                x += width;
                y++;
            }
        }
        // Total drawing width, with Pad on both sides.
        var scale = x + Pad;

        var periods = places.Select(p => new TimelinePeriod(
            p.Name, p.Id, At(p.FromYear!.Value), At(p.ToYear ?? p.FromYear!.Value, end: true))).ToList();
        // Space for the period band is reserved only when at least one place exists.
        var top = Pad + (periods.Count > 0 ? PeriodBand : 0);
        // Row i sits at top + i * 30 + 14, and its bar is forced to be at least 12 wide.
        var rs = rowsIn.Select((r, i) => new TimelineRow(r.Thread.Id, r.Thread.Name, r.Thread.State, r.Thread.Temperature,
            r.From, r.To, r.Ongoing, At(r.From), Math.Max(At(r.To, end: true), At(r.From) + 12),
            top + i * RowHeight + 14)).ToList();
        var bottom = top + rs.Count * RowHeight + 26;

        var anchors = history
            ? Anchors.All.Where(a => a.Year is { } y && y >= first && y <= last)
                .Select(a => (Year: a.Year!.Value, Title: a.Title, X: At(a.Year!.Value) + 6)).ToList()
            : [];

        TimelineEvent Make((System.Guid Id, string Title, string Kind, int Year, int? YearEnd) a) => new(
            a.Year, a.Title, a.Id,
            threadOf.GetValueOrDefault(a.Id, [])
                .Where(names.ContainsKey).Select(t => names[t]).FirstOrDefault());

        // With neither a thread nor a person filter the limit is 0, so the unfiltered view has no
        // events. With either filter, up to 60 of the earliest titled artifacts are kept.
        var eventLimit = (!onlyThread.HasValue && personArtifacts is null) ? 0 : 60;
        IReadOnlyList<TimelineEvent> events = [.. artifacts.Where(a => a.Title is not null)
            .Where(a => !onlyThread.HasValue
                || threadOf.GetValueOrDefault(a.Id, []).Contains(onlyThread.Value))
            .Where(a => personArtifacts is null || personArtifacts.Contains(a.Id))
            .OrderBy(a => a.Year).Take(eventLimit).Select(Make)];

        // Where several lives are all under way, name the year.
        IReadOnlyList<(int, IReadOnlyList<string>)> peaks =
        [
            .. Enumerable.Range(first, last - first + 1)
                .Select(y => (Year: y, Names: rowsIn.Where(r => YearHasLife(r, y))
                    .Select(r => r.Thread.Name).ToList()))
                .Where(d => d.Names.Count >= 3)
                .OrderByDescending(d => d.Names.Count).ThenByDescending(d => d.Year).Take(3)
        ];

        // Peaks are years with at least three rows alive, most crowded first, later years winning
        // ties, at most three. Height is bottom plus 44.
        return new(first, last, scale, bottom + 44, bottom,
            segments, rs, periods, anchors, events, peaks);
    }

    /// <summary>
    /// Ordinary threads are placed at their FirstYear, while intertwined and legacy threads are
    /// placed at their LastYear. Entries without a year sort last through 9999, and ties keep the
    /// order in which they were added.
    /// </summary>
    public static IReadOnlyList<(int? Year, string Phrase)> Arc(LifeRows rows)
    {
        var list = new List<(int? Year, string Phrase)>();
        var drawn = Drawn(rows);
        foreach (var s in drawn.Where(s => s.Thread.State != "legacy" && s.Thread.State != "intertwined").OrderBy(s => s.FirstYear))
            list.Add((s.FirstYear, $"{s.Thread.Name} begins"));
        foreach (var s in drawn.Where(s => s.Thread.State == "intertwined"))
            list.Add((s.LastYear, $"{s.Thread.Name} becomes woven through others"));
        foreach (var s in drawn.Where(s => s.Thread.State == "legacy"))
            list.Add((s.LastYear, $"{s.Thread.Name} endures"));
        return list.OrderBy(a => a.Year ?? 9999).ToList();
    }

    /// <summary>
    /// To is already resolved here, so ongoing rows end at now.
    /// </summary>
    private sealed record RowInput(ThreadRow Thread, int From, int To, bool Ongoing);

    /// <summary>
    /// Both ends are inclusive, so a row from 2001 to 2001 is alive only in 2001.
    /// </summary>
    private static bool YearHasLife(RowInput r, int y) => y >= r.From && y <= r.To;

    /// <summary>The threads visibly alive at a year — what the tap reveals.</summary>
    public static IReadOnlyList<Guid> AliveIn(TimelineData data, int year) =>
        data.Rows.Where(r => year >= r.From && year <= r.To).Select(r => r.Id).ToList();
}
