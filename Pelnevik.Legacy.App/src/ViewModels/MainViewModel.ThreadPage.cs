/*
 * Drives the page of one open thread: it opens and closes the page, seeds its temperature and
 * world choices, records writings, people, places and questions against it, keeps files from this
 * PC with it, and lays out the timeline river. OpenThreadPage resets the page's messages and
 * lists, builds the page through ShowThreadPage, and refreshes the kept files and connections.
 * Every thread edit is built as a LegacyEdit and passed through ChangeThread. ChangeThread applies
 * it only while a thread is open, reports the outcome in ThreadSaid and redraws the page after a
 * success. File changes go to _store, and RefreshThreadFiles then rebuilds both file lists.
 * LoadTimeline rebuilds the timeline choices and every river collection, and _drawingTimeline
 * guards it against re-entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Pelnevik.Domain;
using Pelnevik.Legacy.App;
using Pelnevik.Legacy.App.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Local;
using Pelnevik.Legacy.Sorting;
using Pelnevik.Legacy.Sources;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Holds Selected only while HasThreadSelected is true and is null otherwise, so the commands
    /// that check it do nothing when no thread is open.
    /// </summary>
    private Guid? OpenThread => HasThreadSelected ? Selected : null;
    /// <summary>The open thread's temperatures to choose from, "Not saying" last.</summary>
    public System.Collections.ObjectModel.ObservableCollection<LegacyChoice> ThreadTemperatures { get; } = [];
    /// <summary>The worlds the open thread may belong to, ticked where it does.</summary>
    public System.Collections.ObjectModel.ObservableCollection<WorldTick> ThreadWorlds { get; } = [];
    /// <summary>The files kept with the open thread, on this PC.</summary>
    public System.Collections.ObjectModel.ObservableCollection<ThreadFileItem> ThreadFiles { get; } = [];
    /// <summary>Files on this PC that may belong with the open thread.</summary>
    public System.Collections.ObjectModel.ObservableCollection<MayBelongItem> MayBelong { get; } = [];
    private void OpenThreadPage(Guid id)
    {
        // These properties are derived from the selection, so bindings see their new values only
        // when the change is raised here.
        OnPropertyChanged(nameof(HasThreadSelected));
        OnPropertyChanged(nameof(CanvasRight));
        OnPropertyChanged(nameof(HasPageSelected));
        // Both messages are emptied before loading, so a message left from the previously open
        // thread never shows on this one.
        ThreadSaid = "";
        ThreadNotHere = "";
        var page = ThreadPageOf(id);
        ShowThreadPage(page);
        // A missing page gets one of two messages: the removal notice once the life is known,
        // otherwise the LifeArrives text.
        if (page is null) ThreadNotHere = _lifeKnown
            ? "That thread is not in your Journey any more."
            : LifeArrives;
        // Files and connections are refreshed from the id alone, so they load even when the page
        // itself is null.
        RefreshThreadFiles(id);
        ConnectionsSaid = "";
        RefreshThreadConnections();
        // Matches from the previous thread are dropped, and HasSharedMatches is raised by hand
        // because it is derived from the cleared list.
        SharedMatches.Clear();
        SharedSearching = "";
        OnPropertyChanged(nameof(HasSharedMatches));
        ArchiveChanged();
    }
    /// <summary>
    /// What to show on the thread's page: the page itself, and the temperature
    /// and world choices seeded from it.
    /// </summary>
    private void ShowThreadPage(LegacyThreadPage? page)
    {
        // _showingThread is set only while ThreadTemperature and the two choice lists are seeded
        // from the page, and it is cleared before LoadNavigator runs.
        _showingThread = true;
        ThreadPage = page;
        // Both lists are emptied even for a null page, so a missing thread shows no choices rather
        // than those of the thread before it.
        ThreadTemperatures.Clear();
        ThreadWorlds.Clear();
        if (page is not null)
        {
            foreach (var temperature in page.Temperatures) ThreadTemperatures.Add(temperature);
            // "Not saying" carries the empty key, the same value ThreadTemperature falls back to
            // when the page has none, so that choice is the one selected.
            ThreadTemperatures.Add(new LegacyChoice("", "Not saying"));
            ThreadTemperature = page.Temperature ?? "";
            // A world is ticked when its key appears in the page's InWorlds; all other worlds are
            // listed unticked.
            foreach (var world in page.Worlds) ThreadWorlds.Add(new WorldTick(world.Key, world.Name, page.InWorlds.Contains(world.Key)));
        }
        _showingThread = false;
        LoadNavigator();
    }
    private void CloseThread()
    {
        ThreadPage = null;
        ThreadSaid = "";
        ThreadNotHere = "";
        ThreadFiles.Clear();
        MayBelong.Clear();
        ThreadConnections.Clear();
        ConnectionsSaid = "";
        LoadNavigator();
        // These derived properties depend on the cleared selection and lists, so they are raised
        // after everything else has been emptied.
        OnPropertyChanged(nameof(HasThreadConnections));
        OnPropertyChanged(nameof(HasThreadSelected));
        OnPropertyChanged(nameof(CanvasRight));
        OnPropertyChanged(nameof(HasPageSelected));
    }
    /// <summary>
    /// Returns false without calling make when no thread is open; otherwise make receives the open
    /// thread's id. Offline successes get a note that the change waits for the next sync. The page
    /// is read again only after a success, so a failed change leaves it as it was. Callers use the
    /// result to decide whether to empty their input boxes.
    /// </summary>
    private bool ChangeThread(Func<Guid, LegacyChange> make)
    {
        if (OpenThread is not Guid id) return false;
        var local = ChangeLife(make(id));
        ThreadSaid = local.Ok && Offline
            ? local.Said + " Kept on this PC until the next sync."
            : local.Said;
        if (local.Ok) ShowThreadPage(ThreadPageOf(id));
        return local.Ok;
    }
    [RelayCommand]
    private void AskAdventurer(string question)
    {
        // Blank or whitespace-only questions are ignored. A non-empty body is trimmed at the end
        // and the question goes on a new line, with a trailing space so the viewer can continue
        // typing.
        if (string.IsNullOrWhiteSpace(question)) return;
        // One of the adventurer's own questions, offered as a line to start from,
        // never as a statement - and edited freely, which is the whole point of it
        // being in the same box as everything else.
        GatherBody = GatherBody.Length == 0
            ? question + " "
            : GatherBody.TrimEnd() + "\n" + question + " ";
    }
    /// <summary>
    /// Records what the viewer wrote on the open thread: a title, a body, when,
    /// a link, and the people and places named with it. A clean save empties the boxes.
    /// </summary>
    [RelayCommand]
    private void Gather()
    {
        if (OpenThread is null) return;
        // A save needs a title, a body or a link. A date, people or places on their own are
        // refused with a prompt.
        if (string.IsNullOrWhiteSpace(GatherTitle) && string.IsNullOrWhiteSpace(GatherBody) && string.IsNullOrWhiteSpace(GatherUrl))
        {
            ThreadSaid = "Write a few words, or add a photo or document.";
            return;
        }
        var web = GatherUrl.Trim();
        // A non-empty link must parse as an absolute URI with an http or https scheme. A bare host
        // name without a scheme is not absolute and is refused, and other schemes parse but are
        // refused.
        if (web.Length > 0 && !(Uri.TryCreate(web, UriKind.Absolute, out var address) && (address.Scheme == "http" || address.Scheme == "https")))
        {
            ThreadSaid = "A link starts with https:// or http://.";
            return;
        }
        // Names are resolved before the save, so new people and places exist in the life before
        // the gather refers to them. Names added before a failure stay added.
        var people = Named(GatherPeople, "person", _life.People.Select(p => (p.Id, p.Name)));
        var places = Named(GatherPlaces, "place", _life.Places.Select(p => (p.Id, p.Name)));
        // On a null result, Named has already written the failure into ThreadSaid, so this method
        // only stops.
        if (people is null || places is null) return;
        if (ChangeThread(id => Change("gather", new LegacyEdit(
            id, null, null, null, Guid.NewGuid(), GatherKind, GatherTitle, GatherBody, GatherWhen, GatherUrl,
            null, null, false, null, null, people, places, null, null, null,
            null, null, false, null, null, null, null, null, null, null,
            null, null, null, null, null, null))))
        {
            // The boxes and the kind are reset only after a successful save, so a failed save
            // keeps the viewer's text.
            GatherTitle = GatherBody = GatherWhen = GatherPeople = GatherPlaces = GatherUrl = "";
            GatherKind = "memory";
        }
    }
    /// <summary>
    /// The ids of the names the viewer typed. A name the Journey already knows
    /// is matched regardless of case; one it does not know is added as a new
    /// <paramref name="kind"/>. Null when adding one failed.
    /// </summary>
    private List<Guid>? Named(string names, string kind, IEnumerable<(Guid Id, string Name)> known)
    {
        // The known names are read once into a list, because the list is searched again for each
        // typed name.
        var knownNames = known.ToList();
        var ids = new List<Guid>();
        foreach (var name in LifeReader.Split(names))
        {
            // When nothing matches, FirstOrDefault yields the default tuple, whose Id is
            // Guid.Empty, and that signals "unknown name". If two known names differ only by case,
            // the first one wins.
            var matched = knownNames.FirstOrDefault(k => string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase)).Id;
            if (matched != Guid.Empty)
            {
                ids.Add(matched);
                continue;
            }
            // The id is made here so it can be returned without reading the life again after the
            // add.
            var id = Guid.NewGuid();
            var local = ChangeLife(Change(kind, new LegacyEdit(
                null, null, null, null, id, null, null, null, null, null,
                name, null, false, null, null, null, null, null, null, null,
                null, null, false, null, null, null, null, null, null, null,
                null, null, null, null, null, null)));
            // The first failed add stops the loop and returns null, with the failure's wording
            // left in ThreadSaid.
            if (!local.Ok) { ThreadSaid = local.Said; return null; }
            ids.Add(id);
        }
        return ids;
    }
    [RelayCommand]
    private void AddThreadPerson()
    {
        if (ChangeThread(id => Change("thread-person", new LegacyEdit(
            id, null, null, null, Guid.NewGuid(), null, null, null, null, null,
            PersonName, PersonRelation, PersonGone, null, null, null, null, null, null, null,
            null, null, false, null, null, null, null, null, null, null,
            null, null, null, null, null, null))))
        {
            // The name, relation and gone boxes are cleared only when the person was added.
            PersonName = PersonRelation = "";
            PersonGone = false;
        }
    }
    [RelayCommand]
    private void AddThreadPlace()
    {
        if (ChangeThread(id => Change("thread-place", new LegacyEdit(
            id, null, null, null, Guid.NewGuid(), null, null, null, null, null,
            PlaceName, PlaceYears, false, null, null, null, null, null, null, null,
            null, null, false, null, null, null, null, null, null, null,
            null, null, null, null, null, null))))
            PlaceName = PlaceYears = "";
    }
    [RelayCommand]
    private void AskThreadQuestion()
    {
        // The question text travels in the same slot of the edit that Gather uses for the body,
        // and the box is cleared only on success.
        if (ChangeThread(id => Change("ask", new LegacyEdit(
            id, null, null, null, Guid.NewGuid(), null, null, QuestionText, null, null,
            null, null, false, null, null, null, null, null, null, null,
            null, null, false, null, null, null, null, null, null, null,
            null, null, null, null, null, null)))) QuestionText = "";
    }
    [RelayCommand]
    private void RestThreadQuestion(LegacyQuestion? question)
    {
        // Resting needs the question's own id; a null question does nothing, and the outcome is
        // shown by ChangeThread.
        if (question is not null) ChangeThread(id => Change("rest", new LegacyEdit(
            id, null, null, question.Id, null, null, null, null, null, null,
            null, null, false, null, null, null, null, null, null, null,
            null, null, false, null, null, null, null, null, null, null,
            null, null, null, null, null, null)));
    }
    /// <summary>Saves which worlds the open thread belongs to, as ticked on its page.</summary>
    [RelayCommand]
    private void KeepThreadWorlds()
    {
        // The edit carries the full set of ticked keys, which is an empty list when nothing is
        // ticked, rather than only the ticks that changed.
        var keys = ThreadWorlds.Where(w => w.On).Select(w => w.Key).ToList();
        ChangeThread(id => Change("worlds", new LegacyEdit(
            id, null, null, null, null, null, null, null, null, null,
            null, null, false, null, keys, null, null, null, null, null,
            null, null, false, null, null, null, null, null, null, null,
            null, null, null, null, null, null)));
    }
    [RelayCommand]
    private void OpenRelated(LegacyThreadLink? other)
    {
        // Focus runs only if the linked thread is still in the Journey; the == true test treats a
        // null Journey the same as no match.
        if (other is not null && Journey?.Threads.Any(t => t.Id == other.Id) == true) Focus(other.Id);
    }
    /// <summary>
    /// The files kept with a thread, and up to eight more from this PC that may
    /// belong with it.
    /// </summary>
    private void RefreshThreadFiles(Guid id)
    {
        ThreadFiles.Clear();
        var indexed = _files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        var kept = _store.ThreadFiles(id);
        // A kept file that is not in the index is still listed; FileItem then falls back to the
        // file's write time and folder.
        foreach (var file in kept) ThreadFiles.Add(FileItem(file.Path, indexed.GetValueOrDefault(file.Path)));
        MayBelong.Clear();
        // Kept paths are matched without regard to case, so a nearby file is not offered again
        // under a different casing. Only the first eight remaining nearby files are offered: with
        // twelve nearby and three of them kept, the first eight of the other nine show.
        var keptPaths = kept.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (_local.TryGetValue(id, out var nearby))
        {
            foreach (var file in nearby.Where(f => !keptPaths.Contains(f.Path)).Take(8))
                MayBelong.Add(new MayBelongItem(file.Path, file.Name, Detail(file)));
        }
    }
    private ThreadFileItem FileItem(string path, IndexedFile? known)
    {
        var name = Path.GetFileName(path);
        // A file no longer on disk comes back marked missing and without a thumbnail, and
        // OpenThreadFile refuses to open it.
        if (!File.Exists(path))
            return new ThreadFileItem(path, name, "Not where it was on this PC: it may have been moved or renamed.", null, true);
        // Only files that FileFacts classes as photos get a thumbnail, at size 160.
        var thumbnail = FileFacts.KindOf(path) == "photo" ? _eye.Thumbnail(path, 160) : null;
        return new ThreadFileItem(path, name, known is not null
            ? Detail(known)
            : $"{File.GetLastWriteTime(path):MMMM d, yyyy} · {Path.GetDirectoryName(path)}", thumbnail, false);
    }
    private string Detail(IndexedFile file)
    {
        // A caption saved in _store takes precedence over the indexed caption, and the date taken
        // over the date modified. Without a caption, the detail reads as the date followed by the
        // folder.
        var caption = _store.Captions().GetValueOrDefault(file.Path)?.Text ?? file.Caption;
        var when = (file.Taken ?? file.Modified).ToString("MMMM d, yyyy");
        return string.IsNullOrEmpty(caption) ? when + " · " + file.Folder : when + " · " + caption;
    }
    /// <summary>
    /// Keeps dropped photos and documents with a thread, on this PC only. A
    /// dropped folder gives its own files; the files themselves stay where they are.
    /// </summary>
    [RelayCommand]
    private void DropOnThread(ThreadDrop? drop)
    {
        // A drop is ignored when it is null or its thread is no longer in the Journey; the thread
        // found here supplies the name used in the messages.
        if (drop is null || Journey?.Threads.FirstOrDefault(t => t.Id == drop.Thread) is not { } thread) return;
        // Folders expand to their top-level files only. Each path must exist and be a kind that
        // FileFacts recognises, duplicates are removed without regard to case, and at most 200
        // paths are kept.
        var paths = drop.Paths
            .SelectMany(p => Directory.Exists(p) ? SafeFiles(p) : new[] { p })
            .Where(p => File.Exists(p) && FileFacts.KindOf(p) is not null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(200)
            .ToList();
        if (paths.Count == 0)
        {
            Status = "Only photos and documents can be kept with a thread.";
            return;
        }
        var now = DateTimeOffset.Now;
        // Every path shares one timestamp; a path counts as added only when AddThreadFile reports
        // true, and any other path is counted as already kept.
        var added = paths.Count(p => _store.AddThreadFile(drop.Thread, p, now));
        // A drop onto another thread moves the focus there; otherwise the open page's file lists
        // are rebuilt here.
        if (Selected != drop.Thread) Focus(drop.Thread);
        else RefreshThreadFiles(drop.Thread);
        // Three paths with one new give "1 file kept with ..."; with none new, the wording follows
        // the number of paths, so three paths read "They are already kept with ...".
        ThreadSaid = added != 0
            ? $"{(added == 1 ? "1 file" : $"{added} files")} kept with {thread.Name}, on this PC. {(added == 1 ? "It stays" : "They stay")} where {(added == 1 ? "it is" : "they are")}; nothing was sent."
            : (paths.Count == 1 ? "It is" : "They are") + " already kept with " + thread.Name + ".";
        _sounds.Choose();
    }
    private static IEnumerable<string> SafeFiles(string folder)
    {
        try
        {
            // ToList runs the enumeration inside the try, so IO and access errors are caught here
            // and not later while the caller iterates.
            return Directory.EnumerateFiles(folder).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
    [RelayCommand]
    private void KeepWithThread(MayBelongItem? item)
    {
        if (item is null || OpenThread is not Guid id) return;
        // A single offered file goes through DropOnThread, so it gets the same checks, count and
        // messages as a drop.
        DropOnThread(new ThreadDrop(id, new[] { item.Path }));
    }
    [RelayCommand]
    private void TakeOffThread(ThreadFileItem? item)
    {
        if (item is null || OpenThread is not Guid id) return;
        // Only the link to the thread is removed; the file on disk is not touched.
        _store.RemoveThreadFile(id, item.Path);
        RefreshThreadFiles(id);
        ThreadSaid = item.Name + " is no longer kept with this thread. The file itself is where it was.";
    }
    [RelayCommand]
    private void OpenThreadFile(ThreadFileItem? item)
    {
        if (item is null || item.Missing) return;
        try
        {
            // UseShellExecute hands the path to the shell, which opens it with the application
            // that Windows associates with its type.
            Process.Start(new ProcessStartInfo(item.Path) { UseShellExecute = true });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            ThreadSaid = item.Name + " could not be opened.";
        }
    }

    public bool IsTimelineOpen
    {
        // Reads true only while the timeline is the panel that is open.
        get => Panel == Panel.Timeline;
        set => Open(value ? Panel.Timeline : Panel.None, Panel.Timeline);
    }
    public string TimelineLead => "Every thread has a history.\nSome overlap.\nSome disappear.\nSome never ended.";
    public string TimelineNothing => "Nothing is dated yet. People rarely remember years first; they remember periods.";
    public string TimelineFootnote => "Rich years are wider; quiet years shorter. Equal significance, not equal time. Tap a year to see only the threads alive then.";
    public string TimelineArcHeading => "A story arc, not a resume";
    public string TimelineWorldHeading => "History and life, colliding";
    public string TimelineDenseHeading => "What was happening all at once?";
    public string TimelineWorldHappening => "What was happening in the world";
    public string TimelineArcOfIt => "The arc of it";
    /// <summary>
    /// Exactly one of these three flags is true: nothing is dated when there is no page; otherwise
    /// TimelineArcView chooses between the river and the arc.
    /// </summary>
    public bool TimelineNothingDated => TimelinePage is null;
    public bool TimelineRiverShown => TimelinePage is not null && !TimelineArcView;
    public bool TimelineArcShown => TimelinePage is not null && TimelineArcView;

    /// <summary>
    /// Reads the master timeline again for the thread and the person chosen, with the world's
    /// history or without, and lays it out as the river: a band for each year or quiet stretch, a
    /// line for each thread, the periods lived in places, the moments kept, and the years where
    /// several lives ran at once.
    /// </summary>
    private void LoadTimeline()
    {
        // Putting a chosen key back below raises its change, which comes here again.
        if (_drawingTimeline) return;
        // The flag is cleared in the finally block, so an exception during drawing cannot block
        // every later redraw.
        _drawingTimeline = true;
        try
        {
            // The empty key in the first choice stands for the unfiltered timeline.
            TimelineThreadChoices = [new LegacyChoice("", "Every thread"),
                .. Timeline.Threads(_life).Select(t => new LegacyChoice(t.Id.ToString(), t.Name))];
            TimelinePersonChoices = [new LegacyChoice("", "Everyone"),
                .. Timeline.People(_life).Select(p => new LegacyChoice(p.Id.ToString(), p.Name))];
            // A thread or person no longer in the life is let go of, and the whole timeline shows.
            if (TimelineThreadChoices.All(c => c.Key != (TimelineThreadKey ?? ""))) TimelineThreadKey = "";
            if (TimelinePersonChoices.All(c => c.Key != (TimelinePersonKey ?? ""))) TimelinePersonKey = "";
            // The Length check makes the empty "all" choice yield null here, which means no
            // filter; the other keys come from Guid.ToString, so Guid.Parse reads them back.
            var thread = TimelineThreadChoices.FirstOrDefault(c => c.Key.Length > 0 && c.Key == TimelineThreadKey);
            var person = TimelinePersonChoices.FirstOrDefault(c => c.Key.Length > 0 && c.Key == TimelinePersonKey);
            var page = Timeline.Read(_life, DateTime.Now.Year,
                thread is null ? null : Guid.Parse(thread.Key),
                person is null ? null : Guid.Parse(person.Key),
                TimelineHistory);
            TimelinePage = page;
            // The heading names the chosen thread first, then the chosen person, and falls back to
            // the timeline's own heading.
            TimelineHeading = thread?.Name ?? person?.Name ?? Timeline.Heading;
            TimelineMomentsHeading = Timeline.MomentsHeading;
            TimelineArc = Timeline.Arc(_life)
                .Select(a => a.Year is { } year ? $"{year} · {a.Phrase}" : a.Phrase).ToList();
            RiverWidth = page?.Width ?? 0;
            RiverHeight = page?.Height ?? 0;
            RiverTop = page?.RiverY ?? 0;
            // The bands run between the two pads.
            RiverLength = page is null ? 0 : page.Width - 2 * Timeline.Pad;
            if (page is null)
            {
                // Every river list is emptied, so nothing from the previous drawing stays on
                // screen once nothing is dated.
                RiverYears = [];
                RiverThreads = [];
                RiverPeriods = [];
                RiverLabels = [];
                RiverMarks = [];
                RiverDense = [];
                TimelineMoments = [];
                TimelineWorld = [];
            }
            else
            {
                // The river is the strip under the thread lines, from RiverY to the bottom.
                var strip = page.Height - page.RiverY;
                RiverYears = page.Segments.Select(s =>
                {
                    // A band covering a single year is labelled with that year alone; a band
                    // covering A to B is labelled "A–B".
                    var text = s.From == s.To ? $"{s.From}" : $"{s.From}–{s.To}";
                    // The intensity caps at five events: none gives 0, two give 0.4, and seven
                    // give 1.0. Unexplored bands show a recovery question instead of counts.
                    return new RiverYear(s.From, s.To, s.X, page.RiverY, s.Width, strip, s.Unexplored, text,
                        Math.Min(s.Events, 5) / 5.0,
                        s.Unexplored
                            ? Timeline.RecoverQuestion(s.From, s.To)
                            : $"{text}: {(s.Events == 1 ? "1 thing" : $"{s.Events} things")} kept, {(s.Threads == 1 ? "1 thread" : $"{s.Threads} threads")} running.");
                }).ToList();
                // Each line's length is X2 minus X1, and the tooltip ends the span with "now" for
                // an ongoing thread.
                RiverThreads = page.Rows.Select(r => new RiverThread(r.Id, r.Name, r.X1, r.Y, r.X2 - r.X1,
                    r.State, r.Temperature,
                    $"{r.Name}, {r.From} to {(r.Ongoing ? "now" : r.To.ToString())}. {Lifecycle.Words(r.State)}.")).ToList();
                RiverPeriods = page.Periods.Select(p => new RiverPeriod(p.Name, p.X1, p.X2 - p.X1)).ToList();
                // The world's history is written on the river where its year falls.
                RiverLabels = page.History.Select(h => new RiverLabel(h.X, page.RiverY + strip / 2, h.Title)).ToList();
                // The moments kept sit on their year's band, spread over the years it covers.
                RiverMarks = page.Events.SelectMany(e => page.Segments
                        .Where(s => e.Year >= s.From && e.Year <= s.To)
                        .Select(s => new RiverMark(s.X + s.Width * (e.Year - s.From + 0.5) / (s.To - s.From + 1),
                            page.RiverY, $"{e.Year} · {e.Title}")))
                    .ToList();
                RiverDense = page.Dense.Select(d => new RiverDense(d.Year, string.Join(", ", d.Titles))).ToList();
                TimelineMoments = page.Events
                    .Select(e => e.Thread is null ? $"{e.Year} · {e.Title}" : $"{e.Year} · {e.Title} · {e.Thread}").ToList();
                TimelineWorld = page.History.Select(h => $"{h.Year} · {h.Title}").ToList();
            }
            // These flags are derived from TimelinePage and TimelineArcView, so they are raised
            // once the page has been replaced.
            OnPropertyChanged(nameof(TimelineNothingDated));
            OnPropertyChanged(nameof(TimelineRiverShown));
            OnPropertyChanged(nameof(TimelineArcShown));
        }
        finally
        {
            _drawingTimeline = false;
        }
    }
}
