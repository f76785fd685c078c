/*
 * Runs the confirmed move of selected review rows and records what the run taught. Organizing
 * takes two steps. RequestOrganize only opens a confirmation. ConfirmOrganizeAsync then builds one
 * move request per selected row, sends them to the organization service with progress posted to
 * the dispatcher, and checks the returned counts before trusting them. After that it saves
 * statistics and learning and clears the review. It shares _operationCancellation and State with
 * scanning, and after each await it compares SessionId, so results from an account that was
 * switched away are dropped. Changing a row's destination opens a "From now on" prompt once per
 * memory key, and the answer is cached for later changes.
 */
using System.Windows.Threading;
using EmailJanitor.Abstractions;
using EmailJanitor.Windows;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel
{
    /// <summary>
    /// A move can be requested only in review, with at least one row selected, and with no
    /// operation or dialog open.
    /// </summary>
    private bool CanRequestOrganize() => IsAvailable && IsReview && SelectedCount > 0 && !IsBusy && !IsAnyDialogOpen;

    private void RequestOrganize()
    {
        if (!CanRequestOrganize())
        {
            return;
        }

        IsConfirmationOpen = true;
    }

    /// <summary>
    /// Unlike the request check, this one requires the confirmation dialog itself to be open.
    /// </summary>
    private bool CanConfirmOrganize() => IsAvailable && IsConfirmationOpen && SelectedCount > 0 && !IsBusy;

    private async Task ConfirmOrganizeAsync()
    {
        // The account captured here is compared by SessionId after every await below.
        if (!CanConfirmOrganize() || Account is not { } account)
        {
            return;
        }

        // Requests are built before any state changes, so MoveTotal and OperationTotal match the
        // selection at the moment of confirmation.
        var requests = Candidates
            .Where(candidate => candidate.IsSelected)
            .Select(candidate => candidate.SelectedDestination.CreateMoveRequest(candidate.Candidate))
            .ToArray();
        var operationId = Guid.NewGuid();
        IsConfirmationOpen = false;
        ReviewNotice = string.Empty;
        MoveProgress = 0;
        MoveProcessed = 0;
        IsMoveVerificationPhase = false;
        MoveTotal = requests.Length;
        MoveFailedOrSkipped = 0;
        CurrentMoveItem = 0;
        CurrentMoveStatus = "Preparing confirmed messages";
        CurrentMoveSender = string.Empty;
        CurrentMoveSubject = string.Empty;
        CurrentMoveDestination = string.Empty;
        CurrentMoveFailed = false;
        OperationCompleted = 0;
        OperationTotal = requests.Length;
        ProgressStage = "Preparing confirmed messages";
        State = OrganizationUiState.Moving;
        _operationCancellation?.Dispose();
        // Linked to the view model's lifetime, so ending that lifetime also cancels the move. Any
        // earlier source is disposed first.
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Progress updates are posted to the current dispatcher, so bound properties change on the
        // UI thread.
        var progress = new DispatcherProgress<OrganizationMoveProgress>(Dispatcher.CurrentDispatcher, ReportMoveProgress);

        try
        {
            var result = await _organizationService
                .OrganizeAsync(requests, progress, _operationCancellation.Token)
                .ConfigureAwait(true);
            // If the account changed or disconnected during the move, the result is dropped and
            // the new session's state is left alone.
            if (Account is null || Account.SessionId != account.SessionId)
            {
                return;
            }

            // The result counts as failed unless it completed and all counts agree: every request
            // either moved or was skipped, and one id was returned per moved message. Example: 10
            // requests with 7 moved and 2 skipped fail even when Completed is true.
            if (!result.Completed
                || result.Requested != requests.Length
                || result.Moved + result.Skipped != requests.Length
                || result.MovedCandidateIds.Count != result.Moved)
            {
                // Keeps any failure kind the service reported, defaulting to a verification
                // failure.
                HandleMoveFailure(result with
                {
                    FailureKind = result.FailureKind ?? OrganizationFailureKind.MoveVerificationFailed
                });
                // Learning still runs after a failure, but only for the ids the service reported
                // as moved.
                await PersistReviewLearningAsync(account.AccountId, requests, result.MovedCandidateIds).ConfigureAwait(true);
                return;
            }

            RemoveMovedCandidates(result.MovedCandidateIds);
            MoveProgress = result.Moved;
            MoveProcessed = result.Moved + result.Skipped;
            IsMoveVerificationPhase = false;
            MoveFailedOrSkipped = result.Skipped;
            OperationCompleted = result.Moved + result.Skipped;
            MovedCount = result.Moved;
            SkippedCount = result.Skipped;
            // Stored for CompletionDetail, whose change is raised explicitly just below.
            _completionCounts = result.DestinationCounts;
            SetBillsFifoArchivedCount(result.BillsFifoArchived);
            SetInboxRemainder(result.InboxRemainder);
            OnPropertyChanged(nameof(CompletionDetail));
            if (result.Moved > 0)
            {
                // If the run's destination messages cannot be captured, the run is reported as a
                // verification failure even though messages moved. Learning is still saved for the
                // moved ids.
                if (!TryCaptureRunDestinationMessages(requests, result))
                {
                    HandleMoveFailure(result with
                    {
                        FailureKind = OrganizationFailureKind.MoveVerificationFailed
                    });
                    await PersistReviewLearningAsync(account.AccountId, requests, result.MovedCandidateIds).ConfigureAwait(true);
                    return;
                }

                // The inbox remainder is copied without its Messages list, and the destination
                // counts are copied with a case-insensitive comparer.
                var runStatistics = new OrganizationRunStatistics(
                    operationId,
                    DateTimeOffset.UtcNow,
                    requests.Length,
                    result.Moved,
                    GetTrashCount(result.DestinationCounts),
                    new Dictionary<string, int>(
                        result.DestinationCounts,
                        StringComparer.OrdinalIgnoreCase),
                    result.InboxRemainder is not null
                        ? result.InboxRemainder with { Messages = null }
                        : null,
                    result.BillsFifoArchived);
                ApplyCurrentRunStatistics(runStatistics);
                // Statistics are saved before learning. That method handles its own errors, so
                // learning still runs after a failed save.
                await PersistCompletedStatisticsSafelyAsync(
                    account.AccountId,
                    runStatistics,
                    _lifetime.Token).ConfigureAwait(true);
                await PersistReviewLearningAsync(account.AccountId, requests, result.MovedCandidateIds).ConfigureAwait(true);
                // Checked again because the two awaits above may span an account switch.
                if (Account is null || Account.SessionId != account.SessionId)
                {
                    return;
                }
            }

            // Reached only when all counts agreed. A run where every request was skipped goes to
            // Completed without recording statistics or learning.
            Candidates.Clear();
            ResetReviewDestinationFilter();
            OnCandidateChanged();
            State = OrganizationUiState.Completed;
        }
        catch (OperationCanceledException)
        {
            // A cancelled move is reported with zero moved, and no learning is saved.
            if (Account is not null && Account.SessionId == account.SessionId)
            {
                HandleMoveFailure(new OrganizationMoveResult(
                    requests.Length,
                    0,
                    0,
                    Array.Empty<Guid>(),
                    new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                    OrganizationFailureKind.Cancelled));
            }
        }
        catch
        {
            // Any other exception becomes an Unexpected failure with zero moved.
            if (Account is not null && Account.SessionId == account.SessionId)
            {
                HandleMoveFailure(new OrganizationMoveResult(
                    requests.Length,
                    0,
                    0,
                    Array.Empty<Guid>(),
                    new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                    OrganizationFailureKind.Unexpected));
            }
        }
        finally
        {
            // Clears the operation source and re-evaluates the commands whether the move
            // succeeded, failed or was cancelled.
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            RefreshCommands();
        }
    }

    /// <summary>
    /// After server-confirmed moves: keeps the "From now on" choices of the moved
    /// rows, drops learned Trash rules those choices contradict, and remembers
    /// confirmed Trash choices of classified messages.
    /// </summary>
    private async Task PersistReviewLearningAsync(
        string accountId,
        IReadOnlyCollection<OrganizationMoveRequest> selected,
        IReadOnlyCollection<Guid> movedCandidateIds)
    {
        // Sender memory is saved first, then conflicting Trash preferences are removed, and only
        // then are new Trash rules added.
        await PersistConfirmedSenderMemoryAsync(accountId, selected, movedCandidateIds, _lifetime.Token)
            .ConfigureAwait(true);
        await RemoveConflictingLegacyTrashPreferencesAsync(accountId, selected, movedCandidateIds, _lifetime.Token)
            .ConfigureAwait(true);
        var movedIds = movedCandidateIds.ToHashSet();
        // A Trash rule comes only from a row that moved, went to Trash, and had a classified
        // proposed folder. ToHashSet merges duplicates, so two such messages from one sender in
        // one folder give a single rule.
        var confirmedTrashRules = selected
            .Where(request =>
                movedIds.Contains(request.Candidate.CandidateId) &&
                request.IsTrashDestination &&
                request.Candidate.ProposedFolder is not null)
            .Select(CreateTrashRuleForClassifiedCandidate)
            .ToHashSet()
            .ToArray();
        if (confirmedTrashRules.Length == 0)
        {
            return;
        }

        try
        {
            // Only upserts are sent here; the removal list is always empty.
            await _trashRuleStore
                .ApplyAsync(accountId, confirmedTrashRules, [], _lifetime.Token)
                .ConfigureAwait(true);
        }
        catch
        {
            // A committed Trash move should remain visible and recoverable despite a failed rule-only write.
        }
    }

    private async Task PersistCompletedStatisticsSafelyAsync(
        string accountId,
        OrganizationRunStatistics run,
        CancellationToken cancellationToken)
    {
        try
        {
            using var persistenceTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The save is capped at three seconds. A timeout is not a lifetime cancellation, so it
            // falls into the general catch and shows the status message.
            persistenceTimeout.CancelAfter(TimeSpan.FromSeconds(3));
            var snapshot = await _statisticsStore.RecordCompletedRunAsync(
                accountId,
                run,
                persistenceTimeout.Token).ConfigureAwait(true);
            // Keeps the values already applied for this run while merging in the lifetime totals.
            ApplyStatisticsSnapshot(snapshot, preserveCurrentRun: true);
            StatisticsStatus = string.Empty;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch
        {
            // Only the statistics status changes; the run's results and Completed state are left
            // as they are.
            StatisticsStatus =
                "The run finished successfully, but the lifetime statistics could not be saved locally. " +
                "The results of this run shown here are still valid.";
        }
    }

    /// <summary>
    /// A review row's changed destination asks once per sender and message type
    /// whether to use it from now on; an earlier answer in this review is reused.
    /// </summary>
    private void OnCandidateDestinationChanged(
        OrganizationCandidateViewModel candidate,
        ProFolderOption previousDestination,
        ProFolderOption destination)
    {
        // Stops the bulk apply, which changes the destinations of matching rows, from coming back
        // here and prompting once for each of them.
        if (_isApplyingSenderMemoryToCurrentReview)
        {
            return;
        }

        // The filter is refreshed even when no prompt follows.
        RefreshReviewDestinationFilter();
        // No prompt appears outside review, while busy, or when no memory key can be formed from
        // the sender and subject.
        if (!IsReview
            || IsBusy
            || Account is not { } account
            || !OrganizationSenderMemory.TryCreateMemoryKey(account.AccountId, candidate.SenderAddress, candidate.Subject, out var memoryKey))
        {
            return;
        }

        // A cached answer is reused. Yes applies the new destination to every matching row; no
        // keeps just this one change.
        if (_senderMemoryConsentByMemoryKey.TryGetValue(memoryKey, out var rememberThisEmail))
        {
            if (rememberThisEmail)
            {
                ApplySenderMemoryToCurrentReview(account.AccountId, candidate.SenderAddress, candidate.Subject, destination);
            }

            return;
        }

        // The prompt is tied to a review row, so the run message is cleared and no refile resumes
        // after the answer.
        _senderMemoryPromptCandidate = candidate;
        _senderMemoryPromptRunMessage = null;
        _senderMemoryPromptDestination = destination;
        _continueRefileAfterSenderMemoryPrompt = false;
        OnPropertyChanged(nameof(SenderMemoryPromptDetail));
        OnPropertyChanged(nameof(SenderMemoryPromptConfirmLabel));
        IsSenderMemoryPromptOpen = true;
    }

    private void ApplySenderMemoryToCurrentReview(
        string accountId,
        string senderAddress,
        string? subject,
        ProFolderOption destination)
    {
        var memory = CreateSenderMemory(senderAddress, subject, destination);
        // Earlier opt-ins for this key are dropped first, so rows that no longer match keep no
        // stale memory.
        RemoveSenderMemoryOptIns(memory.MemoryKey);
        IReadOnlyList<Guid> candidateIds;
        _isApplyingSenderMemoryToCurrentReview = true;
        try
        {
            // Each row the apply changes is recorded against the memory in the opt-in map, which
            // is keyed by row id.
            candidateIds = ApplyMessagePatternDestinationToCurrentReview(Candidates, accountId, senderAddress, subject, destination);
        }
        finally
        {
            _isApplyingSenderMemoryToCurrentReview = false;
        }

        foreach (var candidateId in candidateIds)
        {
            _senderMemoryOptInsByCandidateId[candidateId] = memory;
        }

        RefreshReviewDestinationFilter();
    }

    /// <summary>
    /// The prompt can be answered only when it has a destination and either a review row or a run
    /// message as its source.
    /// </summary>
    private bool CanAnswerSenderMemoryPrompt() => IsSenderMemoryPromptOpen
        && !IsBusy
        && _senderMemoryPromptDestination is not null
        && (_senderMemoryPromptCandidate is not null || _senderMemoryPromptRunMessage is not null);

    private void RememberSenderDestination()
    {
        AnswerSenderMemoryPrompt(rememberThisEmail: true);
    }

    private void KeepSenderCorrectionOneTime()
    {
        AnswerSenderMemoryPrompt(rememberThisEmail: false);
    }

    private void AnswerSenderMemoryPrompt(bool rememberThisEmail)
    {
        if (!CanAnswerSenderMemoryPrompt()
            || Account is not { } account
            || _senderMemoryPromptDestination is not { } destination)
        {
            return;
        }

        var candidate = _senderMemoryPromptCandidate;
        // Without a row, the prompt came from a run message; CanAnswerSenderMemoryPrompt ensures
        // that one of the two is set.
        var senderAddress = candidate?.SenderAddress ?? _senderMemoryPromptRunMessage!.SenderAddress;
        var subject = candidate?.Subject ?? _senderMemoryPromptRunMessage!.Subject;
        // Read before the prompt is closed below.
        var continueRefile = _continueRefileAfterSenderMemoryPrompt;
        // If no key can be formed, nothing is cached or applied, but the prompt still closes.
        if (OrganizationSenderMemory.TryCreateMemoryKey(account.AccountId, senderAddress, subject, out var memoryKey))
        {
            _senderMemoryConsentByMemoryKey[memoryKey] = rememberThisEmail;
            if (candidate is null)
            {
                // For a run message, the memory is held as pending rather than applied to review
                // rows; declining clears any pending memory.
                _pendingPostRunSenderMemory = rememberThisEmail
                    ? CreateSenderMemory(senderAddress, subject, destination)
                    : null;
            }
            else if (rememberThisEmail)
            {
                ApplySenderMemoryToCurrentReview(account.AccountId, senderAddress, subject, destination);
            }
            else
            {
                // Declining removes opt-ins already recorded for this key.
                RemoveSenderMemoryOptIns(memoryKey);
            }
        }

        CloseSenderMemoryPrompt();
        if (continueRefile)
        {
            // A refile confirmation that the prompt interrupted opens again here.
            IsRefileConfirmationOpen = true;
        }
    }

    private void CancelSenderMemoryPrompt()
    {
        // Cancelling caches no answer, so the next change for the same key prompts again.
        CloseSenderMemoryPrompt();
    }
}
