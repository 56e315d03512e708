/*
 * Builds a star-and-line graph from named threads, their sources, per-source readings and a
 * reconstruction. Compose adds stars in a fixed order: threads, places, people, times, themes,
 * then shared words. Stars are merged by kind and normalized label, and each later star is joined
 * to the thread stars of the sources that mention it. Things supplies the shared words: stems of
 * four or more letters, outside a common-word list and the labels already drawn, found in at least
 * two sources. A star's index is its position in the list, so lines point at stars by insertion
 * order.
 */
using System.Text.RegularExpressions;

namespace Pelnevik.Domain;

public static partial class ExpeditionShapes
{
    /// The most stars of each kind a shape holds.
    public const int MaxPeople = 10;
    public const int MaxPlaces = 10;
    public const int MaxTimes = 4;
    public const int MaxThemes = 4;
    public const int MaxThings = 6;
    public const int MaxThreads = 12;
    /// <summary>
    /// A word must occur in at least this many distinct sources before Things offers it as a thing.
    /// </summary>
    public const int ThingMin = 2;

    /// <summary>
    /// The order of the steps matters. Thread stars must exist before anything can join to them,
    /// and people must be placed before relationships can resolve. The words of every earlier label
    /// are collected into the set that keeps things from repeating them.
    /// </summary>
    public static ExpeditionShape Compose(IReadOnlyList<string> threads,
        IReadOnlyList<ExpeditionSource> sources,
        IReadOnlyDictionary<Guid, SourceReading> readings,
        Reconstruction reconstruction)
    {
        // Maps the key "kind:lowercased trimmed label" to an index in stars; a repeated key
        // returns the first index and keeps the first weight.
        var at = new Dictionary<string, int>(StringComparer.Ordinal);
        var stars = new List<ShapeStar>();
        // Case-insensitive, so a source whose thread is "north" still finds the star for "North".
        var threadStars = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int Star(string kind, string label, int weight)
        {
            // Example: Star("place", " Harbor ", 0) gives key "place:harbor", label "Harbor" and
            // weight 1, because weights are clamped to at least 1.
            var key = kind + ":" + label.Trim().ToLowerInvariant();
            if (at.TryGetValue(key, out var known)) return known;
            at[key] = stars.Count;
            stars.Add(new ShapeStar(key, label.Trim(), kind, Math.Max(1, weight)));
            return stars.Count - 1;
        }

        // A source with no reading contributes nothing, rather than failing the lookup.
        SourceReading Read(ExpeditionSource s)
            => readings.TryGetValue(s.ArtifactId, out var found) ? found : SourceReading.Empty;

        // Each pair is stored smaller index first, so joining 3 to 1 and 1 to 3 yields one line; a
        // star is never joined to itself.
        var lines = new HashSet<(int, int)>();
        void Join(int a, int b)
        {
            if (a != b) lines.Add(a < b ? (a, b) : (b, a));
        }
        void JoinThreadsOf(int star, IEnumerable<ExpeditionSource> named)
        {
            // Threads that got no star are skipped, such as blank names or those past the first
            // twelve.
            foreach (var thread in named.Select(s => s.Thread).Distinct(StringComparer.OrdinalIgnoreCase))
                if (threadStars.TryGetValue(thread, out var t)) Join(star, t);
        }

        // Threads first — placed where they are named, a few, well apart...
        foreach (var name in threads.Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase)
                                    .Take(MaxThreads))
            threadStars[name] = Star("thread", name, sources.Count(s => s.Thread.Equals(name, StringComparison.OrdinalIgnoreCase)));

        // ...then the rest, each connected to the threads that named it: by reading,
        // by thread, by the words it shares with a source another thread holds.
        void Figures(IReadOnlyList<KeyFigure> figures, string kind, int most, Func<SourceReading, IReadOnlyList<Found>> pick)
        {
            // A null list counts as empty. The figures with the most sources come first, ties go
            // by name, and at most the given number are kept.
            foreach (var f in (figures ?? Array.Empty<KeyFigure>()).OrderByDescending(f => f.Sources).ThenBy(f => f.Name).Take(most))
            {
                var star = Star(kind, f.Name, f.Sources);
                // A figure is linked through the readings that name it, ignoring case. Only when
                // no reading names it does it fall back to the first source on its own thread id.
                var named = sources.Where(s => pick(Read(s)).Any(x => x.Name.Equals(f.Name, StringComparison.OrdinalIgnoreCase))).ToList();
                if (named.Count > 0) JoinThreadsOf(star, named);
                else if (f.ThreadId is Guid tid)
                {
                    var home = sources.FirstOrDefault(s => s.ThreadId == tid);
                    if (home is not null) JoinThreadsOf(star, [home]);
                }
            }
        }
        int? PersonStar(string name)
        {
            // A relationship end may name a thread rather than a person; if it resolves to
            // neither, the relationship draws no line.
            if (at.TryGetValue("person:" + name.Trim().ToLowerInvariant(), out var star)) return star;
            return threadStars.TryGetValue(name, out var asThread) ? asThread : null;
        }

        // Places are placed before people, so a place and a person with the same name stay
        // separate stars, because the kind is part of the key.
        Figures(reconstruction?.Places, "place", MaxPlaces, r => r.Places);
        Figures(reconstruction?.People, "person", MaxPeople, r => r.People);
        foreach (var rel in reconstruction?.Relationships ?? [])
            if (PersonStar(rel.A) is int a && PersonStar(rel.B) is int b) Join(a, b);

        // ...when the time rang: a thread's star reaches out to the times it carries
        foreach (var period in (reconstruction?.Periods ?? [])
                 .Select(p => (Period: p, At: (reconstruction?.Timeline ?? []).Where(t => t.Year >= p.From && t.Year <= p.To).ToList()))
                 .OrderByDescending(x => x.At.Count).ThenBy(x => x.Period.From).Take(MaxTimes))
        {
            // Weight is the count of timeline entries whose year lies inside the period,
            // inclusive. Example: From 1950, To 1959 with entries 1950, 1955 and 1962 gives weight
            // 2.
            var star = Star("time", period.Period.Name, period.At.Count);
            // The period is joined only to threads that have an entry inside it, not to every
            // thread.
            foreach (var thread in period.At.Select(t => t.Thread).Distinct(StringComparer.OrdinalIgnoreCase))
                if (threadStars.TryGetValue(thread, out var t)) Join(star, t);
        }

        // ...and the words that keep coming back, across all of them
        foreach (var theme in sources.SelectMany(s => Read(s).Themes.Distinct(StringComparer.OrdinalIgnoreCase))
                 .GroupBy(t => t, StringComparer.OrdinalIgnoreCase)
                 .Where(g => g.Count() >= 2)
                 .OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
                 .Take(MaxThemes))
        {
            // Each source counts a theme once. A theme needs at least two sources, and the top
            // four by count, then name, are kept. The weight is the number of sources, and the
            // label takes the casing of its first occurrence.
            var star = Star("theme", theme.Key, theme.Count());
            JoinThreadsOf(star, sources.Where(s => Read(s).Themes.Contains(theme.Key, StringComparer.OrdinalIgnoreCase)));
        }

        // ...and the vocabulary of the sources themselves: the words each keeps coming
        // back to, common across them, brought down to where its groups already are
        var taken = stars.Where(s => s.Kind != "thread").SelectMany(s => Words(s.Label)).Select(w => w.ToLowerInvariant())
                         .SelectMany(w => new[] { w, Stem(w) })
                         .ToHashSet(StringComparer.Ordinal);
        // The taken set holds every non-thread label word and its stem, so a place such as "Boats"
        // keeps "boat" from becoming a thing too.
        foreach (var thing in Things(sources, taken).Take(MaxThings))
        {
            // The weight is the number of distinct sources that use the word; the word is joined
            // to each of their threads.
            var star = Star("thing", thing.Label, thing.Named.Count);
            JoinThreadsOf(star, thing.Named);
        }

        // Sorting the lines by both ends gives the same output for the same input, whatever order
        // the set held them in.
        return new ExpeditionShape(
            stars,
            lines.OrderBy(l => l.Item1).ThenBy(l => l.Item2).Select(l => new ShapeLine(l.Item1, l.Item2)).ToList());
    }

    /// <summary>
    /// Compared ordinally against lowercased words. The entries include contractions because Words
    /// keeps inner apostrophes.
    /// </summary>
    static readonly HashSet<string> Common = new(StringComparer.Ordinal)
    {
        "about","above","after","again","against","almost","along","also","always","among","another",
        "anyone","anything","around","away","back","because","been","before","behind","being","below",
        "best","better","between","both","bring","brought","came","can't","come","comes","coming",
        "could","couldn't","didn't","does","doesn't","doing","done","don't","down","during","each",
        "early","either","else","enough","even","ever","every","everyone","everything","first","found",
        "from","gave","give","goes","going","gone","good","great","half","have","having","he's","hers",
        "herself","here","himself","into","it's","itself","just","keep","kept","kind","knew","know",
        "known","last","late","later","least","left","less","like","little","long","look","looked",
        "made","make","many","maybe","might","more","most","much","must","myself","near","never","next",
        "nothing","once","only","onto","other","others","ours","over","part","past","perhaps","place",
        "quite","rather","really","remember","remembered","right","said","same","saying","says","seem",
        "seemed","seen","she's","should","show","since","some","someone","something","sometimes","soon",
        "still","such","sure","take","taken","tell","than","that","that's","their","theirs","them",
        "themselves","then","there","there's","these","they","they're","thing","things","think","this",
        "those","though","thought","through","time","times","today","together","told","took","toward",
        "towards","under","until","upon","used","very","want","wanted","wasn't","we're","well","went",
        "were","weren't","what","when","where","whether","which","while","whole","whom","whose","will",
        "with","within","without","won't","would","wouldn't","year","years","your","yours","yourself",
        "photo","photos","picture","pictures","memory","memories","story","stories","thread","threads",
        "note","notes","day","days","week","weeks","month","months","summer","winter","spring","fall",
        "autumn","morning","evening","night","every","used","still","here","today","january","february",
        "march","april","june","july","august","september","october","november","december","monday",
        "tuesday","wednesday","thursday","friday","saturday","sunday","the","and","with","were","people",
        "person","wrote","write","writes","written","sent","send","read","carried","called","asked",
        "helped","lived","moved","started","began","stayed","walked","talked","loved","liked","tried",
        "worked","grew","sold","bought","took"
    };

    /// Words the sources share, besides the ones the view already draws — and where
    /// each still lives. Common words are left out, and plurals fold together.
    public static IEnumerable<(string Label, IReadOnlyList<ExpeditionSource> Named)> Things(
        IReadOnlyList<ExpeditionSource> sources, IReadOnlySet<string> taken)
    {
        // Keyed by stem. The forms entry counts each spelling's occurrences, and the from entry
        // lists each source that used the stem, once.
        var candidates = new Dictionary<string, (Dictionary<string, int> forms, List<ExpeditionSource> from)>(StringComparer.Ordinal);
        foreach (var source in sources)
        {
            // Stops a source that repeats a word from counting as several sources.
            var credited = new HashSet<string>(StringComparer.Ordinal);
            foreach (var raw in Words(source.Words))
            {
                var word = raw.ToLowerInvariant();
                // Both the word and its stem are checked, so "boats" is dropped when "boat" is
                // taken, and the reverse.
                if (word.Length < 4 || Common.Contains(word) || taken.Contains(word)) continue;
                var stem = Stem(word);
                if (Common.Contains(stem) || taken.Contains(stem)) continue;
                if (!candidates.TryGetValue(stem, out var c))
                    candidates[stem] = c = (new Dictionary<string, int>(), []);
                c.forms[word] = c.forms.GetValueOrDefault(word) + 1;
                if (credited.Add(stem)) c.from.Add(source);
            }
        }
        // Evaluated lazily; Compose takes only the first six, ordered by source count and then by
        // stem.
        return candidates.Where(x => x.Value.from.Count >= ThingMin)
            .OrderByDescending(x => x.Value.from.Count).ThenBy(x => x.Key, StringComparer.Ordinal)
            .Select(x =>
            {
                // The most frequent spelling is shown, ties go to the longer spelling, and the
                // first letter is capitalized. Example: "boats" three times and "boat" once gives
                // "Boats".
                var form = x.Value.forms.OrderByDescending(f => f.Value).ThenByDescending(f => f.Key.Length).ThenBy(f => f.Key, StringComparer.Ordinal).First().Key;
                return (char.ToUpperInvariant(form[0]) + form[1..], (IReadOnlyList<ExpeditionSource>)x.Value.from);
            });
    }

    static string Stem(string word)
    {
        // Plurals fold as follows: "berries" becomes "berry", "heroes" becomes "hero", "churches"
        // becomes "church" and "boats" becomes "boat". "Glass", "bonus" and "basis" keep their
        // endings.
        if (word.EndsWith("ies") && word.Length > 5) return word[..^3] + "y";
        if (word.EndsWith("oes") && word.Length > 5) return word[..^2];
        if (word.EndsWith("ses") || word.EndsWith("xes") || word.EndsWith("ches") || word.EndsWith("shes")) return word[..^2];
        if (word.EndsWith('s') && !word.EndsWith("ss") && !word.EndsWith("us") && !word.EndsWith("is") && word.Length > 4) return word[..^1];
        return word;
    }

    /// <summary>
    /// Null or blank text yields no words. Apostrophes at the ends are trimmed, so "Anna's boat'"
    /// gives "Anna's" and "boat".
    /// </summary>
    static IEnumerable<string> Words(string text)
        => string.IsNullOrWhiteSpace(text) ? [] : WordPattern().Matches(text).Select(m => m.Value.Trim('\''));

    /// <summary>
    /// A word starts with a letter and continues with letters or apostrophes, so digits and hyphens
    /// split words.
    /// </summary>
    [GeneratedRegex(@"[\p{L}][\p{L}']*")]
    private static partial Regex WordPattern();

    /// <summary>
    /// Uses the same case-insensitive ordinal rule that thread lookups use.
    /// </summary>
    internal static bool SameName(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);
}
