namespace Pelnevik.Legacy.Canvas;

/// <summary>
/// The five Expedition kinds, with family history listed first so it is the
/// pre-selected, recommended choice. Each carries an example question; the
/// placeholder shows the question, it does not demand a format.
/// </summary>
public sealed record ExpeditionKind(string Key, string Name, string World, string Example);

public static class ExpeditionKinds
{
    /// <summary>
    /// Order matters: the first entry is the pre-selected choice.
    /// </summary>
    public static readonly IReadOnlyList<ExpeditionKind> All =
    [
        new("family-history", "Family history", "people",
            "Who were my great-grandparents, and how did they come to Ohio?"),
        new("business-question", "Business question", "groups",
            "Why did the family shop close in 1987?"),
        new("research-topic", "Research topic", "ideas",
            "How did tomatoes reach the Ohio River towns?"),
        new("personal-question", "Personal question", "ideas",
            "What has my work meant to me, looking back?"),
        new("custom", "Custom Expedition", "events",
            "What happened at the lake in the summer of 1998?"),
    ];

    /// <summary>
    /// An unknown key falls back to the last entry, "custom".
    /// </summary>
    public static ExpeditionKind Of(string key)
        => All.FirstOrDefault(k => k.Key == key) ?? All[^1];
}
