/*
 * Backs a read-only live mailbox browser, plus the reset and progress helpers around it.
 * RefreshMailboxAsync rebuilds the folder list and picks a folder. OpenSelectedMailboxFolderAsync
 * reloads that folder from its first page, and LoadMoreMailboxMessagesAsync appends the next page.
 * All three funnel into LoadMailboxFolderCoreAsync, which reads one page at _mailboxOffset and
 * merges it into MailboxMessages. Each entry point cancels the previous read and stores a new
 * token source linked to _lifetime in _mailboxCancellation; its finally asks FinishMailboxRead
 * whether it is still current, so a superseded read never clears its successor's loading flag.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Lists the provider's folders, then loads one of them from offset zero. Failures are reported
    /// through the mailbox status rather than thrown to the caller.
    /// </summary>
    private async Task RefreshMailboxAsync()
    {
        var reader = _mailboxReader;
        var account = Account;
        // Nothing happens without a reader, an account or a visible browser. The captured reader
        // and account are used later, so a change of Account during the await can be detected.
        if (reader is null || account is null || !IsMailboxBrowserVisible)
        {
            return;
        }

        // Canceling the earlier read makes its pending await throw OperationCanceledException. Its
        // finally then sees a different _mailboxCancellation, disposes only its own source and
        // leaves IsMailboxLoading set for this read. Linking to _lifetime also cancels this read
        // on shutdown.
        CancelMailboxRead();
        var operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _mailboxCancellation = operation;
        var cancellationToken = operation.Token;
        IsMailboxLoading = true;
        SetMailboxStatus("Refreshing live mailbox status…", isError: false);
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the collection updates
            // below run there.
            var folders = await reader.GetMailboxFoldersAsync(cancellationToken)
                .ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();
            // If the account disconnected or its session changed during the await, the folder list
            // is dropped without a message. The finally still runs and clears the loading state.
            if (Account is null || Account.SessionId != account.SessionId)
            {
                return;
            }

            // Captured before Clear, because emptying the list can remove the current selection.
            var previouslySelectedId = SelectedMailboxFolder?.FolderId;
            MailboxFolders.Clear();
            // Folders that fail IsValid are never shown or selectable.
            foreach (var folder in folders.Where(folder => folder.IsValid))
            {
                MailboxFolders.Add(new OrganizationMailboxFolderViewModel(folder));
            }
            // Selection falls back in three steps: the folder with the previous id (compared
            // case-insensitively), then the first inbox, then the first folder. For example, a
            // previous id "Archive" still matches a refreshed "ARCHIVE". With no previous id and
            // no inbox, the first listed folder wins.
            SelectedMailboxFolder = MailboxFolders.FirstOrDefault(folder =>
                !string.IsNullOrWhiteSpace(previouslySelectedId) &&
                string.Equals(
                    folder.FolderId,
                    previouslySelectedId,
                    StringComparison.OrdinalIgnoreCase))
                ?? MailboxFolders.FirstOrDefault(folder => folder.IsInbox)
                ?? MailboxFolders.FirstOrDefault();
            // This is null only when no valid folder came back. The old messages are dropped so
            // they don't sit under an empty folder list.
            if (SelectedMailboxFolder is null)
            {
                ClearLoadedMailboxFolder();
                SetMailboxStatus("No selectable mail folders were reported by the provider.", isError: true);
                return;
            }

            // Passing the same token lets a newer operation or shutdown also cancel this page
            // read.
            await LoadMailboxFolderCoreAsync(reset: true, cancellationToken)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A newer mailbox operation or app shutdown owns the UI now.
        }
        catch (OrganizationException)
        {
            // Both failure branches clear the loaded folder and its messages and show the same
            // text. The scan result elsewhere in the view model is not touched.
            ClearLoadedMailboxFolder();
            SetMailboxStatus(
                "E-Mail Janitor could not refresh the live mailbox view. Your organization result above is unchanged.",
                isError: true);
        }
        catch
        {
            ClearLoadedMailboxFolder();
            SetMailboxStatus(
                "E-Mail Janitor could not refresh the live mailbox view. Your organization result above is unchanged.",
                isError: true);
        }
        finally
        {
            // Only the read that is still current clears the loading flag and refreshes commands.
            // A superseded read just disposes its own source.
            if (FinishMailboxRead(operation))
            {
                IsMailboxLoading = false;
                RefreshCommands();
            }
        }
    }

    /// <summary>
    /// Reloads the selected folder from its first page. Unlike a refresh, it does not list the
    /// folders again.
    /// </summary>
    private async Task OpenSelectedMailboxFolderAsync()
    {
        if (_mailboxReader is null || SelectedMailboxFolder is null || Account is null)
        {
            return;
        }

        CancelMailboxRead();
        var operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _mailboxCancellation = operation;
        var cancellationToken = operation.Token;
        IsMailboxLoading = true;
        SetMailboxStatus(
            $"Loading {SelectedMailboxFolder.DisplayName} from the mail server…",
            isError: false);
        try
        {
            // On failure nothing is cleared. LoadMailboxFolderCoreAsync empties MailboxMessages
            // only after a valid page has arrived, so the messages already shown stay.
            await LoadMailboxFolderCoreAsync(reset: true, cancellationToken)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A newer mailbox operation or app shutdown owns the UI now.
        }
        catch (OrganizationException)
        {
            SetMailboxStatus(
                "That folder could not be loaded from the mail server. Nothing was changed.",
                isError: true);
        }
        catch
        {
            SetMailboxStatus(
                "That folder could not be loaded from the mail server. Nothing was changed.",
                isError: true);
        }
        finally
        {
            if (FinishMailboxRead(operation))
            {
                IsMailboxLoading = false;
                RefreshCommands();
            }
        }
    }

    /// <summary>
    /// Appends the next page of the folder whose messages are shown, which may differ from the
    /// folder currently selected.
    /// </summary>
    private async Task LoadMoreMailboxMessagesAsync()
    {
        if (_mailboxReader is null || LoadedMailboxFolder is null ||
            Account is null || !HasMoreMailboxMessages)
        {
            return;
        }

        // LoadMailboxFolderCoreAsync reads SelectedMailboxFolder, so selection is first pointed
        // back at the loaded folder's list entry. If that folder is no longer listed, the request
        // ends without a message.
        var folder = MailboxFolders.FirstOrDefault(candidate =>
            string.Equals(candidate.FolderId, LoadedMailboxFolder.FolderId, StringComparison.OrdinalIgnoreCase));
        if (folder is null)
        {
            return;
        }
        SelectedMailboxFolder = folder;
        CancelMailboxRead();
        var operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _mailboxCancellation = operation;
        var cancellationToken = operation.Token;
        IsMailboxLoading = true;
        SetMailboxStatus($"Loading older messages from {LoadedMailboxFolder.DisplayName}…", isError: false);
        try
        {
            await LoadMailboxFolderCoreAsync(reset: false, cancellationToken)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (OrganizationException)
        {
            // A failed page leaves the shown messages and _mailboxOffset unchanged, so another
            // load-more starts again from the same offset.
            SetMailboxStatus(
                "Older messages could not be loaded. The messages already shown are unchanged.",
                isError: true);
        }
        catch
        {
            SetMailboxStatus(
                "Older messages could not be loaded. The messages already shown are unchanged.",
                isError: true);
        }
        finally
        {
            if (FinishMailboxRead(operation))
            {
                IsMailboxLoading = false;
                RefreshCommands();
            }
        }
    }

    /// <summary>
    /// Reads one page of the selected folder and merges it into the view. It throws
    /// InvalidOperationException when a precondition is missing, OrganizationException for an
    /// invalid page and OperationCanceledException on cancellation; each caller turns these into
    /// status text.
    /// </summary>
    private async Task LoadMailboxFolderCoreAsync(bool reset, CancellationToken cancellationToken)
    {
        var reader = _mailboxReader ?? throw new InvalidOperationException("Mailbox reader is unavailable.");
        var account = Account ?? throw new InvalidOperationException("No connected account is available.");
        var selectedFolder = SelectedMailboxFolder ?? throw new InvalidOperationException("No mailbox folder is selected.");
        // A reset starts at zero. Otherwise the read continues from the NextOffset stored after
        // the previous page.
        var offset = reset ? 0 : _mailboxOffset;
        var page = await reader.ReadMailboxFolderAsync(
                selectedFolder.FolderId,
                offset,
                MailboxBrowserPageSize,
                cancellationToken)
            .ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();
        // Same session check as in the refresh: a page for a stale account is discarded before any
        // state changes.
        if (Account is null || Account.SessionId != account.SessionId)
        {
            return;
        }
        // Checked before anything is updated, so an invalid page leaves folders, selection and
        // messages as they were.
        if (!page.IsValid)
        {
            throw new OrganizationException(
                OrganizationFailureKind.ServerUnavailable);
        }

        // The folder data from the page replaces the list entry at its existing index, so the
        // folder keeps its position. It also becomes both the selected and the loaded folder. A
        // folder missing from the list is still selected and loaded, but it is not added.
        var loadedFolder = new OrganizationMailboxFolderViewModel(page.Folder);
        var folderIndex = FindMailboxFolderIndex(loadedFolder.FolderId);
        if (folderIndex >= 0)
        {
            MailboxFolders[folderIndex] = loadedFolder;
        }
        SelectedMailboxFolder = loadedFolder;
        LoadedMailboxFolder = loadedFolder;
        // Clearing waits until the page has arrived, so the old messages stay visible during the
        // server read.
        if (reset)
        {
            MailboxMessages.Clear();
            _mailboxOffset = 0;
        }
        // Rows are deduplicated by MessageUid against those already shown and within the page
        // itself. Example: shown UIDs 10, 11, 12 and a page with 12, 13 add only 13.
        var loadedUids = MailboxMessages.Select(message => message.MessageUid).ToHashSet();
        foreach (var message in page.Messages)
        {
            if (loadedUids.Add(message.MessageUid))
            {
                MailboxMessages.Add(new OrganizationMailboxMessageViewModel(message));
            }
        }
        // The next offset comes from the page, not from the count of rows added, so skipped
        // duplicates don't shift the next read.
        _mailboxOffset = page.NextOffset;
        // The derived texts and the load-more command depend on MessageUid rows and the offset,
        // which raise no change notification for them on their own.
        RaiseMailboxMessageProperties();

        var inboxNotice = loadedFolder.IsInbox
            ? "Inbox status is live from your provider."
            : $"{loadedFolder.DisplayName} is live from your provider.";
        SetMailboxStatus(
            $"{inboxNotice} This is a read-only header view; E-Mail Janitor did not move, delete, or mark any message read.",
            isError: false);
    }

    /// <summary>
    /// Linear, case-insensitive search that returns -1 when no folder has the id.
    /// </summary>
    private int FindMailboxFolderIndex(string folderId)
    {
        for (var index = 0; index < MailboxFolders.Count; index++)
        {
            if (string.Equals(
                MailboxFolders[index].FolderId,
                folderId,
                StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Clears the messages, the loaded folder and the paging offset, but keeps the folder list and
    /// the selection.
    /// </summary>
    private void ClearLoadedMailboxFolder()
    {
        MailboxMessages.Clear();
        LoadedMailboxFolder = null;
        _mailboxOffset = 0;
        RaiseMailboxMessageProperties();
    }

    /// <summary>
    /// Returns the browser to its empty state. The read is canceled but not disposed; the canceled
    /// operation's own finally disposes its source.
    /// </summary>
    private void ResetMailboxBrowser()
    {
        CancelMailboxRead();
        MailboxFolders.Clear();
        SelectedMailboxFolder = null;
        ClearLoadedMailboxFolder();
        MailboxStatus = string.Empty;
        IsMailboxStatusError = false;
        IsMailboxLoading = false;
    }

    private void CancelMailboxRead()
    {
        _mailboxCancellation?.Cancel();
    }

    /// <summary>
    /// Always disposes the given source, current or not. It returns true only when the source is
    /// still _mailboxCancellation, and in that case the field is cleared so a later cancel does not
    /// reach a disposed source.
    /// </summary>
    private bool FinishMailboxRead(CancellationTokenSource operation)
    {
        var isCurrent = ReferenceEquals(_mailboxCancellation, operation);
        if (isCurrent)
        {
            _mailboxCancellation = null;
        }
        operation.Dispose();
        return isCurrent;
    }

    private void SetMailboxStatus(string message, bool isError)
    {
        IsMailboxStatusError = isError;
        MailboxStatus = message;
    }

    private void RaiseMailboxMessageProperties()
    {
        OnPropertyChanged(nameof(HasMailboxMessages));
        OnPropertyChanged(nameof(MailboxShowingText));
        OnPropertyChanged(nameof(HasMoreMailboxMessages));
        OnPropertyChanged(nameof(LoadMoreMailboxText));
        OnPropertyChanged(nameof(IsMailboxFolderEmpty));
        LoadMoreMailboxMessagesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Returns the view to Ready for a new scan. The running operation and the mailbox read are
    /// stopped first, then candidates, dialogs, the sender-memory session, the audit, notices,
    /// errors and counters are cleared.
    /// </summary>
    private void ResetForAnotherScan()
    {
        CancelOperation();
        ResetMailboxBrowser();
        Candidates.Clear();
        ResetReviewDestinationFilter();
        IsConfirmationOpen = false;
        IsCancelReviewConfirmationOpen = false;
        IsFirstRunNoticeOpen = false;
        ResetSenderMemoryReviewSession();
        ClearScheduledMovedAudit();
        ReviewNotice = string.Empty;
        ErrorTitle = string.Empty;
        ErrorDetail = string.Empty;
        // A new dictionary with case-insensitive keys, so keys that differ only by case share one
        // count.
        _completionCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        ResetRunDestinationReviewUi();
        SetInboxRemainder(null);
        ResetCounts();
        State = OrganizationUiState.Ready;
    }

    /// <summary>
    /// When the prompt is open, closing goes through CloseSenderMemoryPrompt. Otherwise the pending
    /// prompt fields are cleared directly. Either way, the pending post-run memory and the consent
    /// and opt-in maps are emptied.
    /// </summary>
    private void ResetSenderMemoryReviewSession()
    {
        if (IsSenderMemoryPromptOpen)
        {
            CloseSenderMemoryPrompt();
        }
        else
        {
            _senderMemoryPromptCandidate = null;
            _senderMemoryPromptRunMessage = null;
            _senderMemoryPromptDestination = null;
            _continueRefileAfterSenderMemoryPrompt = false;
        }
        _pendingPostRunSenderMemory = null;
        _senderMemoryConsentByMemoryKey.Clear();
        _senderMemoryOptInsByCandidateId.Clear();
    }

    /// <summary>
    /// Zeros every scan and move counter and sets the stage and status texts back to their
    /// preparing captions.
    /// </summary>
    private void ResetCounts()
    {
        ScannedCount = 0;
        ProposedCount = 0;
        ProtectedCount = 0;
        JunkSkippedCount = 0;
        CurrentDayProtectedCount = 0;
        OperationCompleted = 0;
        OperationTotal = 0;
        MoveProgress = 0;
        MoveProcessed = 0;
        IsMoveVerificationPhase = false;
        MoveTotal = 0;
        MoveFailedOrSkipped = 0;
        CurrentMoveItem = 0;
        CurrentMoveStatus = "Preparing confirmed messages";
        CurrentMoveSender = string.Empty;
        CurrentMoveSubject = string.Empty;
        CurrentMoveDestination = string.Empty;
        CurrentMoveFailed = false;
        MovedCount = 0;
        SkippedCount = 0;
        SetBillsFifoArchivedCount(0);
        ProgressStage = "Preparing organization scan";
    }

    private void RaisePersistentLastRunReviewProperties()
    {
        OnPropertyChanged(nameof(HasPersistentLastRunReview));
        OnPropertyChanged(nameof(IsPersistentLastRunReviewVisible));
        OnPropertyChanged(nameof(IsPersistentLastRunSummaryVisible));
        OnPropertyChanged(nameof(IsPersistentLastRunDrilldownVisible));
    }

    private void RaiseMoveProgressProperties()
    {
        OnPropertyChanged(nameof(MoveRemaining));
        OnPropertyChanged(nameof(MoveProgressSummary));
        OnPropertyChanged(nameof(MoveProgressPercent));
        OnPropertyChanged(nameof(MoveProgressPercentText));
        OnPropertyChanged(nameof(MovePositionText));
        OnPropertyChanged(nameof(MoveProgressCaption));
        OnPropertyChanged(nameof(MoveStageMetricLabel));
        OnPropertyChanged(nameof(MoveStageMetricValue));
        OnPropertyChanged(nameof(MoveRemainingMetricLabel));
        OnPropertyChanged(nameof(MoveRemainingMetricValue));
        OnPropertyChanged(nameof(MoveSafetyDetail));
    }

    /// <summary>
    /// Raises every selection-derived property and command state after a candidate changes, unless
    /// a bulk selection is in progress.
    /// </summary>
    private void OnCandidateChanged()
    {
        // Bulk selection sets a whole visible list in one step. Deferring the
        // count/command refresh prevents an N-changed-event storm and leaves
        // exactly one authoritative refresh after the entire assignment.
        if (_isBulkSelectionUpdate)
        {
            return;
        }

        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(IsSelectionEmpty));
        OnPropertyChanged(nameof(HasUnsavedReviewChanges));
        OnPropertyChanged(nameof(SelectedDestinationCount));
        OnPropertyChanged(nameof(SelectedSummary));
        OnPropertyChanged(nameof(DestinationSummary));
        OnPropertyChanged(nameof(DestinationFolderBreakdown));
        OnPropertyChanged(nameof(ConfirmationTitle));
        OnPropertyChanged(nameof(ConfirmationDetail));
        RefreshCommands();
    }

    /// <summary>
    /// Re-evaluates CanExecute for every command, so buttons follow state changes that commands
    /// don't observe themselves.
    /// </summary>
    private void RefreshCommands()
    {
        ScanCommand.NotifyCanExecuteChanged();
        ContinueFirstRunOrganizationCommand.NotifyCanExecuteChanged();
        DismissFirstRunOrganizationCommand.NotifyCanExecuteChanged();
        CancelOperationCommand.NotifyCanExecuteChanged();
        RequestOrganizeCommand.NotifyCanExecuteChanged();
        ConfirmOrganizeCommand.NotifyCanExecuteChanged();
        CancelConfirmationCommand.NotifyCanExecuteChanged();
        RememberSenderDestinationCommand.NotifyCanExecuteChanged();
        KeepSenderCorrectionOneTimeCommand.NotifyCanExecuteChanged();
        CancelSenderMemoryPromptCommand.NotifyCanExecuteChanged();
        CancelReviewCommand.NotifyCanExecuteChanged();
        ConfirmCancelReviewCommand.NotifyCanExecuteChanged();
        KeepReviewCommand.NotifyCanExecuteChanged();
        SelectAllCommand.NotifyCanExecuteChanged();
        ClearSelectionCommand.NotifyCanExecuteChanged();
        SelectReviewDestinationFilterCommand.NotifyCanExecuteChanged();
        RunAnotherScanCommand.NotifyCanExecuteChanged();
        BackToCompletionSummaryCommand.NotifyCanExecuteChanged();
        SelectAllRunMessagesCommand.NotifyCanExecuteChanged();
        ClearRunMessageSelectionCommand.NotifyCanExecuteChanged();
        RequestRefileCommand.NotifyCanExecuteChanged();
        ConfirmRefileCommand.NotifyCanExecuteChanged();
        CancelRefileConfirmationCommand.NotifyCanExecuteChanged();
        RequestUndoSelectedCommand.NotifyCanExecuteChanged();
        RequestUndoLastRunCommand.NotifyCanExecuteChanged();
        ConfirmUndoCommand.NotifyCanExecuteChanged();
        CancelUndoConfirmationCommand.NotifyCanExecuteChanged();
        AddCustomFolderCommand.NotifyCanExecuteChanged();
        RequestRemoveCustomFolderCommand.NotifyCanExecuteChanged();
        ConfirmRemoveCustomFolderCommand.NotifyCanExecuteChanged();
        CancelRemoveCustomFolderCommand.NotifyCanExecuteChanged();
        SaveDailyCutoffCommand.NotifyCanExecuteChanged();
        SaveDailyScheduleCommand.NotifyCanExecuteChanged();
        ToggleScheduledMovedAuditCommand.NotifyCanExecuteChanged();
        RefreshMailboxCommand.NotifyCanExecuteChanged();
        OpenMailboxFolderCommand.NotifyCanExecuteChanged();
        LoadMoreMailboxMessagesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Copies a move update onto the display fields. OperationCompleted counts verified items while
    /// verifying and processed items otherwise, plus failures in both cases. Example: Total 10,
    /// processed 7, verified 4, failed or skipped 1 shows 8 of 10 while moving and 5 of 10 while
    /// verifying.
    /// </summary>
    private void ReportAuthorizedMoveProgress(OrganizationMoveProgress update)
    {
        MoveProgress = update.EffectiveVerified;
        MoveProcessed = update.EffectiveProcessed;
        IsMoveVerificationPhase =
            update.State == OrganizationMoveProgressState.Verifying;
        MoveTotal = update.Total;
        MoveFailedOrSkipped = update.FailedOrSkipped;
        CurrentMoveItem = update.CurrentItem;
        CurrentMoveStatus = update.State == OrganizationMoveProgressState.Recovering
            ? "Continuing authorized moves automatically"
            : update.Stage;
        // Null sender, subject and destination become empty strings so the bound text never
        // receives null.
        CurrentMoveSender = update.CurrentSender ?? string.Empty;
        CurrentMoveSubject = update.CurrentSubject ?? string.Empty;
        CurrentMoveDestination = update.CurrentDestination ?? string.Empty;
        CurrentMoveFailed =
            update.State == OrganizationMoveProgressState.Failed;
        OperationCompleted =
            update.State == OrganizationMoveProgressState.Verifying
                ? update.EffectiveVerified + update.FailedOrSkipped
                : update.EffectiveProcessed + update.FailedOrSkipped;
        OperationTotal = update.Total;
        ProgressStage = CurrentMoveStatus;
    }

    /// <summary>
    /// Same mapping as ReportAuthorizedMoveProgress; only the caption shown while recovering
    /// differs.
    /// </summary>
    private void ReportMoveProgress(OrganizationMoveProgress update)
    {
        MoveProgress = update.EffectiveVerified;
        MoveProcessed = update.EffectiveProcessed;
        IsMoveVerificationPhase =
            update.State == OrganizationMoveProgressState.Verifying;
        MoveTotal = update.Total;
        MoveFailedOrSkipped = update.FailedOrSkipped;
        CurrentMoveItem = update.CurrentItem;
        var status = update.State == OrganizationMoveProgressState.Recovering
            ? "Continuing automatically"
            : update.Stage;
        CurrentMoveStatus = status;
        CurrentMoveSender = update.CurrentSender ?? string.Empty;
        CurrentMoveSubject = update.CurrentSubject ?? string.Empty;
        CurrentMoveDestination = update.CurrentDestination ?? string.Empty;
        CurrentMoveFailed =
            update.State == OrganizationMoveProgressState.Failed;
        OperationCompleted =
            update.State == OrganizationMoveProgressState.Verifying
                ? update.EffectiveVerified + update.FailedOrSkipped
                : update.EffectiveProcessed + update.FailedOrSkipped;
        OperationTotal = update.Total;
        ProgressStage = status;
    }
    /// <summary>
    /// Outcome counts of a scheduled authorized move. None stands for zero requested, moved and
    /// skipped, and not failed.
    /// </summary>
    private sealed record ScheduledAuthorizedMoveOutcome(
        int Requested,
        int Moved,
        int Skipped,
        bool Failed)
    {
        public static ScheduledAuthorizedMoveOutcome None { get; } =
            new(0, 0, 0, Failed: false);
    }

    private sealed record OrganizationUndoRestoreTarget(
        string FolderFullName,
        string DisplayName);

    /// <summary>
    /// Record value equality groups undo items by source folder, UID validity and restore target,
    /// so two items share a key only when all four values match.
    /// </summary>
    private sealed record OrganizationUndoGroupKey(
        string SourceFolderFullName,
        uint SourceUidValidity,
        string RestoreFolderFullName,
        string RestoreDisplayName);
}
