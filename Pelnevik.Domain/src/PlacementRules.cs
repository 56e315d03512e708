namespace Pelnevik.Domain;

/// <summary>The words the placement inspector says.</summary>
public static class PlacementWords
{
    public const string Heading = "On Explore";
    public const string Explore = "Explore";
    public const string ChooseAnother =
        "Write its state or country below to choose another.";
    public const string TownNames = "Town names: GeoNames.";

    public const string Branch = "Branch";
    public const string Also = "Also under (optional)";
    public const string And = "And under (optional)";
    public const string NothingElse = "Nothing else";
    public const string Places = "Places it covers, smallest first";
    public const string PlacesHint = "Madison, Indiana";
    public const string Years = "Years it covers";
    public const string From = "From";
    public const string To = "To";
    public const string FromSaid = "From the year";
    public const string ToSaid = "To the year";
    public const string Type = "Kind of Expedition";
    public const string NotSaid = "Not said";
    public const string OnlyWritten =
        "A place comes only from what you write here, never from where a "
        + "photograph was taken.";
    public const string Keep = "Keep where it sits";
    public const string NotYours =
        "Its Founder or a Steward places it on Explore.";

    public static string NotPlaced(string kind) =>
        "Not on a branch yet: Explore lists it under "
        + kind + " as not placed. Its Founder or a "
        + "Steward places it, so people looking for its kind of subject find "
        + "it.";

    /// <summary>
    /// With others true the text says which of several same-named towns is shown, for example
    /// "Shown at the town of Madison, the largest town of that name."
    /// </summary>
    public static string ShownAt(string town, bool others) =>
        "Shown at the town of " + town + (others ? ", the largest town of " +
        "that name" : "") + ".";

    public static string ChartOf(string town) => "A chart of " + town;

    /// <summary>What the button reads, by whether it is placed yet.</summary>
    public static string Open(bool placed) =>
        placed ? "Change where it sits" : "Place it on Explore";

    public static string ChooseBranch(string kind) =>
        "Choose one under " + kind;

    /// <summary>
    /// The description is lowercased to follow the colon, for example "Survey: walks the coast".
    /// </summary>
    public static string TypeChoice(ExploreType t) =>
        t.Name + ": " + t.Says.ToLowerInvariant();

    public static string Sits(string title, string branch) =>
        title + " sits under " + branch + " on Explore.";

}

/// <summary>The positions a person can hold on a journey, the words written
/// for each, and what each may do.</summary>
public static class JourneyRoles
{
    public const string Supporter = "supporter";
    public const string Founder = "founder";
    public const string Steward = "steward";
    public const string Contributor = "contributor";
    public const string Navigator = "navigator";
    public const string Pilot = "pilot";

    /// <summary>
    /// An unknown role yields an empty string rather than throwing, so callers should check IsHeld
    /// first.
    /// </summary>
    public static string Name(string role) => role switch
    {
        Supporter => "Supporter",
        Founder => "Founder",
        Steward => "Steward",
        Contributor => "Contributor",
        Navigator => "Navigator",
        Pilot => "Pilot",
        _ => "",
    };

    public static string Plural(string role) => role switch
    {
        Supporter => "Supporters",
        Founder => "Founder",
        Steward => "Stewards",
        Contributor => "Contributors",
        Navigator => "Navigators",
        Pilot => "Pilots",
        _ => "",
    };

    /// <summary>What the person sees for each position.</summary>
    public static string Says(string role) => role switch
    {
        Supporter => "This deserves to exist.",
        Founder => "I will begin this journey.",
        Steward => "I will help care for this journey.",
        Contributor => "I will add evidence.",
        Navigator => "I will help discover opportunities.",
        Pilot => "I will help establish direction.",
        _ => "",
    };

    /// <summary>What each position can ask of a person who holds it.</summary>
    public static string Does(string role) => role switch
    {
        Founder => "You review what is suggested, ask people to help, and " +
                   "write where it is heading.",
        Steward => "You review what is suggested and ask people to help.",
        Contributor => "You add your own threads and artifacts without " +
                       "waiting for review.",
        Navigator => "You add your own evidence and relate it to other " +
                     "journeys at once.",
        Pilot => "You add your own evidence and write where it is heading.",
        _ => "",
    };

    /// <summary>
    /// True for every position except Supporter or an unknown value; a Supporter holds no position
    /// on the journey.
    /// </summary>
    public static bool IsHeld(string role) => role is Founder or Steward
        or Contributor or Navigator or Pilot;

    /// <summary>Only these can be asked for. You cannot ask someone to be the
    /// Founder, and you cannot ask to step back down to nothing.</summary>
    public static bool CanOffer(string role) =>
        role is Steward or Contributor or Navigator or Pilot;

    /// <summary>Who reviews what is suggested: the Founder and the
    /// Stewards.</summary>
    public static bool Moderates(string role) =>
        role is Founder or Steward;

    /// <summary>Contributors, Navigators and Pilots add evidence without being
    /// reviewed.</summary>
    public static bool AddsEvidence(string role) => IsHeld(role);

    /// <summary>Navigators, Stewards and the Founder may relate a journey to
    /// another.</summary>
    public static bool Relates(string role) =>
        role is Founder or Steward or Navigator;

    /// <summary>Pilots also give direction.</summary>
    public static bool Directs(string role) => role is Founder or Pilot;

    /// <summary>Only the Founder ends a position, and only one that can be
    /// offered.</summary>
    public static bool Ends(string byRole, string theirRole) =>
        byRole == Founder && CanOffer(theirRole);

    /// <summary>Founder, then Steward, Pilot, Navigator, Contributor; anything
    /// else last.</summary>
    public static int Rank(string role)
    {
        // Held must keep Founder first for Rank to put the Founder on top.
        var i = Array.IndexOf(Held, role);
        return i < 0 ? Held.Length : i;
    }

    /// <summary>Asking for somebody's position replaces what they held there,
    /// but never takes a Founder's.</summary>
    public static bool Replaces(string held, string wanted) =>
        held != Founder && held != wanted;

    public static readonly string[] Held =
    [
        Founder, Steward, Pilot, Navigator, Contributor,
    ];

    public static readonly string[] Offered =
    [
        Steward, Contributor, Navigator, Pilot,
    ];

    public static bool Direct(string kind, string role) => kind switch
    {
        "thread" or "artifact" => AddsEvidence(role),
        "relationship" => Relates(role),
        "correction" => Moderates(role),
        _ => false,
    };
}

/// <summary>The kinds of suggestion made on a journey.</summary>
public static class SuggestionKinds
{
    public const string Thread = "thread";
    public const string Artifact = "artifact";
    public const string Relationship = "relationship";
    public const string Correction = "correction";

    public static string Name(string kind) => kind switch
    {
        Thread => "A thread",
        Artifact => "An artifact",
        Relationship => "A relationship",
        Correction => "A correction",
        _ => "",
    };

    public static readonly string[] All = [Thread, Artifact, Relationship, Correction];
}

/// <summary>Being asked to take a position, or being offered one, and who may
/// answer.</summary>
public static class JourneyRequests
{
    public const string Open = "open";
    public const string Accepted = "accepted";
    public const string Declined = "declined";
    /// <summary>Pulled back by whoever asked the question. Not someone declining.</summary>
    public const string Withdrawn = "withdrawn";

    public static string Name(string status) => status switch
    {
        Open => "Waiting for an answer",
        Accepted => "Accepted",
        Declined => "Declined",
        Withdrawn => "Withdrawn",
        _ => "",
    };

    /// <summary>An offer came from you when the person who also asked is you.</summary>
    public static bool IsOffer(Guid askedBy, Guid account) =>
        askedBy == account;

    /// <summary>The one who was asked may always answer; an offer may only be
    /// answered by a moderator, who never answers their own.</summary>
    public static bool CanAnswer(string status, Guid askedBy, Guid account,
        Guid by, string byRole)
    {
        // Only an open request can be answered; accepted, declined and withdrawn ones are final.
        if (status != Open) return false;
        // A request to someone else is answered only by the person it names.
        if (!IsOffer(askedBy, account)) return by == account;
        // When the asker and the named person are the same, someone else must answer it, and only
        // a Founder or Steward.
        return Moderates(byRole) && by != account;
    }

    private static bool Moderates(string role) => JourneyRoles.Moderates(role);
}
