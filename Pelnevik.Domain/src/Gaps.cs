using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelnevik.Domain;

// A Gap is a stretch of years with nothing saved in it; the tool finds the gaps
// by rule.

/// <summary>A run of years with nothing saved in it.</summary>
public sealed record Gap(int From, int To)
{
    /// <summary>
    /// Both ends are included, so 1990 to 1991 is 2 years.
    /// </summary>
    public int Years => To - From + 1;
    public string Label => From == To ? $"{From}" : $"{From} – {To}";
}

/// <summary>
/// Where the Journey has holes, measured from what is actually saved and from the
/// reader's birth year. The first five years of the reader's life are not asked
/// about. The longest gaps come first.
/// </summary>
public static class Gaps
{
    /// <param name="dated">Each saved piece's year span (From..Through; null when undated).</param>
    /// <param name="birthYear">The reader's birth year; gaps are looked for from five years after it.</param>
    /// <param name="thisYear">Gaps are only ever between the reader and now.</param>
    /// <param name="minYears">A hole is only worth naming from two years up.</param>
    public static IReadOnlyList<Gap> Find(
        IEnumerable<(int From, int? Through)> dated, int? birthYear, int thisYear, int minYears = 2)
    {
        var saved = new HashSet<int>();
        foreach (var (From, Through) in dated)
            for (var y = From; y <= (Through ?? From) && y <= thisYear; y++) saved.Add(y);

        // With no birth year and nothing saved there is no start year, and saved.Min() would throw
        // on the empty set.
        if (saved.Count == 0 && birthYear is null) return Array.Empty<Gap>();
        // A known birth year always wins over the earliest saved year, even when things are saved
        // before it.
        var first = birthYear + 5 ?? saved.Min(); // no birth year: start at the earliest thing saved

        var gaps = new List<Gap>();
        int? hole = null;
        for (var y = first; y <= thisYear; y++)
        {
            if (!saved.Contains(y)) { hole ??= y; continue; }
            if (hole is { } from)
            {
                // The hole runs from "from" to the year before the saved one, so its length is y -
                // from. With the default of 2, 1990 to 1991 counts and 1990 alone does not.
                if (y - from >= minYears) gaps.Add(new Gap(from, y - 1)); // a single year is not worth asking about
                hole = null;
            }
        }
        if (hole is { } open && thisYear - open + 1 >= minYears) gaps.Add(new Gap(open, thisYear));
        // Longest first, with ties broken by the earlier start.
        return gaps.OrderByDescending(g => g.Years).ThenBy(g => g.From).ToList();
    }
}
