/*
 * Drives two views of the main window: the expeditions page built from a care record, where a
 * focused journey's stars are grouped into labelled holds, and the panel for linking files kept in
 * outside cloud storage. Linking runs in order: StartLink picks a provider and clears the form,
 * CheckLinkAsync reads the share link without the user's account and keeps the result in LinkRead,
 * and AddArtifact turns a successful read into a "link-file" change on the chosen thread. Added
 * sources and pending preservation copies are stored as JSON settings under SourcesKey and
 * PendingKey. RefreshFiles rebuilds the source, choice and thread lists from those settings and
 * the gathered items after every change.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Canvas;
using Pelnevik.Legacy.Linking;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The knot canvas shows only when neither the chart nor the expeditions view is on, so setting
    /// either flag hides it.
    /// </summary>
    public bool ShowKnotCanvas => !ShowChart && !ShowExpeditions;

    /// <summary>
    /// Known care keys get a capitalised display word; any other key is shown as it is, so
    /// "guiding" stays "guiding".
    /// </summary>
    private static string CareWord(string care) => care switch
    {
        "founded" => "Founded",
        "stewarding" => "Stewarding",
        "piloting" => "Piloting",
        "navigating" => "Navigating",
        "contributing" => "Contributing",
        "supporting" => "Supporting",
        "following" => "Following",
        _ => care,
    };

    [RelayCommand]
    private void YourExpeditions()
    {
        CloseMenus();
        if (IsTableOpen) CloseTable();
        Panel = Panel.None;
        // The selection is cleared only when a journey is selected or focused; ShowChart is turned
        // off before ShowExpeditions is turned on.
        if (Selected is not null || FocusedJourney is not null) ClearSelection();
        ShowChart = false;
        ShowExpeditions = true;
    }

    private void ShowCare(LegacyCare care)
    {
        _care = care;
        // The page is built for the current calendar year from the stored care record.
        var page = CareSky.Build(care, DateTime.Now.Year);
        if (ChartJourney is { } chart) LoadHolds(chart);
        ExpeditionsPage = page;
        ExpeditionsNotHere = "";
        LoadHelp();
        // The new page holds new expedition objects, so the focused journey is found again by id;
        // if it is not on the new page, FocusedJourney becomes null and FillHolds is not called.
        if (FocusedJourney is { } open)
            FocusedJourney = page.Expeditions.FirstOrDefault(e => e.Id == open.Id);
        if (FocusedJourney is not null) FillHolds(FocusedJourney);
    }

    [RelayCommand]
    private void FocusJourney(Guid? id)
    {
        // A null id, or an id not on the current page, clears the selection instead of focusing
        // anything.
        var journey = id is { } wanted
            ? ExpeditionsPage?.Expeditions.FirstOrDefault(e => e.Id == wanted)
            : null;
        if (journey is null) { ClearSelection(); return; }
        CloseThread();
        CloseHolder();
        FocusedJourney = journey;
        FillHolds(journey);
        _sounds.Choose();
        // The journey is also selected only when it is marked as yours and the user's own Journey
        // has an expedition with the same id; the == true makes a null Journey count as no match.
        Selected = journey.Yours && Journey?.Expeditions.Any(e => e.Id == journey.Id) == true
            ? journey.Id : null;
    }

    /// <summary>
    /// Rebuilds the holds from the journey's stars, one row per kind in the fixed order below.
    /// Kinds with no stars get no row, and stars of any other kind are not shown. Within a kind,
    /// heavier stars come first and ties go by label, so places Tromsø (5), Oslo (3) and Bergen (3)
    /// read "Tromsø, Bergen, Oslo".
    /// </summary>
    private void FillHolds(LegacyCareExpedition journey)
    {
        JourneyHolds.Clear();
        var kinds = new (string Kind, string Name)[]
        {
            ("place", "Places"), ("person", "People"),
            ("time", "Years"), ("theme", "Themes"),
            ("thing", "What else keeps returning"),
        };
        foreach (var (kind, name) in kinds)
        {
            var said = journey.Stars.Where(s => s.Kind == kind)
                .OrderByDescending(s => s.Weight).ThenBy(s => s.Label)
                .Select(s => s.Label).ToList();
            if (said.Count > 0) JourneyHolds.Add(new JourneyHold(name, string.Join(", ", said)));
        }
    }

    /// Let go of the journey being read, without choosing one.
    private void LetGoJourney()
    {
        if (FocusedJourney is null) return;
        FocusedJourney = null;
        JourneyHolds.Clear();
    }

    public ObservableCollection<FileSourceItem> FileSourceItems { get; } = [];
    public ObservableCollection<FileSourceChoice> FileSourceChoices { get; } = [];

    /// The threads a linked file can be saved into, alphabetical.
    public ObservableCollection<LinkThreadChoice> LinkThreads { get; } = [];

    public IReadOnlyList<string> LinkEducation { get; }

    public string FilesPanelName => "Your Files";
    public string FilesHeading => "File Sources";
    public string FilesLead =>
        "Link photos, letters and documents you keep in your own Microsoft 365, Google Drive or " +
        "Dropbox. The file stays yours, where it is; Pelnevik links to it and keeps a preservation " +
        "copy. Nothing is uploaded from this PC to pelnevik.world.";
    public string FilesRequirement => "Public read access is required before a file can be linked.";
    public string FilesRequirementWhy =>
        "Pelnevik's services read an artifact without your account, so the file must open for " +
        "anyone who has its link. Legacy checks this before the artifact is made, every time.";
    public string FilesAddSource => "Add Source";
    public string FilesCheckAgain => "Check them again";
    public string FilesMakeCopies => "Make preservation copies";
    public string LinkPasteHere => "Paste the file's share link";
    public string LinkForThread => "Which thread is it part of?";
    public string LinkCheckText => "Check the link";
    public string LinkAddArtifact => "Add Artifact";
    public string LinkVerifiedText => "Public Read Access Verified";
    public string LinkCanLink => "Artifact can be linked.";
    public string LinkNotAvailableText => "Public Read Access Not Available";
    public string LinkCannotLink => "Artifact cannot be linked until sharing permissions are updated.";
    public string SharedDiscovered => "Matching relationships discovered";

    /// <summary>
    /// The link form is open exactly while a provider is set; StartLink sets it and CancelLink and
    /// AddArtifact clear it.
    /// </summary>
    public bool IsLinking => LinkProvider is not null;

    public string LinkHeading
    {
        get
        {
            if (LinkProvider is not { } provider) return "";
            return IsRelinking
                ? $"Update source location: the same file, from {provider.Name}"
                : $"Link a file from {provider.Name}";
        }
    }

    /// <summary>
    /// The thread picker is offered only for a new link, not while relinking.
    /// </summary>
    public bool ChoosesThread => !IsRelinking;

    public string LinkHowTo => LinkProvider is { } provider ? FileSources.HowTo(provider) : "";

    /// <summary>
    /// Steps are numbered from 1, so a first step "Open the file" becomes "1. Open the file".
    /// </summary>
    public IReadOnlyList<string> LinkSteps => LinkProvider is { } provider
        ? [.. provider.Steps.Select((s, i) => $"{i + 1}. {s}")] : [];

    public bool LinkVerified => LinkRead is { Ok: true };
    /// <summary>
    /// A read that could not reach the address counts as neither verified nor failed; its message
    /// goes to FilesSaid instead.
    /// </summary>
    public bool LinkFailed => LinkRead is { Ok: false, Unreachable: false };
    public bool HasFileSourceItems => FileSourceItems.Count > 0;
    public bool HasWaitingCopies => WaitingCopies.Length > 0;

    private void RefreshFiles()
    {
        var added = AddedSources();
        var linked = _life.Gathered.Where(a => a.IsLinked).ToList();
        FileSourceItems.Clear();
        foreach (var provider in FileSources.All.Where(p => added.Contains(p.Key)))
        {
            // Linked files are matched to a provider by the provider key they were linked from.
            var mine = linked.Where(a => a.Provider == provider.Key).ToList();
            FileSourceItems.Add(new FileSourceItem(
                provider.Key, provider.Name, FileSources.LinkedCount(mine.Count),
                FileSources.Status(mine.Count, mine.Count(a => a.SourceStatus is not null && a.SourceStatus != FileSources.Available)),
                FileSources.LastVerified(mine.Select(a => a.VerifiedAt).Where(s => s is not null).DefaultIfEmpty().Max()),
                true));
        }
        FileSourceChoices.Clear();
        foreach (var provider in FileSources.All.Where(p => !added.Contains(p.Key)))
            FileSourceChoices.Add(new FileSourceChoice(provider.Key, provider.Name, provider.Ready));
        // Files not yet preserved are counted, and an empty string when there are none makes
        // HasWaitingCopies false.
        var pending = linked.Count(a => !a.Preserved);
        WaitingCopies = pending == 0 ? "" : FileSources.Waiting(pending);
        LinkThreads.Clear();
        // Only acknowledged threads can receive a file, listed by name regardless of case.
        foreach (var thread in _life.Threads.Where(t => t.Acknowledged).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
            LinkThreads.Add(new LinkThreadChoice(thread.Id, thread.Name));
        // The thread choices are rebuilt as new objects, so the selection is found again by id. It
        // becomes null if that thread is gone or is no longer acknowledged.
        var chosen = LinkThread;
        if (chosen is not null)
            LinkThread = LinkThreads.FirstOrDefault(t => t.Id == chosen.Id);
        // These two are computed properties, so their change is raised by hand after the lists and
        // WaitingCopies are updated.
        OnPropertyChanged(nameof(HasFileSourceItems));
        OnPropertyChanged(nameof(HasWaitingCopies));
    }

    /// The file sources added so far.
    private HashSet<string> AddedSources()
    {
        // The setting holds a JSON list of provider keys; a missing setting or a JSON null gives
        // an empty set, and repeated keys collapse into one.
        var stored = _store.Setting(SourcesKey);
        return stored is null ? [] : [.. JsonSerializer.Deserialize<List<string>>(stored) ?? []];
    }

    [RelayCommand]
    private void AddSource() => AddingSource = !AddingSource;

    [RelayCommand]
    private void ChooseSource(FileSourceChoice? choice)
    {
        if (choice is null) return;
        // A provider that is not ready is never added; only a message is shown.
        if (!choice.Ready)
        {
            FilesSaid = FileSources.NotYet(FileSources.Of(choice.Key));
            return;
        }
        var added = AddedSources();
        added.Add(choice.Key);
        // Saved back as a list, then RefreshFiles moves the provider from the choices to the items
        // before the link form opens.
        _store.SetSetting(SourcesKey, JsonSerializer.Serialize(added.ToList()));
        AddingSource = false;
        RefreshFiles();
        StartLink(choice.Key);
    }

    [RelayCommand]
    private void LinkFrom(FileSourceItem? item)
    {
        if (item is not null) StartLink(item.Key);
    }

    [RelayCommand]
    private void LinkIntoThread(string? provider)
    {
        // The open thread is read before the panel switches, then used to preselect that thread,
        // replacing any earlier choice; without a provider key, microsoft365 is used.
        var thread = OpenThread;
        Panel = Panel.Sync;
        StartLink(provider ?? "microsoft365");
        if (thread is { } id)
            LinkThread = LinkThreads.FirstOrDefault(t => t.Id == id);
    }

    private void StartLink(string key)
    {
        // Clearing RelinkItem makes every StartLink a fresh link; an existing thread choice is
        // kept and the open thread is only a fallback.
        RelinkItem = null;
        LinkProvider = FileSources.Of(key);
        LinkUrl = LinkTitle = LinkFound = LinkWhy = "";
        DropCheck();
        if (LinkThread is null && OpenThread is { } thread)
            LinkThread = LinkThreads.FirstOrDefault(t => t.Id == thread);
    }

    [RelayCommand]
    private void CancelLink()
    {
        DropCheck();
        RelinkItem = null;
        LinkProvider = null;
        LinkUrl = LinkTitle = LinkFound = LinkWhy = "";
    }

    private void DropCheck()
    {
        // A file kept by the last check is deleted unless a pending preservation copy already
        // points at its path, since AddArtifact hands kept files over to the pending copies.
        if (LinkRead?.Kept is { } took &&
            !PendingCopies().Values.Any(p => p.Path == took))
            PublicReadCheck.TryDelete(took);
        LinkRead = null;
    }

    private bool CanCheckLink() => !LinkChecking;

    [RelayCommand(CanExecute = nameof(CanCheckLink))]
    private async Task CheckLinkAsync()
    {
        DropCheck();
        LinkFound = LinkWhy = "";
        LinkChecking = true;
        FilesSaid = "Checking the link, as a stranger would, without your account...";
        try
        {
            var read = await _linkCheck.CheckAsync(LinkUrl, _store.LinkedFolder);
            // The provider recognised from the pasted link replaces the one the user picked.
            if (read.Provider is { } discovered && discovered.Key != LinkProvider?.Key)
                LinkProvider = discovered;
            LinkRead = read;
            // An unreachable address reports through FilesSaid, a refusal through LinkWhy, and
            // success clears FilesSaid.
            FilesSaid = read.Unreachable ? read.Said : "";
            if (read.Ok)
            {
                LinkFound = $"{read.FileName ?? "The file"} · {Size(read.Length)} · " +
                    ArtifactKinds.Name(FileSources.KindOf(read.ContentType));
                // A title is filled from the file name only when none was typed, so "letter.pdf"
                // gives "letter".
                if (LinkTitle.Length == 0)
                    LinkTitle = Path.GetFileNameWithoutExtension(read.FileName ?? "");
            }
            else if (!read.Unreachable)
                LinkWhy = read.Said;
        }
        finally { LinkChecking = false; }
    }

    private bool CanAddArtifact() => LinkRead is { Ok: true } && !LinkChecking;

    [RelayCommand(CanExecute = nameof(CanAddArtifact))]
    private void AddArtifact()
    {
        // Returns silently without a successful read or when the read yields no linked record.
        if (LinkRead is not { Ok: true } read
            || read.Linked(DateTimeOffset.UtcNow) is not { } linked)
            return;
        // A relink goes its own way and does not need a thread.
        if (RelinkItem is { } wanted) { Relink(wanted, read, linked); return; }
        if (LinkThread is null)
        {
            FilesSaid = "Choose the thread it is part of first.";
            return;
        }
        var item = Guid.NewGuid();
        // A typed title is trimmed; a blank one falls back to the file's name.
        var title = string.IsNullOrWhiteSpace(LinkTitle) ? read.FileName : LinkTitle.Trim();
        var done = ChangeLife(Change("link-file", new LegacyEdit(
            Thread: LinkThread.Id, New: item, Kind: FileSources.KindOf(read.ContentType),
            Title: title, Url: read.Link.Source, Linked: linked)));
        if (!done.Ok) { FilesSaid = done.Said; return; }
        // The branch is chosen by the exact message ChangeLife returns. A new link registers the
        // kept file as a pending copy under the new item's id and keeps any facts read from it; a
        // file already linked elsewhere has its kept download deleted.
        if (done.Said == "Linked. The file stays where it is, and Pelnevik keeps a preservation copy."
            && read.Kept is { } kept)
        {
            var pending = PendingCopies();
            pending[item] = new PendingCopy(kept, read.Link.Source);
            SavePending(pending);
            if (ReadFacts(kept, read.ContentType) is { } facts)
                KeepFacts(item, facts);
        }
        else if (done.Said == "That file is already linked in your Journey. It is in this thread now too.")
            PublicReadCheck.TryDelete(read.Kept);
        // LinkRead is cleared directly rather than through DropCheck, so the kept file is not
        // deleted here.
        LinkRead = null;
        FilesSaid = done.Ok && Offline ? $"{done.Said} Kept on this PC until the next sync." : done.Said;
        LinkProvider = null;
        LinkUrl = LinkTitle = LinkFound = LinkWhy = "";
        RefreshFiles();
        // The open thread's page is shown again so the new item appears in it.
        if (OpenThread is { } thread && ThreadPageOf(thread) is { } open)
            ShowThreadPage(open);
    }

    /// <summary>
    /// Sizes use 1024 steps: 1536 bytes gives "2 KB", 1572864 gives "1.5 MB".
    /// </summary>
    private static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} bytes",
        < 1024 * 1024 => $"{bytes / 1024.0:0} KB",
        < 1024 * 1024 * 1024 => $"{bytes / 1048576.0:0.#} MB",
        _ => $"{bytes / 1073741824.0:0.##} GB",
    };

    private bool CanCheckLinksAgain() => !CheckingLinks;

    /// Check every linked file's address again, as a stranger would; one that
    /// could not be reached is left exactly as it is.
    [RelayCommand(CanExecute = nameof(CanCheckLinksAgain))]
    private async Task CheckLinksAgainAsync()
    {
        var linked = _life.Gathered.Where(g => g.IsLinked).ToList();
        // With no linked files nothing is checked and no message is shown.
        if (linked.Count == 0) return;
        CheckingLinks = true;
        FilesSaid = "Looking at each link again, as a stranger would...";
        int answered = 0, refused = 0, unreached = 0;
        try
        {
            foreach (var row in linked)
            {
                // A null answer means the address could not be reached; that file gets no change,
                // so its recorded status stays as it was.
                var answer = await _linkCheck.AskAsync(row.Url);
                if (answer is null)
                {
                    unreached++;
                    continue;
                }
                // Any answer other than "available" counts as refused, and every answer is
                // recorded as a file-source change on that item.
                if (answer == "available") answered++;
                else refused++;
                ChangeLife(Change("file-source", new LegacyEdit(Detail: answer, Item: row.Id)));
            }
            // The offline message appears only when no file answered at all; otherwise the counts
            // of answered and refused files are reported.
            FilesSaid = unreached > 0 && answered + refused == 0
                ? "The link could not be reached just now. Check that this PC is online, and try again in a moment."
                : FileSources.CheckedAgain(answered, refused);
        }
        finally
        {
            CheckingLinks = false;
            // RefreshFiles runs even if a check throws partway, so statuses recorded before that
            // are shown.
            RefreshFiles();
        }
    }

    /// <summary>
    /// Pending copies map a linked item's id to its kept file and source address; a missing setting
    /// gives an empty map.
    /// </summary>
    private Dictionary<Guid, PendingCopy> PendingCopies()
    {
        var raw = _store.Setting(PendingKey);
        return raw is null
            ? []
            : JsonSerializer.Deserialize<Dictionary<Guid, PendingCopy>>(raw) ?? [];
    }

    /// <summary>
    /// An empty map removes the setting by storing null, which PendingCopies reads back as empty.
    /// </summary>
    private void SavePending(Dictionary<Guid, PendingCopy> pending)
        => _store.SetSetting(PendingKey,
            pending.Count == 0 ? null : JsonSerializer.Serialize(pending));
}
