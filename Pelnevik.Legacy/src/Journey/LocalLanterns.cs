using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Journey;

/// Holding the light. One seam, the way every record is reached on
/// these devices. The same rule the server keeps, so the same answer
/// arrives whichever way the light went.
public static class LocalLanterns
{
    /// Spend lanterns from the held stack, recording them against the
    /// thread given. `e.Count == null` spends everything held; too many
    /// spend nothing. The Given map keeps one summed entry per thread
    /// until an expedition carries it. Pure: every lift re-derives its
    /// answer from the same log, which is the whole rebase.
    public static (LegacyLanternLog Log, bool Ok, string Said) Light(
        LegacyLanternLog log, LegacyEdit e, DateTimeOffset now)
    {
        // Both a missing thread id and an id absent from Shared end here, so a change for a thread
        // that has since been unshared fails instead of spending.
        if (e.Thread is not { } id
            || log.Shared.FirstOrDefault(s => s.Id == id) is not { } t)
            return (log, false, "That thread is not shared with you.");

        // An explicit count above Held spends nothing; a null count goes on to HowMany, which
        // settles what "everything held" means.
        if (e.Count is { } n && n > log.Held)
            return (log, false, LanternRules.NotEnough(log.Held));

        if (LanternRules.HowMany(e.Count, log.Held) is not { } count)
            return (log, false, LanternRules.NotEnough(log.Held));

        // Only the entry with no Expedition is merged into; entries already carried by an
        // expedition stay as they are, so at most one open entry per thread exists.
        var was = log.Given.FirstOrDefault(
            g => g.Thread == id && g.Expedition is null);
        // The new open entry holds the old open total plus this spend, for example 3 already given
        // plus 2 now gives one entry of 5.
        var given = new LegacyLanternGiven(
            id, t.Name, t.Owner, (was?.Lanterns ?? 0) + count,
            LanternRules.CleanNote(e.Body), now, null, LanternImpact.None);

        // The merged entry goes first and the old open entry is dropped by reference, so the
        // summed entry is never counted twice.
        var next = log with
        {
            Held = log.Held - count,
            Given = new[] { given }.Concat(log.Given.Where(g => g != was)).ToList(),
        };
        return (next, true, LanternRules.Added(t.Name, count));
    }

    /// Re-derive what was given, against a fresh pull. The shared log is
    /// the truth the sync brings home; our own lights waiting are kept in
    /// the order they were made, so the same answer comes out the same way
    /// however many times it is asked.
    public static LegacyLanternLog Rebase(
        LegacyLanternLog log, IEnumerable<(LegacyChange Change, DateTimeOffset At)> waiting)
    {
        foreach (var (change, at) in waiting)
            if (change.Kind == "light" && change.Edit is { } e)
            {
                // A failed light is skipped without stopping the replay, so later changes still
                // apply against the log as it stands.
                var (next, ok, _) = Light(log, e, at);
                if (ok) log = next;
            }
        return log;
    }
}
