namespace Pelnevik.Domain;

/// <summary>
/// The words that are settled rather than chosen, so every book and its PDF
/// say a thing the same way.
/// </summary>
public static class PublicationRules
{
    /// <summary>The version of the book's section framework.</summary>
    public const int Framework = 1;

    /// <summary>What an empty section says instead of an empty page.</summary>
    public const string LeftBlank = "This section intentionally left blank.";

    /// <summary>
    /// What a later book says in a section it has nothing new for.
    /// </summary>
    public const string NoNewMaterial =
        "No new material was published for this section during this publication cycle.";

    /// <summary>The labels of the book's identity rows.</summary>
    public const string ExpeditionNumber = "Expedition Number";
    /// <summary>
    /// Sits beside the number row. The identifier row has a value from the start, while the number
    /// row reads NoNumber until the Expedition is commissioned.
    /// </summary>
    public const string ExpeditionIdentifier = "Expedition Identifier";

    /// <summary>What a row says instead of a name, when there is none.</summary>
    public const string None = "None named.";

    /// <summary>What the number row says before the Expedition is commissioned.</summary>
    public const string NoNumber = "None on this date: it is given when the Expedition is commissioned.";
    /// <summary>
    /// Label of the date row. StillReading and NoNumber both say "on this date", meaning this row's
    /// date.
    /// </summary>
    public const string PublicationDate = "Publication Date";

    /// <summary>The heading above the books' place.</summary>
    public const string Heading = "Books";

    /// <summary>What books are, said where the Founder first meets them.</summary>
    public const string Says =
        "When its Founder publishes it, the Expedition becomes a book: five " +
        "sections, frozen on that day. New discoveries come out as Addendums; " +
        "a book is never changed.";

    /// <summary>
    /// Label of the button for the first book only. Later books use PublishAddendum, so the first
    /// reads as "Make the book" and never as "Publish Publication".
    /// </summary>
    public const string MakeBook = "Make the book";

    /// <summary>What is said when there is nothing to put in a book, instead of offering one.</summary>
    public const string NothingNew = "Everything it holds is already in a book.";
    /// <summary>
    /// Said on the page in place of the make button, where NotFounder is the answer when
    /// a request to publish is refused for the same reason. Keep the two in step if either is
    /// reworded.
    /// </summary>
    public const string FounderMakesIt = "Only its Founder makes its books.";
    /// <summary>
    /// The page-side partner of NotPublished. The first says when a book becomes
    /// possible, the second why a request was turned down.
    /// </summary>
    public const string PublishFirst = "A book is made once the journey is published.";
    /// <summary>
    /// Label on a book that is kept and can be shown.
    /// </summary>
    public const string Open = "Open";
    /// <summary>
    /// For a book that is known to exist but whose PDF is not on this PC, so Open has nothing to
    /// show yet.
    /// </summary>
    public const string NotCarried = "The sync has not brought this book to this PC.";
    /// <summary>
    /// Refusal when the book could not be kept. Kept is what is said when it succeeds.
    /// </summary>
    public const string NotKept = "library.example could not keep that book.";
    /// <summary>
    /// Refusal for a publish request from anyone but the Founder. FounderMakesIt says the same
    /// thing before any request is made.
    /// </summary>
    public const string NotFounder = "Only the journey's Founder publishes its books.";
    public const string NotPublished = "A journey's book is made once the journey is published.";

    /// <summary>What is said when another book was published first.</summary>
    public const string OutOfTurn =
        "Another book was published first; make the next one.";

    /// <summary>What a section's kind is called wherever it is spoken, capitalised for speaking.</summary>
    public static string KindName(string kind) => kind switch
        {
            "evidence" => "Evidence",
            "recovery" => "Recovery",
            "reflection" => "Reflection",
            "voice" => "Voice",
            _ => "",
        };

    /// <summary>What a book is called: its number, or Publication for the first.</summary>
    public static string Name(int number) => number == 0 ? "Publication" : $"Addendum {number:000}";

    /// <summary>
    /// Opening words of every book. Being constant, they read the same in the Publication and in
    /// every Addendum.
    /// </summary>
    public const string Generated =
        "A Pelnevik book, generated from the Expedition for the people who built it. It is theirs to keep, share and print.";
    /// <summary>
    /// Printed with Generated, so that no book is mistaken for a press edition.
    /// </summary>
    public const string NotPress =
        "It is not part of the Cylavan Press Collection: publishing through Cylavan Press, with its collection number and ISBN, is offered separately.";
    /// <summary>
    /// Labels of the identity rows. None fills any of these rows that has no name, so a row never
    /// prints blank.
    /// </summary>
    public const string ExpeditionTitle = "Expedition Title";
    /// <summary>
    /// The "(s)" lets one label serve one name or several without counting them.
    /// </summary>
    public const string FoundersLabel = "Founder(s)";
    public const string StewardsLabel = "Steward(s)";
    public const string ContributorsLabel = "Contributors";
    /// <summary>
    /// Label for the row that carries the book's number. Name gives the same number padded to three
    /// digits, so book 7 prints as "Addendum 007".
    /// </summary>
    public const string AddendumLabel = "Addendum";

    /// <summary>Who contributed how much, in words.</summary>
    public static string ContributorSummary(int people, int threads, int sources) =>
        $"{people} {(people == 1 ? "person" : "people")} contributed {threads} " +
        $"{(threads == 1 ? "thread" : "threads")} and {sources} {(sources == 1 ? "source" : "sources")}.";

    /// <summary>How much of it the book had read when it was made.</summary>
    public static string StillReading(int read, int sources) =>
        $"On this date the Expedition had read {read} of its {sources} sources.";

    /// <summary>What tells one book's snapshot from another's on paper.</summary>
    public static string Snapshot(string hash) => "Snapshot " + hash;

    /// <summary>What the button to make the next book says.</summary>
    public static string PublishAddendum(int number) => "Publish " + Name(number);

    /// <summary>What is said about the content that is in no book yet.</summary>
    public static string NewSince(int items) =>
        $"{items} {(items == 1 ? "thing" : "things")} not in any book yet.";

    /// <summary>What a Founder is told when her book is made and kept: that it is made.</summary>
    public static string Made(string name, string file) =>
        name + " is made, frozen as of now, and saved on this PC as " + file + ".";

    /// <summary>What a Founder is told when her book is made but its PDF could not be kept.</summary>
    public static string MadeNotSaved(string name) =>
        name + " is made and frozen as of now; the PDF could not be saved on this PC.";

    /// <summary>What says where a book was saved.</summary>
    public static string SavedAs(string file) => "Saved on this PC as " + file + ".";

    /// <summary>What is said when a book is kept.</summary>
    public static string Kept(string name, string title) => name + " of " + title + " is kept.";

    /// <summary>
    /// The five sections of a book, in order, with their headings and what
    /// each holds.
    /// </summary>
    public static readonly IReadOnlyList<PublicationSectionWords> Sections =
    [
        new(1, "historical-account", "Historical Account", "What appears to have happened."),
        new(2, "investigation", "Investigation",
            "How the Expedition was conducted."),
        new(3, "recovery", "Recovery", "Present recovered artifacts."),
        new(4, "reflections", "Expedition Reflections",
            "Founder reflections regarding the Expedition."),
        new(5, "lived-experience", "Lived Experience", "Preserve Voices."),
    ];

    /// <summary>
    /// The kinds a section's material is read under.
    /// </summary>
    public static readonly IReadOnlyList<string> Kinds =
    [
        "evidence",
        "recovery",
        "reflection",
        "voice",
    ];

    /// <summary>
    /// What a section of personal accounts says before them.
    /// </summary>
    public static readonly IReadOnlyList<string> Disclaimer =
    [
        "The accounts in this section represent personal recollections, testimony, observations, humor, opinions, and memories.",
        "These accounts may not be independently verified and should not be interpreted as established historical fact.",
        "They are included because lived experiences are valuable historical artifacts.",
    ];
}
