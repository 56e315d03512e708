using System.Text.RegularExpressions;

namespace Pelnevik.Domain;

/// <summary>
/// Reads a source by its words into what it names (people, places, years, themes) and
/// reconstructs what a set of read sources holds together. Like <see cref="Mentions"/>, this is
/// local, defensible matching: a name is found only where the words say it, and the words it was
/// found in go with it as its evidence.
/// </summary>
public static partial class SourceRules
{
    /// A stretch with nothing dated in it is asked about from this many years up.
    public const int GapYears = 10;

    /// <summary>
    /// A name introduced by who it is: "my grandmother Ann Hale", "their son Tom", "Aunt Mary",
    /// "Captain Cook". The relation is the word that introduced it.
    /// </summary>
    [GeneratedRegex(@"(?:\b(?:[Mm]y|[Oo]ur|[Hh]is|[Hh]er|[Tt]heir)\s+(?<relation>(?:great-)*grand(?:mother|father|son|daughter|ma|pa)|mother|father|mum|mom|dad|brother|sister|aunt|uncle|cousin|wife|husband|son|daughter|nephew|niece|friend),?\s+|\b(?<relation>Aunt|Auntie|Uncle|Grandma|Grandpa|Granny|Nana|Captain|Doctor|Reverend)\s+)(?<name>[A-Z][a-z]+(?:\s+[A-Z][a-z]+){0,2})\b")]
    private static partial Regex PersonSaid();

    /// <summary>
    /// A name that says it is a place: "Mount Cook", "Fort Ross", "Hill Street", "Wesley Church".
    /// </summary>
    [GeneratedRegex(@"\b(?<name>(?:Mount|Lake|Fort|Port|Saint|St\.)\s+[A-Z][a-z]+|(?:[A-Z][a-z]+\s+){1,2}(?:Street|Road|Avenue|Lane|Square|Church|Chapel|School|College|University|Hospital|Station|Farm|Mill|Harbour|Harbor|Bay|River|Island|Valley|Hill|Park|Bridge|County|Parish))\b")]
    private static partial Regex PlaceSaid();

    /// A sentence ends at a full stop, a question or an exclamation mark, or at a line break.
    [GeneratedRegex(@"(?<=[.!?])\s+|[\r\n]+")]
    private static partial Regex SentenceBreak();

    /// <summary>What one source's words name.</summary>
    /// <remarks>
    /// Known names are found wherever the words say them; other names only where the words say
    /// who or what they are. Each name is found once, with the first words it was found in. Only
    /// the words are read, never what is inside a picture or a document, so Inside is false.
    /// </remarks>
    public static SourceReading Read(ExpeditionSource source, IReadOnlyList<string> knownPeople,
        IReadOnlyList<string> knownPlaces, int? thisYear = null)
    {
        string text = source.Words;

        var people = new List<Found>();
        foreach (Match m in PersonSaid().Matches(text))
            Add(people, m.Groups["name"].Value, m.Groups["relation"].Value.ToLowerInvariant(), Mentions.Excerpt(text, m.Index, m.Length));
        foreach (string name in knownPeople)
            if (Mentions.Find(text, name) is [var evidence, ..]) Add(people, name, null, evidence);

        var places = new List<Found>();
        foreach (Match m in PlaceSaid().Matches(text))
            Add(places, m.Groups["name"].Value, null, Mentions.Excerpt(text, m.Index, m.Length));
        foreach (string name in knownPlaces)
            if (Mentions.Find(text, name) is [var evidence, ..]) Add(places, name, null, evidence);

        // Every sentence that names a year is a date; one that also names someone or somewhere
        // found here tells an event of that year.
        var dates = new List<Dated>();
        var events = new List<EventFound>();
        foreach (string sentence in Sentences(text))
        {
            if (Mentions.Years(sentence, thisYear) is not (int year, var end)) continue;
            dates.Add(new Dated(year, end, JournalRules.Span(year, end), sentence));
            if (people.Concat(places).Any(f => Mentions.Find(sentence, f.Name).Count > 0))
                events.Add(new EventFound(sentence, year, sentence));
        }

        // The quote is the body's own first sentence; a title or a date is not a quote.
        return new SourceReading(people, places, dates, events, Mentions.ThemesIn(text),
            Sentences(source.Body ?? "").FirstOrDefault(), false);
    }

    /// <summary>What the read sources hold together, told back.</summary>
    /// <remarks>
    /// A source with no reading counts as naming nothing. Crossings are pairs of thread names.
    /// </remarks>
    public static Reconstruction Reconstruct(string title, IReadOnlyList<ExpeditionSource> sources,
        IReadOnlyDictionary<Guid, SourceReading> readings, IReadOnlyList<string> knownPeople,
        IReadOnlyList<string> knownPlaces, IReadOnlyList<(string A, string B)> crossings, int thisYear)
    {
        SourceReading Reading(ExpeditionSource s) => readings.TryGetValue(s.ArtifactId, out var r) ? r : SourceReading.Empty;

        // The timeline: every dated source, and every event its words tell, once each.
        var timeline = sources
            .SelectMany(s => (s.Year is int y ? [new TimelineEntry(y, s.YearEnd, s.Title, s.Thread)] : Array.Empty<TimelineEntry>())
                .Concat(Reading(s).Events.Where(e => e.Year is not null).Select(e => new TimelineEntry(e.Year!.Value, null, e.Title, s.Thread))))
            .Distinct()
            .OrderBy(t => t.Year).ThenBy(t => t.End ?? t.Year).ThenBy(t => t.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Periods are the decades the timeline falls in, each from its first year to its last.
        var periods = timeline.GroupBy(t => t.Year / 10 * 10).Select(g => new Period(
                $"The {g.Key}s", g.Min(t => t.Year), g.Max(t => t.End ?? t.Year),
                HoldsRules.Count(g.Count(), "moment") + " on the timeline"
                + (g.Select(t => t.Thread).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase).ToList() is { Count: > 0 } threads
                    ? ", on " + string.Join(", ", threads) + "." : ".")))
            .ToList();

        // The sources whose reading names a person or place of that name.
        List<ExpeditionSource> Naming(string name, Func<SourceReading, IReadOnlyList<Found>> pick) =>
            sources.Where(s => pick(Reading(s)).Any(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))).ToList();

        // A key figure is a name any reading found, counted by the sources naming it; the first
        // finding gives its spelling, its evidence and where it came from.
        List<KeyFigure> Figures(Func<SourceReading, IReadOnlyList<Found>> pick, IReadOnlyList<string> known) => sources
            .SelectMany(s => pick(Reading(s)).Select(f => (Source: s, Found: f)))
            .GroupBy(x => x.Found.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => new KeyFigure(
                g.First().Found.Name,
                g.Select(x => x.Found.Relation).FirstOrDefault(r => r is not null),
                Naming(g.Key, pick).Count,
                known.Contains(g.Key, StringComparer.OrdinalIgnoreCase),
                g.First().Source.ThreadId,
                g.First().Source.ArtifactId,
                g.First().Found.Evidence))
            .OrderByDescending(f => f.Sources).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var people = Figures(r => r.People, knownPeople);
        var places = Figures(r => r.Places, knownPlaces);
        var peopleNamed = people.Select(f => Naming(f.Name, r => r.People)).ToList();

        // Threads that cross are connected, and so are two people named together in two or more sources.
        var relationships = crossings.Select(c => new Relationship(c.A, c.B, CrossingRules.OnKnotName(c.A, c.B))).ToList();
        for (int i = 0; i < people.Count; i++)
            for (int j = i + 1; j < people.Count; j++)
            {
                int together = peopleNamed[i].Intersect(peopleNamed[j]).Count();
                if (together >= 2)
                    relationships.Add(new Relationship(people[i].Name, people[j].Name,
                        $"{people[i].Name} and {people[j].Name} are named together in {together} sources"));
            }

        // Evidence gathers together where people or places are named in the same two or more
        // sources: names that share exactly those sources make one cluster.
        var clusters = people.Select((f, i) => (f.Name, Named: peopleNamed[i]))
            .Concat(places.Select(f => (f.Name, Named: Naming(f.Name, r => r.Places))))
            .Where(x => x.Named.Count >= 2)
            .GroupBy(x => string.Join(",", x.Named.Select(s => s.ArtifactId)))
            .Select(g => new Cluster(string.Join(" and ", g.Select(x => x.Name)), g.First().Named.Select(s => s.Title).ToList()))
            .OrderByDescending(c => c.Titles.Count).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Landmarks: the earliest and the latest dated source, and the source naming the most.
        var landmarks = new List<Landmark>();
        var dated = sources.Where(s => s.Year is not null).OrderBy(s => s.Year).ToList();
        if (dated.Count > 0) landmarks.Add(new Landmark(dated[0].Title, dated[0].Year, "The earliest of the sources."));
        if (dated.Count > 1 && dated[^1].Year != dated[0].Year) landmarks.Add(new Landmark(dated[^1].Title, dated[^1].Year, "The latest of the sources."));
        var richest = sources.Select(s => (Source: s, Names: Reading(s).People.Count + Reading(s).Places.Count))
            .OrderByDescending(x => x.Names).FirstOrDefault();
        if (richest.Names >= 2 && !landmarks.Any(l => l.Title == richest.Source.Title && l.Year == richest.Source.Year))
            landmarks.Add(new Landmark(richest.Source.Title, richest.Source.Year,
                $"No other source names more of the people and places: {richest.Names}."));

        // Discoveries: names the sources hold that are not kept yet, said as findings; and the
        // long stretches between the first and the last dated thing, asked as questions.
        var discoveries = people.Where(f => !f.Known)
            .Select(f => $"{f.Name} is named in {HoldsRules.Count(f.Sources, "source")}, and not yet kept as a person.")
            .Concat(places.Where(f => !f.Known)
                .Select(f => $"{f.Name} is named in {HoldsRules.Count(f.Sources, "source")}, and not yet kept as a place."))
            .ToList();
        if (timeline.Count > 0)
        {
            int last = timeline.Max(t => t.End ?? t.Year);
            discoveries.AddRange(Gaps.Find(timeline.Select(t => (t.Year, t.End)), null, thisYear, GapYears)
                .Where(g => g.To < last)
                .Select(g => $"Nothing in the sources is dated {g.Label}. What happened then?"));
        }

        int threadCount = sources.Select(s => s.Thread).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        string overview = $"{title} gathers {HoldsRules.Count(sources.Count, "source")} on {HoldsRules.Count(threadCount, "thread")}"
            + (timeline.Count == 0 ? "." : $", dated {JournalRules.Span(timeline[0].Year, timeline.Max(t => t.End ?? t.Year))}.");

        return new Reconstruction(overview, periods, timeline, people, places, relationships, clusters, landmarks,
            discoveries, sources.Count, sources.Count(s => Reading(s).Inside));
    }

    /// <summary>
    /// Whether a discovery is a finding: said as a statement. A question is a gap still to be
    /// filled, not something found.
    /// </summary>
    public static bool IsFinding(string discovery) => !discovery.TrimEnd().EndsWith('?');

    /// The sentences of a text, trimmed, without empty ones.
    private static IEnumerable<string> Sentences(string text) =>
        SentenceBreak().Split(text).Select(s => s.Trim()).Where(s => s.Length > 0);

    /// A name is found once: the first finding stays.
    private static void Add(List<Found> found, string name, string? relation, string evidence)
    {
        if (!found.Any(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) found.Add(new Found(name, relation, evidence));
    }
}
