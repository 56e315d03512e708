using Pelnevik.Domain;

namespace Pelnevik.Legacy.Journey;

/// <summary>One step on an expedition's trail (held.day, plus the Says of
/// a day and the Quote of a passage committed that day) — what the writer
/// was working on, and what they said.</summary>
public sealed record HoldsStep(string Day, string? Says, string? Quote)
{
    /// <summary>What one hears this step say aloud — the sentences joined
    /// with ". ": day of work, what was said, the passage quoted.</summary>
    public string Said => string.Join(". ", new[] { Day, Says, Quote }.OfType<string>());
}
