/*
 * Models a charter as a document of numbered sections, each holding an ordered list of paragraph,
 * subheading, term and rule blocks. Section and rule ids are built from their numbers, Rules lists
 * every section's rules in order, and Runs groups a section's adjacent blocks.
 */
namespace Pelnevik.Domain;

public sealed record CharterDoc(
    string Title,
    string Adopted,
    IReadOnlyList<string> Preamble,
    string Motto,
    IReadOnlyList<CharterSection> Sections)
{
    public IEnumerable<CharterRule> Rules =>
        Sections.SelectMany(s => s.Blocks.OfType<CharterRule>());
}

public sealed class CharterSection(int number, string title)
{
    public int Number { get; } = number;
    public string Title { get; } = title;
    public List<CharterBlock> Blocks { get; } = [];

    public string Id => $"s{Number}";

    public IEnumerable<IReadOnlyList<CharterBlock>> Runs()
    {
        var run = new List<CharterBlock>();
        foreach (var block in Blocks)
        {
            // A run ends when the block type changes, and every paragraph or subheading starts its
            // own run, so Term, Term, Paragraph, Paragraph, Rule yields [Term, Term], [Paragraph],
            // [Paragraph], [Rule].
            if (run.Count > 0 && (block.GetType() != run[0].GetType() ||
                block is CharterParagraph or CharterSubheading))
            {
                yield return run;
                // A new list is assigned rather than cleared because the yielded list is already
                // held by the caller.
                run = [];
            }
            run.Add(block);
        }
        if (run.Count > 0) yield return run;
    }
}

public abstract record CharterBlock;
public sealed record CharterParagraph(string Text) : CharterBlock;
public sealed record CharterSubheading(string Text) : CharterBlock;
public sealed record CharterTerm(string Text) : CharterBlock;
public sealed record CharterRule(int Section, int Number, string Text, IReadOnlyList<string> Points) : CharterBlock
{
    public string Id => $"s{Section}-{Number}";
    public string Label => $"{Section}.{Number}";
}
