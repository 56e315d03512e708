using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Domain;
using Pelnevik.Legacy.App.Services;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Discovery;
using Pelnevik.Legacy.Journey;
using Pelnevik.Legacy.Local;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private void MakeClaim()
    {
        if (ClaimType == null)
        {
            // The claim rules give the reason when they have one. The question is the fallback
            // when they return null.
            BuildSaid = Pelnevik.Domain.ClaimRules.Problem(null, ClaimText, false)
                        ?? "What kind of claim is it?";
            return;
        }

        var draft = new LegacyEdit(
            Kind: ClaimType,
            Body: ClaimText,
            Detail: AtOnce,
            Source: SourceOf(ClaimSourceTitle, ClaimSourceKind,
                ClaimSourceUrl, ClaimSourceWhere));

        // When ChangeClaims reports no change, the typed claim stays in the form to be corrected
        // or tried again.
        if (!ChangeClaims("claim", draft))
            return; // nothing changed: so the form is left as it is.

        // The form is reset to its defaults only after a change went through. The source kind goes
        // back to "article".
        ClaimType = null;
        ClaimText = "";
        ClaimSourceTitle = "";
        ClaimSourceUrl = "";
        ClaimSourceWhere = "";
        ClaimSourceKind = "article";
    }

    [RelayCommand]
    private void SupportClaim(ClaimRow? row)
    {
        if (row == null) return;
        var support = new LegacyEdit(
            Claim: row.Claim.Id,
            Gone: row.Claim.Supporting,
            // Taking support back carries no note; only lending it does.
            Body: row.Claim.Supporting ? null : row.SupportNote);
        ChangeClaims("support", support);
    }

    [RelayCommand]
    private void CiteClaim(ClaimRow? row)
    {
        if (row == null) return;
        var cite = new LegacyEdit(
            Claim: row.Claim.Id,
            Detail: AtOnce,
            Source: new LegacySourceInput(
                row.CiteKind,
                row.CiteTitle,
                string.IsNullOrWhiteSpace(row.CiteUrl) ? null : row.CiteUrl.Trim(),
                string.IsNullOrWhiteSpace(row.CiteWhere) ? null : row.CiteWhere.Trim()));
        ChangeClaims("cite", cite);
    }

    [RelayCommand]
    private void RetypeClaim(ClaimRow? row)
    {
        if (row == null) return;
        var retype = new LegacyEdit(
            Claim: row.Claim.Id,
            Kind: row.RetypeTo);
        ChangeClaims("retype", retype);
    }

    [RelayCommand]
    private void TakeBackOwnClaim(ClaimRow? row)
    {
        if (row == null) return;
        ChangeClaims("take-back-claim", new LegacyEdit(Claim: row.Claim.Id));
    }

    [RelayCommand]
    private void TakeBackOwnCitation(EvidenceCitation? citation)
    {
        if (citation == null) return;
        ChangeClaims("take-back-citation",
            new LegacyEdit(Citation: citation.Id));
    }

    [RelayCommand]
    private void TakeBackMineClaim(EvidenceMine? mine)
    {
        if (mine == null) return;
        // A claim's id goes in Id and a citation's id goes in CitationId, matching the kind of
        // take-back.
        ChangeClaims(mine.IsClaim ? "take-back-claim" : "take-back-citation",
            mine.IsClaim
                ? new LegacyEdit(Claim: mine.Id)
                : new LegacyEdit(Citation: mine.Id));
    }

    [RelayCommand]
    private void AcceptWaitingClaim(ClaimWaitingRow? row) => DecideWaitingClaim(row, true);

    [RelayCommand]
    private void DeclineWaitingClaim(ClaimWaitingRow? row) => DecideWaitingClaim(row, false);

    private void DecideWaitingClaim(ClaimWaitingRow? row, bool accept)
    {
        if (row == null) return;
        var what = accept ? "accept" : "decline";
        // A blank note becomes null, so a decision carries no empty review.
        var note = string.IsNullOrWhiteSpace(row.Note) ? null : row.Note.Trim();
        ChangeClaims(
            row.Waiting.IsClaim ? "decide-claim" : "decide-citation",
            row.Waiting.IsClaim
                ? new LegacyEdit(Kind: what, Claim: row.Waiting.Id, Body: note)
                : new LegacyEdit(Kind: what, Citation: row.Waiting.Id, Body: note));
    }
    private SyncState ClockState()
    {
        // Only waiting edits without a problem count as queued. Edits that failed with a problem
        // do not make a sync due.
        var queued = _store.Waiting().Any(w => w.Problem == null);
        // Busy when the app cannot sync yet (not started, signed out or arranging), when a
        // background sync task is still running, or when the sync semaphore is already held. A
        // count of 0 means another sync owns it.
        bool busy = !(_started && SignedIn && !IsArranging)
                    || _background is { IsCompleted: false }
                    || _syncing.CurrentCount == 0;
        return new SyncState(_lastSynced, _lastTried, _failures, queued, _inFront, busy);
    }

    /// The heartbeat: syncs whenever the clock says one is due.
    private void StartClock()
    {
        // This captures the dispatcher of the calling thread, so StartClock must run on the UI
        // thread for the BeginInvoke below to reach it.
        var ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        _clock.Tick += (_, _) =>
        {
            if (SyncClock.Due(ClockState(), DateTimeOffset.UtcNow)) SyncSoon();
        };
        _clock.Start();

        // Coming back online does not wait for a click or the next tick: sync at once when
        // something is waiting or failed, unless already busy.
        NetworkChange.NetworkAvailabilityChanged += (_, e) =>
        {
            if (!e.IsAvailable) return;
            // Network availability is raised off the UI thread. ClockState and SyncSoon run on the
            // dispatcher captured when the clock started.
            ui.BeginInvoke(() =>
            {
                var state = ClockState();
                if (!state.Busy && (state.Waiting || state.Failures > 0))
                    SyncSoon();
            });
        };
    }

    /// The window came to the front: catch up if the clock says so.
    public void CameToFront()
    {
        // This is set before reading the state, so SyncClock.Returned sees the window as in front.
        _inFront = true;
        if (SyncClock.Returned(ClockState(), DateTimeOffset.UtcNow)) SyncSoon();
    }

    public void WentBehind() => _inFront = false;

    /// The window is closing: a voice note being recorded is ended, the words typed under a photo
    /// or a moment are kept, and the clocks stop.
    public void Leaving()
    {
        LeaveVoice();
        KeepTypedCaption();
        KeepTypedMomentCaption();
        _clock.Stop();
        _revealTimer.Stop();
        _noticeTimer?.Stop();
    }
    public ObservableCollection<SuggestionItem> ThreadConnections { get; } = [];

    /// What this PC found and offered that is still open, as kept in the store.
    public ObservableCollection<SuggestionItem> Suggestions { get; } = [];

    /// Reads the open suggestions again from the store.
    private void RefreshSuggestions()
    {
        Suggestions.Clear();
        foreach (var suggestion in _store.Suggestions()) Suggestions.Add(new SuggestionItem(suggestion));
    }

    public bool HasThreadConnections => ThreadConnections.Count > 0;

    private bool CanLookForConnections() => !LookingForConnections;

    [RelayCommand(CanExecute = nameof(CanLookForConnections))]
    private async Task LookForConnectionsAsync()
    {
        if (OpenThread is not Guid threadId || Journey is not { } j) return;

        FindShared();

        if (!SignedIn)
        {
            ConnectionsSaid = "Sign in to Pelnevik on this PC first: Pelnevik looks for connections through connections.example.";
            return;
        }

        LookingForConnections = true;
        ConnectionsSaid = "Pelnevik is looking at your threads...";
        try
        {
            // PairOf yields a nullable pair. OfType drops suggestions that give no pair, so only
            // real declined pairs are passed to the finder.
            var declined = _store.Suggestions("declined")
                                 .Select(ConnectionFinder.PairOf)
                                 .OfType<(Guid From, Guid To)>();

            var progress = new Progress<string>(s => ConnectionsSaid = s);
            var found = await ConnectionFinder.FindAsync(
                _client, j, _life, threadId, declined, progress);

            // Remember what Pelnevik offered, newly, so it is not offered again.
            int fresh = found.Found.Count(c => _store.Offer(ConnectionFinder.Suggest(c, j)));

            RefreshSuggestions();
            RefreshThreadConnections();

            // The finder's own message is kept unless everything it found had been offered
            // already.
            ConnectionsSaid = found.Found.Count > 0 && fresh == 0
                ? "Pelnevik found only connections she offered before."
                : found.Said;

            // Raised only when a new connection was found.
            if (fresh > 0) _sounds.Found();
        }
        catch (PelnevikUnreachableException e)
        {
            ConnectionsSaid = e.Message;
        }
        catch (SignedOutException e)
        {
            ConnectionsSaid = e.Message;
        }
        finally
        {
            // This runs on every exit, including exceptions not caught above, so the command can
            // run again.
            LookingForConnections = false;
        }
    }

    [RelayCommand]
    private void OpenSource(SuggestionItem? item)
    {
        // Only an absolute https link is opened. A link to the host of the client's own site is
        // ignored, so no Pelnevik page opens in the browser from here.
        if (item?.Payload.SourceUrl is not { } url) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        if (uri.Scheme != Uri.UriSchemeHttps) return;
        if (_client.Site is { } site
            && string.Equals(uri.Host, site.Host, StringComparison.OrdinalIgnoreCase))
            return;

        Browser.Open(uri);
    }

    /// Refills the open thread's connections from the current suggestions.
    private void RefreshThreadConnections()
    {
        // The list is cleared first, so closing the thread leaves it empty.
        ThreadConnections.Clear();
        // Nothing to list when you have no thread open.
        if (OpenThread is { } threadId)
        {
            foreach (var item in Suggestions.Where(s =>
                         s.Suggestion.Kind == "connection"
                         && (s.Payload.From == threadId || s.Payload.To == threadId)))
                ThreadConnections.Add(item);
        }
        // HasThreadConnections is computed from the collection, so its change must be raised by
        // hand.
        OnPropertyChanged(nameof(HasThreadConnections));
    }

    /// Whether there is anything to do about contributing at all.
    public bool ContributePart => ChartJourney is { State: not "charted" };

    /// Why contributing is refused here, in the contribution model's words; null when it is not.
    public string? ContributeRefused
        => ChartJourney is { } j
           && Pelnevik.Domain.ContributionRules.Refusal(j.Title, j.ContributionModel, Lead?.Role)
              is { } problem
            ? Pelnevik.Domain.ContributionRules.Says(j.ContributionModel)
            : null;

    /// Whether the offer is to be made at all.
    public bool ContributeMay => ContributePart && ContributeRefused == null;

    /// Your acknowledged threads that are neither in this journey already nor waiting for
    /// review in it, by name.
    public System.Collections.Generic.IReadOnlyList<LegacyChoice> ContributeThreads
    {
        get
        {
            // Without a charted journey there is nothing to offer.
            if (ChartJourney is not { } j) return new System.Collections.Generic.List<LegacyChoice>();
            // Offered threads exclude ones already in the journey and ones with an open suggestion
            // for it. The list is ordered by name in the current culture.
            return _life.Threads
                .Where(t => t.Acknowledged
                            && !MyThreadsIn(j.Id).Contains(t.Id)
                            && !(_care?.Suggestions ?? System.Array.Empty<LegacyMySuggestion>()).Any(s =>
                                s.Journey == j.Id && s.Thread == t.Id && s.Status == "open"))
                .OrderBy(t => t.Name, System.StringComparer.CurrentCulture)
                .Select(t => new LegacyChoice(t.Id.ToString(), t.Name))
                .ToList();
        }
    }

    public bool ContributeHasThreads => ContributeMay && ContributeThreads.Count > 0;

    /// Contributing is open, but there is no thread left to offer.
    public bool ContributeNone => ContributeMay && ContributeThreads.Count == 0;

    public string ContributeNoneSaid => "Your threads are all part of it, or waiting for review, already; or you have none yet.";

    /// The word for giving this journey threads.
    public string ContributeLabel => Pelnevik.Domain.HelpRules.ThreadLabel(Adds);

    /// What the Add button says.
    public string ContributeGive => Pelnevik.Domain.HelpRules.ThreadGive(Adds);

    /// What the Add button is spoken as.
    public string ContributeGiveSaid => ContributeGive + ": " + ContributeLabel;

    /// Who reviews what you add, when it is not added at once.
    public string? ContributeReviewed
        => Adds ? null
             : "Its Founder or a Steward reviews it. A Contributor adds threads at once: offer to be one below.";

    /// The threads you have already added to this journey, by name.
    public System.Collections.Generic.IReadOnlyList<LegacyChoice> ContributeMine
    {
        get
        {
            if (ChartJourney is not { } j) return new System.Collections.Generic.List<LegacyChoice>();
            return MyThreadsIn(j.Id)
                .Select(id =>
                {
                    var t = _life.ThreadOn(id);
                    // A thread still listed in the journey but gone locally is shown with this
                    // text instead of a name.
                    return new LegacyChoice(id.ToString(), t?.Name ?? "A thread you have since deleted from your space.");
                })
                .ToList();
        }
    }

    public bool ContributeHasMine => ContributeMine.Count > 0;

    public string ContributeMineHeading => "Your threads in it";

    public string ContributeWithdraw => "Withdraw";

    private IReadOnlyList<Guid> MyThreadsIn(Guid journey)
        => _care?.Journeys.FirstOrDefault(c => c.Id == journey)?.MyThreads ?? System.Array.Empty<Guid>();
}
