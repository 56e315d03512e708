namespace Pelnevik.Domain;

/// <summary>The seven Worlds, so every journey lands in one by design.</summary>
public static class WorldRules
{
    /// <summary>
    /// The headings and lines below are shown to readers as they stand, so a change in wording is a
    /// change on screen.
    /// </summary>
    public const string ChooseBearing = "Choose a bearing";
    public const string Heading = "The seven Worlds";

    public const string Lead =
        "People, Places, Groups, Objects, Events, Service and Ideas. Every Expedition begins "
        + "within one of them, and every one you could imagine already has a place waiting.";

    /// <summary>
    /// Shown at a door whose World has no journeys at all, where DoorHolds would give an empty
    /// string.
    /// </summary>
    public const string DoorEmpty = "No journey has begun here yet. Every one already has a place.";
    public const string UnderWayHeading = "Journeys under way";
    public const string GatheringHeading = "Charted, gathering support";
    public const string NoneActive = "No active Expedition currently exists.";

    public const string NoneUnderWay =
        "No active Expedition currently exists. An Expedition here becomes active once "
        + "someone commissions it.";

    public const string ReachingInHeading = "Reaching in from other Worlds";

    public const string ReachingInNone =
        "When an Expedition here relates to one in another World, it shows here: a ship "
        + "and the battle it fought, a family and the town it came from.";

    public const string ChartsHeading = "On the charts";
    public const string OthersHeading = "The other Worlds";

    /// <summary>
    /// What the seven doors below can say about a World
    /// — the active, proposed count the read model computed, for one World.
    /// </summary>
    public static string DoorHolds(int active, int proposed) => string.Join(
        " · ",
        new[]
        {
            active switch
            {
                0 => null,
                1 => "1 journey under way",
                _ => $"{active} journeys under way",
            },
            proposed == 0 ? null : $"{proposed} proposed",
        }.OfType<string>());

    /// <summary>"World 1 of 7" — so the number on the door is what it means.</summary>
    public static string Number(PelnevikWorld w) => $"World {w.Number} of 7";

    /// <summary>
    /// Joins the World's own Intent list, in its stored order, with the same " · " separator the
    /// doors use.
    /// </summary>
    public static string Intent(PelnevikWorld w) => string.Join(" · ", w.Intent);

    /// <summary>What to say when nothing has been proposed in a World yet.</summary>
    public static string NoneGathering(string world) =>
        $"Nothing is proposed in {world} yet. Every journey into it already has a place.";

    /// <summary>What the charts inside a World are about.</summary>
    public static string ChartsSays(string world) =>
        $"the {world} Worlds people have charted, and their Expeditions with threads here.";
}

/// <summary>
/// What fits on a World's windowsill, and at the door.
/// </summary>
public static class WorldLists
{
    /// <summary>How long a list on a windowsill can be.</summary>
    public const int Shown = 200;

    /// <summary>How long the reaching-in section can be.</summary>
    public const int ReachingInShown = 30;

    /// <summary>How many Expeditions each of the seven doors shows.</summary>
    public const int DoorSome = 3;

    /// <summary>
    /// Every journey in one World. <paramref name="world"/> is a World's key.
    /// </summary>
    public static IReadOnlyList<T> Here<T>(
        IEnumerable<T> all,
        Func<T, JourneyDates> of,
        string world) =>
        all
            .Where(j => of(j).World == world)
            .OrderByDescending(j => of(j).ActivatedAt ?? of(j).ChartedAt)
            .Take(Shown)
            .ToList();

    /// <summary>
    /// The ones with a commission behind them. They are the ones the people in
    /// a World are travelling; and they lead, because an Expedition that has links
    /// but nobody commissioned is not yet a journey. A World with both also says
    /// so, in <see cref="WorldRules.GatheringHeading"/>.
    /// </summary>
    public static IReadOnlyList<T> UnderWay<T>(
        IEnumerable<T> here,
        Func<T, JourneyDates> of) =>
        here.Where(j => of(j).State == "active").ToList();

    /// <summary>
    /// The ones still gathering support. Newest first, because what was just
    /// charted is what needs somebody's eyes.
    /// </summary>
    public static IReadOnlyList<T> Gathering<T>(
        IEnumerable<T> here,
        Func<T, JourneyDates> of) =>
        here
            .Where(j => of(j).State != "active")
            .OrderByDescending(j => of(j).ChartedAt)
            .ToList();

    /// <summary>
    /// The Expeditions from other Worlds that this one reaches into — a ship and
    /// the battle it fought, a family and the town it came from. Every ancestor
    /// this one names <c>RelatedJourneyIds</c> for, so the thread that makes a
    /// Place worth visiting is the same one that shows on the Place's own page.
    /// </summary>
    public static IReadOnlyList<T> ReachingIn<T>(
        IEnumerable<T> all,
        IReadOnlyList<T> here,
        Func<T, JourneyDates> of,
        Func<T, Guid> id,
        Func<T, string> title,
        Func<T, IEnumerable<Guid>> related,
        string world)
    {
        // Ids of this World's journeys, so a journey elsewhere that names one of them in its
        // related list counts as reaching in.
        var ids = here.Select(id).ToHashSet();
        // Journeys this World's own journeys name as related; a journey elsewhere counts if its id
        // is in this set, so a link is found from either side.
        var near = here.SelectMany(related).ToHashSet();
        // The World check keeps this World's own journeys out even when they link to each other;
        // the result is ordered by title, ignoring case, and cut to ReachingInShown.
        return all
            .Where(j => of(j).World != world && (near.Contains(id(j)) || related(j).Any(ids.Contains)))
            .OrderBy(title, StringComparer.CurrentCultureIgnoreCase)
            .Take(ReachingInShown)
            .ToList();
    }

    /// <summary>
    /// Some Expeditions to show at a World's door — journeys under way first,
    /// then the most recent.
    /// </summary>
    public static IReadOnlyList<T> Some<T>(
        IEnumerable<T> all,
        Func<T, JourneyDates> of,
        string world) =>
        all
            .Where(j => of(j).World == world)
            .OrderByDescending(j => of(j).State == "active")
            .ThenByDescending(j => of(j).ActivatedAt ?? of(j).ChartedAt)
            .Take(DoorSome)
            .ToList();
}
