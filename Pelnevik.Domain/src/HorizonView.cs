using System.Collections.Generic;

namespace Pelnevik.Domain;

/// <summary>
/// The horizon — what is approaching, what is calling, what is open — arranged as a view the UI can
/// draw directly. The <c>*Region</c> lists are the horizon already carved up, so a caller does not have
/// to re-partition a flat list to draw it. <c>Letters</c>,
/// <c>KnotThreads</c> and <c>Possibilities</c> are the other things the horizon carries — the letters
/// walking toward their dates, the named threads walking toward one cairn, and the futures that might
/// be (every visualization has a text equivalent).
/// </summary>
public sealed record HorizonView(
    IReadOnlyList<HorizonCardView> Approaching,
    IReadOnlyList<HorizonCardView> Calling,
    IReadOnlyList<HorizonCardView> Emerging,
    IReadOnlyList<HorizonCardView> Possible,
    IReadOnlyList<HorizonCardView> BeyondReach,
    IReadOnlyList<HorizonCardView> Unfinished,
    IReadOnlyList<HorizonCardView> Resting,
    IReadOnlyList<FutureLetterView> Letters,
    IReadOnlyList<NamedThread> KnotThreads,
    IReadOnlyList<PossibleFuture> Possibilities)
{
    /// <summary>
    /// True when the day is quiet — the approaching, calling, emerging, possible and beyond-reach
    /// regions are all empty. Emptiness is a valid answer. The unfinished and resting
    /// regions, the letters, the named threads and the possibilities are not counted, so a horizon
    /// with none of the counted regions filled but a letter on it is still quiet.
    /// </summary>
    public bool Empty =>
        Approaching.Count + Calling.Count + Emerging.Count + Possible.Count + BeyondReach.Count == 0;
}
