namespace Pelnevik.Legacy.Journey;

/// <summary>
/// One headed part of a Journal page: a line of text, a list, or both.
/// Empty is what is said in place of a list with no lines; Join stands
/// between a line's lead and its rest unless Below puts the rest on its own line.
/// </summary>
public sealed record JournalBlock(
    string Heading,
    string? Empty,
    IReadOnlyList<JournalLine> Lines,
    bool Numbered = false,
    bool Sub = false,
    string? Text = null,
    bool Below = false,
    string Join = " · ",
    bool Bold = true)
{
    /// <summary>
    /// A block is laid out only when it has something to show under its heading: a text,
    /// a line, or words for its empty list.
    /// </summary>
    public bool Drawn => Text is not null || Lines.Count > 0 || Empty is not null;
}
