/*
 * Carries the Care page assembled by CareSky.Build; More defaults to zero.
 */
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Canvas;

public sealed record LegacyExpeditionsPage(
    IReadOnlyList<LegacyCareGroup> Groups,
    IReadOnlyList<LegacyCareExpedition> Expeditions,
    int Asked,
    int Review,
    string? KeptNote,
    int More = 0);
