/*
 * Immutable record pairing a world name with active and proposed counts.
 */
namespace Pelnevik.Legacy.Contracts;


public sealed record LegacyWorldDoor(
	string World,
	int    Active,
	int    Proposed
);
