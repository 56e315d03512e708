namespace Pelnevik.Domain;

// Whether an Expedition may be published, which is whether it may be found.
//
// It has no override, by design. An Expedition asserts a plan and has not
// proved it, and this is what stands between it and a claim that reads as
// a fact. Publishing by force against these tests is the defect this system
// exists to prevent, so it is not a parameter anyone can pass.
//
// The five areas are the app's own: Content, Evidence, Privacy, Community,
// Legal. Nineteen checks, the app's order.

public static class ReadinessRules
{
    public const string Content = "content";
    public const string Evidence = "evidence";
    public const string Privacy = "privacy";
    public const string Community = "community";
    public const string Legal = "legal";

    public const string Promise = "Publishing waits until every review is green. There are no overrides.";

    /// <summary>
    /// The order here is the order in which areas are shown and evaluated. Each Key must match the
    /// Area of the items that belong to it, or those items are never evaluated.
    /// </summary>
    public static readonly (string Key, string Name)[] Areas =
    {
        (Content, "Content"), (Evidence, "Evidence"), (Privacy, "Privacy"),
        (Community, "Community"), (Legal, "Legal"),
    };

    /// <summary>
    /// The nineteen, in the app's order. A check is met only when the Founder
    /// has said so and the Expedition still agrees; both are written only in
    /// code.
    /// </summary>
    public static readonly IReadOnlyList<ReadinessItem> Items =
    [
        new ReadinessItem("title", Content, "Title supplied", false,
            ""),
        new ReadinessItem("summary", Content, "Summary supplied", false,
            ""),
        new ReadinessItem("category", Content, "Category assigned", false,
            ""),
        new ReadinessItem("charter", Content, "Expedition charter reviewed", true,
            "I have read its summary and where it is heading, and they say what this Expedition is for."),
        new ReadinessItem("sources", Evidence, "Sources reviewed", true,
            "I have looked at every source it cites, and each one is cited for what it shows."),
        new ReadinessItem("references", Evidence, "External references validated", true,
            "I opened each link, and each one shows what it is cited for."),
        new ReadinessItem("attribution", Evidence, "Missing attribution resolved", false,
            ""),
        new ReadinessItem("unsupported", Evidence, "Unsupported observations acknowledged", true,
            "These are shown as unproven, never as fact, until a source supports them."),
        new ReadinessItem("personal", Privacy, "Personal information reviewed", true,
            "Nothing here exposes a living person who has not agreed to be named."),
        new ReadinessItem("scope", Privacy, "Publication scope reviewed", true,
            "I know what everyone, signed in or not, will be able to read."),
        new ReadinessItem("contributors", Privacy, "Contributor visibility reviewed", true,
            "Everyone whose work is here agreed that everyone can read it once it is published."),
        new ReadinessItem("sensitive", Privacy, "Sensitive information removed", true,
            "There are no addresses, phone numbers, account numbers, or medical or money details that should not be public."),
        new ReadinessItem("founder", Community, "Founder confirmed", false,
            ""),
        new ReadinessItem("stewards", Community, "Steward assignments confirmed", true,
            "The people who look after it are the people I want looking after it."),
        new ReadinessItem("model", Community, "Contribution model selected", false,
            ""),
        new ReadinessItem("rules", Community, "Expedition rules reviewed", true,
            "I have read the rules of a published Expedition, and it keeps them."),
        new ReadinessItem("terms", Legal, "Terms acknowledged", true,
            "I accept Pelnevik's terms for a published Expedition."),
        new ReadinessItem("ownership", Legal, "Content ownership acknowledged", true,
            "What I contributed is mine to share, and each contributor shared only their own."),
        new ReadinessItem("rights", Legal, "Publication rights confirmed", true,
            "Nothing in it is someone else's work used without their permission."),
    ];

    /// <summary>
    /// A key that matches no area gives the default tuple, whose Name is null, so this returns ""
    /// rather than throwing.
    /// </summary>
    public static string AreaName(string key) => Areas.FirstOrDefault(a => a.Key == key).Name ?? "";

    /// <summary>In one area, the keys that ask for the Founder's tick.</summary>
    public static IReadOnlyList<string> TickedIn(string area) =>
        Items.Where(i => i.Area == area && i.Confirm).Select(i => i.Key).ToList();

    // ---- Evaluation -------------------------------------------------------

    /// <summary>
    /// Whether an Expedition may be published. A check is met when the
    /// Founder's sign off is there and still means what it did when it was
    /// written down, which is only when no tick and no evidence has changed
    /// since. The rest of its checks are read from the facts.
    /// </summary>
    public static ReadinessView Evaluate(ReadinessFacts f, IReadOnlyDictionary<string, DateTimeOffset> confirmed) =>
        new(Areas.Select(a => new ReadinessArea(a.Key, a.Name,
                Items.Where(i => i.Area == a.Key).Select(item =>
                {
                    // The dictionary is keyed by the check's key, and a key with no entry means
                    // the check was never ticked. Entries for keys not among the Items are never
                    // looked at.
                    DateTimeOffset? when = confirmed.TryGetValue(item.Key, out var w) ? w : null;

                    var (met, detail, waiting, datum) = Read(item.Key, f);

                    // A tick is stale only when the evidence the check reads is strictly newer
                    // than the tick. A check whose Read returns no date never goes stale, and a
                    // tick at the same instant as the evidence still holds.
                    var stale = when is { } c && datum is { } d && d > c;
                    var ticked = when is not null && !stale;

                    // A check that asks for a tick is met only while the tick still holds.
                    var needsTick =
                        item.Confirm
                        && !(item.Key == "unsupported" && f.Unsupported.Count == 0)
                        && !(item.Key == "references" && f.Links.Count == 0);

                    // A check that Read reports as unmet stays unmet whatever its tick says. Only
                    // checks that are met by the facts can be held back for want of a current
                    // tick.
                    var ok = met && (!needsTick || ticked);

                    // Confirmed is only true while the tick is current, so a stale tick reports
                    // Confirmed false and Stale true, and ConfirmedAt still carries its time.
                    return new ReadinessState(item, ok, detail, waiting, ticked, stale, when);
                }).ToList()))
            .ToList(), f);

    // ---- One check at a time ---------------------------------------------

    /// <returns>
    /// Whether it is met; what it reads today; what still stands in
    /// the way; and when the evidence it reads is from.
    /// </returns>
    private static (bool Met, string Detail, string Waiting, DateTimeOffset? Datum) Read(string key, ReadinessFacts f)
    {
        // Every key in Items has a case here. A key with no case falls to the end and is never
        // met, so a new check added to Items without a case here would block publishing.
        switch (key)
        {
            case "title":
                // Title is read without a null check, unlike About below. A title of only spaces
                // is unmet but is still shown as the detail, with nothing given as waiting.
                return (f.Title.Trim().Length > 0, f.Title, null, null);

            case "summary":
                return string.IsNullOrWhiteSpace(f.About)
                    ? (false, "No summary yet.", "Write what it is into.", null)
                    : (true, f.About, null, null);

            case "category":
                return f.ExploreType is null
                    ? (false, "Not placed on Explore yet.", "Place it on Explore: its kind of Expedition, and where it sits.", null)
                    : (true, "On Explore as " + (ExploreMap.Type(f.ExploreType)?.Name ?? f.ExploreType) + ".", null, null);

            // This always counts as met by the facts. Because it asks for a tick and reads
            // DirectionAt, changing the direction after the Founder ticked makes the tick stale
            // again.
            case "charter":
                // Optional: publishing asks for nothing more than a place on
                // Explore, so an Expedition that carries no direction is not
                // held back. When it does, it is read here.
                return (true,
                    f.Direction is null
                        ? "Where it is heading is not written yet: it is not needed to publish."
                        : "Heading: " + f.Direction,
                    null, f.DirectionAt);

            // Pending suggestions, claims or citations block this check outright, with or without
            // a tick. Once they are answered, the new LastEvidenceAt can be later than an earlier
            // tick and stale it.
            case "sources":
                if (f.Waiting > 0)
                {
                    return (false,
                        Count(f.Sources, "source") + " cited.",
                        Count(f.Waiting, "suggestion, claim or citation") + " waiting for review. Answer them first.",
                        f.LastEvidenceAt);
                }

                return (true,
                    Count(f.Sources, "source") + " cited, nothing waiting for review.",
                    null, f.LastEvidenceAt);

            // Both branches are met. The difference comes from the needs-tick rule in Evaluate,
            // which asks for a tick only when there is at least one link.
            case "references":
                return f.Links.Count == 0
                    ? (true, "No source here has a link.", null, f.LastLinkAt)
                    : (true, Count(f.Links.Count, "link") + " to open.", null, f.LastLinkAt);

            case "attribution":
                return f.Unattributed.Count == 0
                    ? (true, "Every source says where it can be found.", null, null)
                    : (false,
                        Count(f.Unattributed.Count, "source") + " without a link or a place in it.",
                        "Add where each can be found: a link, a page, a date or a minute of a recording.", null);

            case "unsupported":
                return f.Unsupported.Count == 0
                    ? (true, "Every claim that needs a source has one.", null, f.LastUnsupportedAt)
                    : (true, Count(f.Unsupported.Count, "claim") + " still asking for a source.", null, f.LastUnsupportedAt);

            case "personal":
                return (true,
                    f.PeopleNamed == 0
                        ? "No person is named in the threads contributed."
                        : Count(f.PeopleNamed, "person", "people") + " named in the threads contributed.",
                    null, f.LastContentAt);

            // Active adds to the sentence only; it does not change whether the check is met.
            case "scope":
                var scope = f.Active
                    ? ", and everything the Expedition found"
                    : "";
                return (true,
                    $"Everyone will read {Count(f.Threads, "thread")}, {Count(f.Artifacts, "artifact")} given on their own, {Count(f.Claims, "claim")} and {Count(f.Sources, "source")}{scope}.",
                    null, f.LastContentAt);

            case "contributors":
                return (true,
                    f.Contributors == 0
                        ? "Only its Founder's work is here."
                        : Count(f.Contributors, "person", "people") + " contributed. Each ticked who would see their work when they gave it.",
                    null, f.LastContentAt);

            case "sensitive":
                // Nothing here is read from the facts, so this check depends entirely on a current
                // tick. LastContentAt makes any later content change ask for the tick again.
                return (true, "Look through what it holds before ticking.", null, f.LastContentAt);

            case "founder":
                return f.HasFounder
                    ? (true, "Its Founder answers for it.", null, null)
                    : (false, "It has no Founder yet.", "Someone takes responsibility for it as its Founder.", null);

            case "stewards":
                return (true,
                    f.Holders.Count == 0
                        ? "Only its Founder looks after it."
                        : string.Join(", ", f.Holders.Select(h => h.Person + " (" + JourneyRoles.Name(h.Capacity) + ")")),
                    null, f.LastRoleAt);

            case "model":
                return f.ContributionModel is null
                    ? (false, "Not chosen yet.", "Choose how contributions work here.", null)
                    : (true, ContributionRules.Name(f.ContributionModel) + ": " + ContributionRules.Says(f.ContributionModel), null, null);

            // Rules and terms carry no date, so their ticks never go stale from here, even if the
            // text of Rules or Terms changes.
            case "rules":
                return (true, Count(Rules.Length, "rule") + ".", null, null);

            case "terms":
                return (true, Count(Terms.Length, "term") + ".", null, null);

            // The detail is empty here and for rights; what the Founder is asked to state is
            // carried by the item's own wording.
            case "ownership":
                return (true,
                    "",
                    null, f.LastContentAt);

            case "rights":
                return (true,
                    "",
                    null, f.LastContentAt);
        }

        // This is reached only for a key with no case, and it is always unmet.
        return (false, "", null, null);
    }

    /// <summary>
    /// This uses a plain "s" plural unless a form for many is given. For example, Count(2,
    /// "person", "people") gives "2 people", Count(0, "link") gives "0 links", and Count(1,
    /// "claim") gives "1 claim".
    /// </summary>
    private static string Count(int n, string one, string many = null) =>
        n == 1 ? "1 " + one : $"{n} {many ?? one + "s"}";

    /// <summary>The rules of a published Expedition, shown in full in Readiness.</summary>
    public static readonly string[] Rules =
    {
        "Evidence settles what is true. What the evidence cannot settle is shown as disputed, never decided.",
        "A guess is never shown as a fact. A claim stays unproven until a source supports it.",
        "Contributions are linked, never copied: a contributor may withdraw their own.",
        "Anyone named may ask to be removed, and a living person who could be exposed is hidden at once.",
        "Its Founder answers for it first; Pelnevik decides only what its Founder cannot, on stated grounds.",
        "Publishing is not taken back. It does not end the Expedition: people may still contribute, light Lanterns and offer to help.",
    };

    /// <summary>The terms a contributor accepts by publishing, shown in full in Readiness.</summary>
    public static readonly string[] Terms =
    {
        "What is published can be read by anyone, signed in or not, and found by search engines.",
        "Each contributor keeps what they made; publishing lets Pelnevik show it here, with their name beside it.",
        "Pelnevik may hide anything that breaks these rules or the law, and tells its Founder why.",
        "Its Founder is accountable for what it holds when it is published.",
    };
}

/// <summary>One check, read against the Expedition as it stands.</summary>
/// <param name="ConfirmedAt">When it was last ticked, if it ever was.</param>
public sealed record ReadinessState(ReadinessItem Item, bool Met, string Detail, string Waiting,
    bool Confirmed, bool Stale, DateTimeOffset? ConfirmedAt);

public sealed record ReadinessArea(string Key, string Name, IReadOnlyList<ReadinessState> Items)
{
    /// <summary>
    /// An area with no items would count as green, but every key in Areas has items in Items.
    /// </summary>
    public bool Green => Items.All(i => i.Met);
    /// <summary>
    /// For example, three of four met reads "3 of 4"; every one met reads "ready" rather than "4 of
    /// 4".
    /// </summary>
    public string Count => Green ? "ready" : $"{Items.Count(i => i.Met)} of {Items.Count}";
}

/// <param name="Areas">The five areas, and what stands in each.</param>
public sealed record ReadinessView(IReadOnlyList<ReadinessArea> Areas, ReadinessFacts Facts)
{
    /// <summary>Publishing waits on every review being green. There are no overrides.</summary>
    public bool Ready => Areas.All(a => a.Green);

    /// <summary>
    /// These are the areas still holding publishing back, in the order of Areas. The list is empty
    /// exactly when Ready is true.
    /// </summary>
    public IReadOnlyList<ReadinessArea> NotYet => Areas.Where(a => !a.Green).ToList();
}
