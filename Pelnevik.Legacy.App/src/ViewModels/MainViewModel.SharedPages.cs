/*
 * Keeps the account's two-step settings, the pages others have shared, and the grouping of photos
 * into moments in step with the screen. Every account command runs through AskAccountAsync, which
 * refuses when signed out and turns server failures into a settings message. A shared page is
 * chosen by id, refilled from fresh shared data by LoadSharedPage, and changed by lighting
 * lanterns or sending a memory: each change is applied locally, queued in the store and then
 * synced. Photos are looked at in batches of 100, and their looks are saved; moments are then
 * built from files, looks and towns and listed by RefreshMoments.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.App.Services;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Places;
using Pelnevik.Legacy.Sorting;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel
{
    [RelayCommand]
    private void ClosePublic()
    {
        // Sends a "public-pelnevik" settings change that marks the PublicHandle entry as gone.
        ChangeSettings("public-pelnevik", new LegacyEdit(Name: PublicHandle, Gone: true));
    }

    /// <summary>Every account act runs here. They all reach the server, so all
    /// of them wait for it, and whatever goes wrong is said in the settings.</summary>
    private async Task AskAccountAsync(Func<Task> ask)
    {
        // The check comes before any server call, so when signed out the action never runs and
        // AccountBusy is never set.
        if (!SignedIn)
        {
            SettingsSaid = "Sign in to Pelnevik on this PC first.";
            return;
        }

        // AccountBusy is cleared in finally, so it drops even when the action throws something
        // these catches do not handle.
        AccountBusy = true;
        try
        {
            await ask();
        }
        catch (PelnevikUnreachableException e)
        {
            SettingsSaid = e.Message;
        }
        catch (SignedOutException e)
        {
            SettingsSaid = e.Message;
        }
        finally
        {
            AccountBusy = false;
        }
    }

    /// <summary>Two-step lives on the account, so its date is kept both in the
    /// synced settings and in the account settings shown.</summary>
    private void TwoStepIs(DateTimeOffset? since)
    {
        // Each copy is updated only if it is already loaded, and the synced copy is saved so the
        // date survives a restart.
        if (_settingsSynced is { } synced)
        {
            _settingsSynced = synced with { TwoStepSince = since };
            _store.SaveSettings(_settingsSynced);
        }

        if (AccountSettings is { } current)
        {
            AccountSettings = current with { TwoStepSince = since };
        }
    }

    [RelayCommand]
    private Task SetUpTwoStepAsync() => AskAccountAsync(async () =>
    {
        var start = await _client.TwoStepStartAsync();
        // A start answer missing its uri or secret counts as a failure, just like one that is not
        // Ok.
        if (!start.Ok || start.Uri is null || start.Secret is null)
        {
            SettingsSaid = start.Said;
            return;
        }

        TwoStepQr = QrPicture.Of(start.Uri);
        TwoStepKey = SettingsRules.ScanIt(start.Secret);
        // The code box is emptied so that an old entry is not sent with the new secret.
        TwoStepCode = "";
        SettingsSaid = "";
        TwoStepSettingUp = true;
    });

    [RelayCommand]
    private Task TurnTwoStepOnAsync() => AskAccountAsync(async () =>
    {
        var answer = await _client.TwoStepOnAsync(TwoStepCode.Trim());
        // On success the message is cleared; this differs from turning two-step off, which always
        // shows the server's words.
        SettingsSaid = answer.Ok ? "" : answer.Said;
        if (!answer.Ok)
        {
            return;
        }

        TwoStepCode = "";
        TwoStepSettingUp = false;
        TwoStepQr = null;
        RecoveryCodes = answer.Codes ?? [];
        // When the server gives no date, the current UTC time stands in as the date two-step
        // began.
        TwoStepIs(answer.Since ?? DateTimeOffset.UtcNow);
    });

    [RelayCommand]
    private Task TurnTwoStepOffAsync() => AskAccountAsync(async () =>
    {
        var answer = await _client.TwoStepOffAsync(TwoStepCode.Trim());
        SettingsSaid = answer.Said;
        if (!answer.Ok)
        {
            return;
        }

        TwoStepCode = "";
        RecoveryCodes = [];
        // Turning off clears the shown codes and sets the date to null in both settings copies.
        TwoStepIs(null);
    });

    [RelayCommand]
    private Task NewRecoveryCodesAsync() => AskAccountAsync(async () =>
    {
        var answer = await _client.TwoStepCodesAsync(TwoStepCode.Trim());
        SettingsSaid = answer.Ok ? "" : answer.Said;
        if (!answer.Ok)
        {
            return;
        }

        TwoStepCode = "";
        RecoveryCodes = answer.Codes ?? [];
    });

    [RelayCommand]
    private Task SignOutOthersAsync() => AskAccountAsync(async () =>
    {
        var answer = await _client.SignOutOthersAsync();
        SettingsSaid = answer.Said;
    });

    /// <summary>
    /// True only while the charts are in SharedMode and a page has been chosen.
    /// </summary>
    public bool IsSharedPage => ChartsShow == SharedMode && SharedPage is not null;
    public string SharedBack => "Back to Shared with you";
    public string SharedStoryHeading => "The story";
    public string SharedMeaningHeading => "Why it mattered";
    public string SharedGatheredHeading => "Stories and memories";
    public string SharedNothingShared => "Nothing shared here yet.";
    public string SharedLessonsHeading => "What it taught";
    public string SharedPlacesHeading => "Where it happened";
    public string SharedLightHeading => "Light a Lantern";
    public string SharedSinceThen => "Since then:";
    public string SharedHowMany => "How many";
    public string SharedLightPlaceholder => "Keep pulling this thread.";
    public string SharedRememberHeading => "Do you remember something about this?";
    public string SharedRememberName => "A few words to name it";
    public string SharedRememberWhenLabel => "When";
    public string SharedRememberWhat => "What you remember";

    [RelayCommand]
    private void OpenSharedThread(Guid id)
    {
        // A null Shared, null Pages or an unknown id all lead to the LifeArrives message instead
        // of a page.
        var page = Shared?.Pages?.FirstOrDefault(p => p.Id == id);
        if (page is null)
        {
            BuildSaid = LifeArrives;
            return;
        }
        BuildSaid = "";
        // The inputs are cleared so text typed for the last page does not carry over.
        SharedRememberTitle = SharedRememberWhen = SharedRememberBody = SharedLightNote = "";
        SharedLightAnonymous = false;
        SharedPage = page;
        ShowCharts(SharedMode, true);
    }
    [RelayCommand] private void SharedBackToList() { SharedPage = null; BuildSaid = ""; LoadCharts(); }

    private void LoadSharedPage(LegacyShared shared)
    {
        // SharedPage must already be set. The page is found again by id in the new data; if it has
        // gone, the view drops back to the list.
        var page = shared.Pages?.FirstOrDefault(p => p.Id == SharedPage!.Id);
        if (page is null) { SharedPage = null; LoadShared(); return; }
        SharedPage = page;
        ChartsKicker = SharedRules.ThreadKicker(page.Owner);
        ChartsHeading = page.Name;
        ChartsLead = $"{Lifecycle.Words(page.State)}{SharedRules.InheritedLine(page.Inherited, page.InheritedFrom)}";
        SharedPageDescription = page.Description;
        SharedPageLit = LanternRules.Lit(page.LanternPeople);
        // Steps are numbered from 1, so ["Plant", "Water"] becomes "1. Plant" and "2. Water".
        SharedPageSteps = [.. page.Steps.Select((s, i) => $"{i + 1}. {s}")];
        SharedPageMeaning = page.Meaning;
        SharedPageGathered = [.. page.Gathered.Select(g => new SharedGatheredItem(g))];
        SharedPageLessons = page.Lessons;
        SharedPagePlaces = [.. page.Places.Select(x => SharedRules.PlaceLine(x.Name, x.Detail))];
        SharedLightSays = SharedRules.LightSays(page.Owner);
        SharedLightWord = SharedRules.LightWord(page.Owner);
        SharedAnonymousSaid = SharedRules.LightAnonymous(page.Owner);
        var last = page.MyLast;
        // The time of your last lighting is shown in local time, and only when there is one.
        SharedYouLit = last is null ? "" : SharedRules.YouLit(last.Lanterns, page.Name, last.At.ToLocalTime());
        var since = last is null ? [] : LanternRules.Since(last.Impact);
        // A quiet result is shown as its first line alone, with an empty list; otherwise the whole
        // list is shown.
        SharedSinceQuiet = LanternRules.IsQuiet(since) ? since[0] : "";
        SharedSince = LanternRules.IsQuiet(since) ? [] : since;
        // With no lantern log, held counts as 0, and lighting needs both a log and at least one
        // held lantern.
        var held = LanternLog?.Held ?? 0;
        SharedHeldSaid = LanternRules.Held(held);
        CanLightShared = LanternLog is not null && held > 0;
        SharedLightCounts = Same(SharedLightCounts,
            LanternRules.CountChoices(held).Select(n => new LegacyChoice(n.ToString(), LanternRules.Count(n))).ToList());
        // If the chosen count is no longer offered, the first choice is taken, or null when none
        // remain.
        if (SharedLightCounts.All(c => c.Key != SharedLightCountKey)) { SharedLightCountKey = SharedLightCounts.FirstOrDefault()?.Key; }
        CanRemember = page.CanContribute;
        SharedRememberSees = SharedRules.RememberSees(page.Owner);
        SharedSendTo = SharedRules.SendTo(page.Owner);
    }

    [RelayCommand] private void UseSharedWord(string word) => SharedLightNote = word ?? "";
    [RelayCommand] private void LightShared()
    {
        // Lighting needs a lantern log, the shared data and an open page; without any one of them,
        // only the message is shown.
        if (LanternLog is not { } log || Shared is not { } shared || SharedPage is not { } page)
        {
            BuildSaid = LifeArrives;
            return;
        }

        // A count key that is not a number sends a null count.
        var edit = new LegacyEdit(Thread: page.Id,
            Count: int.TryParse(SharedLightCountKey, out var n) ? n : null,
            Body: SharedLightNote,
            Anonymous: SharedLightAnonymous);
        var change = Change("light", edit);
        var (after, sentLocally, lightSaid) = LocalLanterns.Light(log, edit, change.At);
        // The offline note is added only when the lighting went through locally.
        BuildSaid = sentLocally && Offline ? $"{lightSaid} Kept on this PC until the next sync." : lightSaid;
        if (!sentLocally)
        {
            return;
        }

        // The local copy uses the number of lanterns the log really lost: held 5 and then 2 after
        // gives a count of 3.
        var count = log.Held - after.Held;
        var applied = LocalShared.Apply(shared, change with { Edit = edit with { Count = count } }, change.At);
        // The change is queued and the new log saved even when the local apply fails; only Shared
        // waits for applied.Ok.
        _store.Queue(change);
        _store.SaveLanternLog(after);
        LanternLog = after;
        if (applied.Ok)
        {
            Shared = applied.Shared;
        }

        SharedLightNote = "";
        SharedLightAnonymous = false;
        _sounds.Choose();
        SyncSoon();
    }

    [RelayCommand] private void SendMemory()
    {
        if (Shared is not { } shared || SharedPage is not { } page)
        {
            BuildSaid = LifeArrives;
            return;
        }

        // Each memory gets a new id, so sending twice makes two memories.
        var edit = new LegacyEdit(Thread: page.Id, New: Guid.NewGuid(),
            Title: SharedRememberTitle, When: SharedRememberWhen, Body: SharedRememberBody);
        var change = Change("contribute", edit);
        var applied = LocalShared.Apply(shared, change, change.At);
        BuildSaid = applied.Ok && Offline ? $"{applied.Said} Kept on this PC until the next sync." : applied.Said;
        if (!applied.Ok)
        {
            return;
        }

        // Here the change is queued only after the local apply succeeded.
        _store.Queue(change);
        Shared = applied.Shared;
        SharedRememberBody = SharedRememberWhen = SharedRememberTitle = "";
        _sounds.Choose();
        SyncSoon();
    }
    public ObservableCollection<MomentItem> Moments { get; } = [];
    public bool HasMoments => Moments.Count > 0;

    private async Task LookAtPhotosAsync()
    {
        var needed = Looking.Needed(_files, _store.Looks());
        // Use half the cores so the PC stays responsive while the photos are seen.
        var cores = Math.Max(1, Environment.ProcessorCount / 2);
        // Each batch is up to 100 photos; with 250 needed, progress reads 0, 100 and then 200 of
        // 250.
        for (var done = 0; done < needed.Count; done += 100)
        {
            SyncProgress = $"Looking at your photos: {done} of {needed.Count}.";
            var batch = needed.Skip(done).Take(100).ToList();
            var seen = await Task.Run(() =>
            {
                var list = new System.Collections.Concurrent.ConcurrentBag<PhotoLook>();
                // Looks are gathered in a ConcurrentBag because the parallel workers add to it at
                // once; a photo with no look is left out.
                Parallel.ForEach(batch, new ParallelOptions { MaxDegreeOfParallelism = cores },
                    f => { if (Looking.Eyes(f, _eye) is { } look) list.Add(look); });
                return list.ToList();
            });
            // Saving after each batch keeps the finished looks even if a later batch does not run.
            _store.SaveLooks(seen);
        }
        SetProgress(null);

        await BuildMomentsAsync();
    }

    private async Task BuildMomentsAsync()
    {
        // The gazetteer is loaded once, away from the ui thread, and then reused.
        _towns ??= await Task.Run(Gazetteer.Load);
        // _files is copied to a local first, so the background work uses the list as it was at the
        // start.
        var files = _files;
        var looks = _store.Looks();
        _moments = await Task.Run(() => Legacy.Sorting.Moments.From(files, looks, _towns));
        RefreshMoments();
    }

    private void RefreshMoments()
    {
        var choices = _store.Choices();
        var captions = _store.Captions();
        // Moments with undecided photos come first, then the newest; a moment with no From date
        // sorts as the oldest.
        var worth = _moments
            .Select(m => (m, tally: PhotoChoices.Tally(m, choices)))
            .OrderBy(x => x.tally.undecided == 0 ? 1 : 0)
            .ThenByDescending(x => x.m.From ?? DateTime.MinValue)
            .Select(x => x.m)
            .ToList();

        // The list is rebuilt from scratch and holds only the first _momentsShown moments.
        Moments.Clear();
        foreach (var moment in worth.Take(_momentsShown))
        {
            var item = new MomentItem(moment) { Caption = Legacy.Sorting.Captions.MomentCaption(moment, captions) };
            item.Stand(choices);
            Moments.Add(item);
            LoadThumbs(item.Strip, t => t.Path, (t, image) => t.Image = image, 160);
        }

        HasMoreMoments = worth.Count > _momentsShown;
        var photos = _moments.Sum(m => m.Count);
        var folded = _moments.Sum(m => m.Folded);
        // For 120 photos in 8 moments with 5 folded, this reads "120 photos in 8 moments, 5 of
        // them repeats folded away."
        MomentsSaid = _moments.Count == 0 ? "" :
            $"{photos} photos in {_moments.Count} moments" +
            (folded > 0 ? $", {folded} of them repeats folded away." : ".");
        // HasMoments comes from Moments.Count, so its change has to be raised here by hand.
        OnPropertyChanged(nameof(HasMoments));
    }

    /// <summary>Thumbnails come off the ui thread, one at a time, so a screen
    /// full of photos never stops the buttons from answering.</summary>
    private void LoadThumbs<T>(IEnumerable<T> items, Func<T, string> pathOf, Action<T, System.Windows.Media.ImageSource> set, int width)
    {
        // The items are copied before the background work begins, so later changes to the source
        // do not reach it.
        var list = items.ToList();
        _ = Task.Run(async () =>
        {
            foreach (var item in list)
            {
                // Each thumbnail is made on the background thread; only setting it goes through
                // the dispatcher, and it is awaited before the next one starts.
                var image = _eye.Thumbnail(pathOf(item), width);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => set(item, image));
            }
        });
    }

    [RelayCommand]
    private void ShowMoreMoments()
    {
        // Adds MomentsAtATime more to the shown count and then rebuilds the list with the wider
        // cut.
        _momentsShown += MomentsAtATime;
        RefreshMoments();
    }

    [RelayCommand]
    private void KeepMoment(MomentItem? item)
    {
        if (item is null)
        {
            return;
        }
        // The moment's stand is worked out again from the store's choices after they are saved.
        _store.Choose(PhotoChoices.KeepAll(item.Moment).ToDictionary(x => x.Key, x => x.Value));
        item.Stand(_store.Choices());
        _sounds.Choose();
    }

    [RelayCommand]
    private void SkipMoment(MomentItem? item)
    {
        if (item is null)
        {
            return;
        }
        // Skipping writes SkipAll choices the same way keeping does, but plays no sound.
        _store.Choose(PhotoChoices.SkipAll(item.Moment).ToDictionary(x => x.Key, x => x.Value));
        item.Stand(_store.Choices());
    }
}
