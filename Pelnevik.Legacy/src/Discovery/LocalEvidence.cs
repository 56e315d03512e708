/*
 * Maps each person, place and thread id of a journey to the indexed files whose path or title
 * mention its name. Trimmed names under three characters are skipped. Ids with no matching file
 * are left out of the result.
 */
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Sources;
using System.Text.RegularExpressions;

namespace Pelnevik.Legacy.Discovery;

/// <summary>
///     Finds which files hold a Journey’s names, with relations: what each person or place appears in.
/// </summary>
public static class LocalEvidence
{
    public static IReadOnlyDictionary<Guid, IReadOnlyList<IndexedFile>> For(
        LegacyJourney journey,
        IReadOnlyList<IndexedFile> files)
    {
        var names = journey.People.Concat(journey.Places).Select(e => (e.Id, e.Name))
            .Concat(journey.Threads.Select(t => (t.Id, t.Name)))
            .Where(n => n.Name.Trim().Length >= 3)
            .Select(n => (n.Id,
                new Regex("(?<![\\p{L}\\p{N}])" + Regex.Escape(n.Name.Trim()) + "(?![\\p{L}\\p{N}])",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))).ToList();

        var found = new Dictionary<Guid, IReadOnlyList<IndexedFile>>();
        foreach (var (id, pattern) in names)
        {
            var hits = files.Where(f => pattern.IsMatch(f.Path) || f.Title is not null && pattern.IsMatch(f.Title))
                .ToList();
            if (hits.Count > 0)
            {
                // A repeated id overwrites its earlier hits.
                found[id] = hits;
            }
        }

        return found;
    }
}
