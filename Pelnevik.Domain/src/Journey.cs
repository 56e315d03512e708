namespace Pelnevik.Domain;

/// <summary>What sort of claim a sentence is. This is Pelnevik's reason for being: a fact
/// travels with a citation, and guesses are never presented as facts.</summary>
public static class JourneyClaimTypes
{
    public const string Fact = "fact";
    public const string Observation = "observation";
    public const string Memory = "memory";
    public const string OralHistory = "oral-history";
    public const string Hypothesis = "hypothesis";
    public const string Speculation = "speculation";
    public const string Question = "question";
    public const string Missing = "missing";

    public static readonly string[] All =
        [Fact, Observation, Memory, OralHistory, Hypothesis, Speculation, Question, Missing];

    /// <summary>
    /// Comparison is ordinal and case-sensitive, so "Fact" is not a type. Null is never a type.
    /// </summary>
    public static bool IsType(string? type) => type is not null && All.Contains(type);

    /// <summary>
    /// An unknown type gives an empty name rather than an error, so callers should check IsType
    /// first.
    /// </summary>
    public static string Name(string type) => type switch
    {
        Fact => "Supported Fact",
        Observation => "Observation",
        Memory => "Personal Memory",
        OralHistory => "Oral History",
        Hypothesis => "Hypothesis",
        Speculation => "Speculation",
        Question => "Question",
        Missing => "Missing Information",
        _ => ""
    };

    public static string Means(string type) => type switch
    {
        Fact => "What a cited source shows. It needs at least one citation.",
        Observation => "What you or others have seen, tasted, heard or measured.",
        Memory => "What you remember yourself.",
        OralHistory => "What you were told by someone who was there, or what was passed down.",
        Hypothesis => "An explanation that may be true, waiting to be tested.",
        Speculation => "A guess. Pelnevik never shows a guess as fact.",
        Question => "Something worth finding out.",
        Missing => "Something known to be missing: a gap in what is known.",
        _ => ""
    };

    /// <summary>Kinds of claim that stand on someone's experience rather than a named source.</summary>
    public static bool TakesSupport(string type) => type is Observation or Memory or OralHistory;

    /// <summary>Kinds of claim that should, or even must, carry support.</summary>
    public static bool NeedsEvidence(string type) =>
        type is Fact or Hypothesis or Speculation or Question or Missing;
}

public static class CitationKinds
{
    public const string Article = "article";
    public const string Book = "book";
    public const string Record = "record";
    public const string Interview = "interview";
    public const string Letter = "letter";
    public const string Photograph = "photograph";
    public const string Website = "website";
    public const string Other = "other";

    public static readonly string[] All =
        [Article, Book, Record, Interview, Letter, Photograph, Website, Other];

    /// <summary>
    /// Exact, case-sensitive match against All. Null is never a kind.
    /// </summary>
    public static bool IsKind(string? kind) => kind is not null && All.Contains(kind);

    /// <summary>
    /// Any unknown string reads as "Other", unlike JourneyClaimTypes.Name, which gives an empty
    /// string.
    /// </summary>
    public static string Name(string kind) => kind switch
    {
        Article => "Article",
        Book => "Book",
        Record => "Records",
        Interview => "Interview",
        Letter => "Letter",
        Photograph => "Photograph",
        Website => "Website",
        _ => "Other"
    };
}

/// <summary>
/// A fact-labelling run's reading of one finding: which group it belongs in, how it is honestly
/// described, and what opportunity should be considered.
/// </summary>
public sealed record ClaimReading(
    string Group,
    string Label,
    string Status,
    string Evidence,
    string Opportunity)
{
    /// <summary>Only a finding with citations is shown as established fact.</summary>
    public bool ShownAsFact => Group == ClaimGroups.Supported;
}

public static class ClaimGroups
{
    public const string Supported = "supported";
    public const string Witnessed = "witnessed";
    public const string Unproven = "unproven";
    public const string Open = "open";

    /// <summary>
    /// Order here is the order the groups are listed in.
    /// </summary>
    public static readonly string[] All = [Supported, Witnessed, Unproven, Open];

    /// <summary>
    /// Any group outside the first three, including an unknown one, is named as open questions.
    /// </summary>
    public static string Name(string group) => group switch
    {
        Supported => "Supported by citations",
        Witnessed => "Observed, remembered and told",
        Unproven => "Not yet supported",
        _ => "Open questions and missing information"
    };
}
