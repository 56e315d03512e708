namespace Pelnevik.Domain;

/// <summary>What a Lantern is, and the words and numbers the people who light
/// them, and the people who tell the stories, both see.</summary>
public static class LanternRules
{
    /// <summary>The first Lanterns an account is given, once.</summary>
    public const int Welcome = 25;

    /// <summary>The Lanterns given each week someone comes back.</summary>
    public const int Weekly = 10;

    /// <summary>What one Lantern says, at most.</summary>
    public const int NoteMax = 300;

    public const string KindWelcome = "lantern-welcome";
    public const string KindWeekly = "lantern-weekly";
    public const string KindCharting = "lantern-charting";
    public const string KindBought = "lantern-bought";
    public const string KindMatched = "lantern-matched";
    public static readonly TimeSpan Week = TimeSpan.FromDays(7);
    /// <summary>The ways Lantern supply comes to someone.</summary>
    public static readonly string[] SupplyKinds =
    [
        KindWelcome, KindWeekly, KindCharting, KindBought, KindMatched,
    ];

    /// <summary>The grants, which are the ones a Weekly Lantern is judged
    /// from.</summary>
    public static readonly string[] WeekKinds = [KindWelcome, KindWeekly];

    public static readonly int[] Choices = [1, 3, 5];
    public static readonly TimeSpan AskAgain = TimeSpan.FromHours(20);

    public static readonly IReadOnlyList<string> What =
    [
        "Encouragement. A Lantern says: I want this story to go on, be "
        + "finished, or grow.",
        "It is not payment. Light as many as you like; once lit, a Lantern "
        + "stays lit. In public a story shows how many people lit Lanterns "
        + "for it, never how many Lanterns.",
        "Light one for a thread someone shares with "
        + "you, or for a journey or a thread on it, and the people telling "
        + "the story see your word, and who you are unless you would rather "
        + "not be named. On a thread of your own, ask Pelnevik to look further "
        + "instead.",
    ];

    public static readonly IReadOnlyList<string> Words =
    [
        "This story stayed with me.",
        "Keep pulling this thread.",
        "I want to know how this ends.",
        "I think there is more to discover here.",
    ];

    public const string NothingYet = "Nothing new on it yet.";
    public const string KeptActive =
        "Your Lantern helped keep this story going.";
    public const string OwnThread =
        "A Lantern is a gift, and nobody gives one to themselves. On your "
        + "own thread, ask Pelnevik to look further.";
    public const string Lead =
        "A Lantern says: I want this story to go on.";

    public const string ReceivedHeading = "Lanterns lit for your threads";
    public const string ReceivedNone =
        "When someone lights a Lantern for one of your threads, you will see "
        + "it here, with what they said.";
    public const string GivenHeading = "Where your Lanterns went";
    public const string GivenNone =
        "Light a Lantern for a thread someone shares with you, or for a "
        + "thread on a journey, and you will see here what happened on it "
        + "since.";
    public const string SinceThen = "Since then:";

    public const string FoundHeading = "What Pelnevik found";
    public const string FoundElse = "Something came to light.";

    public const string LightHeading = "Light a Lantern";
    public const string LightNone =
        "When someone shares a thread with you, you can light Lanterns for "
        + "it here or from the thread itself.";

    public const string Anonymous = "Don't name me to them";
    public const string NotShared =
        "That thread is not shared with you.";

    public const string GiftsHeading = "Where your Lanterns come from";
    public const string WhatHeading = "What a Lantern is";
    public static string GiftsLead =>
        $"Pelnevik gives first: {Welcome} Lanterns to begin, and {Weekly} more "
        + "each week you come back. The ones you do not light are kept.";

    /// <summary>True when nothing happened since but the story being kept
    /// going, or not even that.</summary>
    public static bool IsQuiet(IReadOnlyList<string> since) =>
        since.Count == 1 && (since[0] == NothingYet || since[0] == KeptActive);

    /// <summary>
    /// A null last gift means no grant yet, so only the Welcome grant applies and no weekly one is
    /// due. At exactly seven days since the last grant the weekly one is due.
    /// </summary>
    public static bool WeeklyDue(DateTimeOffset? lastGift, DateTimeOffset now) =>
        lastGift is not null && now - lastGift.Value >= Week;

    /// <summary>A number of Lanterns, in words.</summary>
    public static string Count(int lanterns) =>
        lanterns == 1 ? "1 Lantern" : $"{lanterns:N0} Lanterns";

    public static string Lit(int people) => people switch
    {
        <= 0 => "No Lanterns yet",
        1 => "Lit by 1 person",
        _ => $"Lit by {people:N0} people",
    };

    /// <summary>The story's people and the Lanterns they gave together.</summary>
    public static string Detail(int people, int lanterns) => people > 0
        ? (people == 1 ? "1 person has" : $"{people:N0} people have") + " lit "
          + Count(lanterns)
        : "No Lanterns yet";

    public static string Held(int n) => n switch
    {
        <= 0 => "You hold no Lanterns just now. Pelnevik gives 10 more each week "
             + "you come back.",
        1 => "You hold 1 Lantern to give.",
        _ => $"You hold {n:N0} Lanterns to give.",
    };

    /// <summary>
    /// Offers fixed amounts up to what is held, plus the full balance, sorted with duplicates
    /// removed. Holding 7 gives 1, 3, 5, 7; holding 25 gives 1, 3, 5, 10, 25. Holding none gives an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<int> CountChoices(int held) => held <= 0
        ? new List<int>()
        : Choices.Append(Weekly).Append(Welcome).Where(n => n <= held).Append(held)
                 .Distinct().OrderBy(n => n).ToList();

    /// <summary>How many to light: what was asked, or one, within what is
    /// held; nothing when none are held.</summary>
    public static int? HowMany(int? asked, int held) => held <= 0
        ? null
        : Math.Clamp(asked ?? 1, 1, held);

    public static string NotEnough(int held) => held <= 0
        ? "You hold no Lanterns just now. Pelnevik gives 10 more each week you "
          + "come back."
        : "You hold " + Count(held) + " just now: light up to that many.";

    public static string Added(string story, int lanterns) =>
        $"You lit {Count(lanterns)} for {story}. "
        + (lanterns == 1 ? "It stays lit" : "They stay lit")
        + ": you helped the story go on.";

    public static string Asked(string thread) =>
        "Pelnevik is looking further into " + thread + ": more questions, and "
        + "where it meets the rest of your knot.";

    public static string AlreadyLooking(string thread) =>
        "Pelnevik is already looking further into " + thread + ".";

    public static string AskedToday(string thread) =>
        "Pelnevik looked further into " + thread + " today. Ask again tomorrow.";

    /// <summary>How someone is shown: who they are, unless they would
    /// rather not be named.</summary>
    public static string Who(string name, bool anonymous) =>
        anonymous || string.IsNullOrWhiteSpace(name)
            ? "Someone who chose not to be named" : name;

    /// <summary>The note, trimmed and at most the largest it can be, or nothing.</summary>
    public static string? CleanNote(string? note)
    {
        // Null and whitespace-only notes both become null, so an empty note is never stored.
        var n = (note ?? "").Trim();
        if (n.Length == 0) return null;
        // Cut after trimming, so the stored note is at most 300 characters.
        return n.Length <= NoteMax ? n : n[..NoteMax];
    }

    /// <summary>What happened to a story since a Lantern was lit for it.</summary>
    public static IReadOnlyList<string> Since(LanternImpact i)
    {
        var lines = new List<string>();
        var found = Gathered(i.Stories, i.Photos);
        if (found is not null) lines.Add(found);
        // Named contributors take priority. Without names a count shows only from 2 up, so a lone
        // unnamed contributor produces no line.
        if (i.ContributorNames.Count > 0) lines.Add(Join(i.ContributorNames) + " contributed.");
        else if (i.Contributors >= 2) lines.Add($"{i.Contributors} people contributed.");
        if (i.NewThreads.Count == 1) lines.Add("A new thread emerged: " + i.NewThreads[0] + ".");
        else if (i.NewThreads.Count > 1) lines.Add("New threads emerged: " + Join(i.NewThreads) + ".");
        if (i.NewCrossings.Count > 0) lines.Add("It now crosses " + Join(i.NewCrossings) + ".");
        if (i.Explored) lines.Add("Pelnevik explored it further.");
        // Counts only people who lit after this person, so this person is not counted.
        if (i.MorePeople == 1) lines.Add("1 more person lit a Lantern for it after you.");
        else if (i.MorePeople > 1) lines.Add($"{i.MorePeople:N0} more people lit Lanterns for it after you.");
        // Exactly one placeholder line is added only when nothing else is, and IsQuiet relies on
        // that.
        if (lines.Count == 0) lines.Add(i.WorkedOn ? KeptActive : NothingYet);
        return lines;
    }

    /// <summary>The stories and photos added to a story, or nothing.</summary>
    public static string? Gathered(int stories, int photos)
    {
        var parts = new List<string>();
        if (stories == 1) parts.Add("a story");
        else if (stories > 1) parts.Add($"{stories} stories");
        if (photos == 1) parts.Add("a photo");
        else if (photos > 1) parts.Add($"{photos} photos");
        // Returns null when both counts are zero or less, so the caller adds no line.
        if (parts.Count == 0) return null;
        var joined = string.Join(" and ", parts);
        // Only the first letter is capitalised; the verb is singular only when the total is 1. Two
        // stories and one photo give "2 stories and a photo were added."
        return char.ToUpperInvariant(joined[0]) + joined[1..]
            + (stories + photos == 1 ? " was added." : " were added.");
    }

    /// <summary>
    /// Joins with commas and a final "and", with no serial comma: "A, B and C".
    /// </summary>
    private static string Join(IReadOnlyList<string> items) => items.Count switch
    {
        0 => "",
        1 => items[0],
        _ => string.Join(", ", items.Take(items.Count - 1))
             + " and " + items[^1],
    };

    /// <summary>One Lantern a person was handed, as the page that lit it says it.</summary>
    public static string ReceivedLine(string from, int lanterns, string thread,
        string? expedition) =>
        $"{from} lit {Count(lanterns)} for {thread}"
        + (expedition is null ? "" : $" on {expedition}") + ".";

    /// <summary>One Lantern a person lit, where it was lit and when.</summary>
    public static string GivenLine(int lanterns, string thread, string owner,
        string? expedition, DateTimeOffset at) =>
        $"You lit {Count(lanterns)} for {thread}"
        + (expedition is null ? $", {owner}'s thread," : $", {owner}'s thread on {expedition},")
        + $" last on {at:MMMM d}.";
}

/// <summary>What happened to a story since a Lantern was lit for it.</summary>
public sealed record LanternImpact(
    int Stories,
    int Photos,
    int Contributors,
    IReadOnlyList<string> ContributorNames,
    IReadOnlyList<string> NewThreads,
    IReadOnlyList<string> NewCrossings,
    bool Explored,
    int MorePeople,
    bool WorkedOn)
{
    /// <summary>
    /// The empty impact; Since turns it into the single NothingYet line.
    /// </summary>
    public static readonly LanternImpact None = new(0, 0, 0,
        Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(),
        false, 0, false);
}
