using System.Text.RegularExpressions;

namespace Pelnevik.Domain;

/// <summary>
/// The seven Worlds. Every Expedition is begun in one, and Service and Ideas are
/// among them so that every possible thing has a place to go to, or someone
/// eventually has to invent a long silly name for the same thing.
/// </summary>
public sealed record PelnevikWorld(
    int Number,
    string Key,
    string Name,
    Guid Id,
    IReadOnlyList<string> Intent)
{
    /// <summary>
    /// The link path is built from Key, so changing a Key changes every World's address.
    /// </summary>
    public string Href => $"/worlds/{Key}";
}

public static partial class Worlds
{
    /// <summary>
    /// The seven, in their order.
    ///
    /// The IDs are fixed rather than random, for the reason Shapes give theirs for:
    /// the seam services name Worlds too, and a preview and the real thing should
    /// not disagree about which World "Battlecruiser G.01" is in. Moving the World
    /// to one of these later is a one-line change to the interface, and a fixed ID
    /// here makes it one to the <i>data</i> as well: "which World is this about"
    /// stops being a question any one of the seams has to answer.
    /// </summary>
    public static readonly IReadOnlyList<PelnevikWorld> All =
    [
        new(1, "people", "People", Guid.Parse("a7e1d001-0000-4000-8000-000000000001"),
            ["Individuals", "Families", "Crews", "Teams", "Classes", "Lineages"]),
        new(2, "places", "Places", Guid.Parse("a7e1d001-0000-4000-8000-000000000002"),
            ["Geographic locations", "Buildings", "Landmarks", "Cities", "Harbors", "Regions"]),
        new(3, "groups", "Groups", Guid.Parse("a7e1d001-0000-4000-8000-000000000003"),
            ["Schools", "Churches", "Companies", "Clubs", "Governments", "Associations", "Societies"]),
        new(4, "objects", "Objects", Guid.Parse("a7e1d001-0000-4000-8000-000000000004"),
            ["Ships", "Aircraft", "Vehicles", "Artifacts", "Structures", "Physical things"]),
        new(5, "events", "Events", Guid.Parse("a7e1d001-0000-4000-8000-000000000005"),
            ["Battles", "Weddings", "Disasters", "Reunions", "Launches", "Historical moments"]),
        new(6, "service", "Service", Guid.Parse("a7e1d001-0000-4000-8000-000000000006"),
            ["Military units", "Deployments", "Public service", "Civil service",
             "First responders", "Veteran-related entities"]),
        new(7, "ideas", "Ideas", Guid.Parse("a7e1d001-0000-4000-8000-000000000007"),
            ["Religions", "Philosophies", "Inventions", "Movements", "Scientific concepts",
             "Traditions"]),
    ];

    /// <summary>
    /// The key is trimmed and matched ignoring case, so " People " finds People; null, empty or
    /// unknown keys give null.
    /// </summary>
    public static PelnevikWorld? Of(string? key) =>
        All.FirstOrDefault(w => string.Equals(w.Key, key?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matches on the fixed Ids in All; any other Guid gives null.
    /// </summary>
    public static PelnevikWorld? OfId(Guid id) => All.FirstOrDefault(w => w.Id == id);

    /// <summary>
    /// True only for one of the seven keys, with the same trimming and case rules as Of.
    /// </summary>
    public static bool IsKey(string? key) => Of(key) is not null;

    /// <summary>
    /// An unknown or null key gives an empty name rather than null.
    /// </summary>
    public static string NameOf(string? key) => Of(key)?.Name ?? "";

    /// <summary>
    /// Read what someone typed for where it belongs.
    ///
    /// This is the <i>guess</i> half of "Where does A New Journey Begin?" and it
    /// is deliberately crude, because a human picks the World beside what they
    /// typed and wins any disagreement. A repeatable guess earns its keep here;
    /// a clever one would be power no one asked for.
    ///
    /// How it works: every word of the phrase is scored against the words that
    /// tend to belong to each World's commissions. <c>family</c> suggests People,
    /// <c>harbor</c> Places, <c>regiment</c> Service, <c>philosophy</c> Ideas.
    /// A two-word hint counts for more than a one-word one, and naming one of a
    /// World's own Intent counts too — so <i>"USS Indiana"</i> is an Object
    /// because <i>uss</i> names a ship. With no evidence at all, every World is offered.
    /// </summary>
    public static IReadOnlyList<PelnevikWorld> Guess(string phrase)
    {
        // Lower-cased before matching because the Word pattern only knows a-z and 0-9; letters
        // outside that range split or drop out of words.
        var words = Word().Matches((phrase ?? "").ToLowerInvariant())
            .Select(m => m.Value)
            .ToList();
        // Padding with spaces on both sides lets every hint be matched as whole words with " hint
        // ", so "art" does not hit inside "party".
        var said = " " + string.Join(' ', words) + " ";

        // Every World starts at zero so the ranking below sees all seven keys.
        var scores = All.ToDictionary(w => w.Key, _ => 0);
        foreach (var world in All)
        {
            // Hints must hold an entry for every World's Key, or this lookup throws.
            foreach (var hint in Hints[world.Key])
            {
                // Each hint counts once however many times it appears. "company" sits in both
                // Groups and Service, so it scores for both.
                if (said.Contains(" " + hint + " ", StringComparison.Ordinal))
                {
                    // A two-word hint is worth more than a one-word one — "fire
                    // department" says more about Service than either word alone
                    scores[world.Key] += hint.Contains(' ') ? 3 : 2;
                }
            }

            // Naming one of the World's own Intent is evidence too.
            foreach (var intent in world.Intent.Select(i => i.ToLowerInvariant().TrimEnd('s')))
            {
                // Trailing s is stripped from both sides, so "ships" matches the Intent "Ships"; a
                // word that is all s would strip to nothing.
                if (words.Any(x => x.TrimEnd('s') == intent))
                {
                    // Worked example: "uss indiana" scores Objects 2 for the hint "uss";
                    // "battleship crew" scores People 2 for "crew" and 2 more for the Intent
                    // "Crews", 4 in all.
                    scores[world.Key] += 2;
                }
            }
        }

        // Only Worlds with some evidence are ranked; equal scores keep the fixed World order, so
        // the same phrase always gives the same list.
        var ranked = All
            .Where(w => scores[w.Key] > 0)
            .OrderByDescending(w => scores[w.Key])
            .ThenBy(w => w.Number)
            .ToList();

        // With no evidence the full list in its own order is returned, never an empty one.
        return ranked.Count > 0 ? ranked : All;
    }

    /// <summary>
    /// A word is letters or digits, joined by single hyphens or apostrophes, so "co-op" and
    /// "o'brien" stay one word.
    /// </summary>
    [GeneratedRegex("[a-z0-9]+(?:[-'][a-z0-9]+)*")]
    private static partial Regex Word();

    /// <summary>
    /// What each World's words look like, for <see cref="Guess"/>.
    ///
    /// These are <i>words that belong to a World</i> — regiment, expedition,
    /// launch — not the names of its fifty things. A name belongs to no World:
    /// <i>"Indiana"</i> is a ship and a place and a city, so it is the <c>uss</c>
    /// in <i>"USS Indiana"</i> that names a ship.
    /// </summary>
    private static readonly Dictionary<string, string[]> Hints = new()
    {
        ["people"] = ["family", "families", "lineage", "crew", "team", "class", "classmates",
                      "grandfather", "grandmother", "mother", "father", "son", "daughter",
                      "brother", "sister", "uncle", "aunt", "cousin", "ancestors", "descendants",
                      "clan", "household"],
        ["places"] = ["city", "town", "village", "harbor", "harbour", "region", "county",
                      "state", "province", "island", "river", "lake", "mountain", "valley",
                      "street", "avenue", "road", "farm", "ranch", "house", "home", "building",
                      "landmark", "park", "beach", "bay", "port", "coast", "hill", "neighborhood"],
        ["groups"] = ["school", "academy", "college", "university", "church", "parish",
                      "congregation", "synagogue", "mosque", "temple", "company", "corporation",
                      "firm", "club", "government", "council", "association", "society", "union",
                      "lodge", "guild", "league", "fraternity", "sorority", "band", "choir", "co-op"],
        ["objects"] = ["ship", "uss", "hms", "boat", "vessel", "submarine", "aircraft", "airplane",
                       "plane", "bomber", "jet", "helicopter", "vehicle", "car", "truck",
                       "tractor", "locomotive", "train", "tank", "artifact", "structure", "bridge",
                       "tower", "lighthouse", "clock", "rifle", "quilt", "bible", "watch", "ring"],
        ["events"] = ["battle", "war", "siege", "invasion", "wedding", "funeral", "disaster",
                      "flood", "fire", "earthquake", "hurricane", "tornado", "storm", "blizzard",
                      "reunion", "launch", "landing", "attack", "election", "festival", "fair",
                      "parade", "crash", "rescue", "strike", "riot", "eclipse", "anniversary"],
        ["service"] = ["regiment", "battalion", "brigade", "division", "squadron", "platoon",
                       "company", "corps", "fleet", "unit", "deployment", "army", "navy", "marines",
                       "marine", "air force", "coast guard", "national guard", "police", "sheriff",
                       "firefighters", "fire department", "ems", "paramedics", "veteran",
                       "veterans", "vfw", "legion", "peace corps", "civil service", "public service"],
        ["ideas"] = ["religion", "faith", "philosophy", "invention", "movement", "science",
                     "theory", "concept", "tradition", "doctrine", "belief", "custom", "ism",
                     "method", "art", "music", "language"],
    };
}
