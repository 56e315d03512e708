namespace Pelnevik.Domain;

/// <summary>
/// One step of a journey's readiness: Area says where it sits and Name what
/// it is called.
/// </summary>
public sealed record ReadinessItem(string Key, string Area, string Name, bool Confirm, string Ask);

/// <summary>
/// The facts about a journey that its readiness steps are judged on.
/// </summary>
public sealed record ReadinessFacts(
    bool HasFounder, bool Published, string Title, string About,
    string Direction, DateTimeOffset? DirectionAt, string ExploreType,
    string ContributionModel, int Waiting,
    IReadOnlyList<(string Kind, string Name)> Links,
    IReadOnlyList<string> Unattributed, IReadOnlyList<string> Unsupported,
    int Threads, int Artifacts, int Claims, int Sources, int Contributors,
    int PeopleNamed,
    bool Active, IReadOnlyList<(string Person, string Capacity)> Holders,
    // When the last of each was done; null when there has been none.
    DateTimeOffset? LastEvidenceAt, DateTimeOffset? LastLinkAt, DateTimeOffset? LastUnsupportedAt,
    DateTimeOffset? LastContentAt,
    DateTimeOffset? LastRoleAt);
