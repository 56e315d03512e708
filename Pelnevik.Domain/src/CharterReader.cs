using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelnevik.Domain;

// The charter is shown, never inlined in a view: it lives with the rule book, numbers and
// all, and the product only draws it — an amendment is an edit to one file, not a copy
// someone forgot.
public static partial class CharterReader
{
    // The embedded resource, by its full manifest name.
    public const string ResourceName = "Pelnevik.Rules.Charter.md";
    /// <summary>
    /// Parsed once on first use of Current. A missing resource or a format error is cached by Lazy
    /// and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<CharterDoc> Loaded = new(static () => Parse(Text()));
    public static CharterDoc Current => Loaded.Value; // the parsed shape the product draws from

    // A missing resource is a build that didn't embed the charter — say that, don't hand
    // back a null the product would draw as an empty section.
    public static string Text()
    {
        using var s = typeof(CharterReader).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("The charter (" + ResourceName + ") is not embedded.");
        using var r = new StreamReader(s, Encoding.UTF8);
        return r.ReadToEnd();
    }

    // The text with its bold markup removed.
    public static string Plain(string text) => text.Replace("**", "");

    // The document's shape, for a place that draws it on its own terms: markup resolved
    // into plain strings; every wording is the file's own, so an amendment changes this
    // without changing a line of it.
    public static CharterDoc Parse(string markdown)
    {
        var title = "";
        string? adopted = null, motto = null;
        var preamble = new List<string>();
        var sections = new List<CharterSection>();
        StringBuilder? paragraph = null, point = null, term = null;
        CharterSection? section = null;
        CharterRuleBuilder? rule = null;

        // Line endings are normalized before splitting, so a CRLF file yields the same blocks.
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            // Only trailing space is trimmed; leading whitespace is what marks a wrapped line or a
            // sub-bullet below.
            var line = raw.TrimEnd();
            // A blank line ends whatever block is open.
            if (line.Length == 0) { Close(); continue; }
            if (line.StartsWith("# ", StringComparison.Ordinal)) { Close(); title = line[2..].Trim(); continue; }
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                Close();
                // "## 3. Scope" yields section 3 titled "Scope". An unnumbered heading is a format
                // error, not a paragraph.
                var heading = SectionHeading().Match(line[3..].Trim());
                if (!heading.Success) throw new FormatException("A section heading must start with its number: \"" + line + "\".");
                // A number too large for int makes int.Parse throw.
                sections.Add(section = new(int.Parse(heading.Groups[1].Value), heading.Groups[2].Value));
                continue;
            }
            if (line.StartsWith("### ", StringComparison.Ordinal)) { Close(); (section ?? throw new FormatException("A subheading came before the first section.")).Blocks.Add(new CharterSubheading(line[4..].Trim())); continue; }
            if (line == "---") { Close(); continue; }
            // Rules must start in column one; an indented "1." line is read as a continuation
            // instead.
            if (NumberedLine().Match(line) is { Success: true } n)
            {
                Close();
                if (section is null) throw new FormatException("A numbered rule came before the first section.");
                rule = new(section.Number, int.Parse(n.Groups[1].Value), n.Groups[2].Value.Trim());
                continue;
            }
            if (line.StartsWith("- ", StringComparison.Ordinal))
            {
                Close();
                if (section is null) throw new FormatException("A bullet came before the first section.");
                term = new(line[2..].Trim());
                continue;
            }
            // A sub-bullet attaches only under an open rule. Without one it falls through and is
            // read as wrapped text.
            if (SubBullet().Match(line) is { Success: true } b && rule is not null)
            {
                // The previous point is flushed first, so points keep file order.
                if (point is not null) rule.Points.Add(point.ToString());
                point = new(b.Groups[1].Value.Trim());
                continue;
            }
            // Safe to index: empty lines were handled above.
            if (char.IsWhiteSpace(line[0])) // a wrapped line continues whatever it wraps
            {
                var cont = " " + line.Trim();
                if (point is not null) point.Append(cont);
                else if (rule is not null) rule.Text.Append(cont);
                else if (term is not null) term.Append(cont);
                else if (paragraph is not null) paragraph.Append(cont);
                else paragraph = new(line.Trim());
                continue;
            }
            // Unindented text extends an open paragraph. Otherwise it closes any rule or term and
            // starts a new paragraph.
            if (paragraph is not null) paragraph.Append(' ').Append(line.Trim());
            else { Close(); paragraph = new(line.Trim()); }
        }
        Close();
        // Adopted and motto stay null when no matching paragraph precedes the first section.
        return new(title, adopted, preamble, motto, sections);

        // A paragraph ends at the end of the run of text — the file's own line wrapping
        // never becomes the product's.
        void Close()
        {
            if (paragraph is not null)
            {
                var text = paragraph.ToString();
                if (section is null)
                {
                    // These are only recognized before the first section; after it, the same text
                    // is an ordinary paragraph.
                    if (text.StartsWith("Adopted ", StringComparison.Ordinal)) adopted = text;
                    else if (Regex.IsMatch(text, @"^\*\*[^*].*\*\*$")) motto = text[2..^2];
                    else preamble.Add(text);
                }
                else section.Blocks.Add(new CharterParagraph(text));
                paragraph = null;
            }
            // A point exists only under a rule, so it is flushed into the rule before the rule is
            // built.
            if (point is not null) { rule!.Points.Add(point.ToString()); point = null; }
            // Rules and terms are only created after a section exists, so section is non-null
            // here.
            if (rule is not null) { section!.Blocks.Add(rule.Build()); rule = null; }
            if (term is not null) { section!.Blocks.Add(new CharterTerm(term.ToString())); term = null; }
        }
    }

    // A numbered rule, while the charter is being parsed: its own text, and the points
    // nested under it.
    private sealed class CharterRuleBuilder(int section, int number, string text)
    {
        public StringBuilder Text { get; } = new(text);
        public List<string> Points { get; } = new();
        public CharterRule Build() => new(section, number, Text.ToString(), Points.ToList());
    }

    /// <summary>
    /// Same pattern as NumberedLine, but applied to the heading text after "## ".
    /// </summary>
    [GeneratedRegex(@"^(\d+)\.\s+(.+)$")] private static partial Regex SectionHeading();
    [GeneratedRegex(@"^(\d+)\.\s+(.+)$")] private static partial Regex NumberedLine();
    /// <summary>
    /// Needs at least two leading whitespace characters, so a one-space indent stays a
    /// continuation.
    /// </summary>
    [GeneratedRegex(@"^\s{2,}-\s+(.+)$")] private static partial Regex SubBullet();
}
