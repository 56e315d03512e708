using System.Collections.Generic;

// Wire types for the Legacy surface: the request and answer of the untargeted ask and search
// verbs, and the outcome of the change/query verbs with the restoration read-back.

namespace Pelnevik.Legacy.Contracts;

/// <summary>The ask verb's request: the note's Purpose and the Input supplied this time.</summary>
public sealed record LegacyAiAsk(string Purpose, string Input);

/// <summary>The ask verb's answer. The answer field is named Text, not Answer.</summary>
public sealed record LegacyAiAnswer(string Text, string Said);

/// <summary>The search verb's request.</summary>
public sealed record LegacySearchAsk(string Query);

/// <summary>One search result.</summary>
public sealed record LegacySearchHit(string Title, string Url, string Snippet);

/// <summary>The search verb's answer: the hits and what was said.</summary>
public sealed record LegacySearchAnswer(IReadOnlyList<LegacySearchHit> Hits, string Said);

/// <summary>
/// The outcome of the Change/Query verbs: id, ok and said, plus the optional attachments
/// (Again, Became, Preserve and Restoration).
/// </summary>
public sealed record LegacyChangeOutcome(
    System.Guid Id,
    bool Ok,
    string Said,
    bool Again = false,
    IReadOnlyList<LegacyBecame>? Became = null,
    LegacyPreserveTarget? Preserve = null,
    LegacyRestoration? Restoration = null
);

/// <summary>The restoration read-back: the artifact, its State as a string name, the Lines,
/// an optional ReadUrl and an optional Until.</summary>
public sealed record LegacyRestoration(
    System.Guid Artifact,
    string State,
    IReadOnlyList<string> Lines,
    string? ReadUrl = null,
    System.DateTimeOffset? Until = null
);
