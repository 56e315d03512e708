using Pelnevik.Domain;

namespace Pelnevik.Legacy.Journey;

/// <summary>One thing about to be printed, in the order it appears.</summary>
/// <param name="Kind">Title, section, purpose, disclaimer, item, voice, blank, note or hash.</param>
/// <param name="Text">What is printed.</param>
/// <param name="Aside">A line printed before it: the section number, the item's label.</param>
public sealed record BookBlock(string Kind, string Text, string? Aside = null)
{
    /// <summary>
    /// These values are matched in BookPdf's switch; a kind with no case there prints in the
    /// default body style.
    /// </summary>
    public const string Title = "title";
    public const string Subtitle = "subtitle";
    public const string World = "world";
    public const string Identity = "identity";
    public const string Note = "note";

    /// <summary>
    /// An explicit page marker, not a layout outcome.
    /// </summary>
    public const string PageBreak = "break";
    /// <summary>
    /// The section's number travels in Aside, and BookPdf prints it above the title.
    /// </summary>
    public const string Section = "section";
    public const string Purpose = "purpose";
    public const string Disclaimer = "disclaimer";
    public const string Blank = "blank";
    public const string ItemKind = "kind";
    public const string ItemLabel = "label";
    public const string ItemText = "text";
    public const string ItemVoice = "voice";
    public const string ItemBy = "by";
    public const string ItemNote = "item-note";
    public const string Hash = "hash";
}

/// <summary>
/// What goes in a BookForm book, in the order it is read, before any of it
/// is set into a file.
/// </summary>
/// <remarks>
/// All of it comes out of the snapshot Dispatches authored: the names, so
/// the book is not Pelnevik's account of who is doing the publishing. Nothing reads a record
/// down at print time: reprinting tomorrow from tomorrow's model would be a
/// different book, and the file would stop being the record of what was
/// signed.
/// </remarks>
public static class BookLayout
{
    public static IReadOnlyList<BookBlock> Of(PublicationSnapshot snapshot, string hash)
    {
        PublicationIdentity id = snapshot.Identity;
        // The cover always comes first and in this fixed order; only the addendum line below is
        // optional.
        var blocks = new List<BookBlock>
        {
            new(BookBlock.Title, id.Title),
            new(BookBlock.Subtitle, PublicationRules.Name(id.Number)),
            new(BookBlock.World, "World of " + id.World),
            new(BookBlock.Identity,
                id.ExpeditionNumber is null
                    ? "None on this date: it is given when the Expedition is commissioned."
                    : JourneyStates.Number(id.ExpeditionNumber),
                "Expedition Number"),
            new(BookBlock.Identity, id.ExpeditionId.ToString(), "Expedition Identifier"),
            new(BookBlock.Identity, id.PublishedAt.ToString("MMMM d, yyyy"), "Publication Date"),
        };

        // Number 0 is the first publication; only later ones carry an addendum line, for example 3
        // prints as "003".
        if (id.Number > 0)
        {
            blocks.Add(new BookBlock(BookBlock.Identity, id.Number.ToString("000"), "Addendum"));
        }

        blocks.Add(new BookBlock(BookBlock.Identity, Names(id.Founders), "Founder(s)"));
        blocks.Add(new BookBlock(BookBlock.Identity, Names(id.Stewards), "Steward(s)"));
        // Names are listed only when there are any; the summary follows either way, so an empty
        // list still says something.
        blocks.Add(new BookBlock(BookBlock.Identity,
            (id.Contributors.Count > 0 ? string.Join(", ", id.Contributors) + ". " : "") +
                PublicationRules.ContributorSummary(
                    id.Contributors.Count, snapshot.Stats.Threads, snapshot.Stats.Sources),
            "Contributors"));
        blocks.Add(new BookBlock(BookBlock.Note,
            "A Pelnevik book, generated from the Expedition for the people who built it. It is theirs to keep, share and print."));
        blocks.Add(new BookBlock(BookBlock.Note,
            "It is not part of the Cylavan Press Collection: publishing through Cylavan Press, with its collection number and ISBN, is offered separately."));

        // Sections follow PublicationRules' order, not the snapshot's, so every section appears
        // even when the snapshot lacks it, and a snapshot section with an unknown key is never
        // printed.
        foreach (PublicationSectionWords words in PublicationRules.Sections)
        {
            PublicationSection? section = snapshot.Sections.FirstOrDefault(s => s.Key == words.Key);
            // Every section opens on a new page; the marker comes before its heading so BookPdf
            // breaks ahead of it.
            blocks.Add(new BookBlock(BookBlock.PageBreak, ""));
            blocks.Add(new BookBlock(BookBlock.Section, words.Title, $"Section {words.Number}"));
            blocks.Add(new BookBlock(BookBlock.Purpose, words.Purpose));

            if (words.Key == "lived-experience")
            {
                // The disclaimer accompanies what it is about, not the whole
                // book.
                blocks.AddRange(PublicationRules.Disclaimer.Select(d => new BookBlock(BookBlock.Disclaimer, d)));
            }

            // A missing section and one with no items print the same blank notice.
            if (section is null || section.Items is not { Count: > 0 })
            {
                blocks.Add(new BookBlock(BookBlock.Blank, "This section intentionally left blank."));

                // On a later publication the notice says no new material came this cycle, rather
                // than suggesting the section was always empty.
                if (id.Number > 0)
                {
                    blocks.Add(new BookBlock(BookBlock.Blank,
                        "No new material was published for this section during this publication cycle."));
                }

                continue;
            }

            foreach (PublicationItem item in section.Items)
            {
                blocks.Add(new BookBlock(BookBlock.ItemKind, PublicationRules.KindName(item.Kind), item.Label));

                // An item without a label gets no label line.
                if (!string.IsNullOrEmpty(item.Label))
                {
                    blocks.Add(new BookBlock(BookBlock.ItemLabel, item.Label));
                }

                // An item with no text prints only its kind, label, attribution and notes.
                if (item.Text.Length > 0)
                {
                    blocks.Add(new BookBlock(
                        item.Kind == "voice" ? BookBlock.ItemVoice : BookBlock.ItemText, item.Text));
                }

                if (By(item) is { } by)
                {
                    blocks.Add(new BookBlock(BookBlock.ItemBy, by));
                }

                blocks.AddRange(item.NotesOrNone.Select(n => new BookBlock(BookBlock.ItemNote, n)));
            }
        }

        // The hash is always the last block, after every section.
        blocks.Add(new BookBlock(BookBlock.Hash, PublicationRules.Snapshot(hash)));

        return blocks;
    }

    /// <summary>A file name a person recognises: the title, then what it is of.</summary>
    public static string FileName(PublicationSnapshot snapshot)
    {
        string raw = snapshot.Identity.Title + " - " + PublicationRules.Name(snapshot.Identity.Number);
        char[] bad = Path.GetInvalidFileNameChars();
        // Each character not allowed in a file name becomes a space; leading and trailing spaces
        // are trimmed.
        var safe = new string(raw.Select(c => bad.Contains(c) ? ' ' : c).ToArray()).Trim();

        // Capped at 120 characters before the extension, trimming a space the cut leaves at the
        // end; for example 150 characters become 120 plus ".pdf".
        return (safe.Length > 120 ? safe[..120].TrimEnd() : safe) + ".pdf";
    }

    private static string Names(IReadOnlyList<string> names)
        => names.Count > 0 ? string.Join(", ", names) : "None named.";

    /// <summary>Who and when, joined as the reading order shows them.</summary>
    private static string? By(PublicationItem item)
    {
        string by = item.By ?? "";
        string when = item.When ?? "";
        // Both present gives "by · when"; one alone stands by itself; neither gives null, and no
        // line is printed.
        return by.Length > 0 && when.Length > 0 ? $"{by} · {when}"
            : by.Length > 0 ? by
            : when.Length > 0 ? when
            : null;
    }
}
