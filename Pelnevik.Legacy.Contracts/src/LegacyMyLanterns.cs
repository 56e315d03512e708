/*
 * Immutable record pairing a journey id with its lantern count.
 */
namespace Pelnevik.Legacy.Contracts;


public sealed record LegacyMyLanterns(
	System.Guid Journey,
	int         Lanterns
);
