/*
 * Plain records for a costs document: a title, lead blocks, then titled sections with ids, each
 * holding blocks.
 */
namespace Pelnevik.Domain;

public sealed record CostsBlock(string Kind, string Text, IReadOnlyList<string> Points)
{
    /// <summary>
    /// Values for Kind; Kind is a plain string, so other values aren't rejected.
    /// </summary>
    public const string Paragraph = "paragraph";
    public const string Strong = "strong";
}

public sealed record CostsSection(string Title, string Id, IReadOnlyList<CostsBlock> Blocks);

public sealed record CostsDoc(
    string Title,
    IReadOnlyList<CostsBlock> Lead,
    IReadOnlyList<CostsSection> Sections);
