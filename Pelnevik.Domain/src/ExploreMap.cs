/*
 * Holds the fixed Explore catalogue as static read-only lists: branches grouped by world, eras as
 * year spans, kinds of Expedition, themes and the test for each world. Each list is built once
 * when the class is first used and never changes afterwards. Lookups by key scan their list with
 * FirstOrDefault, so an unknown key gives null instead of throwing. Place ties the pieces
 * together: it checks a writer's choices by calling Branch, TryYear, Type and CleanPlace in turn,
 * and stops at the first problem. TypeKeys is built from Types in its initializer, so Types must
 * stay declared above it or it would be read while still null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pelnevik.Domain;

/// <summary>
/// Explore, the tree of everything worth researching, with its branches, eras, kinds of Expedition and themes.
/// </summary>
/// <remarks>
/// <para>
/// Seven worlds up top: people, places, groups, objects, events, service and ideas. Each branch below sits in
/// exactly one of them, and <see cref="KindRule"/> states the test for which: an Ancestor is a person, a heirloom
/// is a thing.
/// </para>
/// </remarks>
public static partial class ExploreMap
{
    /// <summary>Seventy branches across the seven worlds, in each world's fixed order.</summary>
    public static readonly IReadOnlyList<ExploreBranch> Branches =
    [
        // People
        new ExploreBranch("leaders", "people", "Leaders and public servants", "Presidents, governors, mayors, judges and others who held public office", false),
        new ExploreBranch("soldiers-sailors", "people", "Soldiers, sailors and veterans", "People who served in war; the units themselves are under Service", false),
        new ExploreBranch("faith-leaders", "people", "Faith leaders", "Pastors, priests, rabbis, founders of congregations and movements of faith", false),
        new ExploreBranch("writers-artists", "people", "Writers, artists and performers", "Authors, painters, musicians, actors and makers", false),
        new ExploreBranch("scientists-inventors", "people", "Scientists, inventors and doctors", "People who found things out, made things work, or healed", false),
        new ExploreBranch("founders-workers", "people", "Business founders and workers", "People who started a business, and the people who worked in one", false),
        new ExploreBranch("pioneers-immigrants", "people", "Pioneers, settlers and immigrants", "People who crossed an ocean or a continent and began again", false),
        new ExploreBranch("athletes", "people", "Athletes", "Players, champions and the hometown heroes of sport", false),
        new ExploreBranch("notable-local", "people", "Notable local people", "Public figures of a town, or people who died 50 years ago or more", false),
        new ExploreBranch("ancestors", "people", "Ancestors and family members", "Your own family: a pattern you fill with your own people", true),

        // Places
        new ExploreBranch("countries-regions", "places", "Countries and regions", "Countries, states, valleys and regions", false),
        new ExploreBranch("towns", "places", "Cities, towns and villages", "A city, town or village and the people who made it", false),
        new ExploreBranch("neighborhoods", "places", "Neighborhoods and streets", "A neighborhood, a street, a block", false),
        new ExploreBranch("homes-buildings", "places", "Homes and buildings", "A house, a farm, a mill, a store: one building and everyone who used it", false),
        new ExploreBranch("churches", "places", "Churches and places of worship", "The building and its grounds; the congregation itself is under Groups", false),
        new ExploreBranch("cemeteries", "places", "Cemeteries and burial grounds", "Where families are buried together", false),
        new ExploreBranch("roads-routes", "places", "Roads, routes and trails", "Highways, trails and the towns along them", false),
        new ExploreBranch("waters", "places", "Rivers, lakes, canals and coasts", "Waterways and the places that grew up beside them", false),
        new ExploreBranch("parks-nature", "places", "Parks and natural places", "Parks, woods, mountains and the people who loved them", false),
        new ExploreBranch("historic-sites", "places", "Historic sites and battlefields", "Places marked for what happened there", false),
        new ExploreBranch("lost-places", "places", "Lost places", "Ghost towns, flooded valleys, buildings that are gone", false),

        // Groups
        new ExploreBranch("families", "groups", "Families and family lines", "A family over generations: mostly a pattern you fill with your own", false),
        new ExploreBranch("congregations", "groups", "Congregations and religious groups", "A congregation, parish or religious community", false),
        new ExploreBranch("businesses", "groups", "Businesses and companies", "A company, a shop, a mill: the business and its people", false),
        new ExploreBranch("schools", "groups", "Schools, colleges and classes", "A school, a college, a graduating class", false),
        new ExploreBranch("clubs-societies", "groups", "Clubs, lodges and societies", "Lodges, clubs, granges and societies", false),
        new ExploreBranch("governments", "groups", "Governments and public bodies", "Towns, counties, agencies and their records", false),
        new ExploreBranch("unions-trades", "groups", "Unions and trades", "Unions, guilds and the people of one trade", false),
        new ExploreBranch("communities", "groups", "Communities and peoples", "A people, an immigrant community, a neighborhood's families", false),
        new ExploreBranch("movements", "groups", "Movements and causes", "People who joined together for a cause", false),
        new ExploreBranch("teams-bands", "groups", "Teams, bands and performing groups", "Teams, bands, choirs and companies of players", false),

        // Objects
        new ExploreBranch("ships", "objects", "Ships and boats", "A ship or boat, and the crews and passengers who sailed on her", false),
        new ExploreBranch("trains", "objects", "Trains and railways", "Locomotives, railroads and the people who ran them", false),
        new ExploreBranch("vehicles-aircraft", "objects", "Cars, trucks and aircraft", "A car, a truck, a plane, and where they went", false),
        new ExploreBranch("tools-machines", "objects", "Tools and machines", "Tools, machines and inventions you can hold or run", false),
        new ExploreBranch("household", "objects", "Furniture and household things", "Furniture, dishes, clocks: the things of a home", false),
        new ExploreBranch("personal-things", "objects", "Clothing, jewelry and personal things", "What someone wore or carried", false),
        new ExploreBranch("documents-photos", "objects", "Documents, letters and photographs", "Papers and pictures: who, where, when", false),
        new ExploreBranch("books-art", "objects", "Books, art and recordings", "Books, quilts, paintings, songs and recordings", false),
        new ExploreBranch("heirlooms", "objects", "Heirlooms and keepsakes", "One object handed down: a pattern you fill with your own", true),
        new ExploreBranch("collections", "objects", "Collections and collectibles", "Many things of one kind, gathered on purpose", false),

        // Events
        new ExploreBranch("wars", "events", "Wars, battles and conflicts", "A war, a battle, and the people and places it touched", false),
        new ExploreBranch("disasters", "events", "Disasters", "Floods, fires, storms and epidemics", false),
        new ExploreBranch("hard-times", "events", "Hard times and booms", "Depressions, panics and gold rushes", false),
        new ExploreBranch("migrations", "events", "Migrations and settlements", "People moving, and where they settled", false),
        new ExploreBranch("civic-events", "events", "Political and civic events", "Elections, laws passed, marches and meetings", false),
        new ExploreBranch("religious-events", "events", "Religious events", "Revivals, councils and camp meetings", false),
        new ExploreBranch("discoveries", "events", "Inventions and discoveries", "The day something was first done or found", false),
        new ExploreBranch("festivals", "events", "Festivals, fairs and sports", "Fairs, festivals, games and seasons", false),
        new ExploreBranch("foundings", "events", "Foundings, anniversaries and closings", "How something began, how it was remembered, how it ended", false),
        new ExploreBranch("gatherings", "events", "Gatherings and reunions", "Community gatherings; family ones are patterns you fill with your own", false),

        // Service
        new ExploreBranch("military-units", "service", "Military units", "Regiments, ships' companies, squadrons and the people in them", false),
        new ExploreBranch("deployments", "service", "Deployments and campaigns", "Where a unit or a person served, and when", false),
        new ExploreBranch("veterans", "service", "Veterans and their organizations", "Veterans' posts, reunions and homes", false),
        new ExploreBranch("first-responders", "service", "Fire, police and rescue", "Fire companies, police, sheriffs and rescue squads", false),
        new ExploreBranch("public-service", "service", "Public and civil service", "Work done for the public: post offices, courthouses, census takers", false),
        new ExploreBranch("postal-lifesaving", "service", "Postal, lighthouse and lifesaving services", "Mail riders, lighthouse keepers and surfmen", false),
        new ExploreBranch("medical-service", "service", "Nursing and medical service", "Nurses, medics and hospitals in war and epidemic", false),
        new ExploreBranch("volunteer-service", "service", "Volunteer and relief service", "Relief work, aid societies and volunteer corps", false),
        new ExploreBranch("home-front", "service", "Home front service", "What a town did at home while others were away at war", false),

        // Ideas
        new ExploreBranch("health", "ideas", "Health and medicine", "Conditions, cures and how people lived with illness", false),
        new ExploreBranch("science-tech", "ideas", "Science and technology", "Ideas about how the world works, and the machines that followed", false),
        new ExploreBranch("beliefs", "ideas", "Beliefs, faith and philosophy", "Religions, philosophies and ways of seeing", false),
        new ExploreBranch("arts", "ideas", "Arts, music and literature", "Styles, forms and traditions of art", false),
        new ExploreBranch("practices", "ideas", "Practices, crafts and skills", "How things are done: quilting, genealogy, boatbuilding", false),
        new ExploreBranch("work-economy", "ideas", "Work, money and economy", "Ways of making a living, trading and owning", false),
        new ExploreBranch("law-government", "ideas", "Law, rights and government", "Laws, rights and ideas of government", false),
        new ExploreBranch("language", "ideas", "Language and names", "Dialects, languages and where names come from", false),
        new ExploreBranch("food-farming", "ideas", "Food and farming", "Crops, recipes and ways of farming", false),
        new ExploreBranch("customs", "ideas", "Customs, holidays and everyday life", "Holidays, sayings and habits handed down", false)
    ];

    /// <summary>The branch with this key, or null.</summary>
    public static ExploreBranch? Branch(string key) => Branches.FirstOrDefault(b => b.Key == key);

    /// <summary>The branches of one world, in their fixed order.</summary>
    public static IReadOnlyList<ExploreBranch> BranchesOf(string kind) =>
        Branches.Where(b => b.Kind == kind).ToList();

    /// <summary>Broad spans of years, in time order, from 5000 BCE to 2099.</summary>
    public static readonly IReadOnlyList<ExploreEra> Eras =
    [
        new ExploreEra("ancient", "The ancient world", -5000, 499),
        new ExploreEra("middle-ages", "The Middle Ages", 500, 1499),
        new ExploreEra("1500s-1600s", "The 1500s and 1600s", 1500, 1699),
        new ExploreEra("1700s", "The 1700s", 1700, 1774),
        new ExploreEra("revolutions", "The age of revolutions", 1775, 1815),
        new ExploreEra("1816-1860", "1816 to 1860", 1816, 1860),
        new ExploreEra("civil-war", "The Civil War years", 1861, 1865),
        new ExploreEra("1866-1889", "1866 to 1889", 1866, 1889),
        new ExploreEra("1890s", "The 1890s", 1890, 1899),
        new ExploreEra("1900-1913", "1900 to 1913", 1900, 1913),
        new ExploreEra("world-war-1", "The First World War", 1914, 1918),
        new ExploreEra("1920s", "The 1920s", 1919, 1928),
        new ExploreEra("depression", "The Great Depression", 1929, 1938),
        new ExploreEra("world-war-2", "The Second World War", 1939, 1945),
        new ExploreEra("postwar", "The postwar years", 1946, 1959),
        new ExploreEra("1960s", "The 1960s", 1960, 1969),
        new ExploreEra("1970s", "The 1970s", 1970, 1979),
        new ExploreEra("1980s", "The 1980s", 1980, 1989),
        new ExploreEra("1990s", "The 1990s", 1990, 1999),
        new ExploreEra("2000s", "The 2000s", 2000, 2009),
        new ExploreEra("2010s", "The 2010s", 2010, 2019),
        new ExploreEra("2020s", "The 2020s", 2020, 2099)
    ];

    /// <summary>The era with this key, or null.</summary>
    public static ExploreEra? Era(string key) => Eras.FirstOrDefault(e => e.Key == key);

    /// <summary>The eras a span of years touches, in time order.</summary>
    public static IReadOnlyList<ExploreEra> ErasOf(int? from, int? to) =>
        Eras.Where(e => e.Overlaps(from, to)).ToList();

    /// <summary>"1861 to 1865", or just the year when both ends are the same.</summary>
    public static string Years(int? from, int? to)
    {
        // Local helper that writes a negative year as its positive number followed by BCE, so -44
        // becomes "44 BCE", while 0 and positive years print as plain numbers.
        static string Y(int y) => y < 0 ? $"{-y} BCE" : y.ToString();
        // A range with either end missing prints nothing at all, never half a range, so callers
        // can show the result without checking it first.
        if (from is null || to is null) return "";
        // Both ends are known here, so the lifted comparison is a plain equality. Worked cases:
        // (1861, 1865) gives "1861 to 1865", (-44, -44) gives "44 BCE", and (-100, 50) gives "100
        // BCE to 50".
        return from.Value == to ? Y(from.Value) : Y(from.Value) + " to " + Y(to.Value);
    }

    /// <summary>The kinds of Expedition, in the order the form shows them.</summary>
    public static readonly IReadOnlyList<ExploreType> Types =
    [
        new ExploreType("biography", "Biography", "One person's life"),
        new ExploreType("family-history", "Family history", "A family over generations"),
        new ExploreType("local-history", "Local history", "A town, a church, a street over time"),
        new ExploreType("object-history", "Object history", "One object or one kind of object"),
        new ExploreType("event-history", "Event history", "What happened, to whom, and why"),
        new ExploreType("research-question", "Research question", "One question followed through the evidence"),
        new ExploreType("project", "Project", "A reunion, a book, a memorial: something being made"),
        new ExploreType("collection", "Collection", "Many things of one kind, gathered and described")
    ];

    /// <summary>The keys of the kinds of Expedition, in the order the form shows them.</summary>
    public static readonly IReadOnlyList<string> TypeKeys = Types.Select(t => t.Key).ToList();

    /// <summary>The kind of Expedition with this key, or null.</summary>
    public static ExploreType? Type(string key) => Types.FirstOrDefault(t => t.Key == key);

    /// <summary>Named themes, each with the branches it reaches into and the eras it relates to.</summary>
    public static readonly IReadOnlyList<ExploreTheme> Themes =
    [
        new ExploreTheme(
            "civil-war", "The Civil War",
            "The war, the people who fought and nursed, the units, the battlefields and the towns left behind.",
            "Pelnevik's editor", new System.DateOnly(2027, 5, 24),
            ["wars", "soldiers-sailors", "military-units", "historic-sites", "medical-service", "veterans"],
            ["civil-war"]),
        new ExploreTheme(
            "river-towns", "River towns and steamboats",
            "Towns that grew up on the water, the boats that served them, and the floods they survived.",
            "Pelnevik's editor", new System.DateOnly(2027, 5, 24),
            ["towns", "waters", "ships", "disasters"],
            ["1816-1860", "civil-war", "1866-1889", "1890s", "1900-1913"]),
        new ExploreTheme(
            "steam-and-rail", "Steam and rail",
            "Locomotives, railroads, the people who ran them and the towns the line made.",
            "Pelnevik's editor", new System.DateOnly(2027, 5, 24),
            ["trains", "tools-machines", "unions-trades"],
            []),
        new ExploreTheme(
            "hard-times", "Hard times",
            "Depressions, droughts and panics, and how families and towns got through them.",
            "Pelnevik's editor", new System.DateOnly(2027, 5, 24),
            ["hard-times", "work-economy", "public-service", "migrations"],
            ["depression"]),
        new ExploreTheme(
            "family-histories", "Family histories",
            "Where most people begin: your own family, its heirlooms, its reunions, its places.",
            "Pelnevik's editor", new System.DateOnly(2027, 5, 24),
            ["ancestors", "families", "heirlooms", "gatherings", "documents-photos", "cemeteries"],
            [])
    ];

    /// <summary>The test for each world: a subject belongs there when it is what the second part says.</summary>
    public static readonly IReadOnlyList<(string Kind, string When)> KindRule =
    [
        ("people", "was born and died, or is a public figure in public life"),
        ("groups", "has members"),
        ("places", "stays put and can be found on a map"),
        ("objects", "can be held, owned, built or moved, including a kind of thing such as steam locomotives"),
        ("events", "happened, with a start and an end"),
        ("service", "was served: a unit, a deployment, a public duty"),
        ("ideas", "is thought, known, believed or practised")
    ];

    /// <summary>The theme with this key, or null.</summary>
    public static ExploreTheme? Theme(string key) => Themes.FirstOrDefault(t => t.Key == key);

    /// <summary>
    /// What a place name looks like when it goes in the index: its comma-separated parts, trimmed, single-spaced
    /// and kept in the writer's order, at most 200 characters; null when nothing is left.
    /// </summary>
    public static string? CleanPlace(string? place)
    {
        // Null is treated as empty text. The text is split on commas, each part is trimmed and has
        // any run of whitespace inside it, tabs and newlines included, collapsed to one space, and
        // empty parts are dropped. For example "  Hannibal ,, Marion   County, Missouri " becomes
        // the parts Hannibal, Marion County and Missouri. Order is kept and repeated parts are not
        // removed.
        var parts = (place ?? "").Split(',').Select(p => SpaceRun().Replace(p.Trim(), " "))
            .Where(p => p.Length > 0).ToList();
        // Text made only of commas and whitespace leaves no parts, and returns null so that no
        // place is stored.
        if (parts.Count == 0) return null;
        // Parts are rejoined with a comma and one space, so every stored place uses the same
        // separator whatever the writer typed.
        var clean = string.Join(", ", parts);
        // Longer results are cut at 200 characters, and any trailing commas or spaces are then
        // stripped so a cut right after a separator leaves no dangling ", ". The cut can fall
        // mid-word, and the result can end up a little shorter than 200.
        return clean.Length <= 200 ? clean : clean[..200].TrimEnd(',', ' ');
    }

    /// <summary>The last non-empty part of a place name, which places are grouped by.</summary>
    public static string PlaceGroup(string place) =>
        place.Split(',').Select(p => p.Trim()).Last(p => p.Length > 0);

    /// <summary>
    /// The pattern matches one or more whitespace characters. The GeneratedRegex attribute supplies
    /// the body of this partial method, and CleanPlace uses it to collapse the runs inside each
    /// part.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex SpaceRun();

    /// <summary>Where it sits, validated: a branch that exists and is the right world, the rest of the set kept in order.</summary>
    public static (ExplorePlacement? Placement, string? Problem) Place(
        string kind, string? branch, string? branch2, string? branch3, string? place,
        string? from, string? to, string? type, int thisYear)
    {
        // A null primary branch is looked up as an empty key. No listed branch has that key, so
        // this falls through to the problem on the next line.
        var picked = Branch(branch ?? "");
        // The primary branch is checked before anything else, and every failure returns at once,
        // so the writer only ever sees the first problem.
        if (picked is null) return (null, "Choose where it sits first: one branch under " + Worlds.NameOf(kind) + ".");
        // The primary branch must sit in the world given by kind, and the world keys are compared
        // exactly. Picking Ships for a subject under people, for example, is refused here.
        if (picked.Kind != kind)
            return (null, $"{picked.Name} is under {Worlds.NameOf(picked.Kind)}; this Expedition's subject is under {Worlds.NameOf(kind)}.");

        // Up to three, the primary first, each kept once and in the writer's order, so the order shown is the order saved.
        var rest = new List<string>();
        // Null or blank extras are skipped, so filling only branch3 still works, and that branch
        // becomes the first extra.
        foreach (var key in new[] { branch2, branch3 }.Where(k => !string.IsNullOrWhiteSpace(k)))
        {
            // The filter above rules out null, which is why the null-forgiving operator is used
            // here.
            var more = Branch(key!);
            // An unknown extra key rejects the whole placement instead of being silently dropped.
            if (more is null) return (null, "That is not one of Explore's branches.");
            // Extra branches must sit in the same world as the subject, just like the primary one.
            if (more.Kind != kind)
                return (null, $"Other branches stay under {Worlds.NameOf(kind)}: {more.Name} is under {Worlds.NameOf(more.Kind)}.");
            // Repeats of the primary branch, or of an extra already kept, are dropped without a
            // message. With primary towns, branch2 towns and branch3 waters, rest ends up holding
            // only waters.
            if (more.Key != picked.Key && !rest.Contains(more.Key)) rest.Add(more.Key);
        }

        // Both ends stay null when no years are given, and the placement then carries no year
        // span.
        int? f = null, t = null;
        // The span is only checked when at least one end has text in it.
        if (!string.IsNullOrWhiteSpace(from) || !string.IsNullOrWhiteSpace(to))
        {
            // A null end borrows the other end's text, so a from of 1861 with a null to becomes
            // the single year 1861 to 1861. Text that is not a whole number, or one outside the
            // int range, fails here.
            if (!TryYear(from ?? to, out var a) || !TryYear(to ?? from, out var b))
                return (null, "Write the years as numbers, such as 1861 and 1865 (a minus sign for BCE).");
            // Years may run from -5000 up to the year after thisYear; if thisYear is 2025 the last
            // allowed year is 2026. Only the first year is checked against the lower bound and
            // only the last against the upper, and the order check below covers the rest.
            if (a < -5000 || b > thisYear + 1) return (null, $"Years run from 5000 BCE to {thisYear + 1}.");
            // A reversed span is refused, not swapped, so 1865 to 1861 is returned to the writer
            // to correct.
            if (a > b) return (null, "The first year comes before the last.");
            // Values are only assigned once every check has passed, so a failed check never leaves
            // half a span behind.
            f = a; t = b;
        }

        // The kind of Expedition is optional; a blank value leaves it null.
        string? checkedType = null;
        if (!string.IsNullOrWhiteSpace(type))
        {
            // An unknown kind key is refused, and the match is exact, so "Biography" does not
            // match the key "biography".
            if (Type(type) is null) return (null, "That is not one of Explore's kinds of Expedition.");
            // Only a key that matches one of Types is ever stored, never free text.
            checkedType = type;
        }

        // rest holds zero, one or two keys, and ElementAtOrDefault gives null for any empty slot.
        // A single extra therefore always fills the second-branch slot and leaves the third null.
        // The place is cleaned at this point and may itself be null.
        return (new ExplorePlacement(picked.Key, rest.ElementAtOrDefault(0), rest.ElementAtOrDefault(1),
            CleanPlace(place), f, t, checkedType), null);
    }

    /// <summary>
    /// Null counts as empty text and fails to parse. int.TryParse accepts a leading minus sign, so
    /// "-44" gives -44 for BCE, while "1861.5" and numbers too large for an int return false.
    /// </summary>
    private static bool TryYear(string? text, out int year) =>
        int.TryParse((text ?? "").Trim(), out year);
}
