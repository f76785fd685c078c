/*
 * Runs the review phase of an organization run, which comes after the scan and before or after the
 * move. It applies a chosen destination to matching candidates and records sender-memory opt-ins
 * once moves are confirmed. It loads learned Trash rules and removes conflicting ones, reports
 * partial move failures, loads read-only message previews and filters candidates by destination.
 * `Candidates`, `VisibleReviewCandidates`, `_senderMemoryOptInsByCandidateId` and
 * `_reviewPreviewCancellation` are shared across these steps. Removing candidates rebuilds the
 * destination filter, and that can in turn clear the preview of a candidate that is no longer
 * visible.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// Coordinates one review-before-move organization run without exposing optimization internals to the UI.
/// </summary>
public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Builds the sender/subject memory key for the target message, then selects every candidate
    /// whose own key is ordinally equal and gives it the destination. A candidate whose key cannot
    /// be built never matches. The results are copied with `ToArray` before any change, so the
    /// returned IDs are exactly the candidates that were updated, in enumeration order. Each setter
    /// is assigned only when its value would change.
    /// </summary>
    internal static IReadOnlyList<Guid> ApplyMessagePatternDestinationToCurrentReview(
        IEnumerable<OrganizationCandidateViewModel> candidates,
        string accountId,
        string senderAddress,
        string? subject,
        ProFolderOption destination)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(senderAddress);
        ArgumentNullException.ThrowIfNull(destination);

        // If no key can be formed for the target message, nothing is touched and an empty list is
        // returned.
        if (!OrganizationSenderMemory.TryCreateMemoryKey(accountId, senderAddress, subject, out var targetMemoryKey))
        {
            return [];
        }

        var matches = candidates
            .Where(candidate => OrganizationSenderMemory.TryCreateMemoryKey(accountId, candidate.SenderAddress, candidate.Subject, out var candidateMemoryKey) &&
                                string.Equals(candidateMemoryKey, targetMemoryKey, StringComparison.Ordinal))
            .ToArray();
        foreach (var candidate in matches)
        {
            if (candidate.SelectedDestination != destination)
            {
                candidate.SelectedDestination = destination;
            }

            if (!candidate.IsSelected)
            {
                candidate.IsSelected = true;
            }
        }

        return matches.Select(candidate => candidate.Candidate.CandidateId).ToArray();
    }

    /// <summary>
    /// Drops every pending opt-in that shares the given memory key, whatever candidate it belongs
    /// to. The matching keys are copied to an array first, so the dictionary is not changed while
    /// it is being enumerated.
    /// </summary>
    private void RemoveSenderMemoryOptIns(string memoryKey)
    {
        foreach (var candidateId in _senderMemoryOptInsByCandidateId
                     .Where(pair => string.Equals(pair.Value.MemoryKey, memoryKey, StringComparison.Ordinal))
                     .Select(pair => pair.Key)
                     .ToArray())
        {
            _senderMemoryOptInsByCandidateId.Remove(candidateId);
        }
    }

    /// <summary>
    /// Throws when no account is connected. Trash takes precedence over any folder value. Otherwise
    /// a destination with a `Value` becomes a system-folder memory, and one without a `Value`
    /// becomes a custom-folder memory keyed by its display name.
    /// </summary>
    private OrganizationSenderMemory CreateSenderMemory(
        string senderAddress,
        string? subject,
        ProFolderOption destination)
    {
        var account = Account ?? throw new InvalidOperationException("No connected account is available.");
        if (destination.IsTrash)
        {
            return OrganizationSenderMemory.CreateTrash(account.AccountId, senderAddress, subject);
        }

        return destination.Value is { } value
            ? OrganizationSenderMemory.CreateSystemFolder(account.AccountId, senderAddress, subject, value)
            : OrganizationSenderMemory.CreateCustomFolder(account.AccountId, senderAddress, subject, destination.DisplayName);
    }

    /// <summary>
    /// Clears every field the prompt relies on, including the flag that would resume refiling
    /// afterwards. It then raises change notifications for the two derived prompt properties so
    /// bindings re-read them.
    /// </summary>
    private void CloseSenderMemoryPrompt()
    {
        IsSenderMemoryPromptOpen = false;
        _senderMemoryPromptCandidate = null;
        _senderMemoryPromptRunMessage = null;
        _senderMemoryPromptDestination = null;
        _continueRefileAfterSenderMemoryPrompt = false;
        OnPropertyChanged(nameof(SenderMemoryPromptDetail));
        OnPropertyChanged(nameof(SenderMemoryPromptConfirmLabel));
    }

    /// <summary>
    /// Saves the pending post-run memory only if all three conditions hold: a memory is pending, at
    /// least one verified move matches its sender/subject pattern, and the run's destination
    /// identity equals the memory's. Any failure, including cancellation, is swallowed, because the
    /// moves themselves have already completed.
    /// </summary>
    private async Task PersistPostRunSenderMemorySafelyAsync(
        string accountId,
        IReadOnlyCollection<OrganizationMovedMessageReceipt> verifiedMoves,
        ProFolderOption destination,
        CancellationToken cancellationToken)
    {
        if (_pendingPostRunSenderMemory is not { } memory || verifiedMoves.Count == 0)
        {
            return;
        }

        if (!verifiedMoves.Any(move => memory.Matches(accountId, move.SenderAddress, move.Subject)))
        {
            return;
        }

        // Identity strings take the form `trash`, `system:<value>` or `custom:<display name>`, and
        // are compared case-insensitively. For example, a custom folder named Receipts yields
        // `custom:Receipts`, which equals a stored `CUSTOM:receipts`.
        var destinationIdentity = destination.IsTrash
            ? "trash"
            : destination.Value is { } value
                ? $"system:{value}"
                : $"custom:{destination.DisplayName}";
        if (!string.Equals(memory.DestinationIdentity, destinationIdentity, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            await _senderMemoryStore
                .ApplyAsync(accountId, [memory], [], cancellationToken)
                .ConfigureAwait(true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keeps only opt-ins whose candidate was actually moved, was among the selected requests, and
    /// whose memory still matches that request's destination. Rules are grouped by memory key. A
    /// group is saved, as its last rule, only when all of its rules agree on the destination
    /// identity. For example, two opt-ins for the same key that both go to `custom:Receipts` save
    /// one rule, while one to Trash and one to a system folder save nothing for that key.
    /// </summary>
    private async Task PersistConfirmedSenderMemoryAsync(
        string accountId,
        IReadOnlyCollection<OrganizationMoveRequest> selected,
        IReadOnlyCollection<Guid> movedCandidateIds,
        CancellationToken cancellationToken)
    {
        if (movedCandidateIds.Count == 0 || _senderMemoryOptInsByCandidateId.Count == 0)
        {
            return;
        }

        var movedIds = movedCandidateIds.ToHashSet();
        // `ToDictionary` requires `selected` to contain each candidate ID at most once; a
        // duplicate would throw here.
        var selectedByCandidateId = selected.ToDictionary(request => request.Candidate.CandidateId, request => request);
        var rules = _senderMemoryOptInsByCandidateId
            .Where(pair => movedIds.Contains(pair.Key) &&
                           selectedByCandidateId.TryGetValue(pair.Key, out var request) &&
                           SenderMemoryMatchesMoveRequest(pair.Value, request))
            .Select(pair => pair.Value)
            .GroupBy(rule => rule.MemoryKey, StringComparer.Ordinal)
            .Select(group =>
                group.Select(rule => rule.DestinationIdentity).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
                    ? group.Last()
                    : null)
            .Where(rule => rule is not null)
            .Cast<OrganizationSenderMemory>()
            .ToArray();
        if (rules.Length == 0)
        {
            return;
        }

        try
        {
            await _senderMemoryStore
                .ApplyAsync(accountId, rules, [], cancellationToken)
                .ConfigureAwait(true);
        }
        catch
        {
            // A committed move should remain visible and recoverable despite a failed memory-only write.
        }
    }

    /// <summary>
    /// The sender/subject pattern must match first. Then the destination kinds must agree: Trash
    /// with Trash, a system folder by equal value, or a custom folder by case-insensitive name.
    /// </summary>
    private static bool SenderMemoryMatchesMoveRequest(
        OrganizationSenderMemory memory,
        OrganizationMoveRequest request)
    {
        if (!memory.Matches(request.Candidate.AccountId, request.Candidate.SenderAddress, request.Candidate.Subject))
        {
            return false;
        }

        if (request.IsTrashDestination)
        {
            return memory.DestinationKind == OrganizationSenderMemoryDestinationKind.Trash;
        }

        return request.DestinationFolder is { } folder
            ? memory.DestinationKind == OrganizationSenderMemoryDestinationKind.SystemFolder && memory.SystemFolder == folder
            : memory.DestinationKind == OrganizationSenderMemoryDestinationKind.CustomFolder &&
              string.Equals(memory.CustomFolderName, request.DestinationFolderName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cancellation is rethrown so the run can stop. Any other load failure yields an empty set, so
    /// the run continues without learned Trash rules rather than failing.
    /// </summary>
    private async Task<IReadOnlySet<OrganizationTrashRule>> LoadLearnedTrashRulesSafelyAsync(
        string accountId,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _trashRuleStore.LoadAsync(accountId, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return new HashSet<OrganizationTrashRule>();
        }
    }

    /// <summary>
    /// Builds a rule from the sender and the classifier's proposed folder. Callers must filter out
    /// unclassified candidates first, because a candidate with no `ProposedFolder` throws.
    /// </summary>
    private static OrganizationTrashRule CreateTrashRuleForClassifiedCandidate(OrganizationMoveRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (request.Candidate.ProposedFolder is not { } classifiedFolder)
        {
            throw new InvalidOperationException("Only classified organization candidates can create learned Trash rules.");
        }

        return OrganizationTrashRule.Create(request.Candidate.SenderAddress, classifiedFolder);
    }

    /// <summary>
    /// When a moved, classified message went to a non-Trash destination that matches its opted-in
    /// sender memory, the learned Trash rule for that sender and classified folder is removed.
    /// These rules go in the removal argument of `ApplyAsync`, and `ToHashSet` collapses rules that
    /// are equal. A failed write is ignored, as the comment below explains.
    /// </summary>
    private async Task RemoveConflictingLegacyTrashPreferencesAsync(
        string accountId,
        IReadOnlyCollection<OrganizationMoveRequest> selected,
        IReadOnlyCollection<Guid> movedCandidateIds,
        CancellationToken cancellationToken)
    {
        if (movedCandidateIds.Count == 0)
        {
            return;
        }

        var movedIds = movedCandidateIds.ToHashSet();
        var obsoleteRules = selected
            .Where(request =>
                movedIds.Contains(request.Candidate.CandidateId) &&
                !request.IsTrashDestination &&
                request.Candidate.ProposedFolder is not null &&
                _senderMemoryOptInsByCandidateId.TryGetValue(request.Candidate.CandidateId, out var memory) &&
                SenderMemoryMatchesMoveRequest(memory, request))
            .Select(CreateTrashRuleForClassifiedCandidate)
            .ToHashSet()
            .ToArray();
        if (obsoleteRules.Length == 0)
        {
            return;
        }

        try
        {
            await _trashRuleStore
                .ApplyAsync(accountId, [], obsoleteRules, cancellationToken)
                .ConfigureAwait(true);
        }
        catch
        {
            // A committed non-Trash move should remain visible and recoverable despite a failed best-effort cleanup.
        }
    }

    /// <summary>
    /// Updates the review after a move stopped early. Moved candidates are removed first, so
    /// `ProposedCount` counts only what remains. A missing failure kind is treated as `Unexpected`.
    /// </summary>
    private void HandleMoveFailure(OrganizationMoveResult result)
    {
        RemoveMovedCandidates(result.MovedCandidateIds);

        ProposedCount = Candidates.Count;
        MoveProgress = result.Moved;
        // `Math.Max` keeps the processed counter from dropping below a value already reported
        // during the run.
        MoveProcessed = Math.Max(MoveProcessed, result.Moved + result.Skipped);
        MoveTotal = result.Requested;
        MoveFailedOrSkipped = result.Skipped;
        OperationCompleted = result.Moved + result.Skipped;
        OperationTotal = result.Requested;
        MovedCount = result.Moved;
        SkippedCount = result.Skipped;
        _completionCounts = result.DestinationCounts;
        SetBillsFifoArchivedCount(result.BillsFifoArchived);
        OnCandidateChanged();

        var detail = (result.FailureKind ?? OrganizationFailureKind.Unexpected) switch
        {
            OrganizationFailureKind.Cancelled => "The operation was stopped. Messages that could not be confirmed as moved were not counted.",
            OrganizationFailureKind.ConnectionLost => "Automatic reconnect could not restore the account. Reconnect before trying the remaining messages again.",
            OrganizationFailureKind.FolderUnavailable => "A chosen destination folder could not be prepared safely. The remaining messages stayed in Inbox.",
            OrganizationFailureKind.MailboxChanged => "Inbox changed after the scan. Run a fresh organization scan before moving anything else.",
            OrganizationFailureKind.MoveNotSupported => "Your email provider does not support the safe move method E-Mail Janitor requires.",
            OrganizationFailureKind.MoveVerificationFailed => "E-Mail Janitor could not confirm the complete result. Check the account before trying again.",
            OrganizationFailureKind.ProLicenseRequired => "Pro access is no longer available, so the remaining messages were not moved.",
            _ => "The remaining messages could not be organized safely. Nothing else was reported as moved."
        };

        // For example, with 10 requested, 3 moved and 1 skipped, the notice reads "4 of 10
        // selected messages were handled… 3 moves finished; 1 were skipped." followed by the
        // detail text. With exactly one move it reads "1 move finished".
        var handled = result.Moved + result.Skipped;
        ReviewNotice = handled <= 0
            ? detail
            : $"{handled:N0} of {result.Requested:N0} selected messages were handled before the operation stopped. {result.Moved:N0} move{(result.Moved == 1 ? " finished" : "s finished")}; {result.Skipped:N0} were skipped. {detail}";

        // If candidates remain, the user returns to review to retry them. If none remain, an error
        // state is shown, and its title depends on whether anything moved.
        if (Candidates.Count > 0)
        {
            State = OrganizationUiState.Review;
        }
        else
        {
            ErrorTitle = result.Moved > 0 ? "The organization result needs attention" : "No messages were confirmed as moved";
            ErrorDetail = detail;
            State = OrganizationUiState.Error;
        }
    }

    /// <summary>
    /// Walks the list backwards so that `RemoveAt` never shifts an index that has not been visited
    /// yet. It then rebuilds the filter chips and the visible list from the remaining candidates.
    /// </summary>
    private void RemoveMovedCandidates(IReadOnlyCollection<Guid> movedCandidateIds)
    {
        if (movedCandidateIds.Count == 0)
        {
            return;
        }

        var movedIds = movedCandidateIds.ToHashSet();
        for (var index = Candidates.Count - 1; index >= 0; index--)
        {
            if (movedIds.Contains(Candidates[index].Candidate.CandidateId))
            {
                Candidates.RemoveAt(index);
            }
        }

        RefreshReviewDestinationFilter();
    }

    private void CancelConfirmation()
    {
        IsConfirmationOpen = false;
    }

    /// <summary>
    /// Cancels any earlier preview read and clears the old text before starting a new one. The
    /// token source is linked to `_lifetime`, so disposing the view model also cancels the read.
    /// The load is started without being awaited. The local copy of the source lets the load later
    /// tell whether it is still the current one.
    /// </summary>
    private void BeginReviewPreviewLoad(OrganizationCandidateViewModel candidate)
    {
        CancelReviewPreviewRead();
        ReviewPreviewBody = string.Empty;
        ReviewPreviewStatus = string.Empty;
        IsReviewPreviewStatusError = false;
        if (candidate is null)
        {
            IsReviewPreviewLoading = false;
            return;
        }

        if (_mailboxReader is null)
        {
            IsReviewPreviewLoading = false;
            ReviewPreviewStatus = "Message preview is not available for this connection.";
            IsReviewPreviewStatusError = true;
            return;
        }

        _reviewPreviewCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var cancellation = _reviewPreviewCancellation;
        IsReviewPreviewLoading = true;
        ReviewPreviewStatus = "Loading the message body read-only…";
        _ = LoadReviewPreviewAsync(candidate, cancellation);
    }

    /// <summary>
    /// Reads the message body by folder, UID validity and UID. Results and errors are shown only
    /// while the same candidate is still selected, so a slow read cannot overwrite a newer
    /// selection.
    /// </summary>
    private async Task LoadReviewPreviewAsync(
        OrganizationCandidateViewModel candidate,
        CancellationTokenSource cancellation)
    {
        try
        {
            var source = candidate.Candidate;
            var preview = await _mailboxReader!.ReadMessagePreviewAsync(
                source.FolderFullName,
                source.FolderUidValidity,
                source.MessageUid,
                cancellation.Token).ConfigureAwait(true);
            // The selection may have changed, or the read been cancelled, while the read was
            // awaited. In either case the body is discarded.
            if (cancellation.IsCancellationRequested || !ReferenceEquals(SelectedReviewCandidate, candidate))
            {
                return;
            }

            ReviewPreviewBody = preview.BodyText;
            ReviewPreviewStatus = "Read-only preview loaded. Opening this preview did not mark the message read or move it.";
            IsReviewPreviewStatusError = false;
        }
        catch (OperationCanceledException)
        {
        }
        catch (OrganizationException ex)
        {
            if (ReferenceEquals(SelectedReviewCandidate, candidate))
            {
                ReviewPreviewStatus = ex.FailureKind switch
                {
                    OrganizationFailureKind.MailboxChanged =>
                        "This message changed or is no longer available at its scanned location. Run Organization again before moving it.",
                    OrganizationFailureKind.ConnectionLost =>
                        "The message preview could not be loaded because the mail connection was interrupted. Nothing was changed.",
                    _ => "The message preview could not be loaded. Nothing was changed."
                };
                IsReviewPreviewStatusError = true;
            }
        }
        catch (Exception)
        {
            if (ReferenceEquals(SelectedReviewCandidate, candidate))
            {
                ReviewPreviewStatus = "The message preview could not be loaded. Nothing was changed.";
                IsReviewPreviewStatusError = true;
            }
        }
        finally
        {
            // Only the load that still owns the field clears the loading flag and disposes its
            // source. A source that was replaced has already been disposed by
            // `CancelReviewPreviewRead`.
            if (ReferenceEquals(_reviewPreviewCancellation, cancellation))
            {
                IsReviewPreviewLoading = false;
                _reviewPreviewCancellation = null;
                cancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// Sets the backing field directly, then raises notifications for the selection and every
    /// preview property derived from it, and refreshes the clear command's enabled state.
    /// </summary>
    private void ClearReviewPreview()
    {
        CancelReviewPreviewRead();
        _selectedReviewCandidate = null;
        OnPropertyChanged(nameof(SelectedReviewCandidate));
        OnPropertyChanged(nameof(HasReviewPreviewSelection));
        OnPropertyChanged(nameof(ReviewPreviewSender));
        OnPropertyChanged(nameof(ReviewPreviewSubject));
        OnPropertyChanged(nameof(ReviewPreviewReceived));
        OnPropertyChanged(nameof(ReviewPreviewSourceFolder));
        ReviewPreviewBody = string.Empty;
        ReviewPreviewStatus = string.Empty;
        IsReviewPreviewStatusError = false;
        IsReviewPreviewLoading = false;
        ClearReviewPreviewCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Detaches the field before cancelling. A load that finishes afterwards then sees a mismatch
    /// and does not dispose the source a second time. `ObjectDisposedException` from `Cancel` is
    /// ignored, and the source is always disposed here.
    /// </summary>
    private void CancelReviewPreviewRead()
    {
        var cancellation = _reviewPreviewCancellation;
        _reviewPreviewCancellation = null;
        if (cancellation is null)
        {
            return;
        }

        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// A null chip throws. Otherwise the chip's destination becomes the active filter and the view
    /// is rebuilt.
    /// </summary>
    private void SelectReviewDestinationFilter(ReviewDestinationFilterChipViewModel? chip)
    {
        ArgumentNullException.ThrowIfNull(chip);
        _selectedReviewDestinationFilter = chip.Destination;
        RefreshReviewDestinationFilter();
    }

    /// <summary>
    /// Chips are rebuilt from the current candidates' destination names, and the visible list is
    /// refilled with the candidates that match the active filter. If the selected candidate was
    /// filtered out, its preview is cleared.
    /// </summary>
    private void RefreshReviewDestinationFilter()
    {
        var chips = ReviewDestinationFilter.BuildChips(
            Candidates.Select(candidate => candidate.DestinationDisplayName),
            _selectedReviewDestinationFilter);
        ReviewDestinationFilters.Clear();
        foreach (var chip in chips)
        {
            ReviewDestinationFilters.Add(chip);
        }

        VisibleReviewCandidates.Clear();
        foreach (var candidate in Candidates.Where(candidate => ReviewDestinationFilter.Matches(candidate.DestinationDisplayName, _selectedReviewDestinationFilter)))
        {
            VisibleReviewCandidates.Add(candidate);
        }

        if (SelectedReviewCandidate is not null && !VisibleReviewCandidates.Contains(SelectedReviewCandidate))
        {
            ClearReviewPreview();
        }

        OnPropertyChanged(nameof(ReviewVisibleCount));
        OnPropertyChanged(nameof(ReviewTotalCount));
        OnPropertyChanged(nameof(ReviewFilterSummary));
        SelectReviewDestinationFilterCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Clears the preview, the active filter, the chips and the visible list, then raises the count
    /// and summary notifications.
    /// </summary>
    private void ResetReviewDestinationFilter()
    {
        ClearReviewPreview();
        _selectedReviewDestinationFilter = null;
        ReviewDestinationFilters.Clear();
        VisibleReviewCandidates.Clear();
        OnPropertyChanged(nameof(ReviewVisibleCount));
        OnPropertyChanged(nameof(ReviewTotalCount));
        OnPropertyChanged(nameof(ReviewFilterSummary));
        SelectReviewDestinationFilterCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Ignored outside review or while busy. The move confirmation is closed first. With unsaved
    /// changes the user is asked before anything is discarded; without them the review resets
    /// immediately.
    /// </summary>
    private void RequestCancelReview()
    {
        if (!IsReview || IsBusy)
        {
            return;
        }

        IsConfirmationOpen = false;
        if (HasUnsavedReviewChanges)
        {
            IsCancelReviewConfirmationOpen = true;
            return;
        }

        ResetForAnotherScan();
    }

    /// <summary>
    /// Checks again that the dialog is open and that nothing is busy before discarding the review.
    /// </summary>
    private void ConfirmCancelReview()
    {
        if (!IsCancelReviewConfirmationOpen || IsBusy)
        {
            return;
        }

        IsCancelReviewConfirmationOpen = false;
        ResetForAnotherScan();
    }

    private void KeepReview()
    {
        IsCancelReviewConfirmationOpen = false;
    }

    /// <summary>
    /// Does nothing when no operation token source is present.
    /// </summary>
    private void CancelOperation()
    {
        _operationCancellation?.Cancel();
    }

    private void SelectAll()
    {
        SetAllSelections(true);
    }

    private void ClearSelection()
    {
        SetAllSelections(false);
    }

    /// <summary>
    /// `_isBulkSelectionUpdate` stays set during the loop and is cleared in `finally`, even if a
    /// setter throws. A single `OnCandidateChanged` call follows the loop.
    /// </summary>
    private void SetAllSelections(bool selected)
    {
        _isBulkSelectionUpdate = true;
        try
        {
            foreach (var candidate in Candidates)
            {
                candidate.IsSelected = selected;
            }
        }
        finally
        {
            _isBulkSelectionUpdate = false;
        }

        OnCandidateChanged();
    }

    /// <summary>
    /// The mailbox commands require a visible browser, a reader, a connected account, no load in
    /// progress and no open dialog. Opening a folder also needs a selected folder, and paging needs
    /// a loaded folder that has more messages.
    /// </summary>
    private bool CanRefreshMailbox()
    {
        return IsMailboxBrowserVisible && _mailboxReader is not null && Account is not null && !IsMailboxLoading && !IsAnyDialogOpen;
    }

    private bool CanOpenSelectedMailboxFolder()
    {
        return CanRefreshMailbox() && SelectedMailboxFolder is not null;
    }

    private bool CanLoadMoreMailboxMessages()
    {
        return CanRefreshMailbox() && LoadedMailboxFolder is not null && HasMoreMailboxMessages;
    }
}
