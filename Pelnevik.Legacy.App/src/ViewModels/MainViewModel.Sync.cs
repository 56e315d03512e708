/*
 * The sync side of this view model lets the user write records against the selected Expedition and
 * queues them in the local store, then sends every waiting change to pelnevik.world through one
 * sync at a time. SyncNowAsync either asks for the current state or sends the outbox. It then
 * marks each change as sent, refused or left for retry, follows ids the server remapped, rebases
 * the answer, saves the Journey and care, and reports whether anything changed. The lists the
 * window binds to (records, notices, health boards, choices) are cleared and refilled from
 * Journey, _life and _care. A restoration request remembers its artifact in _openWhenBack, so that
 * a later outcome with a read URL downloads and opens the restored copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.App.Services;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Local;

namespace Pelnevik.Legacy.App.ViewModels;

/// Everything the window shows. The Journey this window shows is one that
/// came from pelnevik.world and is kept on this PC; what is recorded here
/// waits on this PC until the next sync sends it.
public sealed partial class MainViewModel : ObservableObject
{
    /// Saves how contributions work on this Journey; only its Founder
    /// chooses that.
    [RelayCommand]
    private void SavePublishModel()
    {
        // The Founder check comes before the choice check, so a non-Founder always gets this
        // message and no edit is made.
        if (!PublishesIt)
        {
            BuildSaid = "Its Founder chooses how contributions work.";
            return;
        }
        var now = PublishModel;
        if (now is null)
        {
            BuildSaid = "Choose how contributions work here.";
            return;
        }
        // Reached only when this PC publishes the Journey and a model is chosen; the model travels
        // as the Kind of the edit.
        ChangeJourneyAndCare(
            "contributions",
            new LegacyEdit(Kind: now));
    }

    public ObservableCollection<RecordKind> RecordKinds { get; } = [];

    public ObservableCollection<RecordItem> Records { get; } = [];

    /// <summary>
    /// Null when nothing is selected, no Journey is loaded, or the selected id belongs to something
    /// other than an Expedition, such as a Thread or Person.
    /// </summary>
    public LegacyExpedition? SelectedExpedition =>
        Selected is { } id && Journey is { } journey
            ? journey.Expeditions.FirstOrDefault(e => e.Id == id)
            : null;

    public bool HasExpeditionSelected => SelectedExpedition is not null;

    public string RecordPromptText => RecordPrompt(RecordType);

    public bool RecordNeedsSource => LegacyRecordTypes.NeedsSource(RecordType);

    /// <summary>
    /// Any type not listed, including an empty one, falls to the last, general prompt.
    /// </summary>
    public static string RecordPrompt(string type) => type switch
    {
        "finding" => "What did you find? Name the source it came from below.",
        "question" => "What is still unknown?",
        "missing" => "Which source would answer it, and why is it missing?",
        "contradiction" => "What disagrees with what?",
        _ => "What did you notice? A search that found nothing is worth noting too.",
    };

    /// <summary>
    /// True when an id is selected even if it matches no Expedition, so this can be true while
    /// HasExpeditionSelected is false.
    /// </summary>
    public bool HasSelection => Selected.HasValue || FocusedJourney is not null;

    private void RefreshRecords()
    {
        // SelectedExpedition is computed rather than stored, so bindings hear of a new selection
        // only through these notifications.
        OnPropertyChanged(nameof(SelectedExpedition));
        OnPropertyChanged(nameof(HasExpeditionSelected));
        // Cleared before the null check, so a missing Expedition or Journey leaves the list empty
        // rather than stale.
        Records.Clear();
        var expedition = SelectedExpedition;
        if (expedition is null || Journey is null) return;
        // The records this Expedition has that pelnevik.world has not yet
        // heard: shown until their next sync sends them.
        foreach (var r in _store.Waiting()
                     .Where(w => w.ExpeditionId == expedition.Id && w.Record is not null)
                     .Reverse())
            Records.Add(new RecordItem(
                LegacyRecordTypes.Name(r.Record!.Type), r.Record.Text,
                r.Record.Source, r.Problem ?? "Waiting to be sent", true));

        // Records pelnevik.world already holds follow the waiting ones, newest first. The final
        // false marks them as sent, and their status is how long ago they were made.
        foreach (var r in Journey.Records
                     .Where(r => r.ExpeditionId == expedition.Id)
                     .OrderByDescending(r => r.At))
            Records.Add(new RecordItem(
                LegacyRecordTypes.Name(r.Type), r.Text, r.Source, Ago(r.At), false));
    }

    [RelayCommand]
    private async Task WriteRecordAsync()
    {
        var expedition = SelectedExpedition;
        if (expedition is null) return;
        // Whitespace-only text counts as empty and nothing is queued.
        var text = RecordText.Trim();
        if (text.Length == 0)
        {
            RecordSaid = "Write it first.";
            return;
        }
        // A source is read only for types that need one; for other types any typed source is
        // dropped.
        var source = RecordNeedsSource && RecordSource.Trim() is { Length: > 0 } said
            ? said
            : null;
        if (RecordNeedsSource && source is null)
        {
            RecordSaid = "Say where you found it: a book, a record, a letter, a website, a conversation.";
            return;
        }
        // A URL is kept only alongside a source, so it is never sent on its own.
        var url = source is not null && RecordSourceUrl.Trim() is { Length: > 0 } link
            ? link
            : null;
        // Queued before any network call, so the record survives a failed sync. The inputs are
        // cleared and the list refreshed so it shows at once as waiting.
        var change = _store.Queue(expedition.Id, new LegacyNewRecord(RecordType, text, source, url));
        RecordText = "";
        RecordSource = "";
        RecordSourceUrl = "";
        RefreshRecords();
        Recording = true;
        try
        {
            var result = await SyncNowAsync();
            Offline = false;
            // The outcome is matched by the change id that Queue returned. If no outcome came back
            // for it, the record is reported as kept on this PC.
            var outcome = result.Outcomes.FirstOrDefault(o => o.Id == change);
            RecordSaid = outcome?.Said ?? "Kept on this PC.";
            // The sound plays only when pelnevik.world accepted this record.
            if (outcome is { Ok: true }) _sounds.Choose();
            Apply(result.Sync.Journey, $"Your Journey, synced with pelnevik.world at {DateTime.Now:h:mm tt}.");
            ShowCare(result.Sync.Care);
        }
        catch (PelnevikUnreachableException)
        {
            Offline = true;
            Status = "Offline. What you record is kept on this PC and goes to pelnevik.world at the next sync.";
            RecordSaid = "Kept on this PC. It will reach your Expedition at the next sync.";
            // The record stays queued, and the list is refreshed so it still shows as waiting.
            RefreshRecords();
        }
        catch (SignedOutException ex)
        {
            SignOutHere(ex.Message);
        }
        finally
        {
            // Runs on every path, including exceptions other than the two caught here, which still
            // propagate.
            Recording = false;
        }
    }

    private async Task<(LegacySync Sync, IReadOnlyList<LegacyChangeOutcome> Outcomes, int Sent, bool Changed)> SyncNowAsync()
    {
        // The semaphore lets only one sync run at a time, so the same waiting changes are never
        // sent by two calls at once. It is released in the finally block even when the sync
        // throws.
        await _syncing.WaitAsync();
        try
        {
            _lastTried = DateTimeOffset.UtcNow;
            // Changes that already carry a Problem were refused earlier and are not sent again.
            var waiting = _store.Waiting().Where(w => w.Problem is null).ToList();
            IReadOnlyList<LegacyChangeOutcome> outcomes = Array.Empty<LegacyChangeOutcome>();
            var sent = 0;
            Guid? follow = null;
            LegacySyncAnswer? answer = null;
            // Held versions are reported only after a sync has fully completed; until then all
            // three are null.
            _client.ChartsHeld = _wholeSynced ? _chartsSynced?.Version : null;
            _client.SharedHeld = _wholeSynced ? _sharedSynced?.Version : null;
            _client.CareHeld = _wholeSynced ? _care?.Version : null;
            LegacySync sync;
            try
            {
                // With nothing waiting, a plain sync is made and answer stays null, so the outcome
                // loop below is skipped.
                if (waiting.Count == 0)
                {
                    sync = await _client.SyncAsync();
                }
                else
                {
                    answer = await _client.SyncAsync(
                        new LegacyOutbox(waiting.Select(w => w.Change).ToList()));
                    sync = answer.Payload;
                }
            }
            catch (PelnevikUnreachableException)
            {
                // Only an unreachable server counts as a failure; the count returns to zero after
                // a successful sync.
                _failures++;
                throw;
            }

            if (answer is not null)
            {
                outcomes = answer.Outcomes;
                foreach (var outcome in outcomes)
                {
                    // Outcomes whose id matches no change sent in this call are skipped.
                    var item = waiting.FirstOrDefault(w => w.ChangeId == outcome.Id);
                    if (item is null) continue;
                    if (outcome.Ok)
                    {
                        _store.Sent(item.Id);
                        sent++;
                    }
                    else if (!outcome.Again)
                    {
                        // A refused change stays in the store with its message as its Problem,
                        // which RefreshRecords shows in place of "Waiting to be sent".
                        _store.Refused(item.Id, outcome.Said);
                    }
                    // Remaps apply whatever Ok says. When the selected id is remapped, the
                    // selection follows it to the new id once the sync is saved.
                    foreach (var became in outcome.Became ?? Array.Empty<LegacyBecame>())
                    {
                        _store.Remap(became.From, became.To);
                        if (Selected == became.From) follow = became.To;
                    }
                }
            }

            // Snapshots are taken before Rebase because Rebase can change _life and what Lanterns
            // returns; each is compared with its state afterwards.
            var journeyBefore = Journey;
            var careBefore = _care;
            var lifeBefore = _life;
            var lanternsBefore = Lanterns();
            sync = Rebase(sync);
            var changed = follow.HasValue
                || !SyncClock.Same(journeyBefore, sync.Journey)
                || !SyncClock.Same(careBefore, sync.Care)
                || !SyncClock.Same(lifeBefore, _life)
                || !SyncClock.Same(lanternsBefore, Lanterns());
            // Journey and care are saved before the sync is counted as whole, so a throw here
            // leaves _wholeSynced and _failures as they were.
            _store.SaveJourney(sync.Journey);
            _store.SaveCare(sync.Care);
            _lastSynced = DateTimeOffset.UtcNow;
            _failures = 0;
            _wholeSynced = true;
            if (follow is { } to) Selected = to;
            if (outcomes.Count > 0)
            {
                KeepPreserving(outcomes);
                KeepRestorations(outcomes);
            }
            return (sync, outcomes, sent, changed);
        }
        finally
        {
            _syncing.Release();
        }
    }

    public ObservableCollection<NoticeItem> Notices { get; } = [];

    public ObservableCollection<HealthBoard> HealthBoards { get; } = [];

    public bool HasNotices => Notices.Count > 0;

    public bool HasHealthBoards => HealthBoards.Count > 0;

    public string HealthHeading => "Artifact Health";

    /// <summary>
    /// A null list leaves the current notices as they are, while an empty list clears them.
    /// </summary>
    private void ShowNotices(IReadOnlyList<LegacyNotice>? notices)
    {
        if (notices is null) return;
        Notices.Clear();
        foreach (var notice in notices)
            Notices.Add(new NoticeItem(notice));
        OnPropertyChanged(nameof(HasNotices));
    }

    [RelayCommand]
    private void NoticeSeen(NoticeItem? item)
    {
        if (item is null) return;
        // The seen notice is removed here right away while its change goes through ChangeLife.
        ChangeLife(Change("notice-seen", new LegacyEdit(Item: item.Notice.Id)));
        Notices.Remove(item);
        OnPropertyChanged(nameof(HasNotices));
    }

    /// <summary>
    /// One board summarises linked artifacts, if any. Then each Journey marked Yours in care gets a
    /// board of its own, but only if at least one of its sources has a health value.
    /// </summary>
    private void RefreshHealth()
    {
        HealthBoards.Clear();
        var linked = _life.Gathered
            .Where(a => a.IsLinked)
            .Select(a => a.Health)
            .ToList();
        if (linked.Count > 0)
            HealthBoards.Add(new HealthBoard(
                "Your linked artifacts",
                ArtifactHealth.Dashboard(ArtifactHealth.Count(linked))));

        foreach (var journey in _care?.Journeys.Where(j => j.Yours)
                     ?? Array.Empty<LegacyCareJourney>())
        {
            // Sources with no health are dropped by OfType, so three sources with one null health
            // give a count of two.
            var healths = journey.Sources
                .Select(s => s.Health)
                .OfType<string>()
                .ToList();
            if (healths.Count > 0)
                HealthBoards.Add(new HealthBoard(
                    journey.Title,
                    ArtifactHealth.Dashboard(ArtifactHealth.Count(healths))));
        }
        OnPropertyChanged(nameof(HasHealthBoards));
    }

    /// <summary>Reads again what the panel of this PC shows: the file sources and the health of what is linked.</summary>
    private void RefreshSync()
    {
        RefreshFiles();
        RefreshHealth();
        RefreshSources();
    }

    private void KeepRestorations(IReadOnlyList<LegacyChangeOutcome> outcomes)
    {
        // ThreadSaid is overwritten for each restoration, so the last one's lines are what is
        // shown.
        foreach (var restoration in outcomes.Select(o => o.Restoration).OfType<LegacyRestoration>())
        {
            ThreadSaid = string.Join(" ", restoration.Lines);
            // Remove returns true only for an artifact still waited on, so each restored copy
            // opens once. It is opened without waiting for the task.
            if (restoration.ReadUrl is { } url && _openWhenBack.Remove(restoration.Artifact))
                _ = OpenRestoredAsync(restoration.Artifact, url);
            else if (restoration.State != "restoring")
                _openWhenBack.Remove(restoration.Artifact);
        }
    }

    private async Task OpenRestoredAsync(Guid artifact, string url)
    {
        var row = _life.Gathered.FirstOrDefault(a => a.Id == artifact);
        // When the artifact is no longer gathered, its id in N format names the file.
        var name = Path.GetFileName(row?.FileName ?? artifact.ToString("N"));
        var path = Path.Combine(_store.LinkedFolder, "Restored", artifact.ToString("N"), name);
        // A copy already on disk is opened without downloading again.
        if (!File.Exists(path) && !await _preservation.DownloadAsync(url, _client.Site, path))
        {
            ThreadSaid = "The restored copy could not be read just now. Open it again in a moment.";
            return;
        }
        if (!LocalFile.Open(path))
            ThreadSaid = (row?.Title ?? "It") + " could not be opened.";
    }

    private void AskRestoration(Guid artifact, bool begin)
    {
        // The artifact is added before the change is made and removed again if the change fails,
        // so only accepted requests are waited on.
        _openWhenBack.Add(artifact);
        var edit = ChangeLife(Change(
            begin ? "restore" : "restore-check",
            new LegacyEdit(Item: artifact)));
        if (!edit.Ok)
        {
            _openWhenBack.Remove(artifact);
            ThreadSaid = edit.Said;
            return;
        }
        ThreadSaid = Offline
            ? "Kept on this PC: Pelnevik is asked at the next sync."
            : "Asking Pelnevik's Preservation Archive...";
    }

    public string LinkActionText => IsRelinking ? "Update source location" : "Add Artifact";

    [RelayCommand]
    private void UpdateSource(LegacyGathered? item)
    {
        // The item is looked up again in _life.Gathered by id, and only a row that is still linked
        // is acted on.
        var row = item is null ? null : _life.Gathered.FirstOrDefault(a => a.Id == item.Id);
        if (row is not { IsLinked: true }) return;
        Panel = Panel.Sync;
        StartLink(row.Provider);
        RelinkItem = row.Id;
    }

    public IReadOnlyList<ChoiceFilter> ChoiceFilters { get; } =
    [
        new("all", "Everything"), new("expedition", "Expeditions"), new("thread", "Threads"),
        new("person", "People"), new("place", "Places"), new("record", "Records"),
    ];

    public ObservableCollection<ChoiceItem> Choices { get; } = [];

    private void RebuildChoices()
    {
        // Cleared first, so with no Journey loaded the list is empty and only the message is set.
        Choices.Clear();
        var journey = Journey;
        if (journey is null)
        {
            SelectEmpty = "Your Journey has not been read yet.";
            return;
        }
        var all = new List<ChoiceItem>();
        all.AddRange(journey.Expeditions.Select(e =>
            new ChoiceItem(e.Id, "expedition", "Expedition", e.Title, e.State, null)));
        all.AddRange(journey.Threads.Select(t =>
            new ChoiceItem(t.Id, "thread", "Thread", t.Name,
                t.FromYear is { } year ? $"{t.StateName}, from {year}" : t.StateName, null)));
        all.AddRange(journey.People.Select(p =>
            new ChoiceItem(p.Id, "person", "Person", p.Name, p.Detail, null)));
        all.AddRange(journey.Places.Select(p =>
            new ChoiceItem(p.Id, "place", "Place", p.Name, p.Detail, null)));
        // Records show their type name and shortened text, with their Expedition's title as detail
        // and its id as the last value.
        all.AddRange(journey.Records.Select(r =>
            new ChoiceItem(r.Id, "record", LegacyRecordTypes.Name(r.Type), Short(r.Text),
                journey.Expeditions.FirstOrDefault(e => e.Id == r.ExpeditionId)?.Title,
                r.ExpeditionId)));

        var query = SelectQuery.Trim();
        // The filter "all" passes every kind. The query matches name or detail, ignoring case in
        // the current culture, and at most 300 choices are shown.
        var shown = all
            .Where(c => SelectFilter == "all" || c.Kind == SelectFilter)
            .Where(c => query.Length == 0
                        || c.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                        || (c.Detail?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false))
            .Take(300)
            .ToList();
        foreach (var choice in shown)
            Choices.Add(choice);
        // The message tells an empty Journey apart from a query that matches nothing.
        SelectEmpty = shown.Count > 0
            ? ""
            : all.Count == 0
                ? "Your Journey is empty so far. Your PC, at the foot of the window, reads your photos and documents and suggests who and what belongs in it."
                : "Nothing matches that.";
    }

    /// <summary>
    /// A 100-character text keeps its first 87 characters, trailing spaces trimmed, plus "...", so
    /// it never exceeds 90; a text of exactly 90 is left whole.
    /// </summary>
    private static string Short(string text) =>
        text.Length > 90 ? text.Substring(0, 87).TrimEnd() + "..." : text;

    [RelayCommand]
    private void Choose(ChoiceItem? item)
    {
        if (item is null) return;
        Panel = Panel.None;
        Focus(item.Focus);
    }

    public bool IsSettingsOpen
    {
        get => Panel == Panel.Settings;
        // Setting false opens Panel.None, with Panel.Settings passed as the panel being set.
        set => Open(value ? Panel.Settings : Panel.None, Panel.Settings);
    }

    public ObservableCollection<WorldTick> SettingsThreadPrefs { get; } = [];

    public ObservableCollection<WorldTick> SettingsMemoryPrefs { get; } = [];
}
