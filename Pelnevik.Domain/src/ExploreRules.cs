/*
 * Holds the fixed wording for the explore screens, plus small formatters that turn a journey's
 * facts into single display lines. Facts and Kicker make the same choice of stage wording. A
 * charted journey shows JourneyStates.Name, which is "Seeking Founder". Any other state shows
 * JourneyStates.Status, meaning its stage plus " · Published" when published. Counts switch
 * between singular and plural wording. ChartedLine prints each date as a full month name, a day
 * and a four-digit year in the current culture. It adds the funded part only when both a funder
 * and a funding date are present, and leaves out followers when there are none.
 */
using System;
using System.Collections.Generic;

namespace Pelnevik.Domain;

/// <summary>The setting-out: every journey the Lantern gave a light to.</summary>
public static class ExploreRules
{
    /// <summary>
    /// The standing line placed above the explore screen.
    /// </summary>
    public const string Promise = "There is more to your story than you currently know.";
    public const string ChartsHeading = "On the charts";
    public const string SeekingHeading = "Seeking a Founder";
    public const string PublishedHeading = "Published";

    /// <summary>
    /// Built only from literals, so the whole text remains a compile-time constant.
    /// </summary>
    public const string ChartsLead =
        "Every journey here was charted by a Lantern: someone wanted its story to go on. "
        + "It stays for good. Anyone can support it, follow it, or take responsibility for it "
        + "as its Founder. Charted is not published: until its Founder publishes a journey, "
        + "what it holds is seen by the people building it. "
        + "Published ones are open to the world, and still being built.";

    public const string NothingCharted = "Nothing is charted here yet.";

    public const string NothingPublished =
        "Nothing here is published yet. A journey's Founder publishes it when it is ready to be open to the world.";

    public const string UnderWayHeading = "Expeditions under way";
    public const string GatheringHeading = "Expeditions gathering support";

    public const string UnderWayLead =
        "Expeditions someone has begun: the threads people contribute are being read, "
        + "and what they hold put back together.";

    /// <summary>
    /// The Lantern wording here is kept alongside LanternsSay further down.
    /// </summary>
    public const string GatheringLead =
        "Charted journeys: some seeking a Founder, some waiting to be funded. "
        + "A Lantern says someone wants one to go on; it never costs money and "
        + "never signs you up for the work.";

    public const string NoneUnderWay =
        "No Expedition is under way yet. One is under way once someone begins it.";

    public const string NoneGathering = "No Expedition is gathering support yet.";

    public const string LanternsSay =
        "A Lantern is not a vote and not a promise to do the work: it says someone wants this story to go on, and it stays lit.";

    public const string SeekingSays =
        "The person who finds something worth exploring is often not the one who can do the work. "
        + "A Founder says: I will begin this journey. Then others can contribute their threads, "
        + "and anyone can fund it to make it an Expedition.";

    /// <summary>
    /// This message and the next few answer the follow, unfollow and found actions.
    /// </summary>
    public const string Followed = "You follow it now: it is in your care under Following.";
    public const string Unfollowed = "You no longer follow it.";
    public const string Founded =
        "You are its Founder now. Others can contribute threads, and anyone can fund it to make it an Expedition.";
    public const string HasFounderAlready = "It has a Founder already.";
    public const string NotHere = "That journey is not here.";

    public const string SevenHeading = "The seven Worlds";
    public const string LanternsHeading = "Lanterns";
    public const string Follow = "Follow";
    public const string Following = "Following";
    public const string BecomeFounder = "Become its Founder";

    /// <summary>
    /// Joins the prefix straight to the world name, e.g. "Charted in North".
    /// </summary>
    public static string ChartedIn(string world) => "Charted in " + world;

    /// <summary>
    /// For example, world "North", state "active", number 7, published and 2 contributors reads
    /// "North · Expedition No. 007 · Published · " followed by LanternRules.Lit's text and " · 2
    /// contributors". Zero contributors adds nothing to the line.
    /// </summary>
    public static string Facts(string world, string state, int? number, bool published,
        int lanternPeople, int contributors) =>
        $"{world} · {(state == Pelnevik.Domain.JourneyStates.Charted ? Pelnevik.Domain.JourneyStates.Name(state) : Pelnevik.Domain.JourneyStates.Status(state, number, published))} · {LanternRules.Lit(lanternPeople)}"
        + (contributors switch
        {
            0 => "",
            1 => " · 1 contributor",
            var n => $" · {n} contributors",
        });

    /// <summary>
    /// Uses the same stage choice as Facts and ends with the world where the journey was first
    /// charted.
    /// </summary>
    public static string Kicker(string state, int? number, bool published, string world) =>
        $"{(state == Pelnevik.Domain.JourneyStates.Charted ? Pelnevik.Domain.JourneyStates.Name(state) : Pelnevik.Domain.JourneyStates.Status(state, number, published))} · first charted in {world}";

    public static string FirstChartedIn(string world) => "First charted in " + world;

    /// <summary>
    /// The dates a journey carries, said once.
    ///
    /// Followers count even while they are private: they are counted, never named.
    /// </summary>
    public static string ChartedLine(
        DateTimeOffset charted, string funder, DateTimeOffset? funded,
        DateTimeOffset? published, int followers) =>
        $"Charted on {charted:MMMM d, yyyy}"
        + $"{(funder is not null && funded is { } on ? $" · funded by {funder} on {on:MMMM d, yyyy}" : "")}"
        + $"{(published is { } day ? $" · published on {day:MMMM d, yyyy}" : "")}"
        + $"{(followers > 0 ? " · " + (followers == 1 ? "1 follower" : $"{followers} followers") : "")}"
        + ".";

    /// <summary>
    /// Returns null for an empty list, which lets the caller skip the line entirely. Two worlds
    /// come out as "A, B".
    /// </summary>
    public static string? RelatedTo(IReadOnlyList<string> worlds) =>
        worlds.Count == 0 ? null : "Related to journeys first charted in " + string.Join(", ", worlds) + ".";

    /// <summary>
    /// Text of up to 180 characters is kept whole. Longer text is cut to 179 characters plus an
    /// ellipsis, so a 200-character text comes back 180 long.
    /// </summary>
    public static string? Short(string? about) =>
        about is null ? null : about.Length <= 180 ? about : about[..179] + "…";

    /// <summary>
    /// Zero reads "not used yet" rather than a count.
    /// </summary>
    public static string Uses(int threads) => threads switch
    {
        1 => "1 thread",
        0 => "not used yet",
        _ => $"{threads} threads",
    };

    /// <summary>
    /// Appends the care note to LanternRules.Added's message, separated by a space.
    /// </summary>
    public static string Supported(string title, int lanterns) =>
        LanternRules.Added(title, lanterns) + " It is in your care now, under Supporting.";
}
