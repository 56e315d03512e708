/*
 * Holds the wording of the Explore Map and its suggestion flow: fixed labels as constants, and
 * small methods that put counts, titles, dates, eras, types and themes into sentences. The
 * counting helpers choose singular or plural wording. Several methods build on one another:
 * BegunAs uses BegunMore and BegunPrefix, and ByDoor and ExploreBy use DoorName and Lower. Year
 * ranges, branch and era lookups and journey status text come from ExploreMap and JourneyStates,
 * so that wording is decided there.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelnevik.Domain;

public static class MapRules
{
    public const string Kicker = "Discover";
    public const string Heading = "Explore";
    /// <summary>
    /// Lead names four ways in, and these are the same four that ByKind, ByPlace, ByEra and ByType
    /// label.
    /// </summary>
    public const string Lead =
        "Every Expedition being built, and every subject still waiting for someone to begin it. Come in by the kind of subject, by place, by era, or by the kind of Expedition. Each way in says how much is behind it.";

    // How people come in: name what you want, or follow a door that is already labelled.
    public const string FindLabel = "Find a person, place, ship, event or idea";
    public const string FindHint = "Abraham Lincoln, Route 66, steam locomotives…";
    public const string ByKind = "By kind of subject";
    public const string ByPlace = "By place";
    public const string ByType = "By kind of Expedition";
    public const string ByEra = "By era";
    public const string Themes = "Themes";
    public const string Active = "Active now";
    public const string Worth = "Worth starting";
    public const string RuleHeading = "How a subject finds its kind";
    /// <summary>
    /// The Jump labels name the same four ways in as the By labels, without the "By" prefix.
    /// </summary>
    public const string JumpKind = "Kind of subject";
    public const string JumpPlace = "Place";
    public const string JumpEra = "Era";
    public const string JumpType = "Kind of Expedition";
    public const string NoPlaces =
        "No Expedition names a place yet. A Founder names one when placing an Expedition on Explore.";
    public const string EveryPlace = "Every place";
    public const string WorthLead =
        "Subjects nobody has begun yet. The ones most people would join come first.";
    /// <summary>
    /// RuleLead ends on "It belongs under" with no full stop, so it reads as the start of a
    /// sentence.
    /// </summary>
    public const string RuleLead =
        "A subject that could fit two kinds takes the first that fits. It belongs under";
    public const string EveryUnderWay = "Every Expedition under way";
    public const string KindKicker = "Kind of subject";
    public const string Unplaced = "Not on a branch yet";
    public const string Here = "Expeditions here";
    public const string Waiting = "Waiting for someone to begin";
    public const string NoneMatch = "None of the Expeditions here match. Clear the filters to see them all.";
    public const string NoneHere = "No Expedition sits here yet. Start one from a subject below, or suggest a subject of your own.";
    public const string FiltersHide = "Subjects waiting to begin have no place or years yet, so filters leave them out.";
    public const string ShowThem = "Show them";
    public const string NothingSuggested = "Nothing is suggested here yet.";
    public static string NoneActive(int days) =>
        $"Nothing has been added to an Expedition in the last {days} days.";
    public const string SuggestHeading = "Suggest a subject";
    public const string SuggestSays =
        "Pelnevik's editor checks every suggestion before it shows here. A named person must be a public figure in public life or have died 50 years ago or more; a family is only ever a pattern.";

    /// <summary>One line of the rule: which kind a subject takes, and when.</summary>
    public static string RuleLine(string kind, string rule) => $"{kind} when it {rule}.";

    /// <summary>"3 Expeditions", or "1 Expedition".</summary>
    public static string Expeditions(int n) => n == 1 ? "1 Expedition" : $"{n} Expeditions";

    /// <summary>Shows how much is behind a door, or how much is waiting for a start.</summary>
    public static string Count(int expeditions, int suggestions) => (expeditions, suggestions) switch
    {
        (0, 0) => "",
        (_, 0) => Expeditions(expeditions),
        (0, _) => $"{suggestions} to start",
        _ => $"{Expeditions(expeditions)} · {suggestions} to start",
    };

    /// <summary>
    /// SuggestNamed and SuggestPattern word the two kinds of subject that a suggestion can be.
    /// </summary>
    public const string SuggestSubject = "The subject";
    public const string SuggestWhat = "What it is";
    public const string SuggestWhy = "Why it is worth exploring (optional)";
    public const string SuggestIt = "Suggest it";
    public const string SuggestNamed = "A named subject: one Expedition many people can join";
    public const string SuggestPattern = "A pattern: something each person starts about their own";
    /// <summary>
    /// FoundJourney shows this in place of a status for a journey whose state is "charted".
    /// </summary>
    public const string SeekingFounder = "Seeking a Founder";
    public const string PatternKicker = "A pattern: start one about your own";
    public const string NamedKicker = "A named subject";
    public const string Watch = "Watch";
    public const string Watching = "Watching";
    public const string SeeExpedition = "See the Expedition";
    public const string StartThis = "Start this Expedition";
    public const string StartYours = "Start yours";
    /// <summary>
    /// BegunAs joins this with a title and with the BegunMore tail.
    /// </summary>
    public const string BegunPrefix = "Begun as";
    public const string NotOnExplore = "That suggestion is not on Explore.";
    /// <summary>
    /// A count of zero or less adds nothing: TypeLine(t, 0) is just t.Says, while TypeLine(t, 3) is
    /// t.Says followed by " · 3".
    /// </summary>
    public static string TypeLine(ExploreType type, int n) =>
        type.Says + (n > 0 ? $" · {n}" : "");
    public const string Place = "Place";
    public const string Anywhere = "Anywhere";
    public const string Era = "Era";
    public const string AnyTime = "Any time";
    public const string Type = "Kind of Expedition";
    public const string AnyKind = "Any kind";
    public const string Order = "Order";
    public const string MostActive = "Most active first";
    public const string Newest = "Newest first";
    public const string Show = "Show";
    public const string Clear = "Clear";
    public const string ExpeditionsHeading = "Expeditions";

    public const string Door =
        "A way across every kind of subject. Each choice says how many Expeditions are behind it.";
    public const string DoorPlace = "Expeditions that name this place, from every kind of subject.";
    public const string DoorNone = "No Expedition is here yet.";
    public const string AnotherWay = "Explore by another way in";
    public const string NoPlacesYet =
        "No Expedition names a place yet. A Founder names places when placing an Expedition on Explore.";
    public const string ThemesKicker = "Curated";
    public const string ThemeKicker = "Theme";
    public const string ThemesLead =
        "A theme gathers what belongs together across kinds of subject. Each says who looks after it and when it is next reviewed.";
    public const string NoneInTheme = "No Expedition belongs to this theme yet. Start one from a subject below.";
    /// <summary>
    /// Uses the abbreviated month pattern MMM d, yyyy, while ThemeGathers spells the month in full
    /// with MMMM; both format with the current culture.
    /// </summary>
    public static string ThemeFacts(ExploreTheme theme) =>
        $"Looked after by {theme.Owner} · next review {theme.ReviewBy:MMM d, yyyy}";
    /// <summary>
    /// The rule must read on from "when it", which is the same phrasing RuleLine expects.
    /// </summary>
    public static string KindLead(string rule) =>
        $"A subject belongs here when it {rule}. Each branch says what it holds and how much is in it.";

    /// <summary>What is behind a branch on the Explore Map: live Expeditions and subjects still waiting.</summary>
    public static string BranchFacts(int expeditions, int suggestions) =>
        $"{Expeditions(expeditions)} · {(suggestions == 1 ? "1 subject to start" : $"{suggestions} subjects to start")}";
    /// <summary>
    /// The kind is inserted as given; this sentence goes with the Unplaced label for an Expedition
    /// that is not on a branch.
    /// </summary>
    public static string UnplacedSays(string kind) =>
        $"First charted under {kind}; its Founder or a Steward places it on a branch.";
    /// <summary>
    /// When patternsOnly is set, the example becomes one a person would start about their own, as a
    /// pattern subject is.
    /// </summary>
    public static string SuggestHint(bool patternsOnly) => patternsOnly
        ? "The history of your house"
        : "A person, place, ship, event or idea";
    /// <summary>What a person is reading beneath an Expedition: who founded it, who contributed, and how fresh it is.</summary>
    public static string CardFacts(string? founder, int contributors, DateTimeOffset lastMoved) =>
        $"{(founder is null ? "No Founder yet" : "Founded by " + founder)} · {(contributors == 1 ? "1 contributor" : $"{contributors} contributors")} · last moved {lastMoved:MMM d, yyyy}";

    /// <summary>
    /// A pattern is started by each person about their own, so it offers StartYours; a named
    /// subject offers StartThis.
    /// </summary>
    public static string Start(bool pattern) => pattern ? StartYours : StartThis;
    /// <summary>
    /// Counts watchers as people who would join; every value other than 0 and 1 takes the plural
    /// line.
    /// </summary>
    public static string Watchers(int n) => n switch
    {
        0 => "Nobody watching yet",
        1 => "1 person would join",
        _ => $"{n} people would join",
    };
    /// <summary>
    /// The started count includes the Expedition that BegunAs names, so only the rest are counted.
    /// A count of 1 or less gives an empty string, 2 gives " and 1 more", and 5 gives " and 4
    /// more".
    /// </summary>
    public static string BegunMore(int started) =>
        started - 1 <= 0 ? "" : started - 1 == 1 ? " and 1 more" : $" and {started - 1} more";
    /// <summary>
    /// BegunAs("Route 66", 3) gives "Begun as Route 66 and 2 more".
    /// </summary>
    public static string BegunAs(string title, int started) => $"{BegunPrefix} {title}{BegunMore(started)}";
    /// <summary>"Feet · Cultural branch", so a person sees where a subject came from before they start it.</summary>
    public static string Where(string branch, string kind) => $"{branch} · {kind}";
    /// <summary>
    /// These messages answer watching, unwatching, and repeating either action, and each one names
    /// the subject's title.
    /// </summary>
    public static string Watched(string title) =>
        $"You're watching {title}. It counts as one more person who would join, and an Expedition started from it shows on it.";
    public static string Unwatched(string title) => $"You stopped watching {title}.";
    public static string StillWatching(string title) => $"You're watching {title}.";
    public static string NotWatching(string title) => $"You were not watching {title}.";
    public static string Kept(string title) =>
        $"{title} is kept. Pelnevik's editor checks every suggestion before it shows on Explore.";
    public static string AlreadyShown(string title) => $"{title} is suggested here already: watch it, or start it.";
    public static string AlreadySuggested(string title) => $"{title} has been suggested here already.";
    public static string Enough(int perDay) =>
        $"That is {perDay} suggestions today. There is room for more tomorrow.";
    /// <summary>How a door is labelled to a person. The URL keeps the stable name.</summary>
    public static string DoorName(string door) => door switch
    {
        "place" => "Place",
        "era" => "Era",
        _ => "Kind of Expedition",
    };

    /// <summary>
    /// Any door other than "place" or "era" falls back to the kind-of-Expedition label. So
    /// ByDoor("place") is "By place", and an unknown door gives "By kind of Expedition".
    /// </summary>
    public static string ByDoor(string door) => "By " + Lower(DoorName(door));
    public static string ExploreBy(string door) => "Explore by " + Lower(DoorName(door));
    /// <summary>
    /// Lowers only the first character and keeps the rest, so "Kind of Expedition" becomes "kind of
    /// Expedition". An empty string would throw, but DoorName never returns one.
    /// </summary>
    static string Lower(string s) => char.ToLowerInvariant(s[0]) + s[1..];

    /// <summary>
    /// The year span comes from ExploreMap.Years, using the era's From and To.
    /// </summary>
    public static string DoorEra(ExploreEra era) =>
        $"{ExploreMap.Years(era.From, era.To)}. Expeditions whose years touch these, from every kind of subject.";
    public static string DoorType(ExploreType type) =>
        $"{type.Says}. Expeditions of this kind, from every kind of subject.";
    /// <summary>
    /// EraLine and TypeDoorLine always show the count, even when it is zero, unlike TypeLine.
    /// </summary>
    public static string EraLine(ExploreEra era, int n) =>
        $"{ExploreMap.Years(era.From, era.To)} · {Expeditions(n)}";
    public static string TypeDoorLine(ExploreType type, int n) => $"{type.Says} · {Expeditions(n)}";

    /// <summary>
    /// The theme's branches and eras are looked up through ExploreMap, and OfType drops null
    /// results, so entries that find nothing are left out. The era part is left off when the theme
    /// lists no eras. A leading "the ", in any letter case, is cut from each era name: a branch
    /// named Ships with an era named The Age of Sail gives "… gathers Ships in Age of Sail."
    /// </summary>
    public static string ThemeGathers(ExploreTheme theme) =>
        $"Looked after by {theme.Owner} · next review {theme.ReviewBy:MMMM d, yyyy} · gathers " +
        string.Join(", ", theme.Branches.Select(ExploreMap.Branch).OfType<ExploreBranch>().Select(b => b.Name)) +
        (theme.Eras.Count == 0 ? "" : " in " + string.Join(", ",
            theme.Eras.Select(ExploreMap.Era).OfType<ExploreEra>()
                .Select(e => e.Name.ToLowerInvariant().StartsWith("the ") ? e.Name[4..] : e.Name))) + ".";
    /// <summary>
    /// A "charted" state shows SeekingFounder instead of the text from JourneyStates.Status. The
    /// place part uses the branch and falls back to world when the branch is null.
    /// </summary>
    public static string FoundJourney(string state, int? number, bool published, string? branch, string? world) =>
        (state == "charted" ? SeekingFounder : JourneyStates.Status(state, number, published)) + " · " +
        (branch ?? world);
    public static string FoundSuggestion(string branch) => "Suggestion · " + branch;
}
