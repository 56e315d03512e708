/*
 * Builds a WPF FlowDocument from a JournalView in three parts: a cover section, one page-broken
 * section per journal page holding its drawn blocks, and a set number of ruled notes sheets.
 * JournalWindow shows that document in a two-page FlowDocumentReader. When printing, it rebuilds
 * the document at the printer's printable area with a white background. If the user picked a page
 * range, it wraps the paginator in RangePaginator so only those pages are printed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Pelnevik.Legacy.Journey;
namespace Pelnevik.Legacy.App.Controls;
/// <summary>
/// The Journal as a document — laid into an actual letter-size page so what you see and what you print are the same sheet:
/// keep it to the sheet, put the promises at the front, leave room to write.
/// </summary>
public static class JournalDocument
{
    /// <summary>
    /// Freezing makes each brush immutable, so the static instances can be shared by every document
    /// this class builds.
    /// </summary>
    private static SolidColorBrush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    private static readonly Brush Ink = Frozen(Color.FromRgb(0x22, 0x27, 0x2E)), Faint = Frozen(Color.FromRgb(0x6E, 0x67, 0x5B)),
        Brass = Frozen(Color.FromRgb(0x7A, 0x5C, 0x3E)), Rule = Frozen(Color.FromRgb(0xC9, 0xC0, 0xAE)),
        Paper = Frozen(Color.FromRgb(0xFB, 0xF7, 0xEE));

    /// <summary>
    /// 816 = 8.5 × 96 and 1056 = 11 × 96; the 72 margin is three-quarters of an inch on each side.
    /// </summary>
    public const double LetterWidth = 816, LetterHeight = 1056, Margin = 72;       // 8.5×11in at 96 DPI
    public const int NoteLines = 22;                                                // ruled lines left for writing

    public static FlowDocument Build(JournalView v, FontFamily serif, FontFamily display, bool printing = false, Size? page = null)
    {
        // The on-screen view passes no size and gets the letter sheet; printing passes the
        // printer's printable area instead.
        var size = page ?? new Size(LetterWidth, LetterHeight);
        // ColumnWidth is the full page width, wider than the padded content area, so text lays out
        // in a single column.
        var doc = new FlowDocument
        {
            PageWidth = size.Width, PageHeight = size.Height, PagePadding = new Thickness(Margin), ColumnWidth = size.Width,
            FontFamily = serif, FontSize = 15, LineHeight = 22,
            // On screen the pages get their own paper colour; printing gets real paper.
            Foreground = Ink, Background = printing ? Brushes.White : Paper,
            IsHyphenationEnabled = false, TextAlignment = TextAlignment.Left      // jagged right edge, like a letter — never stretched
        };

        // —— Cover: what this is, what it is called, the promises, and the mark under them
        var cover = new Section();
        // A top offset of 120 pushes the kicker down the cover; spacing 1.2 gives a line height of
        // 13 × 1.5 × 1.2 = 23.4.
        cover.Blocks.Add(Say(v.Kicker, 13, Brass, 120, 1.2));
        cover.Blocks.Add(new Paragraph(new Run(v.Title)) { FontFamily = display, FontSize = 46, LineHeight = 52, Margin = new Thickness(0, 18, 0, 10) });
        cover.Blocks.Add(new Paragraph(new Run(v.Number)) { FontFamily = display, FontSize = 22, Foreground = Brass, Margin = new Thickness(0, 0, 0, 18) });
        cover.Blocks.Add(Say(v.Who, 16, Ink));
        cover.Blocks.Add(Say(v.Dates, 14, Faint));
        cover.Blocks.Add(new Paragraph(new Run(v.Promise)) { FontStyle = FontStyles.Italic, FontSize = 18, Foreground = Brass, Margin = new Thickness(0, 26, 0, 30) });
        // A FlowDocument can hold a UIElement only inside a BlockUIContainer.
        cover.Blocks.Add(new BlockUIContainer(Knot()) { Margin = new Thickness(0, 20, 0, 0) });
        doc.Blocks.Add(cover);

        // —— The journal itself — each page of it on its own sheet, in order, and only the parts there is anything to say for.
        foreach (var journalPage in v.Pages)
        {
            // BreakPageBefore starts each journal page on a new sheet, which leaves the cover
            // alone on the first.
            var sheet = new Section { BreakPageBefore = true };
            // Blocks whose Drawn is false are skipped entirely, heading included.
            foreach (var b in journalPage.Blocks.Where(b => b.Drawn)) Draw(sheet, b, display);
            doc.Blocks.Add(sheet);
        }

        // —— Room to write: left blank on purpose
        for (var i = 1; i <= v.NotesPages; i++)
        {
            // NotesPages sets how many notes sheets follow; zero or less adds none.
            var sheet = new Section { BreakPageBefore = true };
            sheet.Blocks.Add(Heading("Notes", display, false));
            // Each rule is a paragraph holding only a non-breaking space, so it has text to lay
            // out at 32 units high and shows its bottom border as a ruled line.
            for (var line = 0; line < NoteLines; line++)
                sheet.Blocks.Add(new Paragraph(new Run("\u00A0")) { LineHeight = 32, Margin = new Thickness(0), BorderBrush = Rule, BorderThickness = new Thickness(0, 0, 0, 1) });
            doc.Blocks.Add(sheet);
        }
        return doc;
    }

    /// <summary>
    /// Adds one journal block to a sheet: its heading, its optional text, then either the Empty
    /// message or a list of its lines.
    /// </summary>
    static void Draw(Section section, JournalBlock b, FontFamily display)
    {
        section.Blocks.Add(Heading(b.Heading, display, b.Sub));
        if (b.Text is { } t)
            section.Blocks.Add(new Paragraph(new Run(t)) { FontSize = 16, LineHeight = 25, Margin = new Thickness(0, 0, 0, 12) });

        // With no lines the block ends here: Empty is shown faint and italic, and if Empty is null
        // only the heading and text remain.
        if (b.Lines.Count == 0) { if (b.Empty is { } e) section.Blocks.Add(new Paragraph(new Run(e)) { Foreground = Faint, FontStyle = FontStyles.Italic }); return; }

        // Numbered lists get decimal markers and 28 units of left padding for them; unnumbered
        // ones get no marker and no indent.
        var list = new System.Windows.Documents.List
        {
            MarkerStyle = b.Numbered ? TextMarkerStyle.Decimal : TextMarkerStyle.None,
            Padding = new Thickness(b.Numbered ? 28 : 0, 0, 0, 0), Margin = new Thickness(0, 0, 0, 10), Foreground = Ink
        };
        foreach (var l in b.Lines)
        {
            var p = new Paragraph { Margin = new Thickness(0, 0, 0, 8) };
            // Before is shown in brass ahead of the lead, followed by two spaces.
            if (l.Before is { } before) p.Inlines.Add(new Run(before + "  ") { Foreground = Brass });
            p.Inlines.Add(b.Bold ? new Bold(new Run(l.Lead)) : (Inline)new Run(l.Lead));
            if (l.Rest is { } rest)
            {
                // Below puts Rest on its own line under the lead. Otherwise Rest follows on the
                // same line after Join, in ink when Join is ": " and faint for any other joiner; a
                // null Join leaves just Rest.
                if (b.Below) { p.Inlines.Add(new LineBreak()); p.Inlines.Add(new Run(rest)); }
                else p.Inlines.Add(new Run(b.Join + rest) { Foreground = b.Join == ": " ? Ink : Faint });
            }
            // Quote goes on a new line, italic and faint, inside curly quotes.
            if (l.Quote is { } q) { p.Inlines.Add(new LineBreak()); p.Inlines.Add(new Run("“" + q + "”") { FontStyle = FontStyles.Italic, Foreground = Faint }); }
            list.ListItems.Add(new ListItem(p));
        }
        section.Blocks.Add(list);
    }

    /// <summary>
    /// Sub headings are 19pt brass with 14 above and 6 below; top headings are 28pt ink with 14
    /// below and nothing above.
    /// </summary>
    static Paragraph Heading(string text, FontFamily display, bool sub) => new(new Run(text))
    {
        FontFamily = display, FontSize = sub ? 19 : 28, LineHeight = sub ? 24 : 34,
        Foreground = sub ? Brass : Ink, Margin = new Thickness(0, sub ? 14 : 0, 0, sub ? 6 : 14)
    };

    /// <summary>
    /// Line height follows the font size: 14pt at the default spacing gives 14 × 1.5 = 21.
    /// </summary>
    static Paragraph Say(string text, double size, Brush brush, double top = 0, double spacing = 1) => new(new Run(text))
    { FontSize = size, Foreground = brush, Margin = new Thickness(0, top, 0, 6), LineHeight = size * 1.5 * spacing };

    /// <summary>
    /// Draws on a 100×100 canvas: a 36-wide circle whose 32 margin centres it at (50,50), crossed
    /// by one vertical and one horizontal closed loop. The Viewbox scales the whole drawing to
    /// 180×180, aligned left.
    /// </summary>
    static UIElement Knot()
    {   // the Unknot mark, small — a mark of the thing, not a sticker
        var c = new System.Windows.Controls.Canvas { Width = 100, Height = 100 };
        c.Children.Add(new Ellipse { Width = 36, Height = 36, Stroke = Brass, StrokeThickness = 1.6, Margin = new Thickness(32, 32, 0, 0) });
        foreach (var d in new[] { "M50 8 C 80 20, 80 80, 50 92 C 20 80, 20 20, 50 8", "M8 50 C 20 20, 80 20, 92 50 C 80 80, 20 80, 8 50" })
            c.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse(d), Stroke = Brass, StrokeThickness = 1.6 });
        return new Viewbox { Width = 180, Height = 180, HorizontalAlignment = HorizontalAlignment.Left, Child = c };
    }
}

/// <summary>The finished Journal, printable.</summary>
public sealed class JournalWindow : Window
{
    readonly JournalView _view;
    public JournalWindow(JournalView view)
    {
        _view = view; Title = view.PrintedAs;
        // Takes 92% of the work area, capped at 1400×1000; a 1920×1040 work area gives 1400×956.8.
        Width = Math.Min(1400, SystemParameters.WorkArea.Width * .92); Height = Math.Min(1000, SystemParameters.WorkArea.Height * .92);
        // FindResource throws if any of these keys is absent from the application resources.
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = (Brush)Application.Current.FindResource("Deep");
        var serif = (FontFamily)Application.Current.FindResource("Serif"); var display = (FontFamily)Application.Current.FindResource("Display");

        var bar = new DockPanel { Margin = new Thickness(24, 14, 24, 10), LastChildFill = true };
        var close = new Button { Content = "Close", Margin = new Thickness(10, 0, 0, 0), Style = (Style)Application.Current.FindResource("Quiet") };
        close.Click += (_, _) => Close();
        var print = new Button { Content = "Print the journal", Style = (Style)Application.Current.FindResource("Primary") };
        print.Click += (_, _) => Print(serif, display);
        // Both buttons dock right and the first added sits outermost, so Close is at the far right
        // with Print beside it; the title fills the remaining space.
        DockPanel.SetDock(close, Dock.Right); DockPanel.SetDock(print, Dock.Right);
        bar.Children.Add(close); bar.Children.Add(print);
        bar.Children.Add(new TextBlock { Text = view.Title, FontFamily = display, FontSize = 24, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)Application.Current.FindResource("Ivory") });

        // The reader's own print and find are turned off, so printing goes only through Print.
        var reader = new FlowDocumentReader
        {
            Document = JournalDocument.Build(view, serif, display),
            ViewingMode = FlowDocumentReaderViewingMode.TwoPage, IsScrollViewEnabled = false, IsFindEnabled = false, IsPrintEnabled = false,
            Zoom = 90, MinZoom = 50, MaxZoom = 200, Background = (Brush)Application.Current.FindResource("Night")
        };
        AutomationProperties.SetName(reader, "Expedition Journal");

        var stack = new DockPanel();
        // The bar is added before the reader because LastChildFill makes the last child, the
        // reader, fill what is left.
        DockPanel.SetDock(bar, Dock.Top); stack.Children.Add(bar); stack.Children.Add(reader);
        Content = stack;
    }

    /// <summary>Prints the same document the reader is laying out, sized to the printer's printable area.</summary>
    void Print(FontFamily serif, FontFamily display)
    {
        var dialog = new PrintDialog { UserPageRangeEnabled = true };
        // If the dialog is cancelled or closed, nothing is built or printed.
        if (dialog.ShowDialog() != true) return;
        // The document is rebuilt rather than reused so it takes the printable-area size and a
        // white background.
        var doc = JournalDocument.Build(_view, serif, display, printing: true, page: new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight));
        var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
        // Only a user-chosen range wraps the paginator; printing all pages uses the inner
        // paginator directly.
        if (dialog.PageRangeSelection == PageRangeSelection.UserPages) paginator = new RangePaginator(paginator, dialog.PageRange);
        dialog.PrintDocument(paginator, _view.PrintedAs);
    }

    /// <summary>Hands on only the pages in the chosen range, numbered from one as the dialog shows them.</summary>
    private sealed class RangePaginator : DocumentPaginator
    {
        readonly DocumentPaginator _inner; readonly int _from, _count;
        public RangePaginator(DocumentPaginator inner, PageRange range)
        {
            // Paginates now so the inner PageCount is known when the range is clamped below.
            _inner = inner; _inner.ComputePageCount();
            _from = Math.Max(0, range.PageFrom - 1);
            // For pages 3–5 of a 10-page document, _from = 2 and _count = min(5,10) − 2 = 3. A
            // start past the end gives a count of 0.
            _count = Math.Max(0, Math.Min(range.PageTo, _inner.PageCount) - _from);
        }
        /// <summary>
        /// Page 0 of the range maps to inner page _from, so the dialog's page 3 is the first page
        /// printed.
        /// </summary>
        public override DocumentPage GetPage(int pageNumber) => _inner.GetPage(pageNumber + _from);
        /// <summary>
        /// The count is fixed in the constructor, so it is always reported as valid.
        /// </summary>
        public override bool IsPageCountValid => true;
        public override int PageCount => _count;
        public override Size PageSize { get => _inner.PageSize; set => _inner.PageSize = value; }
        public override IDocumentPaginatorSource Source => _inner.Source;
    }
}
