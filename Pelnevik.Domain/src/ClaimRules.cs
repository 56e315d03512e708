/*
 * Reads a claim for display and checks claims, citations and retypes before they are saved. Read
 * turns a claim type plus its citation and people counts into a ClaimReading whose five arguments
 * are, in order, a category word, a shown name, a label, an evidence line and a request note. The
 * Problem methods test their rules one at a time and return only the first message that applies,
 * or null when all pass. CitationProblem relies on Link, which both checks a URL and returns its
 * normalised form.
 */
namespace Pelnevik.Domain;

public static class ClaimRules
{
    public const int TextMin = 10;
    public const int TextMax = 600;
    public const int TitleMax = 200;
    public const int UrlMax = 500;
    public const int LocatorMax = 200;
    public const int NoteMax = 300;
    public const int PerDay = 40;
    public const string EvidenceRequested = "Evidence requested.";
    public const string NoEvidence = "None currently attached.";

    public static ClaimReading Read(string type, int citations, int people)
    {
        // The arms are tried in order: 0 gives NoEvidence, 1 gives "1 citation." and any other
        // count, e.g. 3, gives "3 citations.".
        var evidence = citations switch
        {
            0 => NoEvidence,
            1 => "1 citation.",
            var x => $"{x} citations.",
        };
        // The request note is set only when JourneyClaimTypes.NeedsEvidence accepts the type and
        // nothing is cited; otherwise it stays null.
        var requested =
            JourneyClaimTypes.NeedsEvidence(type) && citations == 0
                ? EvidenceRequested
                : null;

        switch (type)
        {
            case "fact":
                // A cited fact reads as supported under the type's own name. An uncited one is
                // shown as "Stated as fact" with "Citation needed".
                return citations > 0
                    ? new ClaimReading(
                        "supported",
                        JourneyClaimTypes.Name(type),
                        "Supported",
                        evidence,
                        null)
                    : new ClaimReading(
                        "unproven",
                        "Stated as fact",
                        "Citation needed",
                        NoEvidence,
                        requested);

            case "observation":
            case "memory":
            case "oral-history":
                // Two or more people give a count sentence, e.g. 3 gives "Supported by 3 community
                // members.". Zero or one falls to the one-person wording, where oral-history takes
                // the last arm.
                var witnessed = people switch
                {
                    >= 2 => $"Supported by {people} community members.",
                    _ => type switch
                    {
                        "observation" => "Observed by one community member so far.",
                        "memory" => "One person's memory so far.",
                        _ => "Told by one community member so far.",
                    },
                };
                // Witnessed readings carry no label and no request note, whatever NeedsEvidence
                // says; any citations are appended after the people sentence.
                return new ClaimReading(
                    "witnessed",
                    JourneyClaimTypes.Name(type),
                    null,
                    citations > 0 ? $"{witnessed} {evidence}" : witnessed,
                    null);

            case "hypothesis":
                return new ClaimReading(
                    "unproven",
                    JourneyClaimTypes.Name(type),
                    "Unproven",
                    evidence,
                    requested);

            // The label depends only on the citation count: zero reads "Unsupported", and any
            // other count reads "Unproven".
            case "speculation":
                return new ClaimReading(
                    "unproven",
                    JourneyClaimTypes.Name(type),
                    citations == 0 ? "Unsupported" : "Unproven",
                    evidence,
                    requested);

            case "question":
                return new ClaimReading(
                    "open",
                    JourneyClaimTypes.Name(type),
                    "Open",
                    evidence,
                    requested);

            // Any type not matched above is shown under the name JourneyClaimTypes gives for
            // "missing".
            default:
                return new ClaimReading(
                    "open",
                    JourneyClaimTypes.Name("missing"),
                    "Missing",
                    evidence,
                    requested);
        }
    }

    /// <summary>What is wrong with a claim as written, or null if nothing.</summary>
    public static string? Problem(string type, string text, bool withCitation)
    {
        // The type is checked first, so an unknown type is reported even when the text is also
        // wrong.
        if (!JourneyClaimTypes.IsType(type))
        {
            return "Choose what kind of claim it is.";
        }

        // Null text counts as empty, and trimming keeps padding from counting: "  too short  "
        // trims to 9 characters and fails TextMin.
        var said = (text ?? "").Trim();
        if (said.Length < TextMin)
        {
            return "Say the claim in a sentence.";
        }

        if (said.Length > TextMax)
        {
            return $"A claim is at most {TextMax} characters.";
        }

        // withCitation comes from the caller, so a fact is blocked here only when the caller says
        // no source comes with it.
        if (type == "fact" && !withCitation)
        {
            return "A Supported Fact needs a citation: name the source that shows it, or choose another kind of claim.";
        }

        return null;
    }

    /// <summary>What is wrong with a citation as written, or null if nothing.</summary>
    public static string? CitationProblem(string kind, string title, string? url)
    {
        if (!CitationKinds.IsKind(kind))
        {
            return "Choose what kind of source it is.";
        }

        var named = (title ?? "").Trim();
        // The title is trimmed first, so a title of "  ab " is only 2 characters long and is
        // refused.
        if (named.Length < 3)
        {
            return "Name the source.";
        }

        if (named.Length > TitleMax)
        {
            return $"A source's name is at most {TitleMax} characters.";
        }

        // A blank or null URL passes because a link is optional. Any other URL must survive Link,
        // so a URL over UrlMax also gets this message.
        return !string.IsNullOrWhiteSpace(url) && Link(url) is null
            ? "A link starts with http:// or https://."
            : null;
    }

    /// <summary>A usable link from what was written, or null if it is not one.</summary>
    public static string? Link(string? url)
    {
        var said = (url ?? "").Trim();
        // Empty input and input over UrlMax are refused before any parsing.
        if (said.Length is 0 || said.Length > UrlMax)
        {
            return null;
        }

        return System.Uri.TryCreate(said, System.UriKind.Absolute, out var uri)
            && (uri.Scheme == System.Uri.UriSchemeHttp || uri.Scheme == System.Uri.UriSchemeHttps)
                ? uri.AbsoluteUri
                : null;
    }

    /// <summary>What is wrong with turning a claim into a different kind of claim.</summary>
    public static string? RetypeProblem(string type, int citations)
    {
        if (!JourneyClaimTypes.IsType(type))
        {
            return "Choose what kind of claim it is.";
        }

        // A claim can become a fact only once it has at least one citation. Every other valid type
        // is allowed whatever the count.
        return type == "fact" && citations == 0
            ? "A claim becomes a Supported Fact once a source is cited for it."
            : null;
    }
}
