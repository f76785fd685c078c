/*
 * Keeps lifetime and last-run Organization statistics and drives a per-destination drilldown where
 * the user reviews the messages a run moved, selects some, and refiles or undoes them.
 * TryCaptureRunDestinationMessages stores verified moves grouped by destination, plus each
 * message's previous folder, only when they match the run's reported counts exactly.
 * RefreshRunDestinationStatistics then builds one card per destination, and a card opens the
 * drilldown through OpenRunDestinationDrilldown. _isBulkRunSelectionUpdate suppresses per-row
 * notifications while many rows change, so OnRunMessageSelectionChanged runs once afterwards. A
 * refile request may open a sender-memory prompt before the refile confirmation.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    public bool HasUndoStatus => !string.IsNullOrWhiteSpace(UndoStatus);
    public bool IsUndoStatusError
    {
        get => _isUndoStatusError;
        private set => SetProperty(ref _isUndoStatusError, value);
    }
    public int UndoCompleted
    {
        get => _undoCompleted;
        private set
        {
            if (SetProperty(ref _undoCompleted, value))
            {
                OnPropertyChanged(nameof(UndoProgressText));
            }
        }
    }
    public int UndoTotal
    {
        get => _undoTotal;
        private set
        {
            if (SetProperty(ref _undoTotal, value))
            {
                OnPropertyChanged(nameof(UndoProgressText));
            }
        }
    }
    /// <summary>
    /// Math.Min caps the shown completed count at the total, so 12 completed of 10 reads "10 of 10
    /// restored". With a total of 0 the text is empty.
    /// </summary>
    public string UndoProgressText => UndoTotal > 0
        ? $"{Math.Min(UndoCompleted, UndoTotal):N0} of {UndoTotal:N0} restored"
        : string.Empty;
    /// <summary>
    /// The wording depends on whether the whole run or a selection is being undone, and becomes
    /// singular only when UndoTotal is exactly 1.
    /// </summary>
    public string UndoConfirmationTitle
    {
        get
        {
            if (_isUndoWholeRunRequest)
            {
                return UndoTotal == 1
                    ? "Undo this run?"
                    : $"Undo {UndoTotal:N0} messages from this run?";
            }

            return UndoTotal == 1
                ? "Undo this message?"
                : $"Undo {UndoTotal:N0} selected messages?";
        }
    }
    public string UndoConfirmationDetail
    {
        get
        {
            // Candidates with no recorded restore target or a blank folder name are dropped, and
            // names that differ only in case count once.
            var restoreTargets = _pendingUndoCandidateIds
                .Select(candidateId => _undoRestoreTargets.TryGetValue(candidateId, out var target) ? target.DisplayName : null)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Only a single distinct folder is named. No names, or two or more names, fall back to
            // the generic per-message wording.
            var restoreSummary = restoreTargets.Length == 1
                ? $"restore the selected mail to {restoreTargets[0]}"
                : "restore each selected message to its recorded previous folder";
            return $"E-Mail Janitor will {restoreSummary}. A message is only counted after the restore finishes successfully. If a restore cannot be confirmed, it stays available to retry.";
        }
    }
    public string UndoConfirmLabel => _isUndoWholeRunRequest
        ? "Confirm undo last run"
        : "Confirm undo selected";
    public bool HasLifetimeStatistics => _lifetimeStatistics.HasActivity;
    public long LifetimeRunsCompleted => _lifetimeStatistics.CompletedRuns;
    public long LifetimeOrganizedCount => _lifetimeStatistics.Organized;
    public long LifetimeTrashCount => _lifetimeStatistics.Trashed;
    /// <summary>
    /// Destinations with a zero or negative lifetime count are not counted.
    /// </summary>
    public int LifetimeDestinationCount => _lifetimeStatistics.DestinationCounts.Count(pair => pair.Value > 0);
    /// <summary>
    /// The stored UTC timestamp is converted to local time and formatted with the short "g"
    /// pattern.
    /// </summary>
    public string LifetimeLastRunText => _lifetimeStatistics.LastCompletedAtUtc is { } timestamp
        ? $"Last completed {timestamp.ToLocalTime():g}"
        : "No completed Organization runs recorded yet";
    public bool HasStatisticsStatus => !string.IsNullOrWhiteSpace(StatisticsStatus);
    public string StatisticsStatus
    {
        get => _statisticsStatus;
        private set
        {
            if (SetProperty(ref _statisticsStatus, value))
            {
                OnPropertyChanged(nameof(HasStatisticsStatus));
            }
        }
    }
    /// <summary>
    /// With preserveCurrentRun true, only the lifetime totals are replaced. The in-memory last run,
    /// its bills count and its destination cards are kept.
    /// </summary>
    private void ApplyStatisticsSnapshot(OrganizationStatisticsSnapshot snapshot, bool preserveCurrentRun)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _lifetimeStatistics = snapshot.Lifetime;
        if (!preserveCurrentRun)
        {
            _lastCompletedRun = snapshot.LastCompletedRun;
            SetBillsFifoArchivedCount(_lastCompletedRun?.BillsFifoArchived ?? 0);
        }
        RefreshLifetimeDestinationStatistics();
        if (!preserveCurrentRun)
        {
            RefreshRunDestinationStatistics(_lastCompletedRun?.DestinationCounts);
        }
        RaiseStatisticsProperties();
        RaisePersistentLastRunReviewProperties();
    }

    /// <summary>
    /// Replaces the last run with one just finished in this session, then rebuilds the run cards
    /// from its counts.
    /// </summary>
    private void ApplyCurrentRunStatistics(OrganizationRunStatistics run)
    {
        ArgumentNullException.ThrowIfNull(run);
        _lastCompletedRun = run;
        SetBillsFifoArchivedCount(run.BillsFifoArchived);
        RefreshRunDestinationStatistics(run.DestinationCounts);
        RaiseStatisticsProperties();
        RaisePersistentLastRunReviewProperties();
    }

    /// <summary>
    /// Also discards the captured drilldown messages and undo targets through
    /// ClearRunDestinationDrilldown, so no card can reopen stale data.
    /// </summary>
    private void ClearStatisticsSnapshot()
    {
        _lifetimeStatistics = OrganizationLifetimeStatistics.Empty;
        _lastCompletedRun = null;
        SetBillsFifoArchivedCount(0);
        StatisticsStatus = string.Empty;
        RunDestinationStatistics.Clear();
        LifetimeDestinationStatistics.Clear();
        ClearRunDestinationDrilldown();
        RaiseStatisticsProperties();
        RaisePersistentLastRunReviewProperties();
    }

    /// <summary>
    /// Rebuilds the cards from scratch. Null counts leave the collection empty but still raise the
    /// change notifications.
    /// </summary>
    private void RefreshRunDestinationStatistics(IReadOnlyDictionary<string, int>? destinationCounts)
    {
        RunDestinationStatistics.Clear();
        if (destinationCounts is null)
        {
            OnPropertyChanged(nameof(HasRunDestinationStatistics));
            RaisePersistentLastRunReviewProperties();
            return;
        }
        // Zero counts are skipped. Cards are ordered by count descending, then by name ignoring
        // case, so {A:3, b:3, C:5} gives C, A, b.
        foreach (var destination in destinationCounts
                     .Where(pair => pair.Value > 0)
                     .OrderByDescending(pair => pair.Value)
                     .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Parity is true only when a captured message list exists for this destination and its
            // length equals the reported count. This depends on whatever _runDestinationMessages
            // holds when the cards are built.
            var hasCaptureParity = _runDestinationMessages.TryGetValue(destination.Key, out var visibleMessages)
                                   && visibleMessages.Count == destination.Value;
            RunDestinationStatistics.Add(new OrganizationRunDestinationCardViewModel(
                destination.Key,
                destination.Value,
                hasCaptureParity,
                OpenRunDestinationDrilldown));
        }
        OnPropertyChanged(nameof(HasRunDestinationStatistics));
        RaisePersistentLastRunReviewProperties();
    }

    /// <summary>
    /// Returns false without touching previously captured state whenever the verified moves fail to
    /// reconcile with the result. State is replaced only after every check passes.
    /// </summary>
    private bool TryCaptureRunDestinationMessages(IReadOnlyCollection<OrganizationMoveRequest> selected, OrganizationMoveResult result)
    {
        // Every reported move must have a verified record.
        if (result.VerifiedMoves is null || result.VerifiedMoves.Count != result.Moved)
        {
            return false;
        }
        var selectedIds = selected.Select(request => request.Candidate.CandidateId).ToHashSet();
        // A verified move for a candidate that was not in the selection rejects the whole capture.
        if (result.VerifiedMoves.Any(move => !selectedIds.Contains(move.CandidateId)))
        {
            return false;
        }
        // Each selected candidate's current folder becomes its undo restore target, and a blank
        // folder name rejects the capture below.
        var restoreTargets = selected.ToDictionary(
            request => request.Candidate.CandidateId,
            request => new OrganizationUndoRestoreTarget(
                request.Candidate.FolderFullName,
                GetUndoRestoreDisplayName(request.Candidate.FolderFullName)));
        if (restoreTargets.Count != selectedIds.Count || restoreTargets.Values.Any(target => string.IsNullOrWhiteSpace(target.FolderFullName)))
        {
            return false;
        }
        // Moves are grouped by destination name ignoring case, and each group is sorted newest
        // first, then by sender name.
        var captureByDestination = result.VerifiedMoves
            .GroupBy(move => move.DestinationDisplayName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<OrganizationRunMessageViewModel>)group
                    .Select(move => new OrganizationRunMessageViewModel(move, OnRunMessageSelectionChanged))
                    .OrderByDescending(message => message.ReceivedAt)
                    .ThenBy(message => message.SenderName, StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                StringComparer.OrdinalIgnoreCase);
        // The grouped rows must add up to the moved total.
        if (captureByDestination.Sum(pair => pair.Value.Count) != result.Moved)
        {
            return false;
        }
        // This check and the next one require a one-to-one match between groups and positive
        // reported counts. For example, reported {Bills:2} with captured Bills 1 and News 1 has
        // the right sum of 2 but fails here.
        foreach (var destination in result.DestinationCounts.Where(pair => pair.Value > 0))
        {
            if (!captureByDestination.TryGetValue(destination.Key, out var visibleMessages)
                || visibleMessages.Count != destination.Value)
            {
                return false;
            }
        }
        if (captureByDestination.Any(pair => !result.DestinationCounts.TryGetValue(pair.Key, out var count) || count != pair.Value.Count))
        {
            return false;
        }
        // Captured messages and restore targets are replaced together, and undo progress is reset
        // for the new run.
        _runDestinationMessages.Clear();
        foreach (var destination in captureByDestination)
        {
            _runDestinationMessages[destination.Key] = destination.Value;
        }
        _undoRestoreTargets.Clear();
        foreach (var target in restoreTargets)
        {
            _undoRestoreTargets[target.Key] = target.Value;
        }
        UndoStatus = string.Empty;
        IsUndoStatusError = false;
        UndoCompleted = 0;
        UndoTotal = 0;
        RaiseUndoAvailabilityChanged();
        RaisePersistentLastRunReviewProperties();
        return true;
    }

    /// <summary>
    /// Last-run actions need Pro, a selected account, a persisted last-run review and one of four
    /// idle states.
    /// </summary>
    private bool CanInteractWithLastRun() => IsProEnabled
                                             && Account is not null
                                             && HasPersistentLastRunReview
                                             && State is OrganizationUiState.Ready or OrganizationUiState.Review or OrganizationUiState.Empty or OrganizationUiState.Completed;

    /// <summary>
    /// Does nothing unless interaction is allowed, the view is not busy, and messages were captured
    /// for this destination name.
    /// </summary>
    private void OpenRunDestinationDrilldown(string destination)
    {
        if (!CanInteractWithLastRun()
            || IsBusy
            || string.IsNullOrWhiteSpace(destination)
            || !_runDestinationMessages.TryGetValue(destination, out var messages))
        {
            return;
        }
        var reportedCount = 0;
        // The reported count is looked up ignoring case. A missing last run or a missing entry
        // leaves it at 0, which blocks opening.
        if (_lastCompletedRun is not null)
        {
            foreach (var count in _lastCompletedRun.DestinationCounts)
            {
                if (string.Equals(count.Key, destination, StringComparison.OrdinalIgnoreCase))
                {
                    reportedCount = count.Value;
                    break;
                }
            }
        }
        // The captured messages must match the reported count for this destination
        // exactly; otherwise no local action is offered.
        if (reportedCount <= 0 || messages.Count != reportedCount)
        {
            return;
        }
        RefileStatus = string.Empty;
        IsRefileStatusError = false;
        SelectedRunDestinationMessages.Clear();
        // Each row is deselected while the flag is set, so the rows' selection callbacks do not
        // fire once per row. A single notification is raised at the end.
        _isBulkRunSelectionUpdate = true;
        try
        {
            foreach (var message in messages)
            {
                message.IsSelected = false;
                SelectedRunDestinationMessages.Add(message);
            }
        }
        finally
        {
            _isBulkRunSelectionUpdate = false;
        }
        // The destination must be set before refreshing refile options, because those options
        // exclude it.
        SelectedRunDestination = destination;
        RefreshRefileDestinationOptions();
        OnPropertyChanged(nameof(SelectedRunDestinationHeadline));
        OnRunMessageSelectionChanged();
        IsRunDestinationDrilldownOpen = true;
    }

    /// <summary>
    /// Refuses to close while busy or while undo confirmation is open. Captured messages are kept,
    /// so the drilldown can be reopened.
    /// </summary>
    private void CloseRunDestinationDrilldown()
    {
        if (!IsRunDestinationDrilldownOpen || IsBusy || IsUndoConfirmationOpen)
        {
            return;
        }
        IsRefileConfirmationOpen = false;
        IsUndoConfirmationOpen = false;
        IsRunDestinationDrilldownOpen = false;
        SelectedRunDestination = string.Empty;
        SelectedRunDestinationMessages.Clear();
        RefileDestinationOptions.Clear();
        SelectedRefileDestination = null;
        OnPropertyChanged(nameof(SelectedRunDestinationHeadline));
        OnRunMessageSelectionChanged();
    }

    /// <summary>
    /// Closes every review dialog and selection but keeps the captured messages, restore targets
    /// and undo progress, unlike ClearRunDestinationDrilldown.
    /// </summary>
    private void ResetRunDestinationReviewUi()
    {
        IsRefileConfirmationOpen = false;
        IsUndoConfirmationOpen = false;
        _pendingUndoCandidateIds.Clear();
        _isUndoWholeRunRequest = false;
        SelectedRunDestinationMessages.Clear();
        RefileDestinationOptions.Clear();
        SelectedRefileDestination = null;
        SelectedRunDestination = string.Empty;
        IsRunDestinationDrilldownOpen = false;
        RefileStatus = string.Empty;
        IsRefileStatusError = false;
        _pendingPostRunSenderMemory = null;
        OnPropertyChanged(nameof(SelectedRunDestinationHeadline));
        OnRunMessageSelectionChanged();
        RaiseUndoAvailabilityChanged();
        RaisePersistentLastRunReviewProperties();
    }

    /// <summary>
    /// Full teardown: unlike ResetRunDestinationReviewUi, it also forgets captured messages,
    /// restore targets, pending undo ids and undo progress.
    /// </summary>
    private void ClearRunDestinationDrilldown()
    {
        _runDestinationMessages.Clear();
        _undoRestoreTargets.Clear();
        _pendingUndoCandidateIds.Clear();
        UndoStatus = string.Empty;
        IsUndoStatusError = false;
        UndoCompleted = 0;
        UndoTotal = 0;
        SelectedRunDestinationMessages.Clear();
        RefileDestinationOptions.Clear();
        SelectedRefileDestination = null;
        SelectedRunDestination = string.Empty;
        IsRefileConfirmationOpen = false;
        IsUndoConfirmationOpen = false;
        _isUndoWholeRunRequest = false;
        IsRunDestinationDrilldownOpen = false;
        RefileStatus = string.Empty;
        IsRefileStatusError = false;
        _pendingPostRunSenderMemory = null;
        OnPropertyChanged(nameof(SelectedRunDestinationHeadline));
        OnRunMessageSelectionChanged();
        RaiseUndoAvailabilityChanged();
        RaisePersistentLastRunReviewProperties();
    }

    /// <summary>
    /// The current destination is excluded by display name ignoring case. The first remaining
    /// option is preselected, or null if none remain.
    /// </summary>
    private void RefreshRefileDestinationOptions()
    {
        RefileDestinationOptions.Clear();
        foreach (var option in DestinationOptions.Where(option => !string.Equals(option.DisplayName, SelectedRunDestination, StringComparison.OrdinalIgnoreCase)))
        {
            RefileDestinationOptions.Add(option);
        }
        SelectedRefileDestination = RefileDestinationOptions.FirstOrDefault();
    }

    /// <summary>
    /// Skipped during bulk updates. Otherwise it refreshes the count, summary and refile texts, and
    /// re-evaluates every selection, refile and undo command.
    /// </summary>
    private void OnRunMessageSelectionChanged()
    {
        if (_isBulkRunSelectionUpdate)
        {
            return;
        }
        OnPropertyChanged(nameof(SelectedRunMessageCount));
        OnPropertyChanged(nameof(SelectedRunMessageSummary));
        OnPropertyChanged(nameof(RefileConfirmationTitle));
        OnPropertyChanged(nameof(RefileConfirmationDetail));
        SelectAllRunMessagesCommand.NotifyCanExecuteChanged();
        ClearRunMessageSelectionCommand.NotifyCanExecuteChanged();
        RequestRefileCommand.NotifyCanExecuteChanged();
        ConfirmRefileCommand.NotifyCanExecuteChanged();
        RequestUndoSelectedCommand.NotifyCanExecuteChanged();
        RequestUndoLastRunCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// Enabled only while some undo-available row is still unselected.
    /// </summary>
    private bool CanSelectAllRunMessages() => IsRunDestinationDrilldownOpen && !IsBusy
        && SelectedRunDestinationMessages.Any(message => message.IsUndoAvailable && !message.IsSelected);

    /// <summary>
    /// Sets every row selected under the bulk flag, then raises one notification.
    /// </summary>
    private void SelectAllRunMessages()
    {
        _isBulkRunSelectionUpdate = true;
        try
        {
            foreach (var message in SelectedRunDestinationMessages)
            {
                message.IsSelected = true;
            }
        }
        finally
        {
            _isBulkRunSelectionUpdate = false;
        }
        OnRunMessageSelectionChanged();
    }

    private bool CanClearRunMessageSelection() => IsRunDestinationDrilldownOpen && !IsBusy && SelectedRunMessageCount > 0;

    private void ClearRunMessageSelection()
    {
        _isBulkRunSelectionUpdate = true;
        try
        {
            foreach (var message in SelectedRunDestinationMessages)
            {
                message.IsSelected = false;
            }
        }
        finally
        {
            _isBulkRunSelectionUpdate = false;
        }
        OnRunMessageSelectionChanged();
    }

    /// <summary>
    /// The refile target must differ from the destination being reviewed, compared ignoring case.
    /// </summary>
    private bool CanRequestRefile() => CanInteractWithLastRun()
                                       && IsRunDestinationDrilldownOpen && !IsBusy && !IsAnyDialogOpen && SelectedRunMessageCount > 0
                                       && SelectedRefileDestination is not null
                                       && !string.Equals(SelectedRefileDestination.DisplayName, SelectedRunDestination, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Clears any earlier refile status. If the sender-memory prompt opens, the confirmation waits
    /// for that prompt to finish.
    /// </summary>
    private void RequestRefile()
    {
        if (!CanRequestRefile())
        {
            return;
        }
        RefileStatus = string.Empty;
        IsRefileStatusError = false;
        if (TryOpenPostRunSenderMemoryPrompt())
        {
            return;
        }
        IsRefileConfirmationOpen = true;
    }

    /// <summary>
    /// Returns true only when it opened the prompt. Returning false lets RequestRefile open the
    /// confirmation directly.
    /// </summary>
    private bool TryOpenPostRunSenderMemoryPrompt()
    {
        if (Account is not { } account || SelectedRefileDestination is not { } destination)
        {
            return false;
        }
        var selectedMessages = SelectedRunDestinationMessages
            .Where(message => message.IsSelected && message.IsUndoAvailable)
            .ToArray();
        if (selectedMessages.Length == 0)
        {
            return false;
        }

        // Only the selected drilldown rows are considered; the inbox candidate list
        // is not inspected here.
        var senderAddresses = selectedMessages.Select(message => message.SenderAddress.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The prompt applies only when all selected rows share one trimmed sender address,
        // ignoring case.
        if (senderAddresses.Length != 1)
        {
            return false;
        }
        // A subject with no fingerprint maps to an empty string, so any such subject, or two
        // different fingerprints, stops the prompt.
        var normalizedSubjectFingerprints = selectedMessages
            .Select(message => OrganizationMessagePattern.TryCreateFingerprint(message.Subject, out var fingerprint) ? fingerprint : string.Empty)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (normalizedSubjectFingerprints.Length != 1 || string.IsNullOrWhiteSpace(normalizedSubjectFingerprints[0]))
        {
            return false;
        }
        var senderAddress = senderAddresses[0];
        if (!OrganizationSenderMemory.TryCreateMemoryKey(account.AccountId, senderAddress, selectedMessages[0].Subject, out var memoryKey))
        {
            return false;
        }
        // An earlier answer for this memory key is reused without asking. A yes queues a sender
        // memory for the refile, and a no clears it.
        if (_senderMemoryConsentByMemoryKey.TryGetValue(memoryKey, out var rememberThisEmail))
        {
            _pendingPostRunSenderMemory = rememberThisEmail
                ? CreateSenderMemory(senderAddress, selectedMessages[0].Subject, destination)
                : null;
            return false;
        }
        // The first selected message stands for the whole selection, and the continue flag marks
        // that the refile should resume after the prompt.
        _senderMemoryPromptCandidate = null;
        _senderMemoryPromptRunMessage = selectedMessages[0];
        _senderMemoryPromptDestination = destination;
        _continueRefileAfterSenderMemoryPrompt = true;
        OnPropertyChanged(nameof(SenderMemoryPromptDetail));
        OnPropertyChanged(nameof(SenderMemoryPromptConfirmLabel));
        IsSenderMemoryPromptOpen = true;
        return true;
    }

    /// <summary>
    /// Unlike CanRequestRefile, this does not check IsAnyDialogOpen, because the refile
    /// confirmation must itself be open.
    /// </summary>
    private bool CanConfirmRefile() => CanInteractWithLastRun() && IsRunDestinationDrilldownOpen && IsRefileConfirmationOpen && !IsBusy && SelectedRunMessageCount > 0 && SelectedRefileDestination is not null;

    /// <summary>
    /// Ignored while a post-run correction is running. Cancelling drops any queued sender memory so
    /// it is not applied later.
    /// </summary>
    private void CancelRefileConfirmation()
    {
        if (IsPostRunCorrectionBusy) return;
        IsRefileConfirmationOpen = false;
        _pendingPostRunSenderMemory = null;
    }
}
