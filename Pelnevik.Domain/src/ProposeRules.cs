using Pelnevik.Domain;

namespace Pelnevik.Domain;

/// <summary>
/// Proposing an Expedition — charting a journey. The words here are the ones a person reads as they do it; the
/// routes render them as given, so naming them here is naming them for the page.
/// </summary>
public static class ProposeRules
{
    /// <summary>
    /// The Expedition is what the people call it: “Suggest a Journey” is the page's name, and “Suggest an
    /// Expedition” is the one a person knows it by, from sharing one. Both are said.
    /// </summary>
    public const string Heading = "Suggest a journey";

    /// <summary>
    /// The heading keeps a lower-case "journey", while this keeps a capital "Expedition". The two
    /// phrases are meant to differ, so matching their case would merge them.
    /// </summary>
    public const string SuggestAnExpedition = "Suggest an Expedition";

    /// <summary>A journey not yet begun: the name shown when a journey has no title.</summary>
    public const string Untitled = "A journey not yet begun";

    /// <summary>
    /// What a person is told before they chart a journey: that it is permanent, and that nobody owes it the work.
    /// </summary>
    /// <remarks>Generosity, not friction, is the throttle: anyone may chart, and nobody is pushed to.</remarks>
    public const string Says = "Your Lantern charts it: it stays for good, and anyone can find it, support it, follow it, or take responsibility for it as its Founder. You are not signing up for the work, unless you want to.";

    /// <summary>What the suggestion-chips do under the title: begin from Explore, no “suggestion” said about it.</summary>
    public const string StartedFromPrefix = "Started from Explore: ";

    public const string TitleLabel = "What is the journey into?";

    public const string TitlePlaceholder = "Green Tomatoes, USS Arizona, The Pleasant family, Battle of Midway…";

    public const string WorldLegend = "Where will people first find it?";

    /// <summary>
    /// Pairs with WorldLegend. The chosen World only decides where a journey is listed first.
    /// </summary>
    public const string WorldNote = "Every journey includes all seven Worlds. This is only where it is listed first.";

    public const string Likely = "Likely";

    public const string AboutLabel = "In a few words, what is it? (optional)";

    public const string AboutPlaceholder = "Heirloom tomatoes picked before they ripen, and the people who grow them.";

    /// <summary>
    /// Checking this makes a Founding, and WorldFor then plots no guessed World.
    /// </summary>
    public const string FoundLabel = "I'll take responsibility for it as its Founder: I will begin this journey.";

    public const string Seen = "Everyone can see a charted journey, its name and these words. If it is already charted, you are taken to it.";

    public const string ChartIt = "Chart it";

    /// <summary>
    /// A bare lower-case word, unlike the sentences around it.
    /// </summary>
    public const string Found = "found";

    public const string ChooseWorld = "Choose the World where people will first find it.";

    public const string TooMany = "That is a lot of journeys charted in one day. Others can wait until tomorrow.";

    /// <summary>
    /// Starts with a comma and a space because StartedFrom joins it straight after the suggestion
    /// text. For example, "Started from Explore: " + suggestion + ", under Food." With pattern set,
    /// a second sentence is added.
    /// </summary>
    public static string StartedUnder(string branch, bool pattern) =>
        $", under {branch}." + (pattern ? " Name your own subject: it will sit under the same branch." : "");

    /// <summary>What a person sees after choosing a suggestion, whole and editable there at their Lantern.</summary>
    public static string StartedFrom(string suggestion, string branch, bool pattern) =>
        StartedFromPrefix + suggestion + StartedUnder(branch, pattern);

    /// <summary>For when the suggestion is the question (“What did a family name mean…”), as Pelnevik's own charts read.</summary>
    public static string PatternPlaceholder(string suggestion) =>
        suggestion.Replace("your ", "my ").Replace("Your ", "My ");

    /// <summary>What a person reads once a journey is charted: one line, and then finding it.</summary>
    public static string Charted(string title) =>
        $"{title} is charted. It stays for good, and anyone can find it; someone may take responsibility for it as its Founder.";

    /// <summary>What the Lantern Founding it is told, on the page a Founding lands with no title for them.</summary>
    public static string YouFounded(string title) =>
        $"You are the Founder of {title}. Others can now contribute threads, and anyone can fund it to make it an Expedition.";

    /// <summary>
    /// What the Lantern who proposed a journey already charted is told, when another proposes it first.
    /// </summary>
    public static string FoundedAlready(string title) =>
        $"{title} is here already, and has a Founder. Light a Lantern for it, follow it, or contribute a thread.";

    // The guess that keeps every Explore chart and Search honest from the moment a journey begins: no word chosen.

    /// <summary>No Worlds, or all seven, where that says nothing, rather than a guess plotted at the launch point.</summary>
    public static IReadOnlyList<PelnevikWorld> LikelyFor(string title) =>
        ExpeditionTitles.Clean(title) is { Length: > 0 } cleaned && Worlds.Guess(cleaned) is { Count: < 7 } g ? g : Array.Empty<PelnevikWorld>();

    /// <summary>The World to plot it in: a named one, or nothing for a Founding; otherwise the likeliest, else the launch point.</summary>
    public static PelnevikWorld? WorldFor(string? world, string title, bool found) =>
        Worlds.Of(world) is { } chosen ? chosen : found ? null : LikelyFor(title).FirstOrDefault();

    /// <summary>The words about a journey, kept short of what they may be, so that no 4,000 words run down the page.</summary>
    public static string? About(string? about) =>
        string.IsNullOrWhiteSpace(about) ? null : about.Trim() is { Length: > ExpeditionTitles.AboutMax } words ? words[..ExpeditionTitles.AboutMax] : about.Trim();
}
