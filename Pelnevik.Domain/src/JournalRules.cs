using Pelnevik.Domain;

namespace Pelnevik.Domain;

/// <summary>The words of an Expedition Journal in the browser.</summary>
public static class JournalRules
{
    /// <summary>
    /// These strings are shown exactly as written, so any change here is a visible change in the
    /// browser.
    /// </summary>
    public const string Title = "Expedition Journal";
    public const string Open = "Open the Expedition Journal";
    public const string Print = "Print the journal";
    public const string Says = "An explorer's log of what this Expedition uncovered: its periods, timeline, people, places, sources, landmarks and discoveries, with pages for notes.";
    public const string Kept = "It is read by the people building it until its Founder publishes it.";

    public const string Underway = "Still underway";
    public const string HoldsHeading = "What it holds";
    public const string PlacesHeading = "Important locations";
    public const string ConnectHeading = "How they connect";
    public const string ArtifactsHeading = "Artifacts";
    public const string MilestonesHeading = "Milestones";
    public const string NotesHeading = "Notes";

    public const string NoPeople = "No one is named in the sources yet.";
    public const string NoPlaces = "No place is named in the sources yet.";
    public const string NoMilestones = "None stand out yet.";
    /// What is said when there is nothing hidden to find out.
    public const string NoDiscoveries = "Nothing hidden has come to light yet. Every source added is read.";

    /// How many pages for notes the journal has.
    public const int NotesPages = 3;

    /// The words printed under a private journal.
    public static string KeptFor(string title) => "The Expedition Journal of " + title + " is read by the people building it until its Founder publishes it.";

    /// The file name it prints under: its title, so it is named for the Expedition.
    public static string PrintedAs(string title) => "Expedition Journal: " + title;

    /// <summary>
    /// The World name is shown after a middle dot. This line sits above the title on the journal
    /// page.
    /// </summary>
    public static string Kicker(string world) => "Expedition Journal · World of " + world;

    /// "Expedition N".
    public static string Number(int? number) => "Expedition " + JourneyStates.Number(number);

    /// <summary>
    /// The commissioner is named only when one is given and is not the founder, so one person is
    /// never credited twice.
    /// </summary>
    public static string Who(string founder, string? commissioner) =>
        "Founded by " + founder + (commissioner is not null && commissioner != founder ? " · commissioned by " + commissioner : "");

    /// <summary>
    /// Dates are printed as month name, day and four-digit year. The journal's own date is added
    /// only when written has a value.
    /// </summary>
    public static string Dates(DateTimeOffset? begun, DateTimeOffset? written) =>
        "Begun " + begun?.ToString("MMMM d, yyyy") + (written is { } w ? $" · this journal {w:MMMM d, yyyy}" : "");

    /// <summary>
    /// Both counts are printed as given. Nothing here checks that read does not exceed sources.
    /// </summary>
    public static string StillReading(int read, int sources) =>
        $"The Expedition is still reading its sources: {read} of {sources} so far. This journal fills as it goes.";

    /// A dated from-to span in a sentence: "1647–1719", or just the year when there was one.
    public static string Span(int year, int? end) =>
        end is not { } e || e == year ? year.ToString() : $"{year}–{e}";

    /// A figure's name, given their relation to a person named first, when there is one.
    public static string FigureName(string name, string? relation) =>
        relation is null ? name : name + ", " + relation;

    /// <summary>
    /// Only exactly 1 takes the singular. InSources(0) reads "in 0 sources" and InSources(1) reads
    /// "in 1 source".
    /// </summary>
    public static string InSources(int n) => $"in {n} {(n == 1 ? "source" : "sources")}";

    /// <summary>
    /// A written when takes precedence over year, and year is shown only when when is null. With
    /// neither, the line is just the kind's name and the thread.
    /// </summary>
    public static string ArtifactLine(string kind, string? when, int? year, string thread) =>
        ArtifactKinds.Name(kind) + (when is null ? (year is null ? "" : " · " + year) : " · " + when) + " · " + thread;
}
