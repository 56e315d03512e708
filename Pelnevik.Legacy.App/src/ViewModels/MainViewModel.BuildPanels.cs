/*
 * Runs the main pane's archived-thread list, the Books section of a published journey and the
 * Horizon, Recovery and Passed Forward build pages, and turns a URI into a QR image. The shared
 * Panel value picks the page. ShowBuild clears the other views before it sets Panel, and LoadBuild
 * fills the page that is showing. Each edit goes through ChangeLife(Change(...)). After an edit,
 * ArchiveChanged or Build raises change notices for the computed properties and reloads the page
 * on screen. Books are written locally and queued for sync first, and only then turned into a PDF
 * and shown in a BookWindow, which is reused when one for the same book is already open.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Local;
using Pelnevik.Legacy.App.Controls;
using Pelnevik.Legacy.Journey;
using Pelnevik.Domain;
using System;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>The viewmodel for the main pane, built on the local store.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Setting true passes Panel.Archived to Open and setting false passes Panel.None; the second
    /// argument is Panel.Archived either way.
    /// </summary>
    public bool IsArchivedOpen
    {
        get => Panel == Panel.Archived;
        set => Open(value ? Panel.Archived : Panel.None, Panel.Archived);
    }

    public ObservableCollection<ArchivedThreadItem> ArchivedThreads { get; } = [];

    /// <summary>
    /// Worked out from _life.Threads on every read, so nothing notifies for it by itself;
    /// ArchiveChanged raises it by name.
    /// </summary>
    public bool HasArchivedThreads => _life.Threads.Any(IsArchivedRow);

    /// <summary>A thread put away by archiving it.</summary>
    static bool IsArchivedRow(ThreadRow t) => t.ArchivedAt is not null;

    public string ArchivedHeading => "Archived threads";

    public string ArchivedLead => "Off your knot, and everything in them kept. Bring one back whenever you like.";

    public string ArchivedNone => "No thread is archived.";

    [RelayCommand]
    void ShowArchived() => ShowBuild(Panel.Archived);

    /// <summary>
    /// Rebuilds the whole list rather than patching it, so a thread that was archived or brought
    /// back shows up correctly after any change.
    /// </summary>
    void LoadArchived()
    {
        ArchivedThreads.Clear();
        // Newest archive first. The ! cannot fail because the Where keeps only rows with
        // ArchivedAt set, and the date is shown in local time as the full month name, day and
        // four-digit year.
        foreach (var t in _life.Threads.Where(IsArchivedRow).OrderByDescending(static t => t.ArchivedAt))
            ArchivedThreads.Add(new(t.Id, t.Name, $"Archived {t.ArchivedAt!.Value.ToLocalTime():MMMM d, yyyy}"));
    }

    /// <summary>
    /// False when no thread is open or when the open id no longer matches a row, so a stale id
    /// reads as not archived.
    /// </summary>
    public bool OpenThreadArchived => OpenThread is { } id && _life.Threads.FirstOrDefault(t => t.Id == id) is { } t && t.ArchivedAt is not null;

    public string ThreadArchiveHeading => OpenThreadArchived ? "This thread is archived" : "Archive this thread";

    public string ThreadArchiveLead => OpenThreadArchived
        ? "It is not on your knot, and everything in it is still here."
        : "It leaves your knot, and everything in it stays. Show Archived Threads finds it again.";

    public string ThreadArchiveButton => OpenThreadArchived ? "Bring it back to the knot" : "Archive this thread";

    void ArchiveChanged()
    {
        // None of these properties has a setter that would notify, so a change in any thread's
        // archive state must raise them all here.
        foreach (var p in new[] { nameof(HasArchivedThreads), nameof(OpenThreadArchived), nameof(ThreadArchiveHeading), nameof(ThreadArchiveLead), nameof(ThreadArchiveButton) })
            OnPropertyChanged(p);
        // The list is reloaded only while its page is showing; otherwise it is left as it is.
        if (Panel == Panel.Archived) LoadArchived();
    }

    [RelayCommand]
    void ArchiveOpenThread()
    {
        if (OpenThread is not { } id || _life.Threads.FirstOrDefault(t => t.Id == id) is not { } thread) return;
        if (thread.ArchivedAt is not null)
        {
            BringBack(id, fromPage: true);
            return;
        }
        // The edit carries the thread id and the word "archive" in its last slot; "revive" in the
        // same slot brings a thread back in BringBack.
        var said = ChangeLife(Change("unfinished", new(id, null,null,null,null, "archive")));
        if (!said.Ok)
        {
            // On failure the selection and notices stay as they were, and the reason shows on the
            // thread page.
            ThreadSaid = said.Said;
            return;
        }
        ClearSelection();
        ArchiveChanged();
        Tell($"{thread.Name} is archived. It is still yours, under Show Archived Threads." + (Offline ? " Kept on this PC until the next sync." : ""));
    }

    [RelayCommand]
    void RestoreArchived(Guid id) => BringBack(id, fromPage: false);

    /// <summary>
    /// fromPage sends failure text to the thread page (ThreadSaid) or to the archived page
    /// (BuildSaid).
    /// </summary>
    private void BringBack(Guid id, bool fromPage)
    {
        var said = ChangeLife(Change("unfinished", new(id, null,null,null,null, "revive")));
        var message = said.Ok && Offline ? said.Said + " Kept on this PC until the next sync." : said.Said;
        // Runs before the Ok check, so the headings and list refresh even when the edit fails.
        ArchiveChanged();
        if (!said.Ok)
        {
            if (fromPage) ThreadSaid = message; else BuildSaid = message;
            return;
        }
        // A revived thread that is back in the knot closes the panel and gets focus. Otherwise a
        // revive started from the thread page reopens that page, and one started from the archived
        // page leaves the page on screen, already reloaded.
        if (_life.Threads.FirstOrDefault(t => t.Id == id) is { } back && Lifecycle.InKnot(back.State))
        {
            Panel = Panel.None;
            Focus(id);
        }
        else if (fromPage)
        {
            OpenThreadPage(id);
        }
        Tell(message);
    }

    public string BooksHeading => "Books";

    public string BooksSays => "When its Founder publishes it, the Expedition becomes a book: five sections, frozen on that day. New discoveries come out as Addendums; a book is never changed.";

    /// <summary>
    /// The section shows only when the journey is published and the copy held in care has Sees set
    /// to true; otherwise every book field is cleared.
    /// </summary>
    private void LoadBooks(LegacyChartJourney j)
    {
        var held = _care?.Journeys.FirstOrDefault(c => c.Id == j.Id);
        BooksPart = j.PublishedAt is not null && held?.Sees == true;
        if (!BooksPart || held is null)
        {
            Books = [];
            BooksMakeLabel = BooksState = null;
            return;
        }
        Books = (held.Publications ?? []).OrderBy(p => p.Number).Select(p => new BookRow(p)).ToList();
        var founder = Lead?.Role == "founder";
        var next = PublicationBook.Next(held);
        int fresh = PublicationBook.NotInBooks(held);
        // Example: a founder with next 2 and fresh 3 gets the label PublishAddendum(2) and the
        // state NewSince(3). With next 0 the label is "Make the book" and no state. With next
        // above 0 and fresh 0 there is no label, and the state says everything is already in a
        // book.
        BooksMakeLabel = !founder
            ? null
            : next == 0 ? "Make the book" : fresh > 0 ? PublicationRules.PublishAddendum(next) : null;
        BooksState = !founder
            ? Books.Count == 0 ? "Only its Founder makes its books." : null
            : next == 0 ? null : fresh > 0 ? PublicationRules.NewSince(fresh) : "Everything it holds is already in a book.";
    }

    [RelayCommand]
    void MakeBook()
    {
        // The checks repeat LoadBooks' rules, because the button's label may have been worked out
        // from data that is now stale.
        if (ChartJourney is not { } open) return;
        // The journey may have changed since the list loaded; compose from the current truth.
        var j = Charts?.Journeys.FirstOrDefault(x => x.Id == open.Id) ?? open;
        if (j.PublishedAt is null) { BuildSaid = "A book is made once the journey is published."; return; }
        if (Lead?.Role != "founder") { BuildSaid = "Only its Founder makes its books."; return; }
        if (_care?.Journeys.FirstOrDefault(c => c.Id == j.Id) is not { } held)
        {
            BuildSaid = "What it holds comes to this PC while it is in your care: follow it, or light a Lantern for it, and it comes with the next sync.";
            return;
        }
        int fresh = PublicationBook.NotInBooks(held);
        // With next 0 the first book is made even when fresh is 0; only later books need something
        // new.
        if (PublicationBook.Next(held) > 0 && fresh == 0) { BuildSaid = "Everything it holds is already in a book."; return; }

        var snap = PublicationBook.Compose(held, DateTimeOffset.Now);
        // The JSON is serialised once and used for both the queued payload and the hash printed in
        // the book, so the two always agree.
        string json = snap.ToJson();
        var change = new LegacyChange(Guid.NewGuid(), "publication", DateTimeOffset.UtcNow, j.Id, null,
            new(null, null, null, null, null, null, null, null, null, null, null, null, false, null, null, null, null, null, null, null, null, null, false,
                null, null, null, null, null, null, null, null, null, null, null, new(Guid.NewGuid(), snap.Identity.Number, json), null), null, null);
        // Applied to the local care copy first; the change is queued only when that succeeds, so a
        // refused book never reaches the sync.
        var made = LocalPublications.Apply(_care, change);
        if (!made.Ok) { BuildSaid = made.Said; return; }
        _store.Queue(change);
        ShowCare(made.Care);
        SyncSoon();

        var name = PublicationRules.Name(snap.Identity.Number);
        var blocks = BookLayout.Of(snap, PublicationSnapshot.Hash(json));
        var file = Path.Combine(_store.BooksFolder, BookLayout.FileName(snap));
        // A null result means the PDF could not be written; the book is still made and still opens
        // in a window, with no file.
        var saved = BookPdf.Write(blocks, snap, file);
        BuildSaid = saved is null
            ? PublicationRules.MadeNotSaved(name)
            : PublicationRules.Made(name, Path.GetFileName(saved));
        if (Offline) BuildSaid += " Kept on this PC until the next sync.";
        ShowBook(j.Id, j.Title, name, blocks, saved);
    }

    /// <summary>Open the book this PC holds. Nothing rewrites it.</summary>
    [RelayCommand]
    void OpenBook(BookRow row)
    {
        if (row is null || ChartJourney is not { } open) return;
        // An open window for this book is reused before the snapshot is read at all.
        if (BringForward(open.Id, row.Name)) return;
        var snap = PublicationSnapshot.Read(row.Book.Snapshot);
        if (snap is null) { BuildSaid = "The sync has not brought this book to this PC."; return; }
        var blocks = BookLayout.Of(snap, row.Book.Hash);
        string file = Path.Combine(_store.BooksFolder, BookLayout.FileName(snap));
        // The hash comes from the stored row rather than being recomputed, and a PDF already in
        // the books folder is reused instead of being written again.
        ShowBook(open.Id, open.Title, row.Name, blocks,
            File.Exists(file) ? file : BookPdf.Write(blocks, snap, file));
    }

    static void ShowBook(Guid journey, string title, string name, IReadOnlyList<BookBlock> blocks, string saved)
    {
        // Checked again here because MakeBook reaches this without calling BringForward itself.
        if (BringForward(journey, name)) return;
        new BookWindow(journey, title, name, blocks, saved){ Owner = Application.Current.MainWindow }.Show();
    }

    static bool BringForward(Guid journey, string name)
    {
        var key = BookWindow.KeyOf(journey, name);
        // Windows are matched by the key built from journey id and book name, so two books of one
        // journey can be open side by side.
        if (Application.Current.Windows.OfType<BookWindow>().FirstOrDefault(w => w.Key == key) is not { } window) return false;
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
        return true;
    }

    public bool IsHorizonOpen { get => Panel == Panel.Horizon; set => Open(value ? Panel.Horizon : Panel.None, Panel.Horizon); }

    public bool IsRecoveryOpen { get => Panel == Panel.Recovery; set => Open(value ? Panel.Recovery : Panel.None, Panel.Recovery); }

    public bool IsPassedForwardOpen { get => Panel == Panel.PassedForward; set => Open(value ? Panel.PassedForward : Panel.None, Panel.PassedForward); }

    /// <summary>
    /// The setter never reads value: even setting false shows the page. The change notice then
    /// makes the binding read back the real state.
    /// </summary>
    public bool IsHorizonShown { get => Panel == Panel.Horizon; set { ShowHorizon(); OnPropertyChanged(nameof(IsHorizonShown)); } }

    public bool IsRecoveryShown { get => Panel == Panel.Recovery; set { ShowRecovery(); OnPropertyChanged(nameof(IsRecoveryShown)); } }

    public bool IsPassedForwardShown { get => Panel == Panel.PassedForward; set { ShowPassedForward(); OnPropertyChanged(nameof(IsPassedForwardShown)); } }

    public bool HasDoorway => Doorway is not null;

    public string HorizonLead => "Some threads are complete.\nSome are active.\nSome are waiting for you to notice them.";

    public string HorizonLetterQuestion => "Three years from now, what would you be glad you started today?";

    public string NothingCalling => "Nothing is calling just yet. As you gather memories and stories, the things that keep coming back will appear here on their own.";

    public string RecoveryLead => "Sometimes the most important stories are the ones we haven't thought about in years.";

    public IReadOnlyList<MemoryDoorway> Doorways => RecoveryRules.Doorways;

    public string PassedLead => "Some accomplishments are remembered.\nSome lessons are carried forward.\nSome threads outlive us.";

    public string PassedLetterQuestion => "If someone only learned five things from your life, what would you want them to know?";

    public string PassedNothing => "What you pass forward is earned over time. As threads endure, are handed down or passed on, they will gather here. Nothing has to be finished first.";

    public IReadOnlyList<LegacyChoice> Viewers { get; } = [new("self", "Self"), new("family", "Family"), new("stranger", "Public")];

    /// <summary>
    /// An empty key stands for no viewer (null), and null reads back as an empty key.
    /// </summary>
    public string PassedViewerKey { get => PassedViewer ?? ""; set { PassedViewer = value.Length == 0 ? null : value; OnPropertyChanged(nameof(PassedViewerKey)); } }

    static bool IsBuildPanel(Panel p) => p is Panel.Horizon or Panel.Recovery or Panel.PassedForward or Panel.Lessons or Panel.Timeline or Panel.Closing or Panel.Lanterns or Panel.Charts or Panel.Archived;

    void BuildChanged()
    {
        // One notice per panel flag, since all of them read the same Panel value.
        foreach (var p in new[] { nameof(IsHorizonOpen), nameof(IsRecoveryOpen), nameof(IsPassedForwardOpen), nameof(IsHorizonShown), nameof(IsRecoveryShown), nameof(IsPassedForwardShown), nameof(IsCharterOpen), nameof(IsCostsOpen), nameof(IsLessonsOpen), nameof(IsTimelineOpen), nameof(IsClosingOpen), nameof(IsLanternsOpen), nameof(IsChartsOpen), nameof(IsProposePage), nameof(IsArchivedOpen)})
            OnPropertyChanged(p);
        ExploreChanged();
    }

    [RelayCommand] void ShowHorizon() => ShowBuild(Panel.Horizon);

    [RelayCommand] void ShowRecovery() => ShowBuild(Panel.Recovery);

    [RelayCommand] void ShowPassedForward() => ShowBuild(Panel.PassedForward);

    void ShowBuild(Panel which)
    {
        // Menus, the table, the chart, the expedition list, the open doorway and the last build
        // message are all cleared, so only the chosen page remains.
        CloseMenus();
        if (IsTableOpen) CloseTable();
        ShowChart = false;
        ShowExpeditions = false;
        Doorway = null;
        BuildSaid = "";
        Panel = which;
    }

    void LoadBuild(Panel which)
    {
        // Lanterns and Charts load whether or not life data has arrived; every other page waits
        // for it.
        if (which == Panel.Lanterns) { LoadLanterns(); return; }
        if (which == Panel.Charts) { LoadCharts(); return; }
        // Until life data is known, the page shows LifeArrives and keeps whatever content it had
        // before.
        ListNotHere = _lifeKnown ? "" : LifeArrives;
        if (!_lifeKnown) return;
        // One timestamp serves whichever page's rules run below.
        var now = DateTimeOffset.UtcNow;
        if (which == Panel.Horizon) HorizonPage = HorizonRules.Read(_life, now);
        else if (which == Panel.Recovery) RecoveryPage = RecoveryRules.Read(_life, now);
        else if (which == Panel.PassedForward) PassedPage = PassedForwardRules.Read(_life, PassedViewer, now);
        else if (which == Panel.Lessons) LoadLessons();
        else if (which == Panel.Timeline) LoadTimeline();
        else if (which == Panel.Closing) ClosingPage = ClosingRules.Read(_life, now);
        else if (which == Panel.Archived) LoadArchived();
    }

    private LocalEdit Build(string kind, LegacyEdit edit)
    {
        var done = ChangeLife(Change(kind, edit));
        // The offline note is added only on success, since a failed edit was not kept.
        BuildSaid = done.Ok && Offline ? done.Said + " Kept on this PC until the next sync." : done.Said;
        // Reloads the page on screen, whatever it is, so the result of the edit shows at once.
        if (done.Ok) LoadBuild(Panel);
        return done;
    }

    [RelayCommand]
    void OpenBuildThread(Guid id)
    {
        Panel = Panel.None;
        Focus(id);
    }

    [RelayCommand]
    void PullThread(Guid id)
    {
        var done = Build("pull", new(id, null,null,null,null, null));
        // The message was already put in BuildSaid by Build; on success the panel closes and the
        // pulled thread takes focus.
        if (done is null || !done.Ok) return;
        Panel = Panel.None;
        Focus(id);
        Tell(done.Said);
    }
}

/// <summary>The picture an authenticator app scans to set up two-step sign-in.</summary>
static class QrPicture
{
    /// <summary>The QR code of <paramref name="uri"/>, drawn as a frozen bitmap the window can show.</summary>
    public static System.Windows.Media.ImageSource Of(string uri)
    {
        using var generator = new QRCodeGenerator();
        // Error correction level Q lets a scanner recover roughly a quarter of damaged codewords.
        using var data = generator.CreateQrCode(uri, QRCodeGenerator.ECCLevel.Q);
        // Each QR module is drawn 8 pixels square.
        var png = new PngByteQRCode(data).GetGraphic(8);
        var image = new System.Windows.Media.Imaging.BitmapImage();
        using var stream = new MemoryStream(png);
        image.BeginInit();
        // OnLoad reads the stream now, so it can be closed when this returns.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap read-only and usable from any thread.
        image.Freeze();
        return image;
    }
}
