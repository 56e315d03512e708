
namespace Pelnevik.Legacy.Contracts;

/// <summary>
/// recreates the old dummy-data record byte-for-byte, except <c>Id</c> is a Guid and the chart's type travels as a plain string (an open value, not a closed enum).
/// </summary>
public sealed record LegacyChartJourney(
    Guid Id, string Title, string About, string World, string State, int? Number,
    DateTimeOffset ChartedAt, DateTimeOffset? ActivatedAt, DateTimeOffset? PublishedAt, DateTimeOffset? LastLanternAt,
    int Supporters, string Founder, IReadOnlyList<string> Stewards, int Contributors, IReadOnlyList<string> Reaches,
    int Followers, string ContributionModel, string Commissioner, IReadOnlyList<int> Uses, bool Following, int MyLanterns,
    IReadOnlyList<Guid>? Related = null, string? Direction = null, string? Branch = null, string? Branch2 = null, string? Branch3 = null,
    string? Place = null, int? From = null, int? To = null, string? Type = null, DateTimeOffset? LastMoved = null,
    string? DirectionBy = null, DateTimeOffset? DirectionAt = null,
    IReadOnlyList<LegacyHolder>? Holders = null, IReadOnlyList<LegacyRelation>? Relations = null, string? Publisher = null);
