/*
 * Immutable link to a thread by id, carrying its name and temperature text; LegacyThreadPage lists
 * these as Related.
 */
namespace Pelnevik.Legacy.Contracts;

public sealed record LegacyThreadLink(Guid Id, string Name, string Temperature);
