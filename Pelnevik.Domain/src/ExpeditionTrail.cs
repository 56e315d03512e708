namespace Pelnevik.Domain;

using System.Linq;

/// <summary>
/// The full story of one Expedition: who charted it, who serves, what
/// was given and why, what was claimed and how it changed, what was
/// corrected, what sustains it, where it lives, when it was commissioned
/// and published, and who it has lit — in order, beginning to end.
/// A Journey without this story would be mystery.
///
/// Everything here is composed from facts the acts already keep, so the
/// trail cannot drift from what happened. It is built for the person who
/// has it open — they may see the people who took part; an outsider never
/// sees this, they see the Journey.
/// </summary>
public static class ExpeditionTrail
{
    /// <summary>How much of each thread the trail shows.</summary>
    public const int QuoteMax = 160;

    /// <summary>The newest steps always shown; the rest fold behind a disclosure.</summary>
    public const int Shown = 10;

    /// <summary>The trail's heading.</summary>
    public const string Heading = "Expedition Trail";

    /// <summary>What the account must never claim.</summary>
    public const string Kept = "Its trail of who added what is kept for the people building it until its Founder publishes it.";

    public static IReadOnlyList<TrailStep> Compose(TrailFacts f)
    {
        var steps = new List<TrailStep>();

        // If anonymity is asked for, it wins over any name that was recorded.
        if (f.ChartedBy is not null || f.ChartedAnonymously)
            steps.Add(new TrailStep(f.ProposedAt, "charted", f.ChartedAnonymously
                ? "Charted by someone who asked not to be named"
                : "Charted by " + f.ChartedBy));

        foreach (var r in f.Roles)
        {
            steps.Add(new TrailStep(r.BeganAt, "role",
                r.Role == "founder" ? $"{r.Name} became its Founder"
                : $"{r.Name} became {Article(JourneyRoles.Name(r.Role))} {JourneyRoles.Name(r.Role)}"));
            // A role that ends at the same moment the same person begins another role is a
            // handoff. The new role's step already tells it, so no separate "no longer" step is
            // added.
            if (r.EndedAt is { } ended && !f.Roles.Any(o => o.Person == r.Person && o.BeganAt == ended))
                steps.Add(new TrailStep(ended, "role-ended", $"{r.Name} is no longer {Article(JourneyRoles.Name(r.Role))} {JourneyRoles.Name(r.Role)}"));
        }

        foreach (var t in f.Threads)
            steps.Add(new TrailStep(t.At, "thread", "Thread contributed by " + t.By, t.Thread));

        foreach (var g in f.Given)
            steps.Add(g.Kind is "correction"
                ? new TrailStep(g.At, "correction", "Correction recorded by " + g.By, Cut(g.What))
                : new TrailStep(g.At, "artifact", $"{g.What} added by {g.By}"));

        foreach (var c in f.Claims)
        {
            var type = JourneyClaimTypes.Name(c.Type);
            // "Accepted by" appears only when someone other than the adder accepted it.
            steps.Add(new TrailStep(c.At, "claim", $"{type} added by {c.By}" + (c.AcceptedBy is not null && c.AcceptedBy != c.By ? ", accepted by " + c.AcceptedBy : ""), Cut(c.Text)));
            if (c.Retyped is { } r)
                steps.Add(new TrailStep(r.At, "understanding", $"Understanding changed: now {Article(type)} {type}" + (r.By is not null ? ", by " + r.By : ""), Cut(c.Text)));
        }

        foreach (var s in f.Sources)
            steps.Add(new TrailStep(s.At, "source", $"Source cited by {s.By}" + (s.AcceptedBy is not null && s.AcceptedBy != s.By ? ", accepted by " + s.AcceptedBy : "") + $": {s.Title} ({CitationKinds.Name(s.Kind)})", Cut(s.For)));

        foreach (var s in f.Supports)
            steps.Add(new TrailStep(s.At, "support", $"{JourneyClaimTypes.Name(s.ClaimType)} by {s.ClaimBy} supported by {s.By}", Cut(s.ClaimText)));

        foreach (var r in f.Relations)
            steps.Add(new TrailStep(r.At, "relation", $"Relationship established between {f.Title} and {r.Other}" + (r.By is not null ? " by " + r.By : "")));

        // A direction step needs both the record and its words.
        if (f.Direction is { } dr && f.DirectionWords is { } dwords)
            steps.Add(new TrailStep(dr.At, "direction", "Where it is heading, written by " + (dr.By ?? "its Founder"), Cut(dwords)));

        if (f.Placed is { } pl)
            steps.Add(new TrailStep(pl.At, "placed", "Placed on Explore" + (f.PlacedAs is not null ? $" as {f.PlacedAs}" : "") + (pl.By is not null ? " by " + pl.By : "")));

        if (f.Commissioned is { } when)
            steps.Add(new TrailStep(when, "commissioned", f.Number is { } no ? $"Commissioned as Expedition No. {no}: Pelnevik began reading its sources" : "Commissioned: Pelnevik began reading its sources"));

        if (f.Published is { } pub)
            steps.Add(new TrailStep(pub.At, "published", "Published" + (pub.By is not null ? " by " + pub.By : "") + ": open to the world"));

        steps.AddRange(Milestones(f.Lighters));

        // Steps are sorted by time, then by Order. At the same instant, charting comes first and
        // publishing comes last. Steps with equal time and rank keep the order they were added in,
        // because OrderBy is stable.
        return steps.OrderBy(s => s.At).ThenBy(s => Order(s.Kind)).ToList();
    }

    /// <summary>
    /// "Lit by 5", "10", "25"… only at the round numbers, never as the
    /// names of the people.
    /// </summary>
    public static IEnumerable<TrailStep> Milestones(IReadOnlyList<TrailLighter> lighters)
    {
        var seen = new HashSet<int>();
        foreach (var l in lighters.OrderBy(l => l.At))
        {
            // Only a person's first lighting counts, so lighting twice never advances the count. A
            // milestone is emitted once, at the lighting that brings the distinct count to 5, 10,
            // 25 and so on.
            if (seen.Add(l.Person) && LanternMilestones.Contains(seen.Count))
                yield return new TrailStep(l.At, "lanterns", $"Lit by {seen.Count} people");
        }
    }

    public static readonly int[] LanternMilestones = [5, 10, 25, 50, 100, 250, 500, 1000];

    /// <summary>
    /// Any kind not listed here, including claims, sources and lantern milestones, ranks 5: after
    /// direction and before publishing.
    /// </summary>
    static int Order(string kind) => kind switch
    { "charted" => 0, "role" => 1, "placed" => 2, "direction" => 3, "published" => 9, _ => 5 };

    /// <summary>What the trail's introduction says, in one honest line.</summary>
    public static string Says(bool published) =>
        "Who started it, who advanced it, and how understanding grew, step by step." + (published ? "" : " It is open to everyone once it is published.");

    public static string MoreSteps(int n) => n == 1 ? "1 more step" : $"{n} more steps";

    /// <summary>A trail day, as month, day and year.</summary>
    public static string Day(DateTimeOffset at) => at.ToString("MMM d, yyyy");

    /// <summary>The newest steps always shown; the rest fold behind one disclosure.</summary>
    public static (IReadOnlyList<TrailStep> Shown, IReadOnlyList<TrailStep> Folded, IReadOnlyList<TrailStep> Quiet) Fold(IReadOnlyList<TrailStep> steps)
    {
        // Eleven steps or fewer are all shown. The oldest step stays visible beside the newest
        // ones.
        if (steps.Count <= Shown + 1) return (steps, [], []);
        // With 15 steps, the first is shown, steps 2 to 6 fold, and the last 9 are returned as
        // Quiet.
        var folded = steps.Skip(1).Take(steps.Count - Shown).ToList();
        return (steps.Take(1).ToList(), folded, steps.Skip(1 + folded.Count).ToList());
    }

    public static string Cut(string text)
    {
        // Line breaks become spaces so a quote stays on one line.
        var t = text.Trim().Replace('\n', ' ');
        if (t.Length <= QuoteMax) return t;
        // The search looks for the last space before index 159. A space past index 80 gives a word
        // boundary. Otherwise the text is cut hard at 159 characters. With the ellipsis, the
        // result is at most 160 characters.
        var space = t.LastIndexOf(' ', QuoteMax - 1);
        // Trailing punctuation is trimmed so the ellipsis never follows a comma or colon.
        return (space > QuoteMax / 2 ? t[..space] : t[..(QuoteMax - 1)]).TrimEnd(' ', ',', ';', ':') + "…";
    }

    /// <summary>
    /// The article is chosen by the first letter only, so an empty name gets "a".
    /// </summary>
    static string Article(string word) => word.Length > 0 && "AEIOU".Contains(char.ToUpperInvariant(word[0])) ? "an" : "a";
}
