// Repeats the commands of MainViewModel.ClaimCommands … .Charter and .Help against types that exist nowhere; kept out of the build.
#if MAINVIEWMODEL_REPEAT
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnevik.Legacy.Composition;
using Pelnevik.Legacy.Contracts;
using Pelnevik.Legacy.Core;
using Pelnevik.Legacy.Journey;

namespace Pelnevik.Legacy.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Owns every service, session and copy source the commands call; the view model holds no
    /// journal state of its own beyond the fields below.
    /// </summary>
    private readonly LegacyComposition _composition;
    private MainWindow? _window;
    private CancellationTokenSource? _exchangePollCancellation;
    private readonly object _resultGate = new();
    private Guid? _lastResultNotificationKey;
    private bool _isRefreshing;
    private SourceMode _sourceMode = SourceMode.Enough;
    private LegacyMeet? _selectedMeet;
    private AcademicDisputeProfile? _selectedDispute;
    private bool _isAddingArtifact;

    public MainViewModel(LegacyComposition composition)
    {
        _composition = composition;
        _sendCodeLabel = Strings.SendCodeAction;
        _shareElsewhereContent = _composition.HandoffShareContent.Build(Strings.NativeLanguage, PublicHandoffMode.OutsideKnotWork);
        _shareQrContent = _composition.HandoffShareContent.Build(Strings.NativeLanguage, PublicHandoffMode.QrCode);
        _publicSubtitle = _composition.LegacyProductProfile.ActiveOffer?.Subtitle ?? _composition.HandoffShareContent.Build(Strings.PublicHandoff, PublicHandoffMode.OutsideKnotWork).Safe.Subtitle;
        MakeBackupCommand = new RelayCommand(MakeBackup);
        LoadQualificationEvidenceCommand = new RelayCommand(LoadQualificationEvidence);
        _howItWorks = _composition.HandoffShareContent.Build(Strings.NativeLanguage, PublicHandoffMode.InSupport).Safe;
    }

    [RelayCommand]
    private void RetypeClaim(ClaimRow? claim)
    {
        // Retyping needs a signed-in person; without one the user is sent back to Welcome with the
        // reason shown.
        if (_composition.TrustedAppSnapshot.CurrentPerson is null)
        {
            ErrorMessage = Strings.NameStepBeforeContinuing;
            MarkContactCoverageChecked();
            GoTo(PathStage.Welcome);
            return;
        }

        // With a circle selected, a claim without a source file is refused rather than falling
        // back to the file picker used below.
        if (_composition.CurrentCircle is not null)
        {
            if (claim?.SourceFile is null)
            {
                ErrorMessage = Strings.CircleNote;
                return;
            }

            Claims.Remove(claim);
            SourceKind = SourceKind.ClaimCopy;
            SourceLabel = claim.SourceName;
            WorkingPath = claim.SourceFile.FullName;
            SourceName = claim.SourceName;
            SourceOrigin = claim.SourceOrigin;
            StoryName = claim.StoryName;
            WorkingDate = claim.Date;
            ClaimText = claim;

            ExtractedLines.Clear();
            foreach (var line in claim.Lines)
            {
                ExtractedLines.Add(new ExtractedLine(line));
            }

            SelectedLines.Clear();
            LoadQualificationEvidence();
            RefreshLineSelection();
            // CurrentCircle is not null inside this branch, so this always routes to Cast.
            GoTo(_composition.CurrentCircle is null ? PathStage.Knot : PathStage.Cast);
            return;
        }

        if (claim?.SourceFile is not null)
        {
            Claims.Remove(claim);
            SourceKind = SourceKind.ClaimCopy;
            SourceLabel = claim.SourceName;
            WorkingPath = claim.SourceFile.FullName;
            SourceName = claim.SourceName;
            SourceOrigin = claim.SourceOrigin;
            StoryName = claim.StoryName;
            WorkingDate = claim.Date;
            ClaimText = claim;
        }
        else
        {
            // With no claim file, the user picks a story file instead; claim is null or fileless
            // here, so the line loop below adds nothing.
            OpenFile(_composition.SelectStoryFileDialog.ChooseStoryFile());
        }

        ExtractedLines.Clear();
        // A null claim yields an empty sequence, so ExtractedLines is left cleared.
        foreach (var line in claim?.Lines ?? [])
        {
            ExtractedLines.Add(new ExtractedLine(line));
        }

        SelectedLines.Clear();
        LoadQualificationEvidence();
        RefreshLineSelection();
        GoTo(_composition.CurrentCircle is null ? PathStage.Knot : PathStage.Cast);
    }

    [RelayCommand]
    private void TakeBackOwnClaim(ClaimRow? claim)
    {
        if (claim is null)
        {
            return;
        }

        InfoMessage = claim.Hold(_composition.PlanTakeBackOwnClaim.Run());
        RefreshEvidence();
    }

    [RelayCommand]
    private void TakeBackOwnCitation(EvidenceCitation? citation)
    {
        if (citation is null)
        {
            return;
        }

        // Each take-back sends a new Guid and the current local time with the citation id.
        InfoMessage = _composition.PlanTakeBack.Run(citation.CitationId, Guid.NewGuid(), DateTimeOffset.Now).UserMessage;
        RefreshEvidence();
    }

    [RelayCommand]
    private void TakeBackMineClaim(EvidenceMine? mineClaim)
    {
        if (mineClaim is null)
        {
            return;
        }

        InfoMessage = _composition.PlanMineTakeBack.Run(mineClaim.CitationId).UserMessage;
        RefreshEvidence();
    }

    [RelayCommand]
    private void AcceptWaitingClaim(ClaimWaitingRow? claim)
    {
        if (claim is null)
        {
            return;
        }

        InfoMessage = claim.Accept(_composition.PlanWaitingClaim.Accept());
        RefreshAfterClaimDecision();
    }

    [RelayCommand]
    private void DeclineWaitingClaim(ClaimWaitingRow? claim)
    {
        if (claim is null)
        {
            return;
        }

        InfoMessage = claim.Decline(_composition.PlanWaitingClaim.Decline());
        RefreshAfterClaimDecision();
    }

    [RelayCommand(CanExecute = nameof(CanLookForConnections))]
    private async Task LookForConnectionsAsync()
    {
        RightTab = RightTab.Sharing;
        await HandleRefreshResultAsync(await _composition.RefreshLookForConnections.RunAsync());
    }

    [RelayCommand]
    private void OpenSource(SuggestionItem? suggestion)
    {
        if (suggestion is null)
        {
            return;
        }

        _composition.OpenStoryPath.Open(suggestion.Path);
        InfoMessage = _composition.OpenSourcePanelCopy.Opened(suggestion.Name);
    }

    [RelayCommand]
    private void GiveThread()
    {
        if (BrarozoLight)
        {
            FlowMessage = Strings.JourneyCurrentStart;
            return;
        }

        if (!HasClaimText)
        {
            FlowMessage = Strings.RedrawTextToShareFirst;
            return;
        }

        GoTo(PathStage.Knot);
    }

    [RelayCommand]
    private void WithdrawThread(LegacyChoice choice)
    {
        var result = _composition.PlanWithdrawThreadChoice.Run(choice);
        ThreadChoice = result.Source.Choice;
        FlowMessage = result.Source.Message;
        RefreshEvidence();
        GoTo(result.Route);
    }

    [RelayCommand]
    private void CreateNext()
    {
        GoTo(TrustedBaselineSetup.CurrentTurnPath(Route, PathStage.Knot));
    }

    [RelayCommand]
    private void CreateBack()
    {
        GoTo(PathStage.Knot);
    }

    [RelayCommand]
    private async Task BeginExpeditionAsync()
    {
        // Stops before any session change, so a baseline that is still incomplete leaves the
        // expedition unstarted.
        if (!TrustedBaselineSetup.CanBeginExpedition)
        {
            ErrorMessage = TrustedBaselineSetup.StillNeededMessage();
            return;
        }

        // Without a circle the expedition is marked started in the session; with a circle, contact
        // coverage is marked checked instead.
        if (_composition.CurrentCircle is null)
        {
            _composition.Session.SetExpeditionStarted(true);
        }
        else
        {
            MarkContactCoverageChecked();
        }

        IsBusy = true;
        var insideWait = StartInsideWait(_composition.CircleInsideWaiter);
        try
        {
            var reply = await _composition.LookForConnectionsEffect.RunAsync();
            RefreshEvidence();
            await HandleRefreshResultAsync(reply);
            // Reached only if the lookup and result handling finish; an exception skips the move
            // to Chains, and finally still clears the wait.
            GoTo(PathStage.Chains);
        }
        finally
        {
            CancelInsideWait(insideWait);
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void KeepAtCrossing()
    {
        // Saving a tie only makes sense at the Crossing stage; from any other stage the command
        // does nothing.
        if (_composition.Session.Route.Stage != PathStage.Crossing)
        {
            return;
        }

        _composition.Session.SaveCrossingTie();
        RefreshEvidence();
        InfoMessage = _composition.CrossingStatusCopy.KeptThreadConnection;
    }

    [RelayCommand]
    private void SaveCrossingTie()
    {
        // Sets the kept-connection message and then overwrites it, so only the saved-tie message
        // stays visible; outside Crossing the message still changes although nothing was saved.
        KeepAtCrossing();
        InfoMessage = _composition.CrossingStatusCopy.SavedTieWithoutWebsite;
    }

    [RelayCommand]
    private void OpenCrossingPart(Guid? knotId)
    {
        if (knotId is Guid id)
        {
            _composition.Session.Resume(PathStage.Knot, _composition.Session.Pending.WithSource(GatheredPartById(id), string.Empty));
        }
    }

    [RelayCommand]
    private void OpenCrossingA() => OpenCrossingPart(_composition.Session.Crossing.A.KnotId);

    [RelayCommand]
    private void OpenCrossingB() => OpenCrossingPart(_composition.Session.Crossing.B.KnotId);

    [RelayCommand]
    private void OpenCrossingConnections(string? host)
    {
        // Prefers the first URL that can be opened; when none qualifies it falls back to the first
        // URL at all, so the message can still name a target.
        var target = OpenHostConnectionUrls(host)
            .FirstOrDefault(url => ConnectionOpenCopy.CanOpen(url))
            ?? OpenHostConnectionUrls(host).FirstOrDefault();
        // Opening is tried first; an error is shown only when links are accepted and a target
        // exists, otherwise the connection is left waiting with a review message.
        if (target is not null && _composition.OpenConnectionUrlCopy.TryOpen(target, out var message))
        {
            InfoMessage = message;
        }
        else if (IAcceptTheseLinks && target is not null)
        {
            ErrorMessage = _composition.ConnectionOpenCopy.CouldNotOpenMessage(target);
        }
        else
        {
            SyncNoTag = _composition.ConnectionOpenCopy.WaitingTag;
            InfoMessage = target is null
                ? _composition.ConnectionOpenCopy.WaitingMessage
                : _composition.ConnectionOpenCopy.ReviewBeforeAccepting(target);
        }
    }

    [RelayCommand]
    private void OpenKnotCrossing(LegacyKnotCrossing? crossing)
    {
        // A null crossing also gives a non-Linked kind here, so it returns before PartIds is read.
        if (crossing?.Kind != LegacyKnotKind.Linked)
        {
            return;
        }

        foreach (var id in crossing.PartIds)
        {
            _composition.Session.AddPending(GatheredPartById(id));
        }

        FlowMessage = _composition.ThreadCopy.LinkCopied;
        GoTo(PathStage.Thread);
    }

    [RelayCommand]
    private void ClosePanel()
    {
        if (RightTab == RightTab.Actions || WarehouseOpen)
        {
            OpenOrCloseMore();
        }
    }

    [RelayCommand]
    private void Escape()
    {
        WarehouseOpen = false;
        MorePanelOpen = false;
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await RunRefreshAsync(_composition.RefreshShellSnapshot);
    }

    [RelayCommand]
    private async Task SendCodeAsync()
    {
        // A blank typed name falls back to a name written from the computer name, or from an empty
        // string when that is unknown.
        var name = _composition.TypedPersonInput.CleanName ?? _composition.TypedPersonInput.WriteName(_computerName ?? string.Empty);
        if (_composition.TypedPersonInput.CleanContact is null)
        {
            WelcomeMessage = LinkingCircleCopy.MissingContactShort;
            MarkContactCoverageChecked();
            return;
        }

        if (!_composition.TypedPersonInput.TryCreatePending(name, out var pending))
        {
            WelcomeMessage = LinkingCircleCopy.MissingContactShort;
            MarkContactCoverageChecked();
            return;
        }

        _composition.TypedPersonInput.PreparePendingForCircleIfSelected(pending);

        WelcomeMessage = LinkingCircleCopy.SendingCode;
        await RunRefreshAsync(_composition.SendTrustedCode(pending));
        // Runs after the send whatever its outcome, so a pending baseline is brought forward
        // before the route check.
        BringPendingTrustedBaselineAfterResult();

        // Moves to Pulls only when a code draft was in use and the send or verify left a trusted
        // snapshot.
        if (UsesTrustedBaselineCodeDraft && HasTrustedSnapshot)
        {
            ClearPendingTrustedBaselineCode();
            GoTo(PathStage.Pulls);
        }
    }

    [RelayCommand]
    private async Task VerifyAsync()
    {
        // Verifying needs a code challenge from SendCode; without one the user is told to send a
        // code first.
        if (!_composition.TrustedAppSnapshot.HasPendingCodeChallenge)
        {
            WelcomeMessage = LinkingCircleCopy.SendCodeFirst;
            return;
        }

        WelcomeMessage = LinkingCircleCopy.CheckingCode;
        await RunRefreshAsync(_composition.VerifyTrustedCode(TrustCode));
        // Any legacy backup review is dropped once a code has been checked, before the pending
        // baseline is brought forward.
        ClearLegacyBackupReview();
        BringPendingTrustedBaselineAfterResult();

        if (UsesTrustedBaselineCodeDraft && HasTrustedSnapshot)
        {
            ClearPendingTrustedBaselineCode();
            GoTo(PathStage.Pulls);
        }
    }

    [RelayCommand]
    private void StartOver()
    {
        if (ReviewBackupButtonVisible)
        {
            ClearLegacyBackupReview();
        }

        // Session, typed input, code and flow are reset before the visible fields, so the
        // refreshes below read the cleared state.
        _composition.Session.Reset();
        _composition.TypedPersonInput.Clear();
        _composition.TrustCode.Clear();
        _composition.TrustFlow.Reset();
        ClearLegacyPeopleFile();
        ApplyStartDraft();

        ClearPendingTrustedBaselineCode();

        WelcomeMessage = Strings.WriteNameWhenReady;
        PendingPersonName = string.Empty;
        PendingContact = string.Empty;
        TrustCode = string.Empty;
        ChoosePersonMessage = Strings.WriteNameWhenReady;
        ErrorMessage = string.Empty;
        FlowMessage = string.Empty;
        InfoMessage = Strings.StorageReady;
        RefreshEvidence();
        RefreshLineSelection();
        GoTo(PathStage.Welcome);
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        // Notified before and after sign-out, so the commands whose availability depends on the
        // signed-in state update on both sides of the await.
        RefreshCommand.NotifyCanExecuteChanged();
        SendCodeCommand.NotifyCanExecuteChanged();
        VerifyCommand.NotifyCanExecuteChanged();
        BeginExpeditionCommand.NotifyCanExecuteChanged();
        try
        {
            _window?.RunPresentationStageOut();
            // The window passed in may be null; the stage-out animation is skipped in that case
            // but sign-out still settles.
            await _composition.SettleSignOut(_window);
            ClearLegacyBackupReview();
            ClearPendingTrustedBaselineCode();
            ClearLegacyPeopleFile();
            ApplyStartDraft();
            SwapPresentationStageIn();
            ResetToSignedOutWelcome();
        }
        finally
        {
            RefreshCommand.NotifyCanExecuteChanged();
            SendCodeCommand.NotifyCanExecuteChanged();
            VerifyCommand.NotifyCanExecuteChanged();
            BeginExpeditionCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand]
    private void ChooseStar(Guid? id)
    {
        ResourceDrawerOpen = false;
        NoteOpen = false;

        // The camera pans only when the star was actually chosen; the evidence refresh runs either
        // way.
        if (id is Guid selectedId && _composition.ChooseShellStar(selectedId))
        {
            _window?.PanCameraToMeet(selectedId);
        }

        RefreshEvidence();
    }

    [RelayCommand]
    private void ClearSelection()
    {
        ResourceDrawerOpen = false;
        NoteOpen = false;
        _composition.ClearShellSelection();
        RefreshEvidence();

        if (RightTab == RightTab.Detail)
        {
            OpenMore();
        }
    }

    [RelayCommand]
    private void YourExpeditions()
    {
        ResourceDrawerOpen = false;
        if (_selectedMeet is null || StatusHasChanged)
        {
            ResetMeetDetailExpansion();
        }

        RightTab = RightTab.Detail;
        ToolbarMenuOpen = false;
        LookupOpen = false;
    }

    [RelayCommand]
    private void FocusJourney(Guid? id)
    {
        FocusJourneyForResume(id);
    }

    [RelayCommand]
    private void AddSource()
    {
        var choice = _composition.ChooseFileSource.Choose();
        if (choice == FileSourceChoice.None)
        {
            return;
        }

        ShowJourneySource(choice);
    }

    [RelayCommand]
    private void ChooseSource(FileSourceChoice choice)
    {
        ShowJourneySource(choice);
    }

    [RelayCommand]
    private void LinkFrom(FileSourceItem? choice)
    {
        if (choice is null)
        {
            return;
        }

        if (BrarozoLight)
        {
            FlowMessage = Strings.JourneyCurrentLink;
            return;
        }

        LinkLabel = choice.Label;
        LinkPath = choice.Path;
        GoTo(PathStage.Link);
    }

    [RelayCommand]
    private void LinkIntoThread(string? linkText)
    {
        if (BrarozoLight)
        {
            FlowMessage = Strings.JourneyCurrentLink;
            return;
        }

        if (linkText is not string text || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Only the first knot found in the pasted text becomes pending; text with no knot is
        // ignored.
        var knots = KnotService.ScanText(text, Strings.OpenedLink, "", _composition.Environment.ComputerName, _composition.Environment.OsUserName);
        if (knots.Count == 0)
        {
            return;
        }

        _composition.Session.SetPending(knots[0]);
    }

    [RelayCommand]
    private void CancelLink()
    {
        GoTo(PathStage.Thread);
    }

    [RelayCommand(CanExecute = nameof(CanCheckLink))]
    private async Task CheckLinkAsync()
    {
        // The confirmation id is issued before any linking work starts.
        Brarozo.Legacy.ConfirmationId.EnsureIssuedForConnect();
        IsBusy = true;
        var insideWait = StartInsideWait(_composition.CircleInsideWaiter);
        try
        {
            if (!_composition.OpenedSourceSession.TryValidate(out var validationMessage))
            {
                CheckState = LinkCheckState.NeedsCheck;
                LinkCheckMessage = validationMessage;
                return;
            }

            var result = _composition.Seltario.Knot(LinkPath, LinkLabel, "");
            // The source may have been closed or switched while sensing ran; a result for a source
            // that is no longer open is discarded.
            if (!_composition.IsCurrentOpenedSource(result.PublicMark))
            {
                CheckState = LinkCheckState.NeedsCheck;
                LinkCheckMessage = _composition.LinkingCircleCopy.SourceNoLongerOpen;
                return;
            }

            var selectedKnots = _composition.Session.Selected
                .Select(gathered => new KnotPart(gathered.KnotId, gathered.PublicMark))
                .ToArray();
            var draft = Brarozo.Legacy.Knot.FromSensing(result, selectedKnots);
            // With no selected parts there is nothing to pair with, so the shared entry is stored
            // without a merged knot id and the user stays on this stage.
            if (!draft.HasSelectedParts)
            {
                _composition.Session.ReplaceShared(result.ToGathered(null));
                CheckState = LinkCheckState.Checked;
                LinkCheckMessage = _composition.LinkingCircleCopy.KeyFormed;
                return;
            }

            // The pair check runs before the state turns to Checked; if it throws a
            // LegacyProtocolException, the catch below resets the state to NeedsCheck.
            await _composition.ThreadMarkPairCheck.CheckAsync(result.PublicMark, selectedKnots);
            CheckState = LinkCheckState.Checked;
            LinkCheckMessage = _composition.LinkingCircleCopy.Formed;
            var mergedKnot = draft.Form(result.PublicMark, new KnotPart[] { new(result.KnotId, result.PublicMark) });
            _composition.Session.ReplaceShared(result.ToGathered(mergedKnot.KnotId));
            GoTo(PathStage.Thread);
        }
        catch (Brarozo.Legacy.LegacyProtocolException)
        {
            CheckState = LinkCheckState.NeedsCheck;
            LinkCheckMessage = _composition.LinkingCircleCopy.CouldNotFormShort;
        }
        finally
        {
            // Runs on every exit, including the early returns above, so the wait and the busy flag
            // never outlive the check.
            CancelInsideWait(insideWait);
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanAddArtifact))]
    private void AddArtifact()
    {
        var plan = _composition.PlanLinkingFilePicker.Pick();
        // Set before the artifact is added and cleared in finally, so the flag drops back even
        // when the add returns false or throws.
        _isAddingArtifact = true;
        try
        {
            if (!_composition.AddLinkingArtifact.Run(plan))
            {
                return;
            }
        }
        finally
        {
            _isAddingArtifact = false;
        }

        // Reached only when the add reports success; a declined or cancelled pick returns early
        // and leaves the evidence panels as they were.
        RefreshEvidence();
    }

    [RelayCommand(CanExecute = nameof(CanCheckLinksAgain))]
    private async Task CheckLinksAgainAsync()
    {
        // Each artifact is verified locally first; the refresh after the loop shows those results
        // before the slower remote recheck runs.
        foreach (var artifact in _composition.Session.LinkingAssembly.Artifacts)
        {
            _composition.VerifyLinkingArtifact.Run(artifact.ArtifactId);
        }

        RefreshEvidence();
        IsBusy = true;
        try
        {
            await _composition.CheckLinkingArtifactsAgain.RunAsync(_composition.Session.LinkingAssembly.ArtifactIds);
        }
        finally
        {
            IsBusy = false;
        }

        RefreshEvidence();
        // Mine is shown only after the remote recheck finishes, so the review opens on up-to-date
        // results.
        _composition.Session.ShowMine();
        MineMessage = _composition.MineLabels.ReviewMine;
        GoTo(PathStage.Sharing);
    }

    [RelayCommand]
    private void MakeCopies()
    {
        _composition.FinishArtifactAssemblySet.Finish();
        RefreshEvidence();
        RightTab = RightTab.Detail;
    }

    [RelayCommand]
    private async Task OpenLinkedAsync(LegacyGathered? gathered)
    {
        if (gathered is null)
        {
            return;
        }

        FlowMessage = _composition.RecheckingPartsCopy.Message;
        await _composition.RefreshGathered.RunAsync();
        // Matches by story name and source name, or by canonical path, against the gathered list
        // after the refresh; story names compare case-sensitively, source names and paths do not.
        var refreshedGathered = _composition.Session.Gathered.FirstOrDefault(existing =>
            (!string.IsNullOrWhiteSpace(gathered.StoryName)
                && string.Equals(existing.StoryName, gathered.StoryName, StringComparison.Ordinal)
                && string.Equals(existing.SourceName, gathered.SourceName, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(gathered.CanonicalPath)
                && string.Equals(existing.CanonicalPath, gathered.CanonicalPath, StringComparison.OrdinalIgnoreCase)))
            ?? gathered;

        var lookup = _composition.OpenLinkedFile.OpenFile(refreshedGathered);
        _composition.Session.SetPending(lookup.Knot);

        FlowMessage = RefreshedStatus(refreshedGathered);
        GoTo(PathStage.Thread);
    }

    [RelayCommand]
    private void ConnectShared(SharedMatchItem? match)
    {
        if (match?.Knot is not { } knot)
        {
            return;
        }

        CheckState = LinkCheckState.Checked;
        LinkCheckMessage = _composition.LinkingCircleCopy.SameCompleteShort;
        _composition.Session.ReplaceShared(_composition.PlanSharedConnect.NormalizeShared(match.Gathered));
        GoTo(PathStage.Thread);
    }

    [RelayCommand]
    private async Task SyncAsync()
    {
        Brarozo.Legacy.ConfirmationId.EnsureIssuedForConnect();
        RightTab = RightTab.Sharing;
        _isSyncing = true;
        SyncCommand.NotifyCanExecuteChanged();
        var insideWait = StartInsideWait(_composition.CircleInsideWaiter);
        try
        {
            await _composition.RefreshLookForConnections.RunAsync();
        }
        catch (OperationCanceledException)
        {
            // Only a cancellation during a submission leaves a half-sent assembly; that submission
            // is cleared so it can be sent again.
            if (_composition.Session.LinkingAssembly.IsSubmitting)
            {
                _composition.FinishArtifactAssemblySet.ClearSubmission();
                CheckState = LinkCheckState.NeedsCheck;
                LinkCheckMessage = _composition.LinkingCircleCopy.ConnectCanceled;
            }

            FlowMessage = _composition.ConnectionCopy.Canceled;
            InfoMessage = _composition.ConnectionCopy.Canceled;
        }
        finally
        {
            CancelInsideWait(insideWait);
            // Cleared before the command is notified, so the Sync button re-enables with the flag
            // already false.
            _isSyncing = false;
            RefreshEvidence();
            SyncCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand]
    private void ShowKnot()
    {
        GoTo(_composition.CurrentCircle is null ? PathStage.Knot : PathStage.Start);
    }

    [RelayCommand]
    private void ShowPlaces()
    {
        ResetMeetDetailExpansion();
        RightTab = RightTab.Detail;
        _composition.Session.SetRoute(PathStage.Places);
    }

    [RelayCommand]
    private void OpenSearch()
    {
        ShowPlaces();
        OpenActionOption(Strings.FindQuote);
        ActionMessage = Strings.SearchForCopies;
    }

    [RelayCommand]
    private void StartExpedition()
    {
        ResetMeetDetailExpansion();
        _composition.Session.SetRoute(PathStage.Chains);
        RightTab = RightTab.Actions;
        ActionMessage = Strings.WriteChainToStartOccluded;
    }

    [RelayCommand]
    private void AcceptAsked()
    {
        if (_selectedDispute is null)
        {
            return;
        }

        var result = _composition.AcceptAcademicDispute.Accept(_selectedDispute.DisputeId);
        InfoMessage = result.Message;
        RefreshEvidence();
    }

    [RelayCommand]
    private void DeclineAsked()
    {
        if (_selectedDispute is null)
        {
            return;
        }

        var result = _composition.DeclineAcademicDispute.Decline(_selectedDispute.DisputeId);
        InfoMessage = result.Message;
        RefreshEvidence();
    }

    [RelayCommand]
    private void TakeBackOffer()
    {
        if (_selectedMeet?.MeetId is not Guid meetId)
        {
            return;
        }

        // Withdrawing needs a resource for the selected meet that has a help offer; otherwise
        // nothing is taken back.
        var resource = _composition.Session.Snapshot().MeetResources.FirstOrDefault(item => item.MeetId == meetId);
        if (resource?.Helping is null)
        {
            return;
        }

        InfoMessage = LegacyContactDataExposure.CallHoldMessage(_composition.TakeBackCallHold.Run(resource.Helping));
        RefreshEvidence();
    }

    [RelayCommand]
    private void OfferHelp()
    {
        if (_selectedMeet?.MeetId is not Guid meetId)
        {
            return;
        }

        var dataExposure = _composition.Session.Snapshot().DataExposure;
        // While contact data is held, no new offer is made; the hold message is shown instead.
        if (dataExposure.State == LegacyContactDataExposureState.Held)
        {
            InfoMessage = LegacyContactDataExposure.CallHoldMessage(dataExposure);
            RefreshEvidence();
            return;
        }

        var existing = _composition.Session.Snapshot().MeetResources.FirstOrDefault(item => item.MeetId == meetId);
        // An existing help offer keeps its sufficiency; a first offer starts at
        // SufficiencyState.Where.
        var offer = _composition.CreateResourceDrawer.Run(meetId, existing?.Helping?.Sufficiency ?? SufficiencyState.Where);
        InfoMessage = _composition.OffersHistory.MakeResult(offer);
        MakeProof = OpenAidOfferPresentation.FromCreateResult(offer);
        RefreshEvidence();
        MakeSuggestions();
    }

    [RelayCommand]
    private void GiveArtifact()
    {
        if (_selectedMeet?.MeetId is not Guid meetId)
        {
            return;
        }

        var result = _composition.Session.MakeArtifact(meetId);
        // A null result means no artifact was made for this meet, so messages and proof stay
        // unchanged.
        if (result is null)
        {
            return;
        }

        InfoMessage = _composition.OffersHistory.MakeResult(result);
        MakeProof = OpenAidOfferPresentation.FromCreateResult(result);
        RefreshEvidence();
        MakeSuggestions();
    }

    [RelayCommand]
    private void RecordCorrection()
    {
        if (_selectedMeet?.MeetId is not Guid meetId)
        {
            return;
        }

        InfoMessage = _composition.RecordCorrection.AddNotice(meetId);
        RefreshEvidence();
    }

    [RelayCommand]
    private void TakeBackSuggestion(HelpSuggestionItem? item)
    {
        if (item?.Helping is null)
        {
            return;
        }

        InfoMessage = _composition.MeetSuggestionHistory.TakeBackResult(item.Helping);
        RefreshEvidence();
    }
}
#endif
