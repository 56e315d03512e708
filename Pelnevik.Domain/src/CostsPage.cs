using System.Text;
using System.Text.RegularExpressions;

namespace Pelnevik.Domain;

/// <summary>The costs page.</summary>
/// <remarks>Ordinary markdown — a title, a few prose paragraphs, and
/// <c>## sections</c> holding bullets — embedded in the program as a resource.</remarks>
public static partial class CostsPage
{
    /// <summary>The embedded resource name of the page's markdown.</summary>
    public const string ResourceName = "Pelnevik.Rules.Why-Anything-Costs-Money.md";

    /// <summary>The page's navigation path.</summary>
    public const string Path = "/why-anything-costs-money";

    /// <summary>The title on the main menu — the file's name, dashes as spaces.</summary>
    public const string MenuName = "Why anything costs money";

    /// <summary>
    /// A parse failure is cached by Lazy and rethrown on every later read.
    /// </summary>
    private static readonly Lazy<CostsDoc> Loaded = new(() => Parse(Text()));

    /// <summary>The page's document — loaded once: it never changes at run time.</summary>
    public static CostsDoc Current => Loaded.Value;

    /// <summary>The page's markdown text.</summary>
    public static string Text()
    {
        using var stream = typeof(CostsPage).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"The page ({ResourceName}) is not embedded.");
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>Parses the page — a title, bold-or-prose blocks, and <c>##</c>
    /// sections, tight bullets folding into one block as its points.</summary>
    public static CostsDoc Parse(string markdown)
    {
        string title = "";
        var lead = new List<CostsBlock>();
        var sections = new List<(string Title, List<CostsBlock> Blocks)>();
        List<CostsBlock> Blocks() => sections.Count == 0 ? lead : sections[^1].Blocks;
        var paragraph = (StringBuilder?)null;
        void Close()
        {
            if (paragraph == null)
                return;
            var text = paragraph.ToString().Trim();
            var emphasis = WholeBold().Match(text);
            Blocks().Add(emphasis.Success
                ? new CostsBlock(CostsBlock.Strong, emphasis.Groups[1].Value.Trim(), [])
                : new CostsBlock(CostsBlock.Paragraph, Plain(text), []));
            paragraph = null;
        }
        List<string>? bullets = null;
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Length == 0)
            {
                Close();
                continue;
            }
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                Close();
                bullets = null;
                sections.Add((line[3..].Trim(), new List<CostsBlock>()));
                continue;
            }
            if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                Close();
                bullets = null;
                title = line[2..].Trim();
                continue;
            }
            if (line.StartsWith("- ", StringComparison.Ordinal))
            {
                Close();
                // A bullet folds into the most recent block — under a bold
                // lead-in becomes its points, under a paragraph a bulleted run.
                var target = Blocks();
                // A bullet opens a new list only after a heading, prose or the start of a section;
                // consecutive bullets share one list, since a blank line leaves the list open.
                if (target.Count == 0 || bullets == null)
                {
                    // A bullet with no block before it gets an empty paragraph to hang from, so
                    // bullets are never dropped.
                    if (target.Count == 0)
                        target.Add(new CostsBlock(CostsBlock.Paragraph, "", []));
                    bullets = new List<string>();
                    // The record is replaced, not mutated, and it holds the same list, so later
                    // bullets added to it still show up.
                    target[^1] = target[^1] with { Points = bullets };
                }
                bullets.Add(Plain(line[2..].Trim()));
                continue;
            }
            if (paragraph == null)
            {
                bullets = null;
                paragraph = new StringBuilder(line.Trim());
            }
            else
                paragraph.Append(' ').Append(line.Trim());
            // Any prose line ends the current bullet run, so a bullet after it starts a fresh list
            // on the new block.
            bullets = null;
        }
        Close();
        // Without a "# " line the page cannot render, so loading fails rather than showing an
        // untitled page.
        if (title.Length == 0)
            throw new InvalidOperationException("The page has no title (# ...).");
        return new CostsDoc(
            title,
            lead,
            sections.Select(s => new CostsSection(s.Title, Id(s.Title), s.Blocks)).ToList());
    }

    /// <summary>Ordinary prose rendering: curly quotes and apostrophes.</summary>
    public static string Typeset(string text) =>
        OpeningQuote().Replace(text, "“").Replace("\"", "”").Replace("'", "’");

    /// <summary>The renderers' shared reading of the page's bold markup — it is
    /// stripped, leaving plain text.</summary>
    public static string Plain(string text) => text.Replace("**", "");

    /// <summary>
    /// For example "Why it's 5 €" becomes "why-it-s-5": runs of other characters collapse to one
    /// dash and edge dashes are trimmed.
    /// </summary>
    private static string Id(string title) =>
        NotWord().Replace(title.ToLowerInvariant(), "-").Trim('-');

    /// <summary>
    /// The first inner character must not be an asterisk, so a line like "****" or "***x**" is kept
    /// as prose rather than read as bold.
    /// </summary>
    [GeneratedRegex(@"^\*\*([^*].*)\*\*$")]
    private static partial Regex WholeBold();

    /// <summary>
    /// A quote at the start or after whitespace or an opening bracket opens; every other straight
    /// quote is then closed.
    /// </summary>
    [GeneratedRegex(@"(?<=^|[\s(\[])""")]
    private static partial Regex OpeningQuote();

    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex NotWord();
}
