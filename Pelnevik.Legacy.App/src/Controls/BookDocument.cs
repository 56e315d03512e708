/*
 * Turns a journey's list of book blocks into a paged FlowDocument and shows it in a reader window.
 * Build walks the blocks in order and hands each one to Paragraph, which styles it by its Kind,
 * while "break" blocks only mark the next paragraph to start a new page. BookWindow names itself
 * with KeyOf, so the same journey and name always give the same key, and it hosts the built
 * document under a header with a Close button. Every brush, font and style is looked up from
 * application resources, so each of those keys must exist when a window is opened.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Pelnevik.Legacy.Journey;

namespace Pelnevik.Legacy.App.Controls;

/// <summary>
/// One journey's book as a page to read - the FlowDocument the app draws from one
/// set of blocks.
/// </summary>
public static class BookDocument
{
    /// <summary>
    /// Frozen brushes cannot be changed, so the single static instances below can be shared by
    /// every document and used from any thread.
    /// </summary>
    private static SolidColorBrush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private static readonly Brush Ink = Frozen(Color.FromRgb(0x22, 0x27, 0x2E));
    private static readonly Brush Faint = Frozen(Color.FromRgb(0x6E, 0x67, 0x5B));
    private static readonly Brush Brass = Frozen(Color.FromRgb(0x7A, 0x5C, 0x3E));
    private static readonly Brush Rule = Frozen(Color.FromRgb(0xC9, 0xC0, 0xAE));
    private static readonly Brush Paper = Frozen(Color.FromRgb(0xFB, 0xF7, 0xEE));

    public static FlowDocument Build(IReadOnlyList<BookBlock> blocks, FontFamily serif, FontFamily display)
    {
        // ColumnWidth is the whole page width, so each page holds one column of text.
        var doc = new FlowDocument
        {
            PageWidth = JournalDocument.LetterWidth, PageHeight = JournalDocument.LetterHeight, PagePadding = new Thickness(JournalDocument.Margin),
            ColumnWidth = JournalDocument.LetterWidth, FontFamily = serif, FontSize = 15, LineHeight = 22,
            Foreground = Ink, Background = Paper, IsHyphenationEnabled = false, TextAlignment = TextAlignment.Left,
        };
        // A "break" adds no paragraph of its own. Two breaks in a row give a single page break,
        // and a break at the end adds nothing; for example, [title, break, break, section] gives
        // the section a new page.
        var nextIsBreak = false;
        foreach (var block in blocks)
        {
            if (block.Kind == "break") { nextIsBreak = true; continue; }
            var p = Paragraph(block, display);
            if (nextIsBreak) { p.BreakPageBefore = true; nextIsBreak = false; }
            doc.Blocks.Add(p);
        }
        return doc;
    }

    /// <summary>
    /// Kinds not listed in the switch fall to the last arm, a plain paragraph with a small margin.
    /// </summary>
    private static Paragraph Paragraph(BookBlock b, FontFamily display)
    {
        // Builds a one-run paragraph that keeps the document's font family and sets only size,
        // colour and margin.
        Paragraph Say(string text, double size, Brush brush, Thickness margin) => new(new Run(text))
        {
            FontSize = size, Foreground = brush, Margin = margin,
        };
        // Appends an inline and returns the same paragraph, so a two-part paragraph can be built
        // within one switch arm.
        static Paragraph With(Paragraph p, Inline more)
        {
            p.Inlines.Add(more);
            return p;
        }
        // "identity" shows Aside plus ": " in the faint brush ahead of Text. "section" puts Aside
        // on its own small line above the 30-point Text. "kind" is upper-cased with the invariant
        // culture.
        return b.Kind switch
        {
            "title" => new Paragraph(new Run(b.Text)) { FontFamily = display, FontSize = 42, LineHeight = 48, Margin = new Thickness(0, 110, 0, 8) },
            "subtitle" => new Paragraph(new Run(b.Text)) { FontFamily = display, FontSize = 22, Foreground = Brass, Margin = new Thickness(0, 0, 0, 4) },
            "world" => Say(b.Text, 15, Faint, new Thickness(0, 0, 0, 28)),
            "identity" => With(new Paragraph(new Run(b.Aside + ": ") { Foreground = Faint }) { FontSize = 14, Margin = new Thickness(0, 0, 0, 4) }, new Run(b.Text)),
            "note" => new Paragraph(new Run(b.Text)) { FontSize = 13, Foreground = Faint, FontStyle = FontStyles.Italic, Margin = new Thickness(0, 18, 0, 0) },
            "section" => With(new Paragraph(new Run(b.Aside + "\n") { FontSize = 13, Foreground = Brass }) { FontFamily = display, FontSize = 30, LineHeight = 36, Margin = new Thickness(0, 0, 0, 6) }, new Run(b.Text)),
            "purpose" => new Paragraph(new Run(b.Text)) { FontSize = 15, Foreground = Faint, FontStyle = FontStyles.Italic, Margin = new Thickness(0, 0, 0, 18), BorderBrush = Rule, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 12) },
            "disclaimer" => Say(b.Text, 13.5, Faint, new Thickness(18, 0, 18, 8)),
            "blank" => new Paragraph(new Run(b.Text)) { FontSize = 15, Foreground = Faint, FontStyle = FontStyles.Italic, Margin = new Thickness(0, 40, 0, 0), TextAlignment = TextAlignment.Center },
            "kind" => new Paragraph(new Run(b.Text.ToUpperInvariant())) { FontSize = 11, Foreground = Brass, Margin = new Thickness(0, 16, 0, 2) },
            "label" => new Paragraph(new Run(b.Text)) { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2) },
            "voice" => new Paragraph(new Run(b.Text)) { FontSize = 16, FontStyle = FontStyles.Italic, Margin = new Thickness(14, 2, 0, 2), BorderBrush = Rule, BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(10, 0, 0, 0) },
            "by" => Say(b.Text, 13, Faint, new Thickness(0, 2, 0, 0)),
            "item-note" => Say(b.Text, 13, Faint, new Thickness(0, 1, 0, 0)),
            "hash" => new Paragraph(new Run(b.Text)) { FontSize = 11, Foreground = Faint, Margin = new Thickness(0, 40, 0, 0), FontFamily = new FontFamily("Consolas") },
            _ => new Paragraph(new Run(b.Text)) { Margin = new Thickness(0, 2, 0, 2) },
        };
    }
}

/// <summary>
/// One journey's book at a size to read, one window per book. The window is known by
/// which journey and which name it is, so asking for a book already open can put that
/// window forward instead of stacking another.
/// </summary>
public sealed class BookWindow : Window
{
    /// <summary>Which book this window is of - the journey and the name it was opened under.</summary>
    public string Key { get; }

    /// <summary>
    /// The N format gives 32 hex digits with no hyphens, so the name always starts at the same
    /// place, even if it holds a colon.
    /// </summary>
    public static string KeyOf(Guid journey, string name) => $"{journey:N}:{name}";

    public BookWindow(Guid journey, string title, string name, IReadOnlyList<BookBlock> blocks, string? savedAs)
    {
        Key = KeyOf(journey, name);
        Title = $"{title}: {name}";
        // The window takes 92% of the work area, capped at 1400 by 1000; on a 1920 by 1040 work
        // area this gives 1400 by 956.8.
        Width = Math.Min(1400, SystemParameters.WorkArea.Width * 0.92);
        Height = Math.Min(1000, SystemParameters.WorkArea.Height * 0.92);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // FindResource throws if a key is missing.
        Background = (Brush)Application.Current.FindResource("Deep");
        var serif = (FontFamily)Application.Current.FindResource("Serif");
        var display = (FontFamily)Application.Current.FindResource("Display");

        // Close is docked right and added before the header, so LastChildFill gives the header the
        // rest of the row.
        var top = new DockPanel { Margin = new Thickness(24, 14, 24, 10), LastChildFill = true };
        var close = new Button { Content = "Close", Margin = new Thickness(10, 0, 0, 0), Style = (Style)Application.Current.FindResource("Quiet") };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);
        top.Children.Add(close);
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = $"{title} · {name}", FontFamily = display, FontSize = 24, Foreground = (Brush)Application.Current.FindResource("Ivory") });
        // Without a savedAs value the header shows only the title line.
        if (savedAs is not null)
        {
            // Said once, in words, where the person will see where it went.
            header.Children.Add(new TextBlock { Text = Domain.PublicationRules.SavedAs(savedAs), FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.FindResource("Rope") });
        }
        top.Children.Add(header);

        // Scroll view, find and print are turned off in the reader, which opens at 90% zoom and
        // can be zoomed between 50% and 200%.
        var reader = new FlowDocumentReader
        {
            Document = BookDocument.Build(blocks, serif, display),
            ViewingMode = FlowDocumentReaderViewingMode.TwoPage,
            IsScrollViewEnabled = false,
            IsFindEnabled = false, IsPrintEnabled = false,
            Zoom = 90, MinZoom = 50, MaxZoom = 200,
            Background = (Brush)Application.Current.FindResource("Night"),
        };
        // Screen readers announce the reader with the same words as the window title.
        AutomationProperties.SetName(reader, $"{title}: {name}");
        var body = new DockPanel();
        // The top bar must be added first and the reader last, because the body panel's last child
        // fills whatever space is left.
        DockPanel.SetDock(top, Dock.Top);
        body.Children.Add(top);
        body.Children.Add(reader);
        Content = body;
    }

    /// <summary>Closes this window.</summary>
    private void OnCloseClick(object sender, System.Windows.RoutedEventArgs e) => Close();
}
