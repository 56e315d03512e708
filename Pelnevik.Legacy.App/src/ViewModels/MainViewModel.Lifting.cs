using System.ComponentModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.App.Controls;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Sources;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>
/// Adding someone and the Holder page: a person or a place entered by hand,
/// opened to be read, given a memory, an artifact or a question, and tied
/// into a thread. Each of those writes through the same change path as the
/// rest of the Journey.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Adds a person or a place by hand, then opens its page.</summary>
    [RelayCommand]
    private void AddSomeone()
    {
        var place = Panel == Panel.Places;
        var id = Guid.NewGuid();
        // The new id is only a fallback: if the Journey already holds a same-named entry, that one
        // is opened instead.
        var r = ChangeLife(Change(
            place ? "place" : "person",
            new(New: id, Name: NewName, Detail: NewDetail, Gone: NewGone)));
        // A failed change shows its message in the list and stops here, so the typed name, detail
        // and Gone flag stay for another try.
        ListNotHere = r.Ok ? "" : r.Said;
        if (!r.Ok) return;
        var clean = NewName.Trim();
        // The name is matched trimmed and case-insensitively, so adding "  anna " after "Anna"
        // opens the existing Anna rather than the unused new id.
        var holder = place
            ? _life.Places.FirstOrDefault(p => string.Equals(p.Name, clean, StringComparison.OrdinalIgnoreCase))?.Id
            : _life.People.FirstOrDefault(p => string.Equals(p.Name, clean, StringComparison.OrdinalIgnoreCase))?.Id;
        NewName = NewDetail = "";
        NewGone = false;
        ChooseHolder(holder ?? id);
        // Set after ChooseHolder, which may clear HolderSaid while opening the page; the other
        // order would lose the message.
        HolderSaid = r.Said;
    }

    /// <summary>Reads one Holder's page: a place's, or else a person's.</summary>
    private LegacyHolderPage? HolderPageOf(Guid id, string kind) => kind == "place"
        ? LifePages.Place(_life, id)
        : LifePages.Person(_life, id);

    private void OpenHolder(Guid id)
    {
        // With no Journey loaded nothing is opened and nothing is notified.
        if (Journey is null) return;
        var kind = IsPlace(id) ? "place" : "person";
        OnPropertyChanged("HasHolderSelected");
        OnPropertyChanged("CanvasRight");
        OnPropertyChanged("HasPageSelected");
        // Everything left by the previously open Holder is cleared before the new page is read, so
        // no message or thread choice carries across.
        HolderSaid = "";
        HolderNotHere = "";
        HolderThread = null;
        TieThread = null;
        HolderPage = HolderPageOf(id, kind);
        // A missing page means either the entry was removed or the life data has not arrived yet;
        // _lifeKnown tells the two apart.
        if (HolderPage is null) HolderNotHere = _lifeKnown
            ? (kind == "place" ? "That place is not in your Journey any more." : "That person is not in your Journey any more.")
            : LifeArrives;
        // Photos are refreshed even when the page is missing, which clears the previous Holder's
        // photos.
        RefreshHolderPhotos(id, kind);
    }

    /// <summary>Shows a page that was read back.</summary>
    private void ShowHolder(LegacyHolderPage page) => HolderPage = page;

    private void CloseHolder()
    {
        HolderPage = null;
        HolderSaid = "";
        HolderNotHere = "";
        HolderPhotos.Clear();
        OnPropertyChanged("HasHolderSelected");
        OnPropertyChanged("CanvasRight");
        OnPropertyChanged("HasPageSelected");
    }

    /// <summary>
    /// Changes something on the open Holder page and reads it back, so the
    /// page shows what is kept. Nothing open, nothing to change.
    /// </summary>
    private LocalEdit? ChangeHolder(Func<LegacyHolderPage, Contracts.LegacyChange> make)
    {
        // The page is captured once so the id and kind used after the change are those of the page
        // that was changed.
        var page = HolderPage;
        if (page is null) return null;
        var r = ChangeLife(make(page));
        // Only a successful change made offline gets the note about being kept locally; failures
        // show their message unchanged.
        HolderSaid = r.Ok && Offline ? r.Said + " Kept on this PC until the next sync." : r.Said;
        // If the selection moved while the change ran, the page is not read back, so the newly
        // chosen Holder is not overwritten.
        if (r.Ok && Selected == page.Id)
        {
            // Read it back, unless another Holder was just chosen instead.
            var now = HolderPageOf(page.Id, page.Kind);
            // A null read-back leaves the old page shown rather than blanking it.
            if (now is not null) ShowHolder(now);
        }
        // Null means no page was open; callers treat that the same as a failed change and keep
        // their inputs.
        return r;
    }

    /// <summary>
    /// Puts a question in the notes, ready to be answered.
    /// Nothing is written until it is kept.
    /// </summary>
    [RelayCommand]
    private void AskAboutHolder(string question)
    {
        if (string.IsNullOrWhiteSpace(question)) return;
        // Each question goes on its own line with a trailing space, ready for the answer; trailing
        // whitespace is trimmed first so lines do not gather blank gaps.
        HolderBody = HolderBody.Length == 0 ? question + " " : HolderBody.TrimEnd() + "\n" + question + " ";
    }

    [RelayCommand]
    private void KeepAboutHolder()
    {
        // An unparsable or empty thread choice becomes null rather than an error, so a memory can
        // be kept without a thread.
        var thread = Guid.TryParse(HolderThread, out var t) ? (Guid?)t : null;
        // A place's note is written as "gather-at" and carries no thread; only a person's
        // "gather-about" takes the chosen thread.
        var r = ChangeHolder(p => p.Kind == "place"
            ? Change("gather-at", new(Place: p.Id, New: Guid.NewGuid(), Kind: HolderKind, Title: HolderTitle, Body: HolderBody, When: HolderWhen))
            : Change("gather-about", new(Thread: thread, Person: p.Id, New: Guid.NewGuid(), Kind: HolderKind, Title: HolderTitle, Body: HolderBody, When: HolderWhen)));
        if (r is not null && r.Ok)
        {
            // The form is reset only on success, back to a memory with no thread.
            HolderTitle = HolderWhen = HolderBody = "";
            HolderKind = "memory";
            HolderThread = null;
        }
    }

    [RelayCommand]
    private void AskHolderQuestion()
    {
        var r = ChangeHolder(p => Change("ask", new(Person: p.Id, New: Guid.NewGuid(), Body: HolderQuestion)));
        if (r is not null && r.Ok) HolderQuestion = "";
    }

    [RelayCommand]
    private void RestHolderQuestion(LegacyQuestion question)
    {
        if (question is null) return;
        ChangeHolder(p => Change("rest", new(Person: p.Id, Question: question.Id)));
    }

    [RelayCommand]
    private void AddLineage()
    {
        var r = ChangeHolder(p => Change("lineage",
            new(Person: p.Id, New: Guid.NewGuid(), Name: LineageName, Detail: LineageRelation)));
        if (r is not null && r.Ok) LineageName = "";
    }

    /// <summary>Puts the open Holder in the thread chosen in the Tie in list.</summary>
    [RelayCommand]
    private void TieIn()
    {
        // The Holder is not changed without a valid thread; the user is told instead.
        if (!Guid.TryParse(TieThread, out var thread))
        {
            HolderSaid = "Choose the thread first.";
            return;
        }
        var r = ChangeHolder(p => Change("tie", new(Thread: thread, Person: p.Id)));
        if (r is not null && r.Ok) TieThread = null;
    }

    /// <summary>Makes the open person or place a thread of its own, as its page offers.</summary>
    [RelayCommand]
    private void MakeHolderThread() =>
        ChangeHolder(p => p.Kind == "place"
            ? Change("holder-thread", new(Place: p.Id, New: Guid.NewGuid(), Name: p.Name))
            : Change("holder-thread", new(Person: p.Id, New: Guid.NewGuid(), Name: p.Name)));

    [RelayCommand]
    private void OpenNamed(Guid id)
    {
        // A Thread is on the board, so it opens as a column among the others.
        if (Journey is not { Threads: var threads })
            return;
        // The id is checked against both the Journey's threads and the life threads, since a
        // thread may be known to only one of them.
        if (threads.Any(t => t.Id == id) || _life.Threads.Any(t => t.Id == id))
        {
            // The chart is hidden so the focused thread's column can be seen.
            ShowChart = false;
            Focus(id);
            return;
        }
        // Anything else: a person or a place.
        ChooseHolder(id);
    }

    /// <summary>
    /// Pictures filed against the open person or place, together with the
    /// local files kept for it.
    /// </summary>
    private void RefreshHolderPhotos(Guid id, string kind)
    {
        HolderPhotos.Clear();
        if (Journey is null) return;
        // An id not found among the Journey's people or places gives no filed photos; local files
        // for the id are still shown.
        var filed = kind == "person"
            ? Journey.People.FirstOrDefault(p => p.Id == id) is { } pp ? Legacy.Holders.HolderPhotos.Of(pp, _files) : Array.Empty<IndexedFile>()
            : Journey.Places.FirstOrDefault(p => p.Id == id) is { } pl ? Legacy.Holders.HolderPhotos.At(pl, _files) : Array.Empty<IndexedFile>();
        var near = _local.TryGetValue(id, out var ls) ? ls : Array.Empty<IndexedFile>();
        foreach (var f in Legacy.Holders.HolderPhotos.With(filed, near))
            HolderPhotos.Add(FileItem(f.Path, f));
    }

    /// <summary>Opens a photo filed against the open holder.</summary>
    [RelayCommand]
    private void OpenHolderPhoto(ThreadFileItem? item)
    {
        // Missing files are ignored rather than handed to the shell.
        if (item is null || item.Missing) return;
        try
        {
            // UseShellExecute lets the system's default program open the file.
            Process.Start(new ProcessStartInfo(item.Path) { UseShellExecute = true });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            HolderSaid = item.Name + " could not be opened.";
        }
    }

    public bool HoldsThreadsShown => Holds is { Shown: true, ThreadsPart: true };

    /// <summary>The threads part shows when threads are shown or there is a note.</summary>
    public bool HoldsThreadsPart => HoldsThreadsShown || Holds.Note is not null;

    public bool HoldsNoThreads => HoldsThreadsShown && Holds.Threads.Count == 0;

    /// <summary>
    /// True only when the relations part is shown and is empty; a hidden part never shows the empty
    /// message.
    /// </summary>
    public bool HoldsNoRelations => Holds is { RelatedPart: true, Related: { Count: 0 } };

    public bool HoldsReconstructed => Holds.Overview is not null;

    /// <summary>What the timeline button says, with its count.</summary>
    public string? HoldsTimelineMore => Holds.TimelineMore > 0
        ? HoldsRules.TimelineMore(Holds.TimelineMore) : null;

    public IReadOnlyList<JourneyStep> HoldsPath
    {
        get
        {
            // The path is shown only for an Expedition that is shown; otherwise it is empty.
            if (Holds is not { Expedition: true, Shown: true }) return [];
            return [.. Legacy.Journey.JourneyHolds.Path(Holds.Step)
                .Select(s => new JourneyStep(s.Mile, s.Name, s.State == "done", s.State == "here"))];
        }
    }

    public string HoldsThreadsHeading => "Contributed threads";

    /// <summary>The heading over artifacts given on their own.</summary>
    public string HoldsGivenHeading => "Artifacts given on their own";

    /// <summary>Whether any artifacts were given on their own.</summary>
    public bool HoldsHasGiven => Holds.Given is { Count: > 0 };

    public string HoldsTrailHeading => "Expedition Trail";

    /// <summary>There is a trail, or a kept one.</summary>
    public bool HoldsTrailPart => Holds.Trail is not null || Holds.TrailKept is not null;

    /// <summary>The journal part shows for an Expedition that is shown or has a kept trail.</summary>
    public bool HoldsJournalPart => Holds.Expedition && (Holds.Shown || Holds.TrailKept is not null);

    /// <summary>The readable journal, opened by its button.</summary>
    public bool HoldsJournalOpen => Holds is { Expedition: true, Shown: true };

    /// <summary>The journal part without the readable journal.</summary>
    public bool HoldsJournalKept => HoldsJournalPart && !HoldsJournalOpen;

    /// <summary>What the expedition's own writing is named.</summary>
    public string JournalHeading => "Expedition Journal";

    /// <summary>What the journal is.</summary>
    public string JournalSays => "An explorer's log of what this Expedition uncovered: its periods, timeline, people, places, sources, landmarks and discoveries, with pages for notes.";

    /// <summary>On the button that opens it.</summary>
    public string JournalOpenSaid => "Open the Expedition Journal";

    /// <summary>Who reads it until it is published.</summary>
    public string JournalKeptSaid => "It is read by the people building it until its Founder publishes it.";

    /// <summary>What a hold with no threads says.</summary>
    public string HoldsNoThreadsSaid => "No threads yet.";

    /// <summary>The heading over what a journey carries into other Worlds.</summary>
    public string HoldsRelatedHeading => "Related journeys";

    /// <summary>What a journey with no relations says.</summary>
    public string HoldsNoRelationsSaid => "Not related to another journey yet. A ship and the battle it fought, a family and the town it came from: relationships carry a journey into other Worlds.";

    /// <summary>On the button that opens the whole timeline.</summary>
    public string HoldsWholeTimeline => "Show the whole timeline";

    /// <summary>
    /// An Expedition gets the short wording; other journeys get the full explanation of a Lantern.
    /// </summary>
    public string HoldsLanternsSay => Holds.Expedition
        ? "Each says someone wants this story to go on."
        : "A Lantern is not a vote and not a promise to do the work: it says someone wants this story to go on, and it stays lit.";

    /// <summary>Reads one journey's holds, and the parts shown beside them.</summary>
    private void LoadHolds(LegacyChartJourney j)
    {
        // A journey with no care entry, or no care data at all, is read with null care.
        var care = _care?.Journeys.FirstOrDefault(c => c.Id == j.Id);
        Holds = Legacy.Journey.JourneyHolds.Of(j, care,
            Charts?.Journeys ?? [],
            _holdsWholeTimeline is { } w && w == j.Id);
        LoadLead(j);
        LoadPlacement(j);
        LoadPublishing(j);
        LoadBooks(j);
        LoadLookAgain(j);
        LoadEvidence(j);
    }

    /// <summary>Opens the Expedition Journal in its own window, when the journey has one.</summary>
    [RelayCommand]
    private void OpenJournal()
    {
        if (ChartJourney is not { } j) return;
        var view = JourneyJournal.Of(j, _care?.Journeys.FirstOrDefault(c => c.Id == j.Id));
        // Journeys with no journal open nothing.
        if (view is null) return;
        new JournalWindow(view) { Owner = System.Windows.Application.Current.MainWindow }.Show();
    }

    /// <summary>Shows the whole timeline of the chosen journey's holds.</summary>
    [RelayCommand]
    private void ShowWholeTimeline()
    {
        if (ChartJourney is not { } j) return;
        // The id is remembered so LoadHolds asks for the whole timeline.
        _holdsWholeTimeline = j.Id;
        LoadHolds(j);
    }

    public string ArrangeLabel => IsArranging ? "Done arranging" : "Arrange";

    public string ArrangeSaid => "Drag a thread round the knot, or a world anywhere. It all stays where you leave it.";
}
