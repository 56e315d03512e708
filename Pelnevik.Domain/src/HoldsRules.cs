namespace Pelnevik.Domain;

/// <summary>
/// The words of a journey's contents in the browser: the contributions it holds, and what its Expedition
/// has found in them: periods, a timeline, key figures, important places and evidence that gathers
/// together. Nothing here is the raw source.
/// </summary>
public static class HoldsRules
{
    /// <summary>
    /// Unlike the headings below, this is shown only while the journey is unpublished.
    /// </summary>
    public const string KeptUntilPublished = "What it holds is seen by the people building it until its Founder publishes it.";
    public const string ThreadsHeading = "Contributed threads";
    public const string NoThreads = "No threads yet.";
    public const string GivenHeading = "Artifacts given on their own";
    public const string Yours = "yours";
    public const string RelatedHeading = "Related journeys";
    public const string NoRelations = "Not related to another journey yet. A ship and the battle it fought, a family and the town it came from: relationships carry a journey into other Worlds.";
    public const string WaitingHeading = "Waiting for sources";
    public const string UnderwayHeading = "The Expedition is underway";

    public const string NothingContributed = "Nothing has been contributed yet. When people contribute their threads, the Expedition reads every source gathered in them.";

    public const string PeriodsHeading = "Significant periods";
    public const string LandmarksHeading = "Landmarks";
    public const string TimelineHeading = "Timeline";
    public const string ConnectsHeading = "How it connects";
    public const string ClustersHeading = "Evidence that gathers together";
    public const string DiscoveriesHeading = "Discoveries";
    public const string PeopleHeading = "Key people";
    public const string PlacesHeading = "Important places";

    /// How many of a timeline's entries are shown before asking to see it all.
    public const int TimelineShown = 24;
    /// <summary>
    /// Pair this with TimelineShown (24). Past that many entries, the rest are behind this link.
    /// </summary>
    public const string WholeTimeline = "Show the whole timeline";

    /// What Lanterns measure, said under the number.
    public const string LanternsEach = "Each says someone wants this story to go on.";

    /// What shows while what a journey holds is not on this PC.
    public const string NotCarried = "What it holds comes to this PC while it is in your care: follow it, or light a Lantern for it, and it comes with the next sync.";

    /// "yours, Contributor", or whoever contributed it with their responsibility.
    public static string ContributedBy(bool mine, string person, string? role) =>
        (mine ? Yours : person) + (role is null ? "" : ", " + JourneyRoles.Name(role));

    /// <summary>
    /// The word is lowercased first. A final y after anything but a or e becomes "ies": Count(2,
    /// "Story") gives "2 stories" and Count(2, "day") gives "2 days". Exactly 1 keeps the singular.
    /// </summary>
    public static string Count(int n, string word)
    {
        var s = word.ToLowerInvariant();
        return n + " " + (n == 1 ? s : s.EndsWith('y') && !s.EndsWith("ay") && !s.EndsWith("ey") ? s[..^1] + "ies" : s + "s");
    }

    public static string SourcesLine(IEnumerable<string> kinds)
    {
        // The list is materialised once so the total and the grouping read the same items.
        var all = kinds.ToList();
        // Kinds are grouped by key and named through ArtifactKinds. OrderByDescending is stable,
        // so tied counts keep their first-seen order. For example, kinds a, b, a give "3 sources:
        // 2 …, 1 …".
        var by = all.GroupBy(k => k).Select(g => (name: ArtifactKinds.Name(g.Key), n: g.Count())).OrderByDescending(k => k.n).ToList();
        return $"{all.Count} {(all.Count == 1 ? "source" : "sources")}: {string.Join(", ", by.Select(k => Count(k.n, k.name)))}.";
    }

    /// "Read 4 of 6." apiece.
    public static string ReadLine(int read, int sources, int inside = 0) =>
        $"Read {read} of {sources}{(inside > 0 ? $", {inside} of them from inside: the picture or the pages themselves" : "")}.";

    /// How a journey sits against another: which World it was first charted in, and in what state.
    public static string RelatedLine(string world, string state) => world + " · " + JourneyStates.Name(state);

    /// How far an Expedition has got, for the icons along it.
    public static readonly (string key, string label)[] Steps =
    {
        ("begin", "Begin Expedition"),
        ("sources", "Connect Sources"),
        ("discover", "Discover Evidence"),
        ("reconstruct", "Reconstruct World"),
        ("journal", "Generate Expedition Journal"),
        ("preserve", "Preserve Discoveries")
    };

    /// The step a journey has reached, counted from the beginning: 0 before it has begun, otherwise how
    /// far along the first unfinished thing is.
    public static int StepOf(bool begun, int sources, int read, bool reconstructed, int openDiscoveries) =>
        !begun ? 0 : sources == 0 ? 1 : read < sources ? 2 : !reconstructed ? 3 : openDiscoveries <= 0 ? 4 : 5;

    /// <summary>
    /// The counts are printed as given, with no clamping.
    /// </summary>
    public static string Reading(int read, int sources) => $"Reading the sources: {read} of {sources} so far.";

    /// <summary>
    /// The title is kept first so it sorts and reads as the journey's name.
    /// </summary>
    public static string Reconstructed(string title) => title + ", reconstructed";

    /// "And 12 more in the Expedition Journal." when a timeline is longer than we show.
    public static string TimelineMore(int more) => $"And {more} more in the Expedition Journal.";

    /// A period's years in words: "1962 – 1968", or just the year when it was one.
    public static string Years(int from, int to) => from == to ? from.ToString() : $"{from} – {to}";

    /// The years a period is shown by in the browser: null when its own words already say the range, so
    /// the range is never written twice on one line.
    public static string? PeriodYears(string name, int from, int to) => name == Years(from, to) ? null : Years(from, to);

    /// <summary>
    /// The span uses an unspaced dash, unlike Years, and an end equal to the start is dropped.
    /// (1647, 1719) gives "1647–1719 …" and (1647, 1647) gives "1647 …".
    /// </summary>
    public static string TimelineLine(int year, int? end, string title, string thread) =>
        $"{year}" + (end is { } e && e != year ? "–" + e : "") + " " + title + " · " + thread;

    /// <summary>
    /// The year is added only when there is one.
    /// </summary>
    public static string LandmarkTitle(string title, int? year) =>
        year is { } y ? $"{title} · {y}" : title;

    /// A figure's name, with how they are related when somebody is named in the relation.
    public static string FigureName(string name, string? relation) =>
        relation is null ? name : name + " (" + relation + ")";

    /// "1 source · not yet kept as a person" and the others.
    public static string FigureFacts(int sources, bool known, bool place) =>
        $"{sources} {(sources == 1 ? "source" : "sources")}" +
        (known ? "" : place ? " · not yet kept as a place" : " · not yet kept as a person");

    /// A group of evidence that gathers together, in words: "Captain Cook and Endeavour: …".
    public static string ClusterLine(string name, IEnumerable<string> titles) => name + ": " + string.Join(", ", titles);
}
