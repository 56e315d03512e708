/*
 * Immutable records carrying one account's settings, with nested logins, circle members and
 * waiting uploads, plus small records for starting a two-step setup and sending its code.
 */
namespace Pelnevik.Legacy.Contracts;

public sealed record LegacySettings(string Email, string Name, int? BirthYear, string Region, string Pronouns, string Biography, IReadOnlyList<string> On, string Handle, bool PublicPelnevik, DateTimeOffset? TwoStepSince, IReadOnlyList<LegacyLogin> Logins, IReadOnlyList<LegacyCircleMember> Circle, IReadOnlyList<LegacyUpload> Waiting);

public sealed record LegacyLogin(string Provider, string Email);

public sealed record LegacyCircleMember(Guid Id, string Name, string Email, string Circle, bool Accepted);

public sealed record LegacyUpload(Guid Id, string From, string Thread, string Title, string Body);

/// <summary>
/// Uri and Secret default to null, so a result can be built from Ok and Said alone.
/// </summary>
public sealed record LegacyTwoStepStart(bool Ok, string Said, string? Uri = null, string? Secret = null);

public sealed record LegacyTwoStepCode(string Code);
