using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelnevik.Legacy.Sorting;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>What is showing in the window's table.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Folds what the device had waiting over a payload that came in just now, so it all still shows — and still reads right when pelnevik.world changed
    /// the same thing.
    /// </summary>
    /// <param name="payload">What pelnevik.world said was stored, before this device's changes.</param>
    /// <returns>What there is now to show.</returns>
    private Pelnevik.Legacy.Contracts.LegacySync Rebase(Pelnevik.Legacy.Contracts.LegacySync payload)
    {
        if (payload.Care is { Same: true } unchanged && _care is { } kept)
        {
            // When the service answers that Care is the same, the copy kept here is shown again
            // under the service's version, and Same is cleared so nothing later reads the payload
            // as unchanged.
            payload = payload with { Care = kept with { Version = unchanged.Version, Same = false } };
        }
        // Life rows start empty when the payload carries none, so waiting edits still have rows to
        // apply to and the table shows them.
        var life = payload.Life ?? Pelnevik.Domain.LifeRows.Empty;
        var journey = payload.Journey;
        // Only changes without a recorded problem are replayed; one the service already refused
        // stays out of what is shown.
        var waiting = _store.Waiting().Where(w => w.Problem == null).ToList();
        if (payload.Care != null)
        {
            // All the Care rebases below read this one list, so each layer sees the same waiting
            // changes in the order they were made.
            var forNow = waiting.Select(w => (w.Change, w.CreatedAt)).ToList();
            // The rebases nest: LocalLead runs first and LocalPublications last, each one taking
            // the result of the one inside it, so changing the order changes what each layer sees.
            payload = payload with
            {
                Care = Pelnevik.Legacy.Journey.LocalPublications.Rebase(
                    Pelnevik.Legacy.Journey.LocalLookAgain.Rebase(
                        Pelnevik.Legacy.Journey.LocalPublishing.Rebase(
                            Pelnevik.Legacy.Journey.LocalMine.Rebase(
                                Pelnevik.Legacy.Journey.LocalClaims.Rebase(
                                    Pelnevik.Legacy.Journey.LocalLead.Rebase(payload.Care, forNow, MyName),
                                    forNow, MyName),
                                forNow, id => Charts?.Journeys.FirstOrDefault(x => x.Id == id)?.Title ?? _care?.Requests?.FirstOrDefault(r => r.Journey == id)?.Title, MyName),
                            forNow),
                        forNow),
                    forNow.Select(m => m.Change)),
            };
        }
        // Each waiting change is applied to the life rows before the journey in the same pass; a
        // change that does not apply cleanly is passed over and the rest still go on.
        foreach (var change in waiting)
        {
            if (change.Change.Edit != null && Pelnevik.Legacy.Journey.LocalLife.Apply(life, change.Change, change.CreatedAt) is { Ok: true } edited)
            {
                life = edited.Rows;
            }
            if (Pelnevik.Legacy.Journey.LocalJourney.Apply(journey, change.Change) is { Ok: true } edit)
            {
                journey = edit.Journey;
            }
        }
        // A second pass, run only once every change is in the life rows, so Follow sees the
        // finished rows and not a half-applied state.
        foreach (var change in waiting)
        {
            journey = Pelnevik.Legacy.Journey.LocalJourney.Follow(journey, life, change.Change);
        }
        // Life is kept and then saved in this order, because the save reads the kept _life field
        // and Lanterns() and not the local rows.
        KeepLife(life, payload.Lanterns ?? System.Array.Empty<Pelnevik.Legacy.Contracts.LegacyLanterns>());
        _store.SaveLife(_life, Lanterns());
        if (payload.LanternLog is { } logged)
        {
            // The lantern log is rebased before the charts below, because the charts rebase reads
            // LanternLog and may hand back a changed one.
            LanternLog = Pelnevik.Legacy.Journey.LocalLanterns.Rebase(logged, waiting.Select(w => (w.Change, w.CreatedAt)));
            _store.SaveLanternLog(LanternLog);
        }
        if (payload.Charts is { } charts)
        {
            // The merged charts are saved as synced before waiting changes go over them, so only
            // what the service holds is written as synced and the local edits stay separate.
            _chartsSynced = Pelnevik.Legacy.Journey.LocalCharts.Merge(charts, _chartsSynced);
            _store.SaveCharts(_chartsSynced);
            var affectsNow = payload.LanternLog != null;
            var (rebasedCharts, adjustedLog) = Pelnevik.Legacy.Journey.LocalCharts.Rebase(_chartsSynced, LanternLog, waiting.Select(w => (w.Change, w.CreatedAt)), MyName, affectsNow);
            Charts = rebasedCharts;
            // The log is replaced and saved again only when the charts rebase returned a different
            // object, which saves a needless write.
            if (affectsNow && adjustedLog is { } downLog && !ReferenceEquals(downLog, LanternLog))
            {
                LanternLog = downLog;
                _store.SaveLanternLog(downLog);
            }
        }
        if (payload.Shared is { } shared)
        {
            // Like the charts: merge what came in, save that as synced, then show it with waiting
            // changes laid over.
            _sharedSynced = Pelnevik.Legacy.Journey.LocalShared.Merge(shared, _sharedSynced);
            _store.SaveShared(_sharedSynced);
            Shared = Pelnevik.Legacy.Journey.LocalShared.Rebase(_sharedSynced, waiting.Select(w => (w.Change, w.CreatedAt)));
        }
        if (payload.Settings is { } settings)
        {
            _store.SaveSettings(settings);
            KeepSettings(settings, waiting.Select(w => (w.Change, w.CreatedAt)));
        }
        else
        {
            // With no settings in the payload, what is shown is still refreshed from what is
            // already kept.
            SettingsChanged();
        }
        // A notice marked read on this device stays read here, even though this payload doesn't yet know about it.
        var read = waiting.Where(w => w.Change.Kind == "notice-seen").Select(w => w.Change.Edit?.Item).ToHashSet();
        if (payload.Notices is { } notices)
        {
            // Every notice the payload brings is shown, but for those marked read here.
            ShowNotices(notices.Where(n => !read.Contains(n.Id)).ToList());
        }
        // Only the journey is swapped in here; Care was already changed on the payload above.
        return payload with { Journey = journey };
    }

    /// <summary>Draws again what the open thread, the open holder and the open panel show.</summary>
    private void ShowLife()
    {
        if (OpenThread is { } open)
        {
            var page = ThreadPageOf(open);
            if (page != null)
            {
                ShowThreadPage(page);
            }
        }
        if (HolderPage is { } place)
        {
            // Selected wins over the holder's own id, so the holder the user picked stays open
            // after the redraw.
            var page = HolderPageOf(Selected ?? place.Id, place.Kind);
            if (page != null)
            {
                ShowHolder(page);
            }
        }
        if (Panel is Pelnevik.Legacy.App.ViewModels.Panel.People or Pelnevik.Legacy.App.ViewModels.Panel.Places)
        {
            LoadList(Panel);
        }
        if (IsBuildPanel(Panel))
        {
            LoadBuild(Panel);
        }
        if (Panel == Pelnevik.Legacy.App.ViewModels.Panel.Crossing)
        {
            LoadCrossing(false);
        }
        if (Panel == Pelnevik.Legacy.App.ViewModels.Panel.Sync)
        {
            RefreshSync();
        }
        OfferRepeatedAsync();
    }

    /// <summary>
    /// Makes one more pass through pelnevik.world as soon as one is not already on its way, so a change being sent now goes with the pass running now
    /// or right after it.
    /// </summary>
    private void SyncSoon()
    {
        // Read once, so the check and the start of a new pass use the same task.
        var running = _background;
        if (running is { IsCompleted: false })
        {
            // A pass is already running; the flag makes it loop once more, so this change is not
            // dropped and no second pass runs beside it.
            _again = true;
            return;
        }
        _background = SyncInBackgroundAsync();
    }

    /// <summary>
    /// Sends everything on this device to pelnevik.world in the background — again when a change was asked for while this was running — and puts any
    /// different journey it sends back in the window at the end.
    /// </summary>
    private async System.Threading.Tasks.Task SyncInBackgroundAsync()
    {
        do
        {
            // Cleared before the call, so a SyncSoon made while this pass waits sets it again and
            // the loop runs once more.
            _again = false;
            try
            {
                var (payload, outcomes, adopted, changed) = await SyncNowAsync();
                var wasOffline = Offline;
                Offline = false;
                // Outcomes marked Again will be tried again later, so they are not counted as
                // refused.
                var mistakes = outcomes.Where(o => !o.Ok && !o.Again).ToList();
                var said = mistakes.Count switch
                {
                    0 => $"Your Journey, synced with pelnevik.world at {System.DateTime.Now:h:mm tt}.",
                    1 => $"pelnevik.world did not keep one change: {mistakes[0].Said}",
                    _ => $"pelnevik.world did not keep {mistakes.Count} changes. The first: {mistakes[0].Said}",
                };
                // Only when the journey changed is the window redrawn, with the status passed to
                // Apply.
                if (changed)
                {
                    Apply(payload.Journey, said);
                    ShowCare(payload.Care);
                    ShowLife();
                }
                else if (wasOffline || mistakes.Count > 0 || adopted > 0 || Status.StartsWith("Your Journey, synced", System.StringComparison.Ordinal))
                {
                    // Nothing on this device changed, but pelnevik.world said no to something, picked up a change made somewhere else, the device is back
                    // from being offline, or the status already shows the time of the last sync.
                    Status = said;
                }
                if (_linkAfterSync)
                {
                    // The waiting link opens once the pass finishes, whether it worked or the
                    // device went offline.
                    OpenWaitingLink();
                }
            }
            catch (Pelnevik.Legacy.Journey.PelnevikUnreachableException)
            {
                Offline = true;
                Status = "Offline. What you change is kept on this PC and goes to pelnevik.world at the next sync.";
                if (_linkAfterSync)
                {
                    OpenWaitingLink();
                }
                // The loop stops while offline even if _again is set, so a failing service is not
                // called again and again; the next SyncSoon starts a new pass.
                break;
            }
            catch (Pelnevik.Legacy.Journey.SignedOutException error)
            {
                SignOutHere(error.Message);
                break;
            }
        } while (_again);
    }

    public ObservableCollection<TablePhotoItem> TablePhotos { get; } = [];

    public ObservableCollection<SlotPhotoItem> SlotPhotos { get; } = [];

    public bool IsTableOpen => TableMoment != null;

    /// <summary>
    /// Both ways of showing a table read this way — <see cref="ShowAll"/> is kept in step with <see cref="OneAtATime"/>, which is the setting it
    /// really is.
    /// </summary>
    public bool ShowAll { get => !OneAtATime; set => OneAtATime = !value; }

    /// <summary>The photo on the table now, or none.</summary>
    private MomentPhoto? CurrentPhoto => TableMoment is { } now && !AtEnd && Slot < now.Moment.Photos.Count ? now.Moment.Photos[Slot] : null;

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void OpenMoment(MomentItem? item)
    {
        if (item is null)
        {
            return;
        }
        LeaveVoice();
        KeepTypedCaption();
        KeepTypedMomentCaption();
        // Undo is for this table only, so a new moment starts with nothing to take back.
        _undo.Clear();
        CanUndo = false;
        TablePhotos.Clear();
        SlotPhotos.Clear();
        TableMoment = item;
        ShowMomentCaption();
        // A negative result means nothing is left open, and the table then starts at the first
        // photo.
        var start = PhotoChoices.FirstOpen(item.Moment, _store.Choices());
        if (!OneAtATime)
        {
            OneAtATime = true;
        }
        Show(start < 0 ? 0 : start);
        _sounds.Choose();
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void CloseTable()
    {
        LeaveVoice();
        PhotoRecordings.Clear();
        KeepTypedCaption();
        KeepTypedMomentCaption();
        TableMoment = null;
        TablePhotos.Clear();
        SlotPhotos.Clear();
        BigImage = null;
        AtEnd = false;
        NextMoment = null;
        _undo.Clear();
        CanUndo = false;
        RefreshMoments();
    }

    /// <summary>Puts the next photo on the card — the one taken again that it is with, or this slot's own — writing nothing down.</summary>
    private void Show(int slot, string? looking = null)
    {
        if (TableMoment is not { } item)
        {
            return;
        }
        LeaveVoice();
        KeepTypedCaption();
        var photos = item.Moment.Photos;
        if (slot >= photos.Count)
        {
            End();
            return;
        }
        // Clamped only after the check against the end; for example -1 shows slot 0, and 5 of 5
        // photos ends the table.
        slot = System.Math.Max(0, slot);
        var photo = photos[slot];
        // The strip is built again only for another slot, after the end, or when it is empty or
        // holds another slot's photos; otherwise it is kept and only its marks are updated.
        var newOne = slot != Slot || AtEnd || SlotPhotos.Count == 0 || SlotPhotos[0].Path != photos[slot].Path;
        AtEnd = false;
        NextMoment = null;
        Slot = slot;
        LookingAt = looking ?? photo.Path;
        // A looking path that matches none of the slot's photos falls back to the slot's own
        // photo.
        var shown = LookingAt == photo.Path ? photo.File : photo.Repeats.FirstOrDefault(r => r.Path == LookingAt) ?? photo.File;
        LookingAt = shown.Path;
        var choices = _store.Choices();
        LookingName = shown.Name;
        LookingWhen = shown.Taken is { } taken ? taken.ToString("dddd d MMMM yyyy, h:mm tt", System.Globalization.CultureInfo.GetCultureInfo("en-US")) : "No date on it";
        // The note saying a photo is probably not wanted goes only with the slot's own photo,
        // never with a retake.
        LookingNot = shown.Path == photo.Path ? photo.Not is { } why ? "Probably not: " + why : null : null;
        LookingState = choices.GetValueOrDefault(shown.Path) switch
        {
            "kept" => "Kept",
            "skipped" => "Skipped",
            _ => null,
        };
        Position = $"{slot + 1} of {photos.Count}";
        RepeatsSaid = photo.Repeats.Count switch
        {
            0 => null,
            1 => "Taken again once. Look at it, and keep it instead or as well.",
            _ => $"Taken again {photo.Repeats.Count} times. Look at them, and keep another instead or as well.",
        };
        if (newOne)
        {
            SlotPhotos.Clear();
            // A slot with no retakes shows no strip at all, so the strip holds either nothing or
            // two or more photos.
            if (photo.Repeats.Count > 0)
            {
                foreach (var each in new[] { photo.File }.Concat(photo.Repeats))
                {
                    SlotPhotos.Add(new SlotPhotoItem(each.Path, each.Name, each.Path == photo.Path));
                }
                LoadThumbs(SlotPhotos, s => s.Path, (s, image) => s.Image = image, 160);
            }
        }
        foreach (var thumb in SlotPhotos)
        {
            thumb.IsLooking = thumb.Path == LookingAt;
            thumb.State = choices.GetValueOrDefault(thumb.Path);
        }
        HasSlotStrip = SlotPhotos.Count > 0;
        ShowCaption(shown);
        ShowRecordings(shown.Path);
        LoadPicture(shown.Path);
        // Load the next two photos and the one before in the background, so stepping to them is quick.
        var ahead = new[] { slot + 1, slot + 2, slot - 1 }.Where(i => i >= 0 && i < photos.Count).Select(i => photos[i].Path).ToList();
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            foreach (var path in ahead)
            {
                _eye.Picture(path, 1800);
            }
        });
    }

    /// <summary>The picture on the card for <paramref name="path"/>, trying only the cache at first, then behind its back if it is not there yet.</summary>
    private void LoadPicture(string path)
    {
        // Each load takes a new token, so a slow load that finishes after the user moved on does
        // not overwrite the newer picture.
        var token = ++_pictureToken;
        if (_eye.KeptPicture(path) is { } kept)
        {
            // Already cached, so there is nothing to load.
            BigImage = kept;
            return;
        }
        BigImage = null;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            var image = _eye.Picture(path, 1800);
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (token == _pictureToken)
                {
                    BigImage = image;
                }
            });
        });
    }

    /// <summary>Comes to rest: this table has no photos left to look at.</summary>
    private void End()
    {
        if (TableMoment is not { } item)
        {
            return;
        }
        // Raising the token makes any picture still loading be ignored once the table has ended.
        _pictureToken++;
        AtEnd = true;
        BigImage = null;
        SlotPhotos.Clear();
        PhotoRecordings.Clear();
        HasSlotStrip = false;
        LookingAt = null;
        var choices = _store.Choices();
        var (kept, skipped, rest) = PhotoChoices.Tally(item.Moment, choices);
        EndSaid = $"That was the last photo of {item.Title}. Kept {kept}, skipped {skipped}" + (rest > 0 ? $", {rest} still to look at." : ".");
        PickUpSaid = rest switch { 0 => null, 1 => "Look at the one still to look at", _ => $"Look at the {rest} still to look at" };
        Position = "";
        // The next moment offered is the newest other one with photos still open; a moment with no
        // From date sorts last.
        var next = _moments
            .Where(m => m.Key != item.Moment.Key && PhotoChoices.Tally(m, choices).Item3 > 0)
            .OrderByDescending(m => m.From ?? System.DateTime.MinValue)
            .FirstOrDefault();
        if (next != null)
        {
            var upNext = new MomentItem(next);
            upNext.Stand(choices);
            NextMoment = upNext;
        }
    }

    // --- a photo, and the choices about it ---

    /// <summary>Keeps the photo on the card.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void KeepPhoto()
    {
        if (CurrentPhoto is { } photo && LookingAt is { } path)
        {
            Change(new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) { [path] = "kept" });
            Forward(photo, path);
        }
    }

    /// <summary>
    /// Skips the photo on the card. Skipping a slot's own photo skips everything taken again with it too, unless one of those is already kept; then,
    /// as when a photo taken again is on the card, only the one on the card is skipped.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void SkipPhoto()
    {
        if (CurrentPhoto is not { } photo || LookingAt is not { } path)
        {
            return;
        }
        var choices = _store.Choices();
        // When a retake is already kept, skipping the slot's own photo skips only that one, so the
        // kept retake stays kept.
        var someOfIt = photo.Repeats.Any(r => choices.GetValueOrDefault(r.Path) == "kept");
        var changes = path == photo.Path && !someOfIt
            ? PhotoChoices.Skip(photo).ToDictionary(x => x.Key, x => x.Value, System.StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) { [path] = "skipped" };
        Change(changes);
        Forward(photo, path);
    }

    /// <summary>
    /// Moves on after a choice: to the next photo taken again when one of those was on the card and another follows it, and to the next slot
    /// otherwise — ending when the shoot has none left.
    /// </summary>
    private void Forward(MomentPhoto photo, string path)
    {
        if (path != photo.Path)
        {
            var was = photo.Repeats.Select(r => r.Path).ToList();
            var i = was.IndexOf(path);
            // From the last retake, or from a path not in the list, the table goes on to the next
            // slot.
            if (i >= 0 && i < was.Count - 1)
            {
                Show(Slot, was[i + 1]);
                return;
            }
        }
        Show(Slot + 1);
    }

    /// <summary>Steps past this photo without keeping or skipping anything.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void NextPhoto()
    {
        if (TableMoment is null || AtEnd)
        {
            return;
        }
        Show(Slot + 1);
    }

    /// <summary>Steps back without deciding anything about the photo left — or back to the last one at the end.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void PreviousPhoto()
    {
        if (TableMoment is not { } item)
        {
            return;
        }
        if (AtEnd)
        {
            // From the end, going back goes to the last photo.
            Show(item.Moment.Photos.Count - 1);
        }
        else if (Slot > 0)
        {
            Show(Slot - 1);
        }
    }

    /// <summary>Puts one of this slot's photos on the card, deciding nothing.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void LookAt(SlotPhotoItem? item)
    {
        if (item is null || AtEnd)
        {
            return;
        }
        Show(Slot, item.Path);
    }

    /// <summary>Goes to the first photo of the shoot not yet decided about.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void PickUp()
    {
        if (TableMoment is not { } item)
        {
            return;
        }
        var first = PhotoChoices.FirstOpen(item.Moment, _store.Choices());
        if (first >= 0)
        {
            Show(first);
        }
    }

    /// <summary>Opens the next shoot offered at the end, kept and skipped as it was.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void OpenNextMoment()
    {
        if (NextMoment is { } next)
        {
            OpenMoment(next);
        }
    }

    private void Change(IReadOnlyDictionary<string, string> changes)
    {
        var choices = _store.Choices();
        // Before any store write, the earlier value of each changed path is saved, null when it
        // had none, with the slot and photo on the card, so Undo can put all of them back.
        _undo.Push(new Undoable(changes.Keys.ToDictionary(path => path, path => choices.GetValueOrDefault(path), System.StringComparer.OrdinalIgnoreCase), Slot, LookingAt));
        CanUndo = true;
        _store.Choose(changes);
        TableMoment?.Stand(_store.Choices());
    }

    /// <summary>Takes back the last change, and puts up the photo it was made for.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void Undo()
    {
        if (TableMoment is null || !_undo.TryPop(out var last))
        {
            return;
        }
        // Writing back the saved values also brings back paths that had no choice before, as they
        // were saved as null.
        _store.Choose(last.Before);
        CanUndo = _undo.Count > 0;
        var choices = _store.Choices();
        TableMoment.Stand(choices);
        if (OneAtATime)
        {
            // One at a time, the photo the change was made for goes back on the card; with all
            // shown, only the marks on the thumbnails are updated.
            Show(last.Slot, last.LookingAt);
            return;
        }
        foreach (var thumb in TablePhotos)
        {
            thumb.Stand(choices);
        }
    }

    private void RefreshGrid()
    {
        TablePhotos.Clear();
        ShowOnTable(TableAtATime);
    }
}
