namespace Pelnevik.Domain;

/// <summary>
/// The words of being invited, offering to help, and earning a responsibility: what somebody is shown
/// before they say who should see their name, what their role entails against it, and the words on what
/// they see afterwards. What is said to the person asked, and said about them to the people building it.
/// </summary>
public static class HelpRules
{
    /// <summary>
    /// This is the longest text allowed with an offer or answer. Nothing in this class checks it.
    /// </summary>
    public const int TextMax = 1000;

    public const string Heading = "How can I help?";
    public const string Accept = "Accept";
    public const string NoThankYou = "No, thank you";

    /// How the ladder works, said on the journey's page to everyone: help is ordinary and welcome, and a
    /// responsibility takes an offer and an answer.
    public const string AnyoneCanSuggest = "Anyone can suggest evidence. To take on more, offer a responsibility: its Founder or a Steward answers.";
    public const string WouldLike = "I would like to be";
    public const string OfferNote = "A few words with your offer (optional)";
    public const string OfferToHelp = "Offer to help";
    /// <summary>
    /// These texts answer a form sent back incomplete or repeated.
    /// </summary>
    public const string ChooseRole = "Choose a responsibility to take on.";
    public const string SaidNo = "You said no. Nothing has changed.";
    public const string TakenBack = "Taken back.";
    public const string OfferedAlready = "You have offered already: its Founder or a Steward will answer.";
    public const string AskedAlready = "You have been asked already: answer that first.";
    public const string WhyItBelongs = "Why it belongs (optional)";
    public const string TickFirst = "Tick the box to say you understand who will see it.";
    public const string CorrectionPlaceholder = "What is wrong, and what is right, with where you know it from";
    public const string SayCorrection = "Say what should be corrected.";
    public const string ChooseEvidence = "Choose what you are suggesting.";
    public const string GivenAlready = "That artifact is part of it, or waiting for review, already.";
    public const string ThreadReviewed = "Its Founder or a Steward reviews it. A Contributor adds threads at once: offer to be one below.";
    public const string NoThreadsToGive = "Your threads are all part of it, or waiting for review, already; or you have none yet.";
    public const string ChooseThread = "Choose one of your threads.";
    public const string NotYourThread = "That thread is not one of yours.";
    public const string Withdraw = "Withdraw";
    public const string YourThreadsHere = "Your threads in it";
    public const string Withdrawn = "Your thread is no longer part of the journey. What it held is no longer read here.";
    public const string NotContributed = "That thread is not part of the journey.";
    public const string YoursHeading = "Your suggestions";
    /// <summary>
    /// This is said to someone who moderates, since their correction is recorded at once rather
    /// than suggested.
    /// </summary>
    public const string Recorded = "Your correction is recorded on the journey.";

    /// The two lists under Your Expeditions, where the people who are asked and who answer are told of
    /// each other.
    public const string AskedHeading = "Asked of you";
    public const string AskedSays = "Someone building a journey asked you to help. It is yours to accept.";
    public const string ReviewHeading = "Waiting for your review";
    /// <summary>
    /// These words are said to the people who look after journeys. AskedSays is said to the person
    /// asked.
    /// </summary>
    public const string ReviewSays = "Journeys you look after, where suggestions or offers to help wait for an answer.";

    /// <summary>
    /// The role's own description follows the colon, so it reads as a complete sentence after the
    /// name.
    /// </summary>
    public static string AskedYou(string askedBy, string role) =>
        askedBy + " asked you to be a " + JourneyRoles.Name(role) + ": " + JourneyRoles.Says(role);

    /// <summary>
    /// The date of the offer is printed as month name, day and four-digit year.
    /// </summary>
    public static string YouOffered(string role, DateTimeOffset at) =>
        $"You offered to be a {JourneyRoles.Name(role)} on {at:MMMM d, yyyy}. Its Founder or a Steward will answer.";

    /// A responsibility seen as the choice it is on the form that offers them: what it is, then what it
    /// does.
    public static string OfferChoice(string role) => "A " + JourneyRoles.Name(role) + ": " + JourneyRoles.Says(role) + " " + JourneyRoles.Does(role);

    /// What is said once an offer to take on a responsibility is sent.
    public static string Offered(string role) =>
        "Your offer to be a " + JourneyRoles.Name(role) + " went to its Founder and Stewards. Their answer will be here, and in Your Expeditions.";

    /// How a responsibility becomes one: its name and what it does, to the person it was offered to.
    public static string Accepted(string role) => "You are a " + JourneyRoles.Name(role) + " now: " + JourneyRoles.Says(role);

    /// The heading of the evidence form.
    public static string EvidenceHeading(bool adds) => adds ? "Add evidence" : "Suggest evidence";

    /// The words under that heading.
    public static string EvidenceSays(bool adds, string role) =>
        adds
            ? "As its " + JourneyRoles.Name(role) + ", what you add is part of it at once."
            : "Its Founder or a Steward reviews what you suggest. Threads and relationships have their own places above.";

    /// The names of the choice on the evidence form, and of the button that sends it.
    public static string ArtifactLabel(bool adds) => adds ? "Give one of your artifacts on its own" : "Suggest one of your artifacts";
    /// <summary>
    /// When someone cannot add directly, every send button reads "Suggest it", so the wording
    /// matches the review that follows.
    /// </summary>
    public static string GiveIt(bool adds) => adds ? "Give it" : "Suggest it";

    /// What someone is shown before they say who should see an artifact of theirs on its own, named for
    /// how widely the journey is seen: the people building it, or everyone once it is published.
    public static string ArtifactUnderstood(bool published) => published
        ? "I understand that everyone can see its title, what it holds, and what the Expedition finds in it."
        : "I understand that the people building it can see its title, what it holds, and what the Expedition finds in it, and that everyone can once it is published.";

    /// The names of the box that makes a correction, and of the button that sends it.
    public static string CorrectionLabel(bool moderates) => moderates ? "Record a correction" : "Suggest a correction";
    /// <summary>
    /// Only a moderator's correction is recorded directly. For anyone else it is a suggestion.
    /// </summary>
    public static string RecordIt(bool moderates) => moderates ? "Record it" : "Suggest it";

    /// How one of someone's own artifacts is named on the lists of Yours and in Review.
    public static string ArtifactName(string title, string kind, string? when) =>
        (title ?? ArtifactKinds.Name(kind)) + (when is null ? "" : " · " + when);

    /// What is said once something is part of the journey.
    public static string GivenNow(string what) => what + " is part of the journey now.";

    /// What is said once something is part of a journey: read at once while its Expedition is active,
    /// and once it is funded otherwise.
    public static string PartOfItNow(string what, bool active) => active
        ? what + " is part of the Expedition now. Pelnevik is reading what is gathered in it."
        : what + " is part of the journey now. Once it is funded, Pelnevik reads what is gathered in it.";

    /// The names of the box that makes a thread part of a journey, and of the button that sends it.
    public static string ThreadLabel(bool adds) => adds ? "Add one of your threads" : "Suggest one of your threads";
    /// <summary>
    /// This wording pairs with ThreadLabel and depends on the same adds flag.
    /// </summary>
    public static string ThreadGive(bool adds) => adds ? "Add it" : "Suggest it";

    /// What someone is shown before they say who should see one of their threads on its own, named for
    /// how widely the journey is seen.
    public static string ThreadUnderstood(bool published) => published
        ? "I understand that everyone can see the thread's name, what is gathered in it, and what the Expedition finds there."
        : "I understand that the people building it can see the thread's name, what is gathered in it, and what the Expedition finds there, and that everyone can once it is published.";

    /// <summary>
    /// This is said when the thread is already accepted. ThreadWaiting covers one that is still in
    /// review.
    /// </summary>
    public static string ThreadThereAlready(string thread, string title) => thread + " is already part of " + title + ".";
    public static string ThreadWaiting(string thread) => thread + " is waiting for review already.";

    /// <summary>
    /// The thread's name is included so that each withdraw button on a list is distinct.
    /// </summary>
    public static string WithdrawLabel(string thread) => "Withdraw " + thread;

    /// One of your own suggestions in the list of them.
    public static string Suggested(string kind, string what, DateTimeOffset at, string status) =>
        $"{SuggestionKinds.Name(kind)}: {what} · {at:MMMM d, yyyy} · {JourneyRequests.Name(status)}";

    /// What to say after a suggestion to a journey is sent.
    public static string SuggestedTo(string title) =>
        "Suggested to " + title + ". Its Founder or a Steward will look at it; their answer will be here.";

    /// One line naming an offer to be asked to take on a responsibility.
    public static string AskedLine(string title, string askedBy, string role) =>
        title + ": " + askedBy + " asked you to be a " + JourneyRoles.Name(role) + ". " + JourneyRoles.Says(role);

    /// One line counting what waits under Yours.
    public static string ReviewLine(int suggestions, int offers) =>
        string.Join(" · ", new[]
        {
            suggestions == 1 ? "1 suggestion" : suggestions != 0 ? $"{suggestions} suggestions" : null,
            offers == 1 ? "1 offer to help" : offers != 0 ? $"{offers} offers to help" : null
        }.Where(x => x is not null));
}
