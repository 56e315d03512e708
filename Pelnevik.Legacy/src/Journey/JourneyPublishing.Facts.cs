using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Journey;

public static partial class JourneyPublishing
{
    /// <summary>
    /// The facts the readiness checks read: the journey's own words and holders from the chart,
    /// and the counts and dates of what it holds from the readiness kept in care.
    /// </summary>
    /// <remarks>
    /// A journey is published once it has a publishing date, and active while its state is
    /// "active". A holder is named with the role it holds.
    /// </remarks>
    private static ReadinessFacts Facts(LegacyChartJourney j, LegacyReadiness r) => new(
        j.Founder is not null, j.PublishedAt is not null, j.Title, j.About,
        j.Direction, j.DirectionAt, j.Type,
        j.ContributionModel, r.Waiting,
        r.Links.Select(l => (l.Url, l.Title)).ToList(),
        r.Unattributed, r.Unsupported,
        r.Threads, r.Artifacts, r.Claims, r.Sources, r.Contributors,
        r.PeopleNamed,
        j.State == "active", (j.Holders ?? Array.Empty<LegacyHolder>()).Select(h => (h.Name, h.Role)).ToList(),
        r.LastEvidenceAt, r.LastLinkAt, r.LastUnsupportedAt,
        r.LastContentAt,
        r.LastRoleAt);
}
