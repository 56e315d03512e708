namespace Pelnevik.Domain;

/// <summary>
/// The words of a journey's claims in the browser: what is claimed, and what supports it. A claim with
/// nobody saying they witnessed it is still worth reading when it names its sources, so none of this is a
/// standard to meet before a journey may say something.
/// </summary>
public static class ClaimWords
{
    /// <summary>
    /// These texts are fixed sentences on the claims page. Changing one changes what people read
    /// there.
    /// </summary>
    public const string Heading = "Claims and evidence";
    public const string Says = "A journey needs no exhaustive research to exist. Claims gather as it grows, each saying what kind of claim it is and what supports it, so anyone can inspect the sources. A guess is never shown as fact.";
    public const string NoClaims = "No claims yet.";
    public const string Evidence = "Evidence";
    public const string Citations = "Citations";
    public const string FromCommunity = "From the community";
    public const string Opportunity = "Opportunity";
    public const string SupportNote = "What you saw, remember or were told (optional)";
    public const string Support = "I can support this";
    public const string Unsupport = "Take back my support";
    public const string CiteSource = "Cite a source";
    public const string RetypeLabel = "What kind of claim it is";
    public const string Change = "Change";
    public const string TakeMyClaimBack = "Take my claim back";
    public const string TakeBack = "Take it back";
    public const string SourceLabel = "The source";
    public const string SourcePlaceholder = "Madison Courier, “Green tomato season”, 1987";
    public const string KindLabel = "What kind of source";
    public const string LinkLabel = "A link to it (optional)";
    public const string WhereLabel = "Where in it (optional)";
    public const string WherePlaceholder = "Page 4, or the minute in a recording";
    /// A claim asking for evidence cannot name one of its own: naming a source is what answers it.
    public const string SourceFor = "A source for it (needed for a Supported Fact, welcome for any claim)";
    /// <summary>
    /// This is the same wording as HelpRules.ReviewHeading, so both lists read alike under the same
    /// heading.
    /// </summary>
    public const string ReviewHeading = "Waiting for your review";
    public const string ReviewSays = "Accepting shows it as what it is. Declining tells them, with your words if you give some.";
    public const string AWord = "A word to them (optional)";
    public const string Accept = "Accept";
    public const string Decline = "Decline";
    public const string WhatKind = "What kind of claim is it?";
    public const string TheClaim = "The claim, in a sentence or two";
    public const string Reviewed = "Its Founder or a Steward reviews it. Until then only you see it.";
    public const string YoursHeading = "Your claims";
    public const string ClaimSent = "Your claim went to its Founder and Stewards. Their answer will be beside it under Your claims.";
    public const string Cited = "The source is cited.";
    public const string CitationSent = "Your citation went to its Founder and Stewards. Their answer will be beside it under Your claims.";
    public const string Supported = "Your support is with the claim. It is evidence that people saw, remember or heard the same, never a vote.";
    public const string NoLongerSupported = "You no longer support it.";
    public const string SupportedAlready = "You support it already.";
    public const string OwnClaim = "It is your own claim: others support it.";
    public const string OnlyWitnessed = "Only an observation, a memory or an oral history is supported by people. Anything else needs a cited source.";
    public const string ClaimAccepted = "Accepted: the claim is part of the journey, shown as what it is.";
    public const string ClaimDeclined = "Declined. They see your answer beside their claim.";
    public const string CitationAccepted = "Accepted: the source is cited.";
    public const string CitationDeclined = "Declined. They see your answer beside their citation.";
    public const string NotHere = "That claim is not here.";
    public const string CitationNotHere = "That citation is not here.";
    public const string Answered = "That has been answered already.";
    public const string ReviewsClaims = "Its Founder or a Steward reviews claims.";
    public const string OwnReviewed = "Someone else reviews your own claims.";
    public const string ChangesKind = "Its Founder or a Steward changes what kind of claim it is.";
    /// <summary>
    /// The texts below for a claim and for a citation come in pairs so that each answer names what
    /// was answered.
    /// </summary>
    public const string TakenBack = "Taken back.";
    /// What is said when there are more than are taken in a day.
    public static readonly string TooMany = "That is 40 claims and citations today. More can follow tomorrow.";

    /// "3 claims, 1 citation" with what has been asked for.
    public static string Counted(int claims, int citations, int evidenceRequested) =>
        claims == 0 ? NoClaims
        : $"{Count(claims, "claim")}, {Count(citations, "citation")}{(evidenceRequested > 0 ? $"; {evidenceRequested} {(evidenceRequested == 1 ? "asks" : "ask")} for evidence" : "")}.";

    /// <summary>
    /// This is used by Counted: Count(3, "claim") gives "3 claims", 0 gives "0 claims", and 1 gives
    /// "1 claim". Counted(3, 1, 2) reads "3 claims, 1 citation; 2 ask for evidence." When there are
    /// no claims, Counted shows NoClaims whatever the other counts are.
    /// </summary>
    static string Count(int n, string one) => n == 1 ? "1 " + one : $"{n} {one}s";

    /// A citation's kind, where in the source it is, and who cited it.
    public static string CitationLine(string kind, string? locator, string person) =>
        CitationKinds.Name(kind) + (locator is null ? "" : " · " + locator) + " · cited by " + person;

    /// Who claimed it, and what it was first written as if it has been retyped.
    public static string ClaimedBy(string type, string label, string person, bool mine, DateTimeOffset at, DateTimeOffset? retyped) =>
        (JourneyClaimTypes.Name(type) == label ? "" : $"Made as {JourneyClaimTypes.Name(type)}. ") +
        $"Claimed by {(mine ? "you" : person)}, {at:MMMM d, yyyy}." +
        (retyped is { } r ? $" Kind changed on {r:MMMM d, yyyy}." : "");

    /// The first button on a claim someone else made.
    public static string CiteIt(bool adds) => adds ? "Cite it" : "Suggest it";

    /// What your own claim list says about a claim: its kind and who made it.
    public static string ClaimFrom(string type, string person, DateTimeOffset at) =>
        $"{JourneyClaimTypes.Name(type)} from {person}, {at:MMMM d, yyyy}";

    /// What your own citation list says about one: the source, and the claim it is for.
    public static string CitationFrom(string person, string claim) =>
        $"A citation from {person}, for “{claim}”";

    /// The button that opens a page of its own to say a claim or cite a source.
    public static string MakeOne(bool adds) => adds ? "Make a claim" : "Suggest a claim";

    /// The button that sends the form a claim or citation is said with.
    public static string AddIt(bool adds) => adds ? "Add it" : "Suggest it";

    /// One of your claims in the list of them.
    public static string YourClaim(string type, string text, DateTimeOffset at, string review) =>
        $"{JourneyClaimTypes.Name(type)}: “{text}” · {at:MMMM d, yyyy} · {JourneyRequests.Name(review)}";

    /// <summary>
    /// The review state is turned into words by JourneyRequests.Name, the same way as for
    /// YourClaim.
    /// </summary>
    public static string YourCitation(string title, string claim, DateTimeOffset at, string review) =>
        $"A citation: {title} for “{claim}” · {at:MMMM d, yyyy} · {JourneyRequests.Name(review)}";

    /// <summary>
    /// The article comes from Article, applied to the kind's display name rather than its key, so
    /// it matches the word actually shown.
    /// </summary>
    public static string Added(string title, string type) =>
        $"Your claim is part of {title}, shown as {Article(JourneyClaimTypes.Name(type))} {JourneyClaimTypes.Name(type)}.";

    /// <summary>
    /// This uses the same article rule as Added.
    /// </summary>
    public static string Retyped(string type) => $"It is shown as {Article(JourneyClaimTypes.Name(type))} {JourneyClaimTypes.Name(type)} now.";

    /// <summary>
    /// This uses the same article rule as Added.
    /// </summary>
    public static string AlreadyType(string type) => $"It is {Article(JourneyClaimTypes.Name(type))} {JourneyClaimTypes.Name(type)} already.";

    /// "a" or "an" before a claim's kind.
    public static string Article(string name) => name.Length > 0 && "AEIOU".Contains(name[0]) ? "an" : "a";
}
