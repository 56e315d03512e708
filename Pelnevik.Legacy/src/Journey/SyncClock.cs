using System.Text.Json;
using Pelnevik.Legacy.Contracts;

namespace Pelnevik.Legacy.Journey;

/// <summary>
/// Decides when a citation is checked: every fifteen minutes (<see cref="Every"/>) while it is
/// in front, on a return only if over five minutes have passed since the last good check
/// (<see cref="OnReturn"/>), and never while a check is running (<see cref="SyncState.Busy"/>).
/// A failure waits <see cref="Retry"/> before trying again, doubling each time up to fifteen minutes.
/// </summary>
public static class SyncClock
{
    /// <summary>Every fifteen minutes.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(15);

    /// <summary>Five minutes from the last good check.</summary>
    public static readonly TimeSpan OnReturn = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Web defaults give camelCase names, so two answers compare equal when their fields match,
    /// whatever the casing of their members.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The delay before the nth failure being retried: a minute, doubling with the 2ⁿ⁻¹ curve, capped at fifteen minutes.</summary>
    public static TimeSpan Retry(int failures) => failures <= 1
        ? TimeSpan.FromMinutes(1)
        : TimeSpan.FromMinutes(Math.Min(Every.TotalMinutes, Math.Pow(2, failures - 1)));

    /// <summary>A citation is due when not busy and either waiting or failing with its retry delay passed, or in front with over fifteen minutes since the last good check.</summary>
    public static bool Due(SyncState s, DateTimeOffset now)
    {
        if (s.Busy) return false;
        // A citation never tried counts as infinitely long ago, so any retry delay has passed and
        // it is due at once.
        var since = s.LastTried is { } t ? now - t : TimeSpan.MaxValue;
        // Waiting is checked before InFront, so a waiting citation retries on its back-off even
        // when it is not in front.
        if (s.Waiting) return since >= Retry(s.Failures);
        if (!s.InFront) return false;
        // A failing citation in front follows the back-off, not the fifteen-minute interval; with
        // three failures it waits four minutes.
        if (s.Failures > 0) return since >= Retry(s.Failures);
        return (s.LastSynced is { } l ? now - l : TimeSpan.MaxValue) >= Every;
    }

    /// <summary>A return to the feature: check when never synced, when the last good check is at least five minutes old, or when waiting.</summary>
    public static bool Returned(SyncState s, DateTimeOffset now) =>
        !s.Busy && (s.LastSynced is not { } l || now - l >= OnReturn || s.Waiting);

    /// <summary>Whether two answers are identical but for <see cref="LegacyJourney.At"/>, which is left out of the comparison.</summary>
    public static bool Same<T>(T a, T b) => JsonSerializer.Serialize(Instant(a), Json) == JsonSerializer.Serialize(Instant(b), Json);
    /// <summary>
    /// Only a LegacyJourney has At cleared; any other value is serialized as it is.
    /// </summary>
    internal static object Instant<T>(T v) => v is LegacyJourney j ? j with { At = default } : v!;
}
