/*
 * Bundles a LegacyJourney with an Ok flag and a Said string.
 */
namespace Pelnevik.Legacy.Journey;

using Pelnevik.Legacy.Contracts;

/// <summary>
/// Being a positional record, two instances are equal when Journey, Ok and Said all match.
/// </summary>
public sealed record JourneyEdit(LegacyJourney Journey, bool Ok, string Said);
