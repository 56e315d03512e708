using System.Collections.Generic;
using System.Linq;
using System;

namespace Pelnevik.Domain;

/// <summary>Everything the life actually holds about a thread, computed once — the facts the threads
/// view reads, the lifecycle reasons from, the home grid sizes itself by, the following groups, and
/// the detail page counts.</summary>
public sealed partial record ThreadFacts(ThreadRow Thread, int Mentions, int MentionYears, int CoMentioned, int Artifacts,
    int Stories, int Connections, int Lessons, int Steps, int People, int? FirstYear, int? LastYear,
    IReadOnlyList<int> Years);

/// <summary>Derives <see cref="ThreadFacts"/> from the rows of a life. Pure.</summary>
public static class LifeFacts
{
    /// <summary>Every thread in the life, with what it holds and when it reappears.</summary>
    public static IReadOnlyList<ThreadFacts> Of(LifeRows rows)
    {
        var mentions = rows.MentionsOrNone;
        var live = rows.Links.Where(l => l.Status == "accepted").ToList();
        var gathered = rows.Gathered.ToDictionary(a => a.Id);

        // The threads mentioned in each source.
        var bySource = mentions.GroupBy(m => m.Source).ToDictionary(g => g.Key,
            g => g.Select(m => m.Thread).Distinct().ToList());

        var result = new List<ThreadFacts>();
        foreach (var t in rows.Threads)
        {
            // Every mention of this thread, duplicates kept, so a thread mentioned twice in one
            // source counts two toward Mentions.
            var own = mentions.Where(m => m.Thread == t.Id).ToList();
            // A mention's own Year wins over the year it was written; two mentions in one year
            // give one entry, so MentionYears never exceeds Mentions.
            var years = own.Select(m => m.Year ?? m.At.Year).Distinct().OrderBy(y => y).ToList();

            // Other threads mentioned in the same sources as this one.
            var coMentioned = own.SelectMany(m => bySource[m.Source]).Where(id => id != t.Id).Distinct().Count();
            // Only accepted links from artifacts count, and an id with no gathered row is dropped,
            // so the gathered[id] lookups below cannot miss.
            var artifactIds = live.Where(l => l.FromKind == "artifact" && l.ToKind == "thread" && l.ToId == t.Id)
                .Select(l => l.FromId).Distinct().Where(gathered.ContainsKey).ToList();
            // Missing years are skipped; an artifact from 1990 to 1995 with a thread begun in 1988
            // gives FirstYear 1988 and LastYear 1995.
            var spans = artifactIds.Select(id => gathered[id])
                .SelectMany(a => new[] { a.Year, a.YearEnd }).OfType<int>().ToList();
            if (t.BeganYear is { } began) spans.Add(began);

            // Steps comes straight from the thread row; the other counts come from mentions and
            // accepted links.
            result.Add(new ThreadFacts(t, own.Count, years.Count, coMentioned, artifactIds.Count,
                artifactIds.Count(id => gathered[id].Kind is "story" or "memory"),
                live.Count(l => l.FromKind == "thread" && l.ToKind == "thread" &&
                    (l.FromId == t.Id || l.ToId == t.Id)),
                live.Count(l => l.FromKind == "lesson" && l.ToKind == "thread" && l.ToId == t.Id),
                t.Steps,
                live.Where(l => l.FromKind == "person" && l.ToKind == "thread" && l.ToId == t.Id)
                    .Select(l => l.FromId).Distinct().Count(),
                spans.Count == 0 ? null : spans.Min(), spans.Count == 0 ? null : spans.Max(),
                years));
        }
        return result;
    }

    /// <summary>The life's rows with each thread's lifecycle moved where the facts reason it
    /// should. Only real transitions count — a thread already where it belongs is returned as-is.</summary>
    public static LifeRows Refresh(LifeRows rows, DateTimeOffset now)
    {
        // Every thread gets an entry, so the lookups below always find one; only the new state is
        // kept.
        var next = Of(rows).ToDictionary(f => f.Thread.Id, f => Lifecycle.Next(f.Facts, now).Item1);
        // When nothing moves, the same rows instance comes back, so callers can test by reference
        // whether anything changed.
        if (rows.Threads.All(t => next[t.Id] == t.State)) return rows;

        // Only threads that move get a new StateSince; the others keep theirs unchanged.
        return rows with
        {
            Threads = rows.Threads.Select(t => next[t.Id] == t.State
                ? t
                : t with { State = next[t.Id], StateSince = now }).ToList(),
        };
    }
}

public sealed partial record ThreadFacts
{
    /// <summary>What the lifecycle reasons from: the thread's own state and times, with the counts above.</summary>
    public Lifecycle.Facts Facts => new(Thread.State, Thread.Acknowledged, Thread.CreatedAt, Thread.PulledAt,
        Thread.LastWorkedAt, Thread.StateSince, Mentions, MentionYears, CoMentioned, Artifacts, Connections, Lessons,
        FirstYear, LastYear, Thread.EnduredAt is not null);
}
