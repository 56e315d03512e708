using Pelnevik.Domain;

namespace Pelnevik.Legacy.Journey;

/// <summary>One design line the writer holds in mind (held.design).
/// A derived mutation line arrives with its own Under (the parent line that
/// suggested it) and its Before (the recent line before now) already worded,
/// so each line stands on its own.</summary>
public sealed record HoldsLine(string Text, string? Under = null, string? Before = null)
{
    /// <summary>What one hears this line say aloud — the three sentences
    /// joined: Before, Text, Under. Missing sentences are skipped.</summary>
    public string Said => string.Join(". ", new[] { Before, Text, Under }.OfType<string>());
}
