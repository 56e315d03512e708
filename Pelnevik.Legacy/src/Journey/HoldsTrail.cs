using Pelnevik.Domain;

namespace Pelnevik.Legacy.Journey;

/// <summary>A trail of steps: its head, the folded steps in between, and
/// its tail (held.period).</summary>
public sealed record HoldsTrail(
    string? Says,
    IReadOnlyList<HoldsStep> Head,
    IReadOnlyList<HoldsStep> Folded,
    IReadOnlyList<HoldsStep> Tail)
{
    /// <summary>The trail's elided count labelled as its own sentence —
    /// the chip between the two ends.</summary>
    public string MoreSteps => ExpeditionTrail.MoreSteps(Folded.Count);
    /// <summary>
    /// The MoreSteps chip has nothing to stand for unless at least one step sits between Head and
    /// Tail.
    /// </summary>
    public bool HasFolded => Folded.Count > 0;
}
