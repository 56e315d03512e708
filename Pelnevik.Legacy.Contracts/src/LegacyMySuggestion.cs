using System;

namespace Pelnevik.Legacy.Contracts;

/// <summary>One "My suggestion" row on a journey list (its Kind, the artifact it proposed, and where it stands).</summary>
/// <remarks>Optional Thread — the Thread the suggestion proposed, if any (null otherwise), carried as a Guid.</remarks>
public sealed record LegacyMySuggestion(
    Guid Journey, Guid Suggestion, string Kind, string What, Guid? Artifact,
    DateTimeOffset At, string Status, string DecisionNote, bool Shown,
    Guid? Thread = null);
