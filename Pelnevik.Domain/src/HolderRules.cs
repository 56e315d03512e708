namespace Pelnevik.Domain;

/// <summary>
/// Pure derivations for the person and place holder surfaces. All of it is
/// computed from one read of the existing tables; nothing new is stored.
/// Mentions are matched words, counted against all writing.
/// </summary>
public static class HolderRules
{
    /// <summary>
    /// The bits every derivation reads: accepted links, the gathered artifacts
    /// behind them by id, threads by id, and all writing (prose, any holder)
    /// paired with its time — the one thing mentions are matched against.
    /// </summary>
    public sealed record Context(
        IReadOnlyList<LinkRow> Links,
        IReadOnlyDictionary<Guid, GatheredRow> Artifacts,
        IReadOnlyDictionary<Guid, ThreadRow> Threads,
        IReadOnlyList<(string Text, DateTimeOffset At)> Writing);

    /// <summary>The context derivations share: accepted links, the gathered artifacts behind them by id, acknowledged threads by id, and all writing paired with its time.</summary>
    public static Context Of(LifeRows rows) => new(
        rows.Links
            .Where(l => l.Status == "accepted")
            .ToList(),
        rows.Gathered.ToDictionary(a => a.Id),
        rows.Threads
            .Where(t => t.Acknowledged)
            .ToDictionary(t => t.Id),
        [.. rows.Gathered.Select(a => (a.Title + "\n" + a.Body, a.CreatedAt)),
         .. rows.Writing
            .Where(w => w.Kind != "step")
            .Select(w => (w.Text, w.At))]);

    /// <summary>One holder, connected to the life: the artifacts tagged with it, its threads, the people tagged alongside it, how often its name is mentioned, and the years its artifacts cover.</summary>
    public static HolderFacts Facts(Context c, string kind, Guid id, string name, DateTimeOffset? lastTouched)
    {
        // Links whose artifact is not in the gathered table are skipped, so later lookups by id
        // cannot miss.
        var artifactIds = c.Links
            .Where(l => l.FromKind == "artifact" && l.ToKind == kind && l.ToId == id
                && c.Artifacts.ContainsKey(l.FromId))
            .Select(l => l.FromId).Distinct().ToList();

        // Threads reach the holder three ways: linked from the holder,
        // through artifacts tagged with this holder, and tagged back from
        // the thread itself.
        IEnumerable<Guid> threadIds = c.Links
            .Where(l => l.FromKind == kind && l.FromId == id && l.ToKind == "thread")
            .Select(l => l.ToId);
        IEnumerable<Guid> companyThreadIds = c.Links
            .Where(l => l.FromKind == "artifact" && artifactIds.Contains(l.FromId)
                && l.ToKind == "thread")
            .Select(l => l.ToId);
        IEnumerable<Guid> tagbackThreadIds = c.Links
            .Where(l => l.FromKind == "thread" && l.ToKind == kind && l.ToId == id)
            .Select(l => l.FromId);

        // Only acknowledged threads are kept, since those are the only ones in c.Threads. A thread
        // reached by more than one route appears once.
        var threads = threadIds.Concat(companyThreadIds).Concat(tagbackThreadIds)
            .Distinct().Where(c.Threads.ContainsKey)
            .Select(t => (t, c.Threads[t].Name))
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The holder's own id is excluded. Every other person tagged on the same artifacts is
        // counted once.
        var companyIds = c.Links
            .Where(l => l.FromKind == "artifact" && artifactIds.Contains(l.FromId)
                && l.ToKind == "person" && l.ToId != id)
            .Select(l => l.ToId).Distinct();
        var company = companyIds.Count();

        // Both Year and YearEnd count, and nulls are dropped. With no dated artifacts, first and
        // last year are null.
        var years = artifactIds
            .Select(a => c.Artifacts[a])
            .SelectMany(a => new[] { a.Year, a.YearEnd })
            .OfType<int>()
            .ToList();

        // Every match in every piece of writing adds to the total, and gathered artifacts count
        // through their title and body.
        var mentioned = c.Writing.Sum(w => Mentions.Find(w.Text, name).Count);

        var stories = artifactIds.Count(a => c.Artifacts[a].Kind is "story"
            or "memory" or "letter" or "recording");

        return new HolderFacts(id, name, threads, artifactIds, stories, mentioned, company,
            years.Count == 0 ? null : years.Min(),
            years.Count == 0 ? null : years.Max(),
            lastTouched);
    }

    /// <summary>The people surface: who, and what they connect — by involvement, by influence, the quiet ones with a note, open questions, those no longer present, and the recently touched.</summary>
    public static PeopleView People(LifeRows rows, DateTimeOffset now)
    {
        var c = Of(rows);

        // The self row never appears on the people surface, and it is not counted in its total.
        var people = rows.People.Where(p => !p.IsSelf).ToList();

        var facts = people
            .Select(p => (p, facts: Facts(c, "person", p.Id, p.Name, p.LastTouchedAt)))
            .ToList();

        // By involvement — threads first, then gathered artifacts.
        var byInvolvement = facts
            .Where(x => x.facts.Threads.Count > 0)
            .OrderByDescending(x => x.facts.Threads.Count)
            .ThenByDescending(x => x.facts.ArtifactIds.Count)
            .Take(8)
            .ToList();

        // Only people touched within the last 60 days count. Those never touched are left out.
        var recent = facts
            .Where(x => x.p.LastTouchedAt is { } l && l > now.AddDays(-60))
            .OrderByDescending(x => x.p.LastTouchedAt)
            .Take(6)
            .ToList();

        // Quiet: often mentioned but in no thread, or not touched for a year.
        var quiet = facts
            .Select(x => (x.p, x.facts, note:
                x.facts.Mentioned >= 3 && x.facts.Threads.Count == 0
                    ? $"You mentioned {x.p.Name} {x.facts.Mentioned} times. No thread currently connects them to the knot."
                    : (x.p.LastTouchedAt ?? x.p.CreatedAt) < now.AddDays(-365)
                        ? $"You haven't explored {x.p.Name} since {(x.p.LastTouchedAt ?? x.p.CreatedAt):yyyy}."
                        : ""))
            .Where(x => x.note.Length > 0)
            .Take(6)
            .ToList();

        var gone = facts
            .Where(x => !x.p.Present)
            .OrderBy(x => x.p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var influence = facts
            .Where(x => x.facts.Influence >= 3)
            .OrderByDescending(x => x.facts.Influence)
            .Take(4)
            .ToList();

        // Questions about ids that are not among the listed people, such as the self, are dropped.
        var openQuestions = rows.Questions
            .Where(q => q.AboutKind == "person" && q.Status == "open")
            .GroupBy(q => q.AboutId)
            .Select(g => (person: people.FirstOrDefault(p => p.Id == g.Key), count: g.Count()))
            .Where(x => x.person is not null)
            .Select(x => (x.person!, x.count))
            .ToList();

        return new PeopleView(people.Count, byInvolvement, influence, quiet, openQuestions, gone, recent);
    }

    /// <summary>The places surface: what is known, with counts.</summary>
    public static PlacesView Places(LifeRows rows, DateTimeOffset now)
    {
        var c = Of(rows);

        var places = rows.Places;

        var facts = places.Select(p => (p, facts: Facts(c, "place", p.Id, p.Name, p.LastTouchedAt)))
            .ToList();

        var byStanding = facts
            .Where(x => x.facts.Threads.Count > 0)
            .OrderByDescending(x => x.facts.Threads.Count)
            .ThenByDescending(x => x.facts.Stories)
            .Take(8)
            .ToList();

        var recent = facts
            .Where(x => x.p.LastTouchedAt is { } l && l > now.AddDays(-60))
            .OrderByDescending(x => x.p.LastTouchedAt)
            .Take(6)
            .ToList();

        var quiet = facts
            .Where(x => x.facts.Mentioned >= 3 && x.facts.Stories <= 1)
            .OrderByDescending(x => x.facts.Mentioned)
            .Take(6)
            .ToList();

        // Closed places without a start year sort last.
        var closed = facts.Where(x => !x.p.StillExists)
            .OrderBy(x => x.p.FromYear ?? 9999)
            .ToList();

        // Places never touched sort first, because a null LastTouchedAt orders before any instant.
        var untouched = places
            .Where(p => (p.LastTouchedAt ?? p.CreatedAt) < now.AddDays(-365))
            .OrderBy(p => p.LastTouchedAt)
            .Take(4)
            .ToList();

        var timeline = places
            .Where(p => p.FromYear is not null)
            .OrderBy(p => p.FromYear)
            .ThenBy(p => p.ToYear)
            .ToList();

        return new PlacesView(places.Count, byStanding, timeline, quiet, closed, untouched, recent);
    }

    /// <summary>One person in full: what they were to you, found in the life.</summary>
    public static PersonView? Person(LifeRows rows, Guid id)
    {
        var p = rows.People.FirstOrDefault(x => x.Id == id);
        // An unknown id yields null rather than an empty view.
        if (p is null) return null;

        var c = Of(rows);
        var facts = Facts(c, "person", id, p.Name, p.LastTouchedAt);

        // Longest writing first, then the earliest year.
        var artifacts = facts.ArtifactIds
            .Select(a => c.Artifacts[a])
            .OrderByDescending(a => a.Body?.Length ?? 0)
            .ThenBy(a => a.Year ?? 9999)
            .ToList();

        // Questions about this person that are not yet answered.
        var questions = rows.Questions
            .Where(q => q.AboutKind == "person" && q.AboutId == id
                && q.Status != "answered")
            .OrderBy(q => q.CreatedAt)
            .ToList();

        // This list holds every acknowledged thread whose state is in the knot, not only this
        // person's.
        var threads = c.Threads.Values
            .Where(t => Lifecycle.InKnot(t.State))
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Parents and children, followed up to six generations each way.
        var people = rows.People.ToDictionary(x => x.Id);
        var family = c.Links.Where(l => l.Kind == "parent-of"
            && l.FromKind == "person" && l.ToKind == "person").ToList();
        var up = new List<PersonRow>();
        var cur = id;
        for (var i = 0; i < 6; i++)
        {
            // Only the first parent link found is followed, so one line of ancestry is traced, not
            // a tree. The loop stops at a missing link or an unknown person. It also stops when a
            // person is already in the list, which ends cycles. Six steps is the cap.
            var link = family.FirstOrDefault(l => l.ToId == cur);
            if (link is null || !people.TryGetValue(link.FromId, out var parent)
                || up.Any(x => x.Id == parent.Id)) break;
            // Inserting at the front keeps the eldest ancestor first, so the lineage reads from
            // oldest to youngest.
            up.Insert(0, parent);
            cur = parent.Id;
        }
        var down = new List<PersonRow>();
        cur = id;
        for (var i = 0; i < 6; i++)
        {
            // Only the first child link found is followed, with the same stopping rules and
            // six-step cap as the climb upward.
            var link = family.FirstOrDefault(l => l.FromId == cur);
            if (link is null || !people.TryGetValue(link.ToId, out var child)
                || down.Any(x => x.Id == child.Id)) break;
            down.Add(child);
            cur = child.Id;
        }
        // The order is ancestors from eldest down, then this person, then descendants in order of
        // descent.
        var lineage = up.Append(p).Concat(down).ToList();

        // Threads shared along the lineage, most shared first.
        var sharedThreads = lineage.Count < 2
            ? []
            : lineage
                .Select(x => Facts(c, "person", x.Id, x.Name, x.LastTouchedAt)
                    .Threads.Select(t => t.Title).ToHashSet())
                .SelectMany(s => s)
                .GroupBy(n => n)
                .Where(g => g.Count() >= Math.Min(3, lineage.Count))
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .Take(3)
                .ToList();

        // Each relation is labelled from this person's side. A parent-of link from them makes the
        // other person a child.
        var relatives = family
            .Where(l => l.FromId == id && people.ContainsKey(l.ToId))
            .Select(l => (people[l.ToId], "child"))
            .Concat(family
                .Where(l => l.ToId == id && people.ContainsKey(l.FromId))
                .Select(l => (people[l.FromId], "parent")))
            .ToList();

        return new PersonView(p, facts, artifacts, questions, lineage, sharedThreads, threads, relatives);
    }

    /// <summary>A friendly "x ago" from an instant.</summary>
    public static string Ago(DateTimeOffset? at, DateTimeOffset now)
    {
        if (at is not { } t) return "never";
        var days = (now - t).TotalDays;
        // Worked numbers: 800 days gives (int)(800 / 365.25) = 2, so "2 years ago". 100 days gives
        // (int)(100 / 30.4) = 3, so "3 months ago". Anything from 365 up to 730 days reads "a year
        // ago". Under 2 days, including instants in the future where days is negative, reads
        // "recently".
        return days >= 730 ? $"{(int)(days / 365.25)} years ago"
            : days >= 365 ? "a year ago"
            : days >= 60 ? $"{(int)(days / 30.4)} months ago"
            : days >= 2 ? $"{(int)days} days ago"
            : "recently";
    }

    /// <summary>One place in full: its facts, the artifacts tagged with it, the people tagged alongside, and the places that began just before and from the same year on.</summary>
    public static PlaceView? Place(LifeRows rows, Guid id)
    {
        var p = rows.Places.FirstOrDefault(x => x.Id == id);
        if (p is null) return null;

        var c = Of(rows);
        var facts = Facts(c, "place", id, p.Name, p.LastTouchedAt);

        // The score is links from the artifact times ten, plus body length divided by 200 in whole
        // steps. For example, 2 links and a 450-character body give 2*10 + 450/200 = 20 + 2 = 22.
        // The count covers every accepted link from the artifact, including its tag to this place.
        var artifacts = facts.ArtifactIds
            .Select(a => c.Artifacts[a])
            .OrderByDescending(a => c.Links.Count(l => l.FromKind == "artifact"
                && l.FromId == a.Id) * 10 + (a.Body?.Length ?? 0) / 200)
            .ToList();

        var personIds = c.Links
            .Where(l => l.FromKind == "artifact"
                && facts.ArtifactIds.Contains(l.FromId) && l.ToKind == "person")
            .Select(l => l.ToId).ToHashSet();
        var people = rows.People
            .Where(x => personIds.Contains(x.Id) && !x.IsSelf)
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        IReadOnlyList<PlaceRow> neighbours = [];
        IReadOnlyList<PlaceRow> sameEra = [];
        if (p.FromYear is { } from)
        {
            var candidates = rows.Places.Where(x => x.FromYear is not null && x.Id != id).ToList();
            // These are the two closest places that began strictly earlier. They are taken nearest
            // first, then reversed to run forward in time. For example, with from = 2000 and
            // candidates 1990, 1995 and 1998, the result is 1995, 1998.
            neighbours = candidates
                .Where(x => x.FromYear < from)
                .OrderByDescending(x => x.FromYear)
                .Take(2)
                .Reverse()
                .ToList();
            // A place that began in the same year as this one counts here, not as a neighbour.
            sameEra = candidates
                .Where(x => x.FromYear >= from)
                .OrderBy(x => x.FromYear)
                .Take(2)
                .ToList();
        }

        return new PlaceView(p, facts, artifacts, people, neighbours, sameEra);
    }

    /// <summary>The prompts offered for recalling a place.</summary>
    public static readonly string[] Recall =
    [
        "What did the place look like?",
        "What did people complain about?",
        "What did everyone love?",
        "What happened there that changed you?",
        "What happened there that nobody else remembers?",
    ];

    /// <summary>"2003–2006", "2003", or the interval as told — what the life says, inferring nothing.</summary>
    public static string Years(PlaceRow p, HolderFacts f)
    {
        // A stored label always wins over years taken from artifacts.
        if (p.YearsLabel is { } label) return label;

        if (f.FirstYear is not { } first) return "Not said";

        // Worked numbers: first 2003 and last 2006 give "2003–2006". When first and last are
        // equal, or there is no last, it gives "2003".
        return f.LastYear is { } last && last != first ? $"{first}–{last}" : $"{first}";
    }
}
