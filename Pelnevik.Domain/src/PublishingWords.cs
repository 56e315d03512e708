namespace Pelnevik.Domain;

// The words a Founder reads on the page where a work is prepared to leave
// harbor. Plain, and true about what publishing is: it opens the work to
// everyone and is not taken back, it does not end the Expedition, and each
// review is the Founder's to pass.
public static class PublishingWords
{
    public const string Published = "Published";
    public const string NotYetHeading = "Not published yet";
    public const string LightsHeading = "Publishing readiness";
    public const string YouBuild = "You are one of the people building it, so you see what it holds.";
    public const string FounderReviews =
        "Its Founder reviews it before it is published. Publishing waits until every light is green.";
    public const string Heading = "Prepare it to leave harbor";
    public const string NotTheFounder =
        "You are one of the people building it: you see how far it has come. Its Founder makes the reviews.";
    public const string SummaryLabel = "What it is into";
    public const string SaveSummary = "Save the summary";
    public const string ModelLegend = "How contributions work here";
    public const string SaveModel = "Save how contributions work";
    public const string ReadyHeading = "Ready to leave harbor";
    public const string NotReadyHeading = "Not ready yet";
    // What the Founder is agreeing to when every review is green.
    public const string ReadySays =
        "Every review is green. Publishing opens it to the world and is not taken back. It does not end the " +
        "Expedition: people can still contribute, light Lanterns and offer to help.";
    public const string FounderPublishes = "Its Founder publishes it.";
    public const string FounderPrepares = "Its Founder prepares it for publishing.";
    public const string FounderReviewsIt = "Its Founder reviews it before publishing.";
    public const string ChooseReview = "Choose a review.";
    public const string FounderWritesSummary = "Its Founder writes its summary.";
    public const string WriteIt = "Write what it is into.";
    public const string SummaryWritten = "The summary is written.";
    public const string FounderChooses = "Its Founder chooses how contributions work.";
    public const string ChooseModel = "Choose how contributions work here.";

    // A published work's first line, by date.
    public static string OpenSince(DateTimeOffset at, string? publisher) =>
        "Open to the world since " + at.ToString("MMMM d, yyyy")
        + (publisher is null ? "" : ", published by " + publisher) + ". Anyone, signed in or not, reads what it holds.";

    // What a published work still is, later on the page.
    public static readonly string[] StillOpen =
    [
        "Light a Lantern", "Follow", "Contribute", "Suggest artifacts",
        "Suggest relationships", "Apply for stewardship",
    ];

    /// <summary>
    /// The wording comes from StillOpen, so the sentence changes whenever that list does. "Light a
    /// Lantern" becomes "light a lantern".
    /// </summary>
    public static string StillBuilt =>
        "Publication is a state, not the end. It is still being built: "
        + string.Join(", ", StillOpen.Select(s => s.ToLowerInvariant())) + ".";

    // What stands between a work the Expedition has found and one now open to
    // the world.
    public static string NotYet(string keptUntilPublished) =>
        keptUntilPublished + " Everyone sees that it exists, who is building it, where it is heading and its support.";

    // What a Founder is about to do, before the button is pressed.
    public static string OpensIt(int threads, int people, int given, bool active) =>
        "Publishing it opens it to the world: " + Count(threads, "thread") + " from " +
        (people == 1 ? "1 person" : people + " people") +
        (given > 0 ? ", " + Count(given, "artifact") + " given on their own" : "") +
        (active ? ", and everything the Expedition finds" : "") +
        ". It does not end the journey: people can still light Lanterns for it, follow it, contribute and offer to help.";

    /// <summary>
    /// Until every review is green the button prepares the work rather than publishing it.
    /// </summary>
    public static string Go(bool ready) => ready ? "Publish it" : "Prepare to publish";

    // How many lights are green, in words.
    public static string Light(ReadinessArea a) =>
        a.Green ? "Ready" : a.Items.Count(i => i.Met) + " of " + a.Items.Count;

    public static string Kicker(string title) => "Before publishing · " + title;

    // What the page is for.
    public static string Lead(string title) =>
        "Publishing opens " + title + " to the world: anyone, signed in or not, will read what it holds, with the " +
        "name of each person beside what they gave. Its Founder answers for it, so each review below is the " +
        "Founder's to make before it sails. Publishing waits until every review is green. There are no overrides.";

    public static string Review(string area) => area + " review";

    public static string Done(bool met) => met ? "done" : "not yet";

    // Reviewed, but new gathering has been found since: look again.
    public static string Stale(DateTimeOffset reviewed) =>
        "Something was added after you reviewed this on " + reviewed.ToString("MMMM d") + ": look again.";

    public static string Reviewed(DateTimeOffset? at) =>
        at is { } t ? "Reviewed on " + t.ToString("MMMM d") + "." : "Not reviewed yet.";

    /// <summary>
    /// The area is lowercased to sit mid-sentence, so "Sources" becomes "save the sources review".
    /// </summary>
    public static string SaveReview(string area) => "Save the " + area.ToLowerInvariant() + " review";

    // Where a Founder goes to make a review, when it is made somewhere else.
    public static string? Way(string key) => key switch
    {
        "category"    => "Place it on Explore",
        "sources"     => "Review what is waiting",
        "attribution" => "See its claims",
        "founder"     => "Back to the journey",
        _             => null,
    };

    /// <summary>
    /// The verb agrees with the number of reviews named. One gives "Sources is not green yet", two
    /// give "... are". An empty list still reads "are", with nothing named before it.
    /// </summary>
    public static string NotReadySays(IReadOnlyList<string> notYet) =>
        "Publishing waits until every review is green: " + string.Join(", ", notYet) + " " +
        (notYet.Count == 1 ? "is" : "are") + " not green yet. There are no overrides.";

    public static string PublishButton(string title) => "Publish " + title;

    public static string PublishedAlready(string title) => title + " is published already.";

    public static string NeedsFounder(string title) =>
        title + " can be published once someone takes responsibility for it as its Founder.";

    public static string ReviewSaved(string area) => area + " review saved.";

    public static string ModelChosen(string model) =>
        "Contributions here: " + ContributionRules.Name(model) + ".";

    /// <summary>
    /// Same rule as NotReadySays, but the reviews not yet green are listed at the end, so this one
    /// can take any sequence.
    /// </summary>
    public static string NotGreen(IEnumerable<string> notYet) =>
        "Publishing waits until every review is green. There are no overrides. Not green yet: "
        + string.Join(", ", notYet) + ".";

    public static string PublishedNow(string title) =>
        title + " is published: open to the world. It is not finished: people can still light Lanterns for it, " +
        "follow it, contribute, suggest evidence and offer to help.";

    // The most important thing still undone, in one short sentence.
    public static string? Problem(string title, bool published, bool hasFounder, string role)
    {
        // Being published outranks everything else, so a published work never reports a missing
        // Founder.
        if (published) return PublishedAlready(title);
        // Only a work that has a Founder gets this far, and then only someone who is not the
        // Founder is told anything.
        if (!hasFounder) return NeedsFounder(title);
        // The role is compared as the exact lowercase string "founder"; the Founder gets null
        // because nothing stands in their way here.
        return role == "founder" ? null : FounderPublishes;
    }

    /// <summary>
    /// This only adds an "s", so it suits regular nouns like "thread" and "artifact". Zero reads "0
    /// threads" and 2 reads "2 threads".
    /// </summary>
    private static string Count(int n, string one) => n == 1 ? "1 " + one : n + " " + one + "s";
}
