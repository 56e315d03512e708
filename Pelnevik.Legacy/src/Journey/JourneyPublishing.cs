using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Journey;

/// <summary>
/// The journeys page as the page needs it: a journey's readiness,
/// judged against the latest review of each item.
/// </summary>
public static partial class JourneyPublishing
{
    /// <summary>
    /// Only the newest review time per item counts; older reviews of the same item are ignored.
    /// </summary>
    public static ReadinessView Of(LegacyChartJourney j, LegacyReadiness r) =>
        ReadinessRules.Evaluate(Facts(j, r),
            r.Reviewed.GroupBy(x => x.Item)
                .ToDictionary(g => g.Key, g => g.Max(x => x.At)));
}
