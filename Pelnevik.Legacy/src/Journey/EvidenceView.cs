using System.Collections.Generic;

namespace Pelnevik.Legacy.Journey;

/// <summary>
/// What one text carries about its evidence: its notes, the groups, the
/// suggestions waiting on your decision, your own suggestions, and the flags
/// the sidebar needs, including whether your suggestions are seen at all (Seen).
/// </summary>
public sealed record EvidenceView(bool Part, string Note, string Counted,
    IReadOnlyList<EvidenceGroup> Groups, IReadOnlyList<EvidenceWaiting> Waiting,
    IReadOnlyList<EvidenceMine> Mine, bool Make, string Closed,
    bool Adds, bool Moderates, bool Seen)
{
    /// <summary>What the sidebar shows with no text open.</summary>
    public static readonly EvidenceView None = new(
        false, null, null, System.Array.Empty<EvidenceGroup>(),
        System.Array.Empty<EvidenceWaiting>(), System.Array.Empty<EvidenceMine>(),
        false, null, false, false, false);

    /// <summary>
    /// True when suggestions are seen and there are no groups to draw.
    /// </summary>
    public bool Empty => Seen && Groups.Count == 0;
}
