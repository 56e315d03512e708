/*
 * Builds the end-of-day summary. ClosingRules.Read scans the person's rows for anything dated
 * within the last twelve hours before now. It packs what it finds into a ClosingView, whose Said
 * and Clearer properties turn it into sentences. Touched threads are ordered by their earliest
 * time today and at most three are named; for example, three names give "Today you worked on A, B
 * and C.". Nothing is true only when no row of any kind moved in the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelnevik.Domain;

/// <summary>What today touched, said back to the person who made it.</summary>
public sealed record ClosingView(
    bool Nothing,
    IReadOnlyList<string> Worked,
    IReadOnlyList<string> ConnectedTo,
    bool Recovered,
    bool Pulled)
{
    /// <summary>The one true sentence. It never counts, and never arrives alone.</summary>
    public string? Said =>
        Nothing
            ? ClosingRules.Quiet
            : Worked.Count switch
            {
                0 => Recovered ? "We pulled on one loose thread today." : "Something was kept today.",
                1 => Recovered ? $"Today we recovered part of your {Worked[0]} thread."
                  : Pulled ? $"Today you pulled {Worked[0]} into your knot."
                  : $"Today you worked on {Worked[0]}.",
                _ =>
                    (Recovered ? "We pulled on a few loose threads today: " : "Today you worked on ")
                        + string.Join(", ", Worked.Take(Worked.Count - 1))
                        + " and " + Worked[^1] + ".",
            };

    /// <summary>
    /// Null on a quiet day, so this line only ever follows a sentence about work done.
    /// </summary>
    public string? Clearer => Nothing ? null : ClosingRules.Clearer;
}

/// <summary>Today, read back to the person who made it. Read only.</summary>
public static class ClosingRules
{
    /// <summary>How far back today reaches.</summary>
    public static readonly TimeSpan Day = TimeSpan.FromHours(12);

    public const string Heading = "Closing for today";
    public const string Quiet = "A quiet day. The knot is still here, exactly as you left it.";
    public const string ConnectedLead = "It appears connected to:";
    public const string Clearer = "The knot is becoming clearer.";
    public const string BackToKnot = "Back to your knot";

    /// <summary>
    /// Collects thread touches first. It then adds the threads reached from today's gathered items,
    /// and finally decides whether anything at all moved.
    /// </summary>
    public static ClosingView Read(LifeRows rows, DateTimeOffset now)
    {
        // The window includes both ends, so a row stamped exactly twelve hours ago counts. Future
        // times and null times never count.
        var since = now - Day;
        bool Recent(DateTimeOffset? at) => at is { } was && was >= since && was <= now;

        // A thread is one the person touched today: started it, worked it, or pulled it.
        var touched = new Dictionary<Guid, DateTimeOffset>();
        // Keeps the earliest in-window time for each id. A thread created at 09:00 and worked at
        // 14:00 is ordered by 09:00.
        void Touch(Guid id, DateTimeOffset? at)
        {
            if (Recent(at)
                && (!touched.TryGetValue(id, out var was) || at!.Value < was))
            {
                touched[id] = at!.Value;
            }
        }

        // Each of the four timestamps on a thread is offered to Touch, and the earliest recent one
        // wins.
        foreach (var t in rows.Threads)
        {
            Touch(t.Id, t.LastActivityAt);
            Touch(t.Id, t.LastWorkedAt);
            Touch(t.Id, t.PulledAt);
            Touch(t.Id, t.CreatedAt);
        }

        var gathered = rows.Gathered.Where(a => Recent(a.CreatedAt)).ToList();
        var gatheredIds = gathered.Select(a => a.Id).ToHashSet();

        // What today gathered, drawn into the thread it grew.
        foreach (var link in rows.Links.Where(l =>
            l.FromKind == "artifact" && l.ToKind == "thread" && gatheredIds.Contains(l.FromId)))
        {
            // Takes the gathered item's own time. A link to an id that is not among the threads is
            // still touched here, but it is dropped at the ordering step below.
            Touch(link.ToId, gathered.First(a => a.Id == link.FromId).CreatedAt);
        }

        // ToDictionary throws if two threads share an id.
        var names = rows.Threads.ToDictionary(t => t.Id, t => t.Name);
        // Orders threads by their earliest touch today and drops ids with no thread row, so
        // names[id] below always succeeds.
        var threadIds = touched.OrderBy(x => x.Value).Where(x => names.ContainsKey(x.Key))
                        .Select(x => x.Key).ToList();

        // What today put a thread where it belongs: an accepted link between two threads.
        var ties = rows.Links
            .Where(l => l.Status == "accepted" && l.FromKind == "thread" && l.ToKind == "thread"
                && (threadIds.Contains(l.FromId) || threadIds.Contains(l.ToId)))
            .Select(l => threadIds.Contains(l.FromId) ? l.ToId : l.FromId)
            .Where(id => !threadIds.Contains(id) && names.ContainsKey(id))
            .Distinct()
            .Select(id => names[id])
            .OrderBy(n => n)
            .Take(4)
            .ToList();

        // Only the first three threads in touch order are named.
        var worked = threadIds.Select(id => names[id]).Take(3).ToList();
        var recovered = gathered.Any(a => a.Kind == "memory");
        // Looks at every thread's PulledAt directly, not only the named ones.
        var pulled = rows.Threads.Any(t => Recent(t.PulledAt));

        // Writing, other people, places, questions and lessons count as movement even when no
        // thread was touched. The person's own row is left out.
        var moved =
            threadIds.Count > 0
            || gathered.Count > 0
            || rows.Writing.Any(w => Recent(w.At))
            || rows.People.Any(p => !p.IsSelf && (Recent(p.CreatedAt) || Recent(p.LastTouchedAt)))
            || rows.Places.Any(p => Recent(p.CreatedAt) || Recent(p.LastTouchedAt))
            || rows.Questions.Any(q => Recent(q.CreatedAt))
            || rows.LessonsOrNone.Any(l => Recent(l.CreatedAt));

        // Worked can be empty while Nothing is false. With only writing today, Said reads
        // "Something was kept today.".
        return new ClosingView(
            !moved,
            worked,
            ties,
            recovered,
            pulled);
    }
}
