using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Linking;
using Pelnevik.Legacy.Sources;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>Backs the window: the sign-in, the journey drawn from its house, the knot.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Asks again for a preservation copy of each linked file that has none yet.</summary>
    [RelayCommand]
    private void MakeCopies()
    {
        var pending = PendingCopies();
        var copies = 0;

        foreach (var artifact in _life.Gathered.Where(a => a.IsLinked && !a.Preserved && a.Url is not null))
        {
            // TryAdd keeps an existing entry, so a downloaded path already held for this artifact
            // is not replaced by one without a path.
            pending.TryAdd(artifact.Id, new PendingCopy(Path: null, Url: artifact.Url!));

            var said = ChangeLife(Change("preserve-again", new LegacyEdit(Item: artifact.Id)));
            if (said.Ok)
            {
                copies++;
            }
        }

        SavePending(pending);
        // Left empty when no request succeeded, so a run over nothing linked says nothing.
        FilesSaid = copies == 0 ? "" : "Pelnevik was asked again where to keep its preservation copy.";
    }

    /// <summary>
    /// Keeps a protected file everywhere it already is, preservation copies included, then lets Pelnevik
    /// decide where anything new should go.
    /// </summary>
    private void KeepPreserving(IReadOnlyList<LegacyChangeOutcome> outcomes)
    {
        // Anything Pelnevik was still holding a copy ready for is filed under the copy it just kept.
        var pending = PendingCopies();
        // Pending copies are keyed by artifact id, so when a change gives an artifact a new id the
        // held copy moves to the new key; without this it would be orphaned under the old id.
        foreach (var became in outcomes.SelectMany(o => o.Became ?? []))
        {
            if (pending.Remove(became.From, out var copy))
            {
                pending[became.To] = copy;
            }
        }

        SavePending(pending);

        foreach (var outcome in outcomes.Where(o => o.Ok && o.Preserve is not null))
        {
            _toPreserve.Enqueue(outcome.Preserve!);
        }

        if (!_preserving && _toPreserve.Count > 0)
        {
            // Not awaited: the walk returns at once and the queue drains in the background, with
            // _preserving guarding against a second concurrent drain.
            PreserveAsync();
        }
    }

    /// <summary>Tries one where to the others, in the order the walk found them. The lock lets the next walk queue more.</summary>
    private async Task PreserveAsync()
    {
        // Set before the first await so KeepPreserving sees the flag and only enqueues, instead of
        // starting a second loop over the same queue.
        _preserving = true;

        try
        {
            while (_toPreserve.TryDequeue(out var target))
            {
                var said = await PreserveOneAsync(target);
                if (said is not null)
                {
                    FilesSaid = said;
                }
            }
        }
        finally
        {
            // Cleared in finally so a throw from one target does not leave the flag set and stop
            // every later walk from starting the loop again.
            _preserving = false;
            RefreshFiles();
        }
    }

    /// <returns>What to say when one could not be kept, or null when there was nothing to keep.</returns>
    private async Task<string?> PreserveOneAsync(LegacyPreserveTarget target)
    {
        var pending = PendingCopies();
        var gathered = _life.Gathered.FirstOrDefault(a => a.Id == target.Artifact);
        // A held pending entry wins over the artifact's current URL; with neither there is nothing
        // to preserve, and null tells the caller to say nothing.
        var copy = pending.GetValueOrDefault(target.Artifact) ?? (gathered?.Url is { } url ? new PendingCopy(null, url) : null);
        if (copy is null)
        {
            return null;
        }

        // The copy Pelnevik downloaded is still here.
        var path = copy.Path is { } held && File.Exists(held) ? held : null;

        if (path is null)
        {
            // Downloaded afresh, so the read is made afresh too.
            var read = await _linkCheck.CheckAsync(copy.Url, _store.LinkedFolder);
            if (!read.Ok)
            {
                // Left unchanged, so asked about again on the next walk rather than lost.
                if (!read.Unreachable)
                {
                    ChangeLife(Change("file-source", new LegacyEdit(Item: target.Artifact,
                        Detail: "unavailable")));
                }

                return read.Unreachable
                    ? read.Said
                    : "Its source no longer answers. The file may have been moved, deleted or made private.";
            }

            // The hash is compared case-insensitively because hex digests may differ only in
            // letter case. On a mismatch the fresh download is deleted and nothing is preserved or
            // recorded.
            if (!string.Equals(read.Sha256, target.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                PublicReadCheck.TryDelete(read.Kept);
                return "The file changed at its source since it was linked, so its preservation copy was not made from the changed file.";
            }

            path = read.Kept;
        }

        var written = await _preservation.WriteAsync(target, _client.Site, path, DateTimeOffset.UtcNow);

        if (!written.Ok)
        {
            // Kept for the next try.
            pending[target.Artifact] = copy with { Path = path };
            SavePending(pending);
            return written.Said;
        }

        // The local copy is deleted only after a successful write; on failure it is kept for the
        // retry above.
        PublicReadCheck.TryDelete(path);
        pending.Remove(target.Artifact);
        SavePending(pending);

        ChangeLife(Change("file-preserved", new LegacyEdit(Item: target.Artifact,
            Detail: target.Key)));
        return written.Said;
    }

    // What the computer read out of a linked file is remembered the same way what was agreed is: per
    // gathered thing, in settings, until the next sync, so the source is not opened again to say why
    // the same file belongs where it already does.

    private Dictionary<Guid, LinkedFacts> LinkedFactsHeld()
    {
        var json = _store.Setting(FactsKey);
        // No stored setting, or JSON that deserializes to null, both give an empty map; malformed
        // JSON still throws.
        return json is null
            ? []
            : JsonSerializer.Deserialize<Dictionary<Guid, LinkedFacts>>(json) ?? [];
    }

    private void KeepFacts(Guid artifact, LinkedFacts facts)
    {
        var held = LinkedFactsHeld();
        // Read-modify-write of the whole map: each call reserializes every artifact's facts, and
        // the last write for an artifact wins.
        held[artifact] = facts;
        _store.SetSetting(FactsKey, JsonSerializer.Serialize(held));
    }

    /// <summary>
    /// What is genuinely out of the file, by what read it: EXIF in a photograph, the core properties
    /// of a document. Null when the type is one whose content Pelnevik has no reader for, or the file
    /// has nothing in it.
    /// </summary>
    private static LinkedFacts? ReadFacts(string path, string? contentType)
    {
        try
        {
            using var file = File.OpenRead(path);

            if (contentType == "image/jpeg" && FileFacts.ReadPhoto(file) is { } photo)
            {
                // The artist is counted among the people; Distinct drops a name that appears both
                // as a tagged person and as the artist.
                var people = (photo.People ?? []).Concat(photo.Artist is { } artist ? [artist] : []);
                return new LinkedFacts(photo.Taken is { } taken ? DateOnly.FromDateTime(taken) : null,
                    photo.Latitude,
                    photo.Longitude,
                    [.. people.Distinct()]);
            }

            // Office Open XML types are matched by substring, so any content type containing
            // "openxmlformats" goes to the document reader.
            if (contentType?.Contains("openxmlformats", StringComparison.Ordinal) == true
                && FileFacts.ReadOffice(file) is { } office)
            {
                return new LinkedFacts(
                    office.Created is { } created ? DateOnly.FromDateTime(created) : null,
                    null, null,
                    Names: [.. new[] { office.Creator, office.LastModifiedBy }.OfType<string>().Distinct()]);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return null;
    }

    /// <summary>Opens a gathered thing's own web page, after looking at it again: the same people do not always see the same page.</summary>
    [RelayCommand]
    private async Task OpenLinkedAsync(LegacyGathered? item)
    {
        var row = item is null ? null : _life.Gathered.FirstOrDefault(a => a.Id == item.Id);
        if (row is not { IsLinked: true, Url: { } url })
        {
            return;
        }

        ThreadSaid = "Looking at each link again, as a stranger would...";
        var answer = await _linkCheck.AskAsync(url);
        if (answer is null)
        {
            ThreadSaid = "The link could not be reached just now. Check that this PC is online, and try again in a moment.";
            return;
        }

        if (answer == "available")
        {
            // Noted at most once a day, on the same tap that opens it, so nothing about it competes with the page.
            if (row.SourceStatus is not ("available" or null)
                || row.VerifiedAt is not { } verified
                || verified.Date < DateTimeOffset.UtcNow.Date)
            {
                ChangeLife(Change("file-source", new LegacyEdit(Item: row.Id,
                    Detail: "available")));
            }

            // Only absolute https links are opened, and never one on the signed-in site's own
            // host.
            var opened = Uri.TryCreate(url, UriKind.Absolute, out var live)
                && live.Scheme == Uri.UriSchemeHttps
                && (_client.Site is null
                    || !string.Equals(live.Host, _client.Site.Host, StringComparison.OrdinalIgnoreCase))
                && Services.Browser.Open(live);
            ThreadSaid = opened ? "" : (item!.Title ?? "It") + " could not be opened.";
            return;
        }

        if (row.SourceStatus != answer)
        {
            ChangeLife(Change("file-source", new LegacyEdit(Item: row.Id, Detail: answer)));
        }

        // Re-read after the status change, since ChangeLife may have updated the row's health.
        var now = _life.Gathered.FirstOrDefault(a => a.Id == row.Id) ?? row;
        switch (now.Health)
        {
            case "restored" or "restoring":
                // The second argument is false for restored or restoring files and true for
                // missing or permission ones.
                AskRestoration(row.Id, false);
                break;

            case "missing" or "permission":
                AskRestoration(row.Id, true);
                break;

            default:
                ThreadSaid =
                    "Its source no longer answers. The file may have been moved, deleted or made private. Pelnevik has no preservation copy of it yet.";
                break;
        }
    }

    // ----- moving a file to wherever it is now -----

    /// <summary>Asks for that thing's new address on the site, then goes and looks at it.</summary>
    private void Relink(Guid id, PublicRead read, LegacyLinkedFile? linked)
    {
        var made = ChangeLife(Change("file-relink", new LegacyEdit(Item: id, Url: read.Link.Source,
            Linked: linked)));
        FilesSaid = made.Ok && Offline ? made.Said + " Kept on this PC until the next sync." : made.Said;
        PublicReadCheck.TryDelete(read.Kept);
        if (!made.Ok)
        {
            return;
        }

        LinkRead = null;
        RelinkItem = null;
        LinkProvider = null;
        LinkFound = LinkWhy = LinkTitle = LinkUrl = "";
        RefreshFiles();
        if (OpenThread is { } open && ThreadPageOf(open) is { } reopened)
        {
            ShowThreadPage(reopened);
        }
    }

    // ----- relationships across threads -----
    // What actually connects two threads: a person's looking-back, something written of one in the
    // other, or one's text quoting the other. Asked of what is here; nothing has to be filled in.

    /// <summary>The threads connected to the one open, those Pelnevik found and everything already agreed.</summary>
    public ObservableCollection<SharedMatchItem> SharedMatches { get; } = [];

    public bool HasSharedMatches => SharedMatches.Count > 0;

    /// <summary>Looks across what is here for a relationship the members have not yet named.</summary>
    [ObservableProperty]
    private string sharedSearching = "";

    private void FindShared()
    {
        SharedMatches.Clear();

        if (OpenThread is not { } id)
        {
            SharedSearching = "";
        }
        else
        {
            SharedSearching = SharedAcross.SearchingLine(_life);

            // Accepted thread-to-thread links in either direction count as already named, and the
            // id collected is the other end's.
            var named = _life.Links
                .Where(l => l.FromKind == "thread" && l.ToKind == "thread" && l.Status == "accepted"
                         && (l.FromId == id || l.ToId == id))
                .Select(l => l.FromId == id ? l.ToId : l.FromId)
                .ToHashSet();

            foreach (var suggestion in SharedAcross.Find(_life, id, LinkedFactsHeld()))
            {
                // Suggestions are shown even when already named; the flag only marks them as
                // agreed.
                SharedMatches.Add(new SharedMatchItem(suggestion, named.Contains(suggestion.Other)));
            }

            if (SharedMatches.Count == 0)
            {
                SharedSearching += " No relationship to another thread shows in what is gathered and linked yet.";
            }
        }

        // HasSharedMatches is computed, so its change is raised by hand after the collection is
        // rebuilt.
        OnPropertyChanged(nameof(HasSharedMatches));
    }

    /// <summary>Accepts one of Pelnevik's suggestions as a relationship between the two threads.</summary>
    [RelayCommand]
    private void ConnectShared(SharedMatchItem? item)
    {
        if (item is null || OpenThread is not { } id)
        {
            return;
        }

        var said = ChangeLife(Change("connect", new LegacyEdit(Thread: id, New: item.Match.Other,
            Kind: "related", Body: item.Match.Why)));
        ThreadSaid = said.Said;
        if (said.Ok)
        {
            FindShared();
        }
    }

    // ----- which stage is showing -----

    /// <summary>The journey drawn from its own house, with a thread open from it.</summary>
    public bool IsKnotShown
    {
        // The knot shows only when no chart, expeditions, listed panel, table or person is open.
        // Setting either value shows its view whatever was assigned.
        get => !ShowChart && !ShowExpeditions
            && Panel is not (Panel.People or Panel.Settings
                or Panel.Create or Panel.Select or Panel.Archived)
            && !IsTableOpen
            && !IsPersonOpen;
        set
        {
            ShowKnot();
            OnPropertyChanged();
        }
    }

    /// <summary>The people and the groups: who the chapters and events already recorded were with.</summary>
    public bool IsPeopleShown
    {
        get => Panel == Panel.People
            || IsPersonOpen && !ShowChart && Panel == Panel.None;
        set
        {
            ShowPeople();
            OnPropertyChanged();
        }
    }

    /// <summary>The canvas's own title, changed with what it is showing instead of saying nothing.</summary>
    public string? CanvasTitle => ShowExpeditions ? "Your Expeditions"
        : ShowChart ? "Places"
        : null;

    /// <summary>
    /// The journey's threads are checked for exactly zero, so a journey with no thread list at all
    /// gets the second question.
    /// </summary>
    public string? CanvasLead => ShowExpeditions
        ? NoCareJourneys
            ? "None yet. Find a journey to support or follow, or start one from your threads."
            : "Every journey you have taken part in: the ones you founded, look after, steer, explore for, contribute to, light Lanterns for, or follow."
        : ShowChart
            ? "Some places held a moment.\nOthers held an entire chapter."
            : Journey?.Threads?.Count == 0
                ? "What's on your mind?"
                : "Which thread would you like to work on today?";

    /// <summary>
    /// These computed properties depend on Panel, ShowChart and the rest, so every frame change
    /// must raise all of them.
    /// </summary>
    private void FrameChanged()
    {
        OnPropertyChanged(nameof(IsKnotShown));
        OnPropertyChanged(nameof(IsPeopleShown));
        OnPropertyChanged(nameof(CanvasTitle));
        OnPropertyChanged(nameof(CanvasLead));
        OnPropertyChanged(nameof(ShowKnotCanvas));
    }

    /// <summary>Shuts whichever menu flyout is open, so one click on another shuts the one already up.</summary>
    private void CloseMenus()
    {
        IsExploreMenuOpen = false;
        IsBuildMenuOpen = false;
        IsSettingsMenuOpen = false;
        IsYouMenuOpen = false;
    }

    /// <summary>Checks the site for what changed elsewhere, without leaving what the window is showing.</summary>
    [RelayCommand]
    private async Task SyncAsync()
    {
        CloseMenus();
        Status = $"Syncing with {SiteName}…";
        await RefreshAsync();
    }

    // ----- navigating between what the window shows and the rest of what it does -----

    [RelayCommand]
    private void ShowKnot()
    {
        CloseMenus();
        // The table is closed first because IsKnotShown and the other views treat an open table as
        // covering the canvas.
        if (IsTableOpen) CloseTable();

        Panel = Panel.None;
        ShowChart = false;
        ShowExpeditions = false;
        // An open person would otherwise keep IsPeopleShown true after the knot was asked for.
        if (IsPersonOpen) ClearSelection();
    }

    [RelayCommand]
    private void ShowPlaces()
    {
        CloseMenus();
        if (IsTableOpen) CloseTable();

        ShowExpeditions = false;
        ShowChart = true;
        // ShowChart is set before Panel, so the Places panel is already set when the chart shows.
        Panel = Panel.Places;
    }

    [RelayCommand]
    private void OpenSearch()
    {
        CloseMenus();
        if (IsTableOpen) CloseTable();

        Panel = Panel.Select;
    }

    [RelayCommand]
    private void StartExpedition()
    {
        CloseMenus();
        if (IsTableOpen) CloseTable();

        ShowExpeditions = false;
        Panel = Panel.Create;
    }

    /// <summary>Says something the member just did, so they know it happened, then quietens it.</summary>
    private void Tell(string said)
    {
        Notice = said;

        _noticeTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        // Removing before adding keeps exactly one handler however many times this runs.
        _noticeTimer.Tick -= ClearNotice;
        _noticeTimer.Tick += ClearNotice;
        // Stop then Start restarts the full six seconds for each new notice.
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }
}
