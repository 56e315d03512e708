using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Legacy.Canvas;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Discovery;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Local;

namespace Pelnevik.Legacy.App.ViewModels;

/// <summary>
/// This screen, which is this PC's Journey beside pelnevik.world's.
///
/// It opens on what was last read from pelnevik.world, before the network is asked for
/// anything.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Reads what this PC kept, then asks pelnevik.world for the rest.</summary>
    public async Task StartAsync()
    {
        StartClock();
        // Files are read before any Apply, because Apply derives the local evidence from them.
        // Loading them later would leave the first reading without the "may relate" lines.
        _files = _store.Items();
        // The photos among them are looked at behind the screen, then sorted into moments.
        _ = LookAtPhotosAsync();

        // When nothing was kept, the screen stays empty until a sync succeeds. Nothing here asks
        // the network before this point.
        if (_store.LoadJourney() is { } keptJourney)
        {
            Apply(keptJourney.Journey,
                $"Your Journey as last synced {Ago(keptJourney.SyncedAt)}.");
        }

        if (_store.LoadCare() is { } care)
        {
            ShowCare(care.Care);
        }

        if (_store.LoadLife() is { } life)
        {
            KeepLife(life.Life, life.Lanterns);
        }

        LanternLog = _store.LoadLanternLog();

        // The kept bases, each rebased over what is still waiting in the Outbox.
        _chartsSynced = _store.LoadCharts();
        // Each waiting change is passed with its CreatedAt time, so the kept base is replayed in
        // the order changes were made. Entries with a Problem are left out; they were refused and
        // must not show as if they would still arrive.
        Charts = _chartsSynced is { } chartsKept
            ? LocalCharts.Rebase(
                chartsKept,
                LanternLog,
                _store.Waiting().Where(w => w.Problem == null).Select(w => (w.Change, w.CreatedAt)),
                MyName,
                false)
                .Item1
            : null;

        _sharedSynced = _store.LoadShared();
        // Shared and settings are rebuilt over the same problem-free waiting changes as the
        // charts. Each call reads the Outbox afresh, so all three see what is waiting at that
        // moment.
        Shared = _sharedSynced is { } sharedKept
            ? LocalShared.Rebase(
                sharedKept,
                _store.Waiting().Where(w => w.Problem == null).Select(w => (w.Change, w.CreatedAt)))
            : null;

        KeepSettings(
            _store.LoadSettings(),
            _store.Waiting().Where(w => w.Problem == null).Select(w => (w.Change, w.CreatedAt)));

        RefreshSuggestions();

        // Without a kept token the screen stays on what this PC holds and signs in from scratch;
        // no sync is tried.
        var token = _vault.Token;

        if (token is null)
        {
            SignedIn = false;
            return;
        }

        _client.Token = token;
        SignedIn = true;

        await RefreshAsync();
    }

    /// <summary>This PC, reporting to pelnevik.world as soon as it is asked to.</summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            // The number of waiting changes that reached pelnevik.world picks the status wording:
            // 0 gives the sync time, 1 the singular, more the count.
            var (sync, accepted, waiting, detailsFailed) = await SyncNowAsync();
            Offline = false;

            var journey = sync.Journey;

            var said = waiting switch
            {
                0 => $"Your Journey, synced with pelnevik.world at {DateTime.Now:h:mm tt}.",
                1 => "A change made on this PC reached pelnevik.world.",
                _ => $"{waiting} changes made on this PC reached pelnevik.world.",
            };

            Apply(journey, said);
            ShowCare(sync.Care);
            ShowLife();
        }
        catch (PelnevikUnreachableException away)
        {
            // When pelnevik.world cannot be reached, the current Journey stays as it is and only
            // the status changes. The kept copy is read just for its SyncedAt time; without one,
            // the message from the exception is shown.
            Offline = true;

            var kept = _store.LoadJourney();

            Status = kept is null
                ? away.Message
                : $"Offline. This is your Journey as of {Ago(kept.Value.SyncedAt)}."
                  + " What you record is kept here and goes to pelnevik.world at the next sync.";
        }
        catch (SignedOutException away)
        {
            // A SignedOutException drops the token and everything kept under the account, as an
            // explicit sign-out does.
            SignOutHere(away.Message);
        }
        finally
        {
            // This runs on success, offline and sign-out alike, so the waiting link opens
            // whichever way the sync ended.
            _started = true;
            OpenWaitingLink();
        }
    }

    // ---- Applying -------------------------------------------------------

    private void Apply(LegacyJourney journey, string said)
    {
        Journey = journey;
        // Sky is laid out before anything reads it. The selection check below, the chart update
        // and Lit all depend on the new layout.
        Sky = Constellation.Layout(journey);
        ShowKnotOf(journey);

        UpdateChart();
        FrameChanged();

        // What this PC already holds about what is in the Journey. Derived, and local
        // only: pelnevik.world has none of it.
        _local = LocalEvidence.For(journey, _files);

        Status = said;

        if (Selected is { } id)
        {
            // A selection survives if it is still a star or an Expedition in the new journey.
            // Otherwise it is cleared so nothing points at an id that is gone.
            if (Sky.Find(id) is null && journey.Expeditions.All(e => e.Id != id))
            {
                ClearSelection();
            }
            else
            {
                Lit = Constellation.Lit(Sky, journey, id);
                // RevealChanged updates the reading in place rather than restarting it, so a sync
                // does not replay lines the reader has already seen.
                RevealChanged(id);
            }
        }

        if (Panel == Panel.Select)
        {
            RebuildChoices();
        }

        RefreshRecords();

        if (OpenThread is { } open)
        {
            RefreshThreadFiles(open);
        }
    }

    /// <summary>A time on pelnevik.world's clock, said the way this product says one.</summary>
    public static string Ago(DateTimeOffset at)
    {
        var local = at.ToLocalTime();
        // Days are counted between calendar dates, not 24-hour spans. For example, 23:50 yesterday
        // seen at 00:10 today counts as 1, "yesterday". Days 2 to 6 give the weekday name, and 7
        // or more give the full date.
        var days = (DateTime.Today - local.Date).Days;

        return days switch
        {
            0 => $"today at {local:h:mm tt}",
            1 => $"yesterday at {local:h:mm tt}",
            < 7 => $"on {local:dddd} at {local:h:mm tt}",
            _ => $"on {local:d MMMM yyyy}",
        };
    }

    // ---- Signing in -----------------------------------------------------

    public bool AskingEmail => SignInStep == SignInStep.Email;
    public bool AskingCode => SignInStep == SignInStep.Code;
    public bool AskingTwoStep => SignInStep == SignInStep.TwoStep;
    /// <summary>The sign-in form shows while this PC is signed out.</summary>
    public bool SignedOut => !SignedIn;

    /// <summary>Who this PC is talking to, so a development build says so plainly.</summary>
    public string SiteName => _client.Site?.Host is { } host and not "localhost"
        ? host
        : $"{_client.Site} (this PC)";

    [RelayCommand]
    private async Task SendCodeAsync()
    {
        if (string.IsNullOrWhiteSpace(SignInEmail))
        {
            SignInMessage = "Enter the email address you use for Pelnevik.";

            return;
        }

        SigningIn = true;

        try
        {
            var answer = await _client.SendCodeAsync(SignInEmail.Trim());

            SignInMessage = answer.Said;
            DevCode = answer.DevCode;

            if (answer.Sent)
            {
                SignInCode = "";
                SignInStep = SignInStep.Code;
            }
        }
        catch (PelnevikUnreachableException away)
        {
            SignInMessage = away.Message;
        }
        finally
        {
            SigningIn = false;
        }
    }

    [RelayCommand]
    private async Task VerifyAsync()
    {
        // Every character that is not a letter or digit is stripped, so "123 456" and "123-456"
        // both send "123456". A null code counts as empty.
        var code = new string((SignInCode ?? "").Where(char.IsLetterOrDigit).ToArray());

        if (code.Length == 0)
        {
            SignInMessage = "Enter the code.";

            return;
        }

        SigningIn = true;

        try
        {
            // The two-step call is used only while a pending sign-in is held. Otherwise the email
            // and code are sent as a first step, with the machine name.
            var answer = SignInStep == SignInStep.TwoStep && _pending is not null
                ? await _client.TwoStepAsync(_pending, code)
                : await _client.SignInAsync(SignInEmail.Trim(), code, Environment.MachineName);

            SignInMessage = answer.Said;

            if (answer.Ok && answer.Token is { } token)
            {
                // The token is kept in the vault before the refresh below, so a sign-in survives
                // even if that refresh fails.
                _vault.Token = token;
                _vault.Email = answer.Email ?? SignInEmail.Trim();
                _client.Token = token;

                DisplayName = answer.Name ?? "";
                SignInCode = "";
                DevCode = null;
                _pending = null;
                SignInStep = SignInStep.Email;
                SignedIn = true;

                await RefreshAsync();

                // A Journey with nothing in it opens on making one.
                if (Journey is { Expeditions: { Count: 0 } })
                {
                    Panel = Panel.Create;
                }
            }
            else if (answer.NeedsTwoStep && answer.Pending is { } pending)
            {
                _pending = pending;
                SignInCode = "";
                DevCode = null;
                SignInStep = SignInStep.TwoStep;
            }
            else if (SignInStep == SignInStep.TwoStep && !answer.NeedsTwoStep)
            {
                // Start the sign-in over.
                _pending = null;
                SignInStep = SignInStep.Email;
            }
        }
        catch (PelnevikUnreachableException away)
        {
            SignInMessage = away.Message;
        }
        finally
        {
            SigningIn = false;
        }
    }

    [RelayCommand]
    private void StartOver()
    {
        _pending = null;
        SignInCode = "";
        DevCode = null;
        SignInMessage = "";
        SignInStep = SignInStep.Email;
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        // The local sign-out below runs only after the service call returns. If that call throws,
        // this PC stays signed in.
        await _client.SignOutAsync();
        SignOutHere("This PC is signed out. Your sources and what was read from them stay on this PC.");
    }

    /// <summary>Drops this PC's Vault, this screen's picture of one Journey, and this PC's stored copy of one.</summary>
    private void SignOutHere(string said)
    {
        _vault.Token = null;
        _client.Token = null;

        // What was kept under one account belongs to that account, not to the PC, so it
        // is forgotten here. Sources and what was read from them stay.
        _store.ForgetJourney();
        ForgetLife();

        Journey = null;
        Sky = null;
        Knot = null;
        IsArranged = false;
        ClearSelection();
        _care = null;
        ExpeditionsPage = null;
        ShowNotices([]);
        DisplayName = "";

        Panel = Panel.None;
        Status = "";
        SignInMessage = said;
        SignInStep = SignInStep.Email;
        SignedIn = false;
    }

    // ---- Choosing what is in front of this Expedition -------------------

    [RelayCommand]
    private void ChooseStar(Guid? id)
    {
        if (id is null)
        {
            ClearSelection();

            return;
        }

        Focus(id.Value);
    }

    private void Focus(Guid id)
    {
        if (Journey is null || Sky is null)
        {
            return;
        }

        // Choosing a star hides the Expeditions list so the chosen star can be seen.
        if (ShowExpeditions)
        {
            ShowExpeditions = false;
        }

        Selected = id;
        Lit = Constellation.Lit(Sky, Journey, id);

        _sounds.Choose();

        StartReveal(id);
        RefreshRecords();

        // Threads open their page and people or places open their holder. Each closes the other
        // kind, so at most one is open. Ids found in neither close both.
        if (Journey.Threads.Any(t => t.Id == id) || _life.Threads.Any(t => t.Id == id))
        {
            CloseHolder();
            OpenThreadPage(id);

            return;
        }

        if (Journey.People.Any(p => p.Id == id)
            || Journey.Places.Any(p => p.Id == id)
            || _life.People.Any(p => p.Id == id)
            || _life.Places.Any(p => p.Id == id))
        {
            CloseThread();
            OpenHolder(id);

            return;
        }

        CloseThread();
        CloseHolder();
    }

    /// <summary>Lets go of the chosen star and whatever was opened for it.</summary>
    [RelayCommand]
    private void ClearSelection()
    {
        Selected = null;
        Lit = null;

        _revealTimer.Stop();
        Reveal.Clear();

        RefreshRecords();
        CloseThread();
        CloseHolder();
        LetGoJourney();
    }

    /// <summary>The sentences drawn so far, in the order they were read.</summary>
    public ObservableCollection<RevealLine> Reveal { get; } = [];

    /// <summary>
    /// Starts the star's reading again from the beginning.
    /// </summary>
    private void StartReveal(Guid id)
    {
        _revealTimer.Stop();
        Reveal.Clear();

        _toReveal.Clear();

        foreach (var line in RevealFor(id))
        {
            _toReveal.Enqueue(line);
        }

        // When the system turns client-area animation off, the plainer step interval is used
        // instead.
        _revealTimer.Interval = SystemParameters.ClientAreaAnimation ? RevealStep : RevealStepPlain;

        // The first line is drawn at once instead of after one tick. The timer starts only if
        // lines remain, so a single-line reading never starts it.
        RevealNext();

        if (_toReveal.Count > 0)
        {
            _revealTimer.Start();
        }
    }

    /// <summary>
    /// Brings a finished reading up to date with the journey without starting it over:
    /// each line that changed is replaced in its place, new ones are added and extra
    /// ones dropped. Left alone while the reading is still being drawn.
    /// </summary>
    private void RevealChanged(Guid id)
    {
        // While the timer runs, the queue still holds the older lines. Changing Reveal now would
        // mix the two readings, so the update waits.
        if (_revealTimer.IsEnabled)
        {
            return;
        }

        var drawn = RevealFor(id).ToList();

        // Lines are replaced only where they differ, so unchanged lines keep their place in the
        // collection and are not redrawn.
        for (var i = 0; i < drawn.Count; i++)
        {
            if (i >= Reveal.Count)
            {
                Reveal.Add(drawn[i]);
            }
            else if (Reveal[i] != drawn[i])
            {
                Reveal[i] = drawn[i];
            }
        }

        while (Reveal.Count > drawn.Count)
        {
            Reveal.RemoveAt(Reveal.Count - 1);
        }
    }

    private void RevealNext()
    {
        if (_toReveal.TryDequeue(out var line))
        {
            Reveal.Add(line);
        }

        // The timer also stops when the queue empties during the same tick as the last dequeue, so
        // no empty tick follows.
        if (_toReveal.Count == 0)
        {
            _revealTimer.Stop();
        }
    }

    /// <summary>What is read out about one thing, in the order it is read.</summary>
    private IEnumerable<RevealLine> RevealFor(Guid id)
    {
        if (Journey is not null && Sky is not null)
        {
            if (Journey.Expeditions.FirstOrDefault(e => e.Id == id) is { } expedition)
            {
                yield return new RevealLine(expedition.Title, "title");

                if (expedition.Purpose is { Length: > 0 } purpose)
                {
                    yield return new RevealLine(purpose, "line");
                }

                yield return new RevealLine(
                    $"{expedition.State} in {WorldName(expedition.World)}",
                    "line");

                // Threads that are not in the Sky have no name and are left out, so the count can
                // be lower than expedition.Threads.
                var holds = expedition.Threads.Select(t => Sky.Find(t)?.Name).OfType<string>().ToList();

                yield return new RevealLine(
                    holds.Count == 0 ? "No threads in it yet" : $"Holds {Words.List(holds)}",
                    "line");

                var kept = Journey.Records.Count(r => r.ExpeditionId == id);

                yield return new RevealLine(
                    kept switch { 0 => "Nothing recorded yet", 1 => "1 record kept", _ => $"{kept} records kept" },
                    "found");
            }
            else
            {
                if (Sky.Find(id) is not { } star)
                {
                    yield break;
                }

                yield return new RevealLine(star.Name, "title");

                if (star.Detail is { Length: > 0 } detail)
                {
                    yield return new RevealLine(detail, "line");
                }

                // A place is said in prose only when both latitude and longitude are set.
                if (star.Kind == "place"
                    && Journey.Places.FirstOrDefault(p => p.Id == id) is
                    {
                        Latitude: { } latitude,
                        Longitude: { } longitude,
                    } place)
                {
                    // Where the place is, said in prose.
                    yield return new RevealLine(
                        LegacyPlaces.Said(
                            latitude, longitude, place.Precision, place.PlacedBy),
                        "line");
                }

                if (star.Kind == "thread" && Journey.Threads.FirstOrDefault(t => t.Id == id) is { } thread)
                {
                    if (thread.FromYear is { } from)
                    {
                        // A single year is shown when ToYear is missing or equals FromYear. For
                        // example, 1990 to 1990 reads "1990".
                        yield return new RevealLine(
                            thread.ToYear is { } to && to != from ? $"{from} to {to}" : $"{from}",
                            "line");
                    }

                    if (thread.Worlds.Count > 0)
                    {
                        yield return new RevealLine(
                            $"In {Words.List(thread.Worlds.Select(WorldName).ToList())}",
                            "line");
                    }
                }

                var linked = Sky.Lines
                    .Where(l => l.From == id || l.To == id)
                    .Select(l => l.From == id ? l.To : l.From)
                    .Select(Sky.Find)
                    .OfType<Star>()
                    .ToList();

                // At most four links are named; the rest are counted. For example, 6 links give
                // four lines and then "And 2 more".
                foreach (var link in linked.Take(4))
                {
                    yield return new RevealLine(link.Kind == "thread" ? $"Part of {link.Name}" : $"Related to {link.Name}", "line");
                }

                if (linked.Count > 4)
                {
                    yield return new RevealLine($"And {linked.Count - 4} more", "line");
                }

                // The star itself and its linked stars together decide which Expeditions hold it.
                // At most three are named.
                var reach = linked.Select(s => s.Id).Append(id).ToHashSet();

                foreach (var holder in Journey.Expeditions.Where(e => e.Threads.Any(reach.Contains)).Take(3))
                {
                    yield return new RevealLine($"In the Expedition {holder.Title}", "found");
                }

                // What this PC already holds about this one, said last. pelnevik.world has
                // no copy of it.
                if (_local.TryGetValue(id, out var files))
                {
                    yield return new RevealLine(
                        files.Count == 1
                            ? $"A file on this PC may relate: {files[0].Name}"
                            : $"{files.Count} files on this PC may relate, such as {files[0].Name}",
                        "local");
                }
            }
        }
    }

    /// <summary>A world's name whether or not a journey is loaded to name it from.</summary>
    private string WorldName(string key) => Journey?.Worlds.FirstOrDefault(w => w.Key == key)?.Name ?? key;

    // ---- The care this PC holds ----------------------------------------------

    /// <summary>Every Expedition in this PC's care, as the chart draws them.</summary>
    public IReadOnlyList<LegacyCareExpedition>? CareJourneys => ExpeditionsPage?.Expeditions;

    /// <summary>Whether there are any, rather than asking the page each time.</summary>
    public bool HasCareJourneys => ExpeditionsPage?.Expeditions is { Count: > 0 };

    /// <summary>Whether there are none; not said while there is no page at all.</summary>
    public bool NoCareJourneys => ExpeditionsPage?.Expeditions is { Count: 0 };

    /// <summary>The note the page carries, if any.</summary>
    public string? KeptNote => ExpeditionsPage?.KeptNote;

    /// <summary>What was set aside from the chart, beside what was drawn — said where it is needed.</summary>
    public string? MoreSaid =>
        ExpeditionsPage is not { More: > 0 } page
            ? null
            : $"{page.More} more in your care are not drawn here yet.";

    // ---- The journey in focus ------------------------------------------------

    /// <summary>Which journey is open, if any.</summary>
    public Guid? FocusedJourneyId => FocusedJourney?.Id;

    /// <summary>Whether a journey has its place in front of it.</summary>
    public bool HasJourneyFocused => FocusedJourney is not null;

    /// <summary>Who keeps it and in which world.</summary>
    public string JourneyKicker =>
        FocusedJourney is not { } journey
            ? ""
            : $"{CareWord(journey.Care)} · {journey.WorldName}";

    /// <summary>Worlds other than the one the journey is in.</summary>
    public string? JourneyReaches =>
        FocusedJourney is { Reaches: { Count: > 0 } reaches } journey
            ? "Also reaches " + string.Join(", ", reaches)
            : null;

    /// <summary>Why what was written down does not all appear, where there is anything to say.</summary>
    public string? JourneyNotSeen =>
        FocusedJourney is { Sees: false }
            ? KeptNote
            : null;

    /// <summary>Each of its threads, one to a line.</summary>
    public string? JourneyThreads =>
        FocusedJourney?.Stars.Where(s => s.Kind == "thread").Select(s => s.Label).ToList() is { Count: > 0 } threads
            ? string.Join("\n", threads)
            : null;

    /// <summary>What the journey in focus holds, one row each.</summary>
    public ObservableCollection<JourneyHold> JourneyHolds { get; } = [];

}
