// The lifecycle of a Thread.
//
// This is what separates Pelnevik from a flat archive: the system keeps a record of how a thread has
// come to matter so that it can be recognised again when it returns.
//
// A Thread has exactly one state at any time, and keeps `state_since` so the word works the same
// in two hours as in two years.

namespace Pelnevik.Domain;

public static class Lifecycle
{
    public const string BeyondReach   = "beyond-reach";
    public const string Seed          = "seed";
    public const string Emerging      = "emerging";
    public const string Calling       = "calling";
    public const string Approaching   = "approaching";
    public const string Pulled        = "pulled";
    public const string Active        = "active";
    public const string Intertwined   = "intertwined";
    public const string Legacy        = "legacy";
    public const string Dormant       = "dormant";
    public const string Rediscovered  = "rediscovered";

    public static readonly string[] Horizon =
        { BeyondReach, Seed, Emerging, Calling, Approaching };

    public static readonly string[] Knot =
        { Pulled, Active, Intertwined, Legacy, Dormant, Rediscovered };

    /// <summary>
    /// Horizon first, then Knot, in life order.
    /// </summary>
    public static readonly string[] All = [.. Horizon, .. Knot];

    /// <summary>On the Horizon, not yet in the Knot.</summary>
    public static bool OnHorizon(string state) => Horizon.Contains(state);

    /// <summary>Held in the Knot.</summary>
    public static bool InKnot(string state) => Knot.Contains(state);

    /// <summary>The short words under a page's own name: the ordinary phrasing of this state.</summary>
    public static string Words(string state) => state switch
    {
        BeyondReach  => "Not yet clear",
        Seed         => "Just noticed",
        Emerging     => "Showing up more often",
        Calling      => "Keeps returning",
        Approaching  => "Becoming real",
        Pulled       => "Actively exploring",
        Active       => "Part of your life",
        Intertwined  => "Connected to many threads",
        Legacy       => "Enduring influence",
        Dormant      => "Resting",
        Rediscovered => "Worth another look",
        _            => "A thread",
    };

    /// <summary>
    /// Capitalises the first letter, so "dormant" becomes "Dormant". Legacy is shown as "Enduring"
    /// to match Words and Spoken.
    /// </summary>
    public static string Name(string state) => state switch
    {
        BeyondReach => "Beyond Reach",
        Legacy      => "Enduring",
        _           => char.ToUpperInvariant(state[0]) + state[1..],
    };

    public static string Spoken(string state) => state switch
    {
        BeyondReach  => "Beyond reach. Something matters here that cannot be put into words yet.",
        Seed         => "Seed state. This thread was only just noticed.",
        Emerging     => "Emerging state. This thread is appearing more frequently.",
        Calling      => "Calling state. This thread has appeared repeatedly over time.",
        Approaching  => "Approaching state. Work on this thread has begun.",
        Pulled       => "Pulled. This thread has just been brought into the knot.",
        Active       => "Active state. This thread is part of your life now.",
        Intertwined  => "Intertwined state. This thread touches many others.",
        Legacy       => "Enduring state. This thread has demonstrated long-term influence.",
        Dormant      => "Dormant state. This thread is resting, not lost.",
        Rediscovered => "Rediscovered state. This resting thread has woken again.",
        _            => state,
    };

    // Temperature: warming, not a progress bar.
    public const string Cold     = "cold";
    public const string Cool     = "cool";
    public const string Warm     = "warm";
    public const string Hot      = "hot";
    public const string WhiteHot = "white-hot";

    /// <summary>
    /// Ordered coldest to hottest. A state not listed in AllowedTemperatures, Beyond Reach
    /// included, may pick any of these.
    /// </summary>
    public static readonly string[] Temperatures = { Cold, Cool, Warm, Hot, WhiteHot };

    /// <summary>Which temperatures a person may pick for this state.</summary>
    public static IReadOnlyList<string> AllowedTemperatures(string state) => state switch
    {
        Seed         => [Cold, Cool],
        Emerging     => [Cool, Warm],
        Calling      => [Warm, Hot],
        Approaching  => [Warm, Hot],
        Pulled       => [Hot, WhiteHot],
        Active       => [Cool, Warm, Hot],
        Intertwined  => [Cold, Cool, Warm, Hot],
        Legacy       => [Cool, Warm],
        Dormant      => [Cold, Cool],
        Rediscovered => [Warm, Hot, WhiteHot],
        _            => Temperatures,
    };

    /// <summary>
    /// "white-hot" becomes "White Hot". The others only gain a capital, so "warm" becomes "Warm".
    /// </summary>
    public static string TemperatureName(string temperature) =>
        temperature == WhiteHot
            ? "White Hot"
            : char.ToUpperInvariant(temperature[0]) + temperature[1..];

    public static string TemperatureSpoken(string temperature) => temperature switch
    {
        Cold     => "Thread temperature cold. You feel this thread is quiet for now.",
        Cool     => "Thread temperature cool. You feel this thread is present but not pressing.",
        Warm     => "Thread temperature warm. This thread appears regularly but is not currently urgent.",
        Hot      => "Thread temperature hot. This thread is strongly recurring and may deserve attention.",
        WhiteHot => "Thread temperature white hot. You feel this thread pulling strongly right now.",
        _        => "No temperature set.",
    };

    // Timing
    public const int DormantAfterDays    = 180;
    public const int RediscoveredForDays = 30;
    public const int PulledForHours      = 24;

    /// <summary>
    /// What is known of a Thread and what has been done around it, from which Next works out
    /// the state it should hold now.
    /// </summary>
    public sealed record Facts(
        string State,
        bool Acknowledged,
        DateTimeOffset CreatedAt,
        DateTimeOffset? PulledAt,
        DateTimeOffset? LastWorkedAt,
        DateTimeOffset? StateSince,
        int Mentions,
        int MentionYears,
        int CoMentionedThreads,
        int Artifacts,
        int Connections,
        int Lessons,
        int? EvidenceFirstYear,
        int? EvidenceLastYear,
        bool MarkedLegacy);

    /// <summary>
    /// Order matters: each test returns at once, so earlier rules win. MarkedLegacy outranks
    /// computed Legacy, Intertwined and Dormant. A resting thread is checked for waking before
    /// anything else in the Knot.
    /// </summary>
    public static (string State, string Why) Next(Facts f, DateTimeOffset now)
    {
        // Until it has been pulled, a Thread outside the Knot stays on the Horizon, and its
        // place there follows what has been gathered and how often it has come up.
        if (f.PulledAt is null && !InKnot(f.State))
        {
            // Gathering anything moves a thread to Approaching, even one marked Beyond Reach,
            // because this test comes first.
            if (f.Artifacts > 0)            return (Approaching, "Things have been gathered for it.");
            if (f.State == BeyondReach)     return (BeyondReach, "You said it cannot be put into words yet.");
            // Either three distinct years or eight mentions is enough. With 2 years and 8 mentions
            // the thread is Calling.
            if (f.MentionYears >= 3 ||
                f.Mentions >= 8)            return (Calling, "It has come up across several years.");
            if (f.Mentions >= 3 ||
                f.CoMentionedThreads >= 2)  return (Emerging, "It keeps appearing.");
            return (Seed, "It was only just noticed.");
        }

        // Pulled lasts at most 24 hours, and ends sooner once work is logged after the pull.
        if (f.State == Pulled &&
            f.PulledAt is { } pulled &&
            now - pulled < TimeSpan.FromHours(PulledForHours) &&
            (f.LastWorkedAt is null || f.LastWorkedAt <= pulled))
            return (Pulled, "Just brought into the knot.");

        // Falls back from last work to the pull, then to creation, so a thread that was never
        // worked on still ages from something.
        var lastTouched = f.LastWorkedAt ?? f.PulledAt ?? f.CreatedAt;

        // A Thread resting finds a way back on its own
        bool resting = f.State is Dormant or Rediscovered;
        // A resting thread touched within the last 180 days counts as woken.
        var wokeAgain = resting && now - lastTouched < TimeSpan.FromDays(DormantAfterDays);
        // Rediscovered holds for 30 days from StateSince. Without StateSince it drops straight to
        // the later rules.
        if (f.State == Rediscovered && f.StateSince is { } since &&
            now - since < TimeSpan.FromDays(RediscoveredForDays))
            return (Rediscovered, "It woke again after resting.");
        if (f.State == Dormant && wokeAgain)
            return (Rediscovered, "It woke again after resting.");

        if (f.MarkedLegacy)
            return (Legacy, "You said this thread has endured.");

        // Years between the first and last evidence, so 1950 to 1965 gives 15. If either year is
        // missing, the span is 0 and the decades rule cannot fire.
        int span = f.EvidenceFirstYear is { } first && f.EvidenceLastYear is { } last
            ? last - first
            : 0;
        if (span >= 10 && f.Connections >= 3 && f.Lessons >= 1)
            return (Legacy, "It has endured across decades and taught something.");

        if (f.Connections >= 3)
            return (Intertwined, "It touches several other threads.");

        // With three or more connections the thread has already returned Intertwined above, so
        // only a less-connected thread can go Dormant.
        if (now - lastTouched >= TimeSpan.FromDays(DormantAfterDays))
            return (Dormant, "Untouched for a while. Resting, not lost.");

        return (Active, "You are working on it.");
    }

    public static string Strength(int artifacts, int connections, int steps, int lessons,
        int mentions)
    {
        // mentions is integer-divided, so 5 mentions add 2. Example: 2 artifacts, 1 connection, 0
        // steps, 1 lesson and 5 mentions give 2+2+0+2+2 = 8, which is "developing".
        var score = artifacts + connections * 2 + steps + lessons * 2 + mentions / 2;
        return score >= 20 ? "defining" : score >= 6 ? "developing" : "new";
    }
}
