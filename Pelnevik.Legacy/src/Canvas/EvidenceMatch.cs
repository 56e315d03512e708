using System.Text.RegularExpressions;

namespace Pelnevik.Legacy.Canvas;

/// <summary>
/// Matching evidence to an Expedition: Expedition names and words →
/// tins, by matching on words. Recall over precision, because a tin you don't
/// reach won't answer the question. Pure — the screen supplies everything.
/// </summary>
public static class EvidenceMatch
{
    /// <summary>
    /// Words lower-cases before this lookup. The comparer only matters for direct callers.
    /// </summary>
    private static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "with", "that", "this", "what", "who", "why", "how", "when",
        "where", "did", "does", "was", "were", "are", "is", "my", "our", "their", "his",
        "her", "its", "from", "into", "about", "come", "came", "came", "have", "had",
        "has", "they", "them", "you", "your", "can", "could", "would", "should", "will",
        "there", "here", "over", "after", "before", "back", "looking", "mean", "meant",
    };

    /// <summary>Lower-cased words with a light stemmer. Stop words dropped.</summary>
    public static IReadOnlyList<string> Words(string text)
        => Regex.Split(text ?? "", @"[^\p{L}\p{N}']+")
            .Select(w => w.Trim('\'').ToLowerInvariant())
            .Select(w => w.EndsWith("'s") ? w[..^2] : w)
            .Where(w => w.Length >= 3 && !Stop.Contains(w))
            .Select(Stem)
            .Distinct()
            .ToList();

    /// <summary>tomatoes → tomato, places → place, churches → church.</summary>
    public static string Stem(string word)
    {
        // The length guards keep short words intact: "ties" skips this rule and becomes "tie"
        // below.
        if (word.EndsWith("ies") && word.Length > 4)
            return word[..^3] + "y";
        if (word.EndsWith("oes") && word.Length > 4)
            return word[..^2];
        // A word ending in "ss" keeps its s ("class"). Three-letter words are left as they are
        // ("bus").
        if (word.EndsWith('s') && !word.EndsWith("ss") && word.Length > 3)
            return word[..^1];
        return word;
    }

    /// <summary>
    /// Stars relevant to a purpose and subject: the words both share with what
    /// lives in the sky.
    /// </summary>
    public static IReadOnlyList<(Star Star, IReadOnlyList<string> Shared)> Find(
        Sky sky, string purpose, string subject)
    {
        // Purpose and subject are pooled into one set. If only stop words or short words remain,
        // nothing matches.
        var wanted = Words(purpose + " " + subject).ToHashSet();
        if (wanted.Count == 0)
            return [];

        // Rank by the number of shared words, then threads before others, then by name. Only the
        // top 24 are returned.
        return sky.Stars
            .Select(s => (star: s, shared: (IReadOnlyList<string>)Words(s.Name + " " + s.Detail)
                .Where(wanted.Contains).ToList()))
            .Where(x => x.shared.Count > 0)
            .OrderByDescending(x => x.shared.Count)
            .ThenBy(x => x.star.Kind == "thread" ? 0 : 1)   // threads first: the thinking
            .ThenBy(x => x.star.Name)
            .Take(24)
            .ToList<(Star, IReadOnlyList<string>)>();
    }
}
