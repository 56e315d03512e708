using Pelnevik.Domain;

namespace Pelnevik.Domain;

/// <summary>
/// Sharing, on the reader's side — what the kin sent them, and what a Lantern means.
/// </summary>
public static class SharedRules
{
    /// <summary>
    /// Headings and lines for the reader's side of sharing; SentShown caps how many sent items are
    /// listed.
    /// </summary>
    public const string Heading = "Shared with you";
    public const string Lead = "Threads other people have chosen to share with you.";

    public const string NoOne =
        "No one has shared their Pelnevik with you yet. When someone invites you, their threads will appear here.";

    public const string NothingYet = "Nothing shared with you yet.";
    public const string SentHeading = "What you added to others' threads";
    public const int SentShown = 20;
    public const string ThreadOf = "'s thread";
    public const string StoryHeading = "The story";
    public const string MeaningHeading = "Why it mattered";
    public const string GatheredHeading = "Stories and memories";
    public const string NothingShared = "Nothing shared here yet.";
    public const string LessonsHeading = "What it taught";
    public const string PlacesHeading = "Where it happened";

    /// <summary>
    /// A memory with no title reads as "A memory" rather than as an empty line.
    /// </summary>
    public static string Title(string? title) => title ?? "A memory";

    public const string AddedBy = "added by someone you share with";

    public const string LightHeading = "Light a Lantern";

    public static string LightSays(string owner) =>
        "A Lantern tells " + owner + " you want this story to go on. Light as many as you like. "
        + "They see your word, and that it came from you unless you would rather not be named.";

    public const string LightPlaceholder = "Keep pulling this thread.";
    public static string LightWord(string owner) => "A word for " + owner + " (optional)";

    public const string HowMany = "How many";

    public static string LightAnonymous(string owner) => "Don't name me to " + owner;

    /// <summary>
    /// The date is written as month name, day and four-digit year, for example "March 4, 2021",
    /// using the current culture's month names.
    /// </summary>
    public static string YouLit(int lanterns, string thread, DateTimeOffset at) =>
        $"You lit {LanternRules.Count(lanterns)} for {thread} on {at:MMMM d, yyyy}.";

    public const string RememberHeading = "Do you remember something about this?";

    public static string RememberSees(string owner) =>
        owner + " will see it first, and decide whether to keep it.";

    public const string RememberName = "A few words to name it";
    public const string RememberWhen = "When";
    public const string RememberWhat = "What you remember";
    public static string SendTo(string owner) => "Send it to " + owner;
    public static string Sent(string owner) => "Sent to " + owner + ". It joins the thread when they keep it.";
    public const string WriteAFew = "Write a few words.";
    public const string NotHere = "That thread is not shared with you.";

    /// <summary>
    /// Length caps for a remembered item: its title, its when, and its body.
    /// </summary>
    public const int TitleMax = 200;
    public const int WhenMax = 120;
    public const int BodyMax = 20000;

    /// <summary>"kept" / "not kept" / "waiting" — the owner's word, shown back to the sender.</summary>
    public static string Status(string status) => status switch
    {
        "accepted" => "kept",
        "declined" => "not kept",
        _ => "waiting",
    };

    /// <summary>"for … · kept" — a sent one, and how it went.</summary>
    public static string SentFor(string owner, string status) => "for " + owner + " · " + Status(status);

    /// <summary>"…'s thread" — who else's thread this is.</summary>
    public static string ThreadKicker(string owner) => owner + ThreadOf;

    /// <summary>"" when it is their own word; otherwise " · inherited", and who it came down to them from.</summary>
    public static string InheritedLine(bool inherited, string? from) =>
        !inherited ? "" : " · inherited" + (from is null ? "" : " from " + from);

    /// <summary>A place in the gathered list, with its years if it has them.</summary>
    public static string PlaceLine(string name, string? years) =>
        name + (years is null ? "" : " · " + years);

    /// <summary>"Story · 1998 · added by someone you share with" — a gathered memory, its when, and who added it.</summary>
    public static string GatheredMeta(string kind, string? when, bool added) =>
        kind + (when is null ? "" : " · " + when) + (added ? " · " + AddedBy : "");
}
