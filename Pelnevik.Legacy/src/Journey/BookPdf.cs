using Pelnevik.Domain;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;

namespace Pelnevik.Legacy.Journey;

/// <summary>
/// Lays a book out in MigraDoc and prints it.
/// </summary>
/// <remarks>
/// One engine, in one direction: the blocks already decided the order, the
/// working set decided what was in them, and this only says where each thing
/// sits on the page. Nothing here reads the model (the book is
/// produced from the publication snapshot, so rebuilding does not depend on
/// mutable working data).
/// </remarks>
public static class BookPdf
{
    // One book, one restrained voice: a serif because it is a book, and
    // muted inks.
    private static readonly Color Ink = new(34, 39, 46);
    private static readonly Color Faint = new(110, 103, 91);
    private static readonly Color Brass = new(122, 92, 62);
    private static readonly Color Rule = new(201, 192, 174);
    private const string Serif = "Georgia";
    private const string Mono = "Consolas";

    /// <summary>
    /// Only PdfSharpCore's own default is replaced, so a resolver already set by the host stays in place.
    /// </summary>
    static BookPdf()
    {
        // MigraDoc hands font work to PDFsharp; this is the resolver it uses
        // unless one is already set (the getter never gives null, it makes PdfSharpCore's own).
        if (GlobalFontSettings.FontResolver.GetType() == typeof(PdfSharpCore.Utils.FontResolver)) GlobalFontSettings.FontResolver = new WindowsFonts();
    }

    /// <summary>The book in blocks, set into a file at the given path.</summary>
    /// <returns>The path written, or null when the file could not be written.</returns>
    /// <remarks>
    /// Null rather than a throw: the file is an extra output,
    /// and the working set and the cache's manifest must still be written
    /// when it is not, because rebuilding later restores exactly what is
    /// missing. <see cref="IOException"/> covers a held file as well as a
    /// refused one.
    /// </remarks>
    public static string? Write(IReadOnlyList<BookBlock> blocks, PublicationSnapshot snapshot, string path)
    {
        try
        {
            // The folder is made first; a failure here is caught below like any other write
            // failure.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            var document = new Document();
            document.Info.Title = snapshot.Identity.Title + ": " + PublicationRules.Name(snapshot.Identity.Number);
            document.Info.Author = string.Join(", ", snapshot.Identity.Founders);
            document.Info.Subject = "World of " + snapshot.Identity.World;

            Style normal = document.Styles[StyleNames.Normal]!;
            normal.Font.Name = Serif;
            normal.Font.Size = Unit.FromPoint(11);
            normal.Font.Color = Ink;

            Section section = document.AddSection();
            section.PageSetup.PageFormat = PageFormat.Letter;
            section.PageSetup.TopMargin = section.PageSetup.BottomMargin =
                section.PageSetup.LeftMargin = section.PageSetup.RightMargin = Unit.FromInch(1.0);

            // A break is held until real content follows, so a marker at the end adds no trailing
            // empty page and several markers in a row give one break.
            bool pending = false;

            foreach (BookBlock block in blocks)
            {
                if (block.Kind == BookBlock.PageBreak)
                {
                    pending = true;
                    continue;
                }

                if (pending)
                {
                    // The break goes in ahead of the first paragraph after the marker, which puts
                    // the section heading at the top of the page.
                    section.AddPageBreak();
                    pending = false;
                }

                Add(section, block);
            }

            var renderer = new PdfDocumentRenderer { Document = document };
            renderer.RenderDocument();
            renderer.PdfDocument.Save(path);
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    private static void Add(Section section, BookBlock block)
    {
        // Every block opens its own paragraph; Section adds a second one for the heading.
        Paragraph p = section.AddParagraph();

        switch (block.Kind)
        {
            case BookBlock.Title:
                Voice(p, 30, Ink, before: 90, after: 6);
                p.AddText(block.Text);
                break;

            case BookBlock.Subtitle:
                Voice(p, 16, Brass, after: 2);
                p.AddText(block.Text);
                break;

            case BookBlock.World:
                Voice(p, 11, Faint, after: 20);
                p.AddText(block.Text);
                break;

            case BookBlock.Identity:
                Voice(p, 10.5, Ink, after: 3);
                // The label is printed in the faint ink, followed by the value in the paragraph's
                // ink.
                p.AddFormattedText(block.Aside + ": ").Color = Faint;
                p.AddText(block.Text);
                break;

            case BookBlock.Note:
                Voice(p, 9.5, Faint, italic: true, before: 12);
                p.AddText(block.Text);
                break;

            case BookBlock.Section:
                Voice(p, 9.5, Brass, after: 2);
                // The section number goes in this small paragraph; the title gets its own larger
                // one beneath it.
                p.AddText(block.Aside ?? "");
                // The heading paragraph takes only the size and spacing set here; the rest comes
                // from the Normal style.
                Paragraph heading = section.AddParagraph(block.Text);
                heading.Format.Font.Size = Unit.FromPoint(22);
                heading.Format.SpaceAfter = Unit.FromPoint(4);
                break;

            case BookBlock.Purpose:
                Voice(p, 11, Faint, italic: true, after: 14);
                p.Format.Borders.Bottom.Color = Rule;
                p.Format.Borders.Bottom.Width = Unit.FromPoint(0.5);
                p.Format.Borders.DistanceFromBottom = Unit.FromPoint(8);
                p.AddText(block.Text);
                break;

            case BookBlock.Disclaimer:
                Voice(p, 9.5, Faint, after: 6);
                p.Format.LeftIndent = p.Format.RightIndent = Unit.FromPoint(14);
                p.AddText(block.Text);
                break;

            case BookBlock.Blank:
                Voice(p, 11, Faint, italic: true, before: 30);
                p.Format.Alignment = ParagraphAlignment.Center;
                p.AddText(block.Text);
                break;

            case BookBlock.ItemKind:
                Voice(p, 8, Brass, before: 12, after: 1);
                // The kind is printed upper-cased here, while the block keeps its original casing.
                p.AddText(block.Text.ToUpperInvariant());
                break;

            case BookBlock.ItemLabel:
                Voice(p, 11.5, Ink, bold: true, after: 1);
                p.AddText(block.Text);
                break;

            case BookBlock.ItemVoice:
                Voice(p, 11.5, Ink, italic: true, before: 2, after: 2);
                p.Format.LeftIndent = Unit.FromPoint(12);
                p.Format.Borders.Left.Color = Rule;
                p.Format.Borders.Left.Width = Unit.FromPoint(2);
                p.Format.Borders.DistanceFromLeft = Unit.FromPoint(6);
                p.AddText(block.Text);
                break;

            case BookBlock.ItemBy:
                Voice(p, 9.5, Faint, before: 1);
                p.AddText(block.Text);
                break;

            case BookBlock.ItemNote:
                Voice(p, 9.5, Faint);
                p.AddText(block.Text);
                break;

            case BookBlock.Hash:
                Voice(p, 8, Faint, before: 30);
                // The only block set in the monospace face, so the hash's characters line up.
                p.Format.Font.Name = Mono;
                p.AddText(block.Text);
                break;

            default:
                Voice(p, 11, Ink, before: 1, after: 1);
                p.AddText(block.Text);
                break;
        }
    }

    /// <summary>
    /// Every style field is set on each call, so each paragraph gets the same defaults and nothing
    /// depends on the order in which blocks arrive.
    /// </summary>
    private static void Voice(Paragraph p, double size, Color color,
        bool italic = false, bool bold = false, double before = 0, double after = 0)
    {
        p.Format.Font.Size = Unit.FromPoint(size);
        p.Format.Font.Color = color;
        p.Format.Font.Italic = italic;
        p.Format.Font.Bold = bold;
        p.Format.SpaceBefore = Unit.FromPoint(before);
        p.Format.SpaceAfter = Unit.FromPoint(after);
    }

    /// <summary>
    /// Reads the typeface files the operating system already has, so no font
    /// is bundled.
    /// </summary>
    /// <remarks>
    /// Every family other than the monospace one resolves to the serif, the
    /// book's body face.
    /// </remarks>
    private sealed class WindowsFonts : IFontResolver
    {
        /// <summary>
        /// Face names are built in ResolveTypeface as family, "#", then "b" and/or "i"; every name
        /// it can return must be a key here.
        /// </summary>
        private static readonly Dictionary<string, string> Faces =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["Georgia"] = "georgia.ttf",
                ["Georgia#b"] = "georgiab.ttf",
                ["Georgia#i"] = "georgiai.ttf",
                ["Georgia#bi"] = "georgiaz.ttf",
                ["Consolas"] = "consola.ttf",
                ["Consolas#b"] = "consolab.ttf",
                ["Consolas#i"] = "consolai.ttf",
                ["Consolas#bi"] = "consolaz.ttf",
            };

        /// <summary>The family PdfSharpCore falls back to: the serif, the book's body face.</summary>
        public string DefaultFontName => Serif;

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            // Any family name other than the monospace one is mapped to the serif, so an unknown
            // font never fails to resolve.
            string family = familyName.Equals(Mono, StringComparison.OrdinalIgnoreCase) ? Mono : Serif;
            return new FontResolverInfo(bold || italic
                ? family + "#" + (bold ? "b" : "") + (italic ? "i" : "")
                : family);
        }

        public byte[]? GetFont(string faceName)
        {
            if (!Faces.TryGetValue(faceName, out string? file))
            {
                // Null for a face name not in the table.
                return null;
            }

            // Reads from the system font folder; a missing file throws here rather than yielding
            // null.
            return File.ReadAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), file));
        }
    }
}
