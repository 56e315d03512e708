/*
 * Holds the fixed words of the page journeys are led from, together with static methods that fill
 * sentences in from a person, a role, a kind or a date. Every method depends only on its
 * arguments: nothing is shared or kept between calls. Role names and descriptions come from
 * JourneyRoles, suggestion kinds from SuggestionKinds, and a suggested relationship reuses
 * HelpRules' wording. Dates are written with the "MMMM d, yyyy" pattern, so the month name follows
 * the current culture.
 */
namespace Pelnevik.Domain;

/// <summary>
/// The words of the page journeys are being led from: where one is heading (Founder and Pilot), the
/// suggestions and offers waiting for its Founder and Stewards, who is asked to be what, and how the
/// journeys connect. People holding a responsibility are shown as what they are, with what they do,
/// beside their name, never as badges.
/// </summary>
public static class LeadRules
{
    /// <summary>
    /// Character limits for a note and for the direction text. Nothing in this class checks a text
    /// against them.
    /// </summary>
    public const int NoteMax = 300;
    public const int DirectionMax = 600;

    public const string DirectionHeading = "Where it is heading";
    public const string Save = "Save it";
    public const string DirectionSaved = "Where it is heading is written for everyone to see.";
    public const string DirectionTaken = "Where it is heading is no longer written.";
    public const string DirectionNotYours = "Its Founder and Pilots write where it is heading.";
    public const string ReviewHeading = "Waiting for you";
    public const string NothingWaits = "Nothing waits for your review.";
    public const string OffersHeading = "Offers to help";
    public const string SuggestionsHeading = "Suggestions";
    public const string Accept = "Accept";
    public const string Decline = "Decline";
    public const string AskHeading = "Ask someone to help";
    public const string NobodyYet = "Nobody else has taken part yet. People who light Lanterns for it, follow it, contribute or suggest something can be asked.";
    public const string AskWho = "Someone who has taken part";
    public const string AskRole = "To be";
    public const string AskNote = "A few words with it (optional)";
    public const string AskThem = "Ask them";
    public const string TakeBack = "Take it back";
    public const string AskSomeone = "Choose someone to ask.";
    public const string AskWhat = "Choose a responsibility to ask them to take on.";
    /// <summary>
    /// This and OnItsWay tell the person that what they did reaches the site only with the next
    /// sync.
    /// </summary>
    public const string Answered = "Answered. pelnevik.example records it with the next sync.";
    public const string NotWaiting = "That is no longer waiting.";
    public const string TakenBack = "Taken back.";
    public const string PeopleHeading = "Who is building it";
    public const string NotBadges = "These are not badges. These are responsibilities.";
    public const string NoneYet = "None yet";
    public const string You = "You";
    public const string StepDown = "Step down";
    public const string FounderStays = "A Founder stays its Founder.";
    public const string EndsNotYours = "Its Founder ends a responsibility; anyone may step down from their own.";
    public const string RelateOther = "Another journey, in any World";
    public const string RelateNote = "How they relate, in a few words (optional)";
    public const string RelateThem = "Relate them";
    public const string SuggestIt = "Suggest it";
    public const string RelateReviewed = "Its Founder or a Steward reviews it; a Navigator relates journeys at once.";
    public const string Unrelated = "They are no longer related.";
    public const string UnrelateNotYours = "Its Founder or a Steward takes a relationship away.";
    public const string OnItsWay = "It goes to pelnevik.example with the next sync, and can be taken back after that.";

    /// <summary>
    /// With no date the sentence ends right after the name ("Written by Ana."). With one, " on "
    /// and the formatted date come before the full stop.
    /// </summary>
    public static string WrittenBy(string by, DateTimeOffset? at) =>
        "Written by " + by + (at is { } t ? " on " + t.ToString("MMMM d, yyyy") : "") + ".";

    /// <summary>
    /// The same call gives the button label once a direction exists and the longer invitation while
    /// none is written.
    /// </summary>
    public static string DirectionAsk(bool written) => written ? "Change it" : "Write where it is heading: what it hopes to find, and what it leaves for later.";

    public static string ReviewSays(string role) =>
        "As its " + JourneyRoles.Name(role) + ", you review what people suggest and answer offers to help. Accepting adds it to the journey; declining tells them, with your words if you give some.";

    /// <summary>
    /// Only exactly 1 takes the singular. Every other count, including 0, takes the plural, so 0
    /// reads "0 claims and citations wait…".
    /// </summary>
    public static string ClaimsWait(int n) =>
        n == 1 ? "1 claim or citation waits for your review under Claims and evidence." : $"{n} claims and citations wait for your review under Claims and evidence.";

    /// <summary>
    /// The role's name comes first and then its description, joined by a colon, so the line reads
    /// as an offer followed by what the role means.
    /// </summary>
    public static string Offer(string person, string role) =>
        $"{person} offers to be a {JourneyRoles.Name(role)}: {JourneyRoles.Says(role)}";

    public static string From(string kind, string person, DateTimeOffset at) =>
        $"{SuggestionKinds.Name(kind)} from {person}, {at:MMMM d, yyyy}";

    public static string NoteFor(string person) => "A few words for " + person + " (optional)";

    /// <summary>
    /// Matches HelpRules.OfferChoice except that it leaves out JourneyRoles.Does, so here a choice
    /// says what the role is but not what it does.
    /// </summary>
    public static string RoleChoice(string role) => "A " + JourneyRoles.Name(role) + ": " + JourneyRoles.Says(role);

    /// <summary>
    /// Ends with "Not answered yet." every time, so use it only for an ask that is still waiting.
    /// </summary>
    public static string Invited(string person, string askedBy, string role, DateTimeOffset at) =>
        $"{person} was asked by {askedBy} to be a {JourneyRoles.Name(role)}, on {at:MMMM d, yyyy}. Not answered yet.";

    public static string Asked(string person, string role) =>
        person + " is asked to be a " + JourneyRoles.Name(role) + ". It is theirs to accept, in Your Expeditions.";

    /// <summary>
    /// Names only the person, not the role they were asked to take on.
    /// </summary>
    public static string AskedAlready(string person) => person + " has been asked already.";

    /// A responsibility today: its name and what it does.
    public static string YouAre(string role) => "You are its " + JourneyRoles.Name(role) + ". " + JourneyRoles.Does(role);

    /// What the checkbox in the People list is called.
    public static string EndLabel(string name, string role) => "End " + name + "'s responsibility as a " + JourneyRoles.Name(role);

    /// <summary>
    /// Ended speaks of someone else in the third person; SteppedDown below speaks to the person who
    /// left and adds that their threads stay.
    /// </summary>
    public static string Ended(string name, string role) => name + " is no longer a " + JourneyRoles.Name(role) + " here.";

    public static string SteppedDown(string role) =>
        "You are no longer a " + JourneyRoles.Name(role) + " here. Your threads stay part of it until you withdraw them.";

    /// <summary>
    /// Chooses between two existing constants: true gives RelateThem and false gives SuggestIt,
    /// which matches RelateReviewed's rule that some people relate journeys at once.
    /// </summary>
    public static string Relate(bool atOnce) => atOnce ? RelateThem : SuggestIt;

    public static string Related(string other, string world) => $"Related to {other}, first charted in {world}.";

    /// <summary>
    /// Delegates to HelpRules.SuggestedTo, so a suggested relationship is confirmed in the same
    /// words as any other suggestion.
    /// </summary>
    public static string RelateSuggested(string title) => HelpRules.SuggestedTo(title);

    /// <summary>
    /// Argument order carries into the sentence: the first journey comes before "to" and the second
    /// after it.
    /// </summary>
    public static string Unrelate(string a, string b) => "No longer relate " + a + " to " + b;

    public static string RelatedAlready(string a, string b) => a + " and " + b + " are related already.";
}
