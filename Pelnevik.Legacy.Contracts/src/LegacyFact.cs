/*
 * Immutable name and value pair; as a record, two facts holding equal strings compare equal.
 */
namespace Pelnevik.Legacy.Contracts;

public sealed record LegacyFact(string Name, string Value);
