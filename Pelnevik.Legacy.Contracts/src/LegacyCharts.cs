/*
 * Immutable record holding a required journey list plus optional extras; omitted lists default to
 * null rather than empty, so readers must null-check.
 */
using System.Collections.Generic;


namespace Pelnevik.Legacy.Contracts;


public sealed record LegacyCharts(
	IReadOnlyList<LegacyChartJourney> Journeys,
	string                            Version    = null,
	bool                              Same       = false,
	IReadOnlyList<LegacyWorldDoor>    Doors      = null,
	IReadOnlyList<System.Guid>        Following  = null,
	IReadOnlyList<LegacyMyLanterns>   Mine       = null,
	IReadOnlyList<LegacySuggestion>   Suggestions = null,
	IReadOnlyList<System.Guid>        Watching   = null
) {
	/// <summary>
	/// Compile-time constant, so callers share one spelling.
	/// </summary>
	public const string Held = "X-Legacy-Charts";
}
