using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Journey;

/// <summary>
/// When a review keeps an Expedition's fresh reading of a journey.
/// Nothing about the journey itself is at issue: headline, holders and
/// principles stay. Only the reading it carries.
/// What comes back from the Expedition is weighed here, and the result
/// says plainly what it was worth.
/// </summary>
public static class LocalLookAgain
{
    public static bool Is(string kind) => kind is "look-again";

    public sealed record Done(LegacyCare Care, bool Ok, string Said);

    public static Done Apply(LegacyCare care, LegacyChange change, DateTimeOffset at)
    {
        if (change.Expedition is not { } id)
            return new Done(care, false, "That journey is not here.");
        var j = care.Journeys.FirstOrDefault(j => j.Id == id);
        if (j == null) return new Done(care, false, "That journey is not here.");

        var lookAgain = change.Edit?.LookAgain;
        // A reconstruction that does not parse rejects the whole change; no source is touched.
        if (lookAgain == null || Reconstruction.Parse(lookAgain.Reconstruction) == null)
            return new Done(care, false,
                "What the Expedition read could not be kept. Ask it to look again.");

        // Only the first reading per source counts; later duplicates are dropped rather than
        // failing the dictionary build.
        var readings = lookAgain.Readings.GroupBy(r => r.Source).ToDictionary(g => g.Key, g => g.First());
        var sources = j.Sources.Select(s =>
        {
            // A source with no reading, or whose stored hash differs from the reading's, keeps
            // what it had. A null stored hash accepts any reading.
            if (!readings.TryGetValue(s.Id, out var reading) || (s.Hash != null && s.Hash != reading.Hash))
                return s;
            // The hash is cleared once the reading is taken, so a later look-again is never
            // blocked by it.
            return s with { Reading = reading.Reading, Hash = null };
        }).ToList();

        var next = j with
        {
            Sources = sources,
            Reconstruction = lookAgain.Reconstruction,
            ReconstructedAt = at,
        };
        return new Done(care with
        {
            Journeys = care.Journeys.Select(x => x.Id == id ? next : x).ToList(),
        }, true, LookAgainRules.Read(readings.Count, j.Title));
    }

    /// <summary>
    /// Reviews kept while a later one waited: each waiting look-again is
    /// applied in turn to the whole care, and only those that succeed are kept.
    /// </summary>
    public static LegacyCare Rebase(
        LegacyCare care, IEnumerable<(LegacyChange Change, DateTimeOffset At)> waiting)
    {
        foreach (var (change, at) in waiting)
        {
            if (!Is(change.Kind)) continue;
            // Each change sees the care left by the ones before it, so order matters.
            var done = Apply(care, change, at);
            // A failed change is skipped, not fatal; the care stays as it was and the rest still
            // apply.
            if (done is { Ok: true }) care = done.Care;
        }
        return care;
    }
}
