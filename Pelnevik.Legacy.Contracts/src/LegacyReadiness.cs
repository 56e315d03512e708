/*
 * Immutable records that carry a readiness summary as integer counts, nullable timestamps and
 * read-only lists of strings, titled links and timestamped reviewed items.
 */
using System;
using System.Collections.Generic;
namespace Pelnevik.Legacy.Contracts;
/// <summary>
/// Record equality compares the list members by reference, not by their contents.
/// </summary>
public sealed record LegacyReadiness(int Waiting, IReadOnlyList<LegacySourceLink> Links, IReadOnlyList<string> Unattributed, IReadOnlyList<string> Unsupported, int Threads, int ThreadPeople, int Artifacts, int Claims, int Sources, int Contributors, int PeopleNamed, DateTimeOffset? LastEvidenceAt, DateTimeOffset? LastLinkAt, DateTimeOffset? LastUnsupportedAt, DateTimeOffset? LastContentAt, DateTimeOffset? LastRoleAt, IReadOnlyList<LegacyReviewed> Reviewed);
public sealed record LegacySourceLink(string Title, string Url);
public sealed record LegacyReviewed(string Item, DateTimeOffset At);
