/*
 * Keeps the completed-run review in step with server-confirmed Undo and refile corrections,
 * rebuilds Inbox-remainder text, and switches the view model between accounts and Pro states. Each
 * correction first checks the server receipts against the per-destination message lists in
 * _runDestinationMessages and the run's destination counts, and throws InvalidOperationException
 * on any mismatch. Only after that does it rewrite the message lists, _completionCounts, the
 * current-run statistics and the in-memory lifetime statistics, then raise property notifications.
 * Lifetime adjustments return without change when the stored counts cannot cover a correction.
 * Activate, UpdateProStatus and Deactivate increment the load and save version counters and clear
 * account-bound state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Removes server-restored messages from the completed-run review. Every source destination is
    /// checked into a staging dictionary first, so a failed check throws before
    /// _runDestinationMessages, _undoRestoreTargets or any statistics are touched.
    /// </summary>
    private void ApplyServerConfirmedUndo(
        OrganizationRunUndoCorrection correction,
        IReadOnlyCollection<Guid> verifiedCandidateIds)
    {
        ArgumentNullException.ThrowIfNull(correction);
        ArgumentNullException.ThrowIfNull(verifiedCandidateIds);

        // A duplicate ID collapses in the set, so the count comparison rejects duplicates: [a, a,
        // b] gives a set of 2 against 3 receipts and throws. An empty receipt list is rejected as
        // well.
        var verifiedIds = verifiedCandidateIds.ToHashSet();
        if (verifiedIds.Count != verifiedCandidateIds.Count || verifiedIds.Count == 0)
        {
            throw new InvalidOperationException("Undo accounting requires distinct server-confirmed message IDs.");
        }

        // Staging area keyed case-insensitively, matching how destination names are compared
        // elsewhere in these corrections.
        var destinationsToUpdate = new Dictionary<string, IReadOnlyList<OrganizationRunMessageViewModel>>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var (sourceDestination, restoredCount) in correction.RestoredBySourceDestination)
        {
            if (!_runDestinationMessages.TryGetValue(
                    sourceDestination,
                    out var sourceMessages))
            {
                throw new InvalidOperationException(
                    "A server-confirmed Undo destination is no longer available in the completed-run review.");
            }

            // The number of listed messages whose IDs were verified must equal the server's
            // restored count for that destination. For example, a list of 5 with 2 verified leaves
            // 3, so restoredCount must be 2 or the method throws.
            var remainingMessages = sourceMessages
                .Where(message => !verifiedIds.Contains(message.CandidateId))
                .ToArray();
            if (sourceMessages.Count - remainingMessages.Length != restoredCount)
            {
                throw new InvalidOperationException(
                    "The server-confirmed Undo receipts do not match the completed-run destination list.");
            }

            destinationsToUpdate[sourceDestination] = remainingMessages;
        }

        // Applied only once every destination has passed. A destination left with no messages is
        // removed so it no longer appears in the review.
        foreach (var (sourceDestination, remainingMessages) in destinationsToUpdate)
        {
            if (remainingMessages.Count == 0)
            {
                _runDestinationMessages.Remove(sourceDestination);
            }
            else
            {
                _runDestinationMessages[sourceDestination] = remainingMessages;
            }
        }

        foreach (var restoredCandidateId in verifiedIds)
        {
            _undoRestoreTargets.Remove(restoredCandidateId);
        }

        // The run's destination counts are replaced wholesale from the server-confirmed run rather
        // than recomputed locally, and are copied into a new case-insensitive dictionary.
        _completionCounts = new Dictionary<string, int>(correction.Run.DestinationCounts,
            StringComparer.OrdinalIgnoreCase);
        MovedCount = correction.Run.Organized;
        ApplyCurrentRunStatistics(correction.Run);
        // Lifetime totals are corrected from the same per-source restored counts that were just
        // checked against the message lists.
        ApplyInMemoryLifetimeUndo(correction.RestoredBySourceDestination);
        OnPropertyChanged(nameof(CompletionDetail));
    }

    /// <summary>
    /// Subtracts restored counts from the lifetime destination counts, then recomputes Organized as
    /// the sum of all remaining destinations and Trashed as the Trash entry. It returns with no
    /// change when there is no lifetime activity or nothing was restored.
    /// </summary>
    private void ApplyInMemoryLifetimeUndo(IReadOnlyDictionary<string, int> restoredBySourceDestination)
    {
        if (!_lifetimeStatistics.HasActivity || restoredBySourceDestination.Count == 0)
        {
            return;
        }

        var destinations = new Dictionary<string, long>(
            _lifetimeStatistics.DestinationCounts,
            StringComparer.OrdinalIgnoreCase);
        foreach (var (sourceDestination, restoredCount) in restoredBySourceDestination)
        {
            destinations.TryGetValue(sourceDestination, out var currentCount);
            // If any destination holds fewer than it must give back, the working copy is dropped
            // and no subtraction is kept. For example, lifetime Bills=3 with 5 restored returns
            // with the statistics untouched.
            if (currentCount < restoredCount)
            {
                return;
            }

            var correctedCount = currentCount - restoredCount;
            if (correctedCount == 0)
            {
                destinations.Remove(sourceDestination);
            }
            else
            {
                destinations[sourceDestination] = correctedCount;
            }
        }

        // checked makes an overflow throw rather than wrap. For example, {Bills:4, Trash:2} gives
        // organized 6 and trashed 2.
        var organized = destinations.Values.Aggregate(0L, static (total, count) => checked(total + count));
        // Because the dictionary compares keys case-insensitively, at most one entry can match
        // "Trash", so this yields that entry's value or 0.
        var trashed = destinations
            .Where(static pair => string.Equals(pair.Key, "Trash", StringComparison.OrdinalIgnoreCase))
            .Aggregate(0L, static (total, pair) => checked(total + pair.Value));
        // The with expression keeps every other lifetime field and replaces only the three
        // recomputed values.
        _lifetimeStatistics = _lifetimeStatistics with
        {
            Organized = organized,
            Trashed = trashed,
            DestinationCounts = destinations
        };
        RefreshLifetimeDestinationStatistics();
        RaiseStatisticsProperties();
    }

    /// <summary>
    /// Maps an Undo failure kind to user-facing text. A null kind or any unlisted kind falls
    /// through to the generic message.
    /// </summary>
    private static string BuildUndoFailureMessage(OrganizationFailureKind? failureKind)
    {
        return failureKind switch
        {
            OrganizationFailureKind.Cancelled =>
                "Undo was stopped. No unconfirmed restore was reported as successful.",
            OrganizationFailureKind.ConnectionLost =>
                "The email account could not be reconnected long enough to prove the restored server state.",
            OrganizationFailureKind.FolderUnavailable =>
                "The recorded previous folder could not be opened. Nothing was treated as undone.",
            OrganizationFailureKind.MailboxChanged =>
                "The source mailbox changed before undo could be proven. E-Mail Janitor stopped rather than guess.",
            OrganizationFailureKind.MoveVerificationFailed =>
                "E-Mail Janitor could not prove both sides of the restore on the server, so no unverified undo was reported.",
            OrganizationFailureKind.MoveNotSupported =>
                "This provider does not support the safe server move required for Undo.",
            OrganizationFailureKind.ProLicenseRequired =>
                "Pro access is required to undo a completed Organization run.",
            _ => "Undo could not be confirmed safely. No unverified restore was reported as successful."
        };
    }

    /// <summary>
    /// Shortens a folder path to its last segment for display. For example, " Archive/2023/Bills "
    /// is trimmed and split to "Bills", and "inbox" becomes "Inbox". A blank name gives "previous
    /// folder", and a name made only of separators such as "///" is returned as trimmed.
    /// </summary>
    private static string GetUndoRestoreDisplayName(string folderFullName)
    {
        if (string.IsNullOrWhiteSpace(folderFullName))
        {
            return "previous folder";
        }

        var normalized = folderFullName.Trim();
        if (string.Equals(normalized, "Inbox", StringComparison.OrdinalIgnoreCase))
        {
            return "Inbox";
        }

        var separators = new[] { '/', '\\' };
        var lastSegment = normalized.Split(separators, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        return string.IsNullOrWhiteSpace(lastSegment) ? normalized : lastSegment;
    }

    /// <summary>
    /// Raises change notifications for the undo-related properties and re-queries CanExecute on the
    /// three undo commands so their enabled state follows the new availability.
    /// </summary>
    private void RaiseUndoAvailabilityChanged()
    {
        OnPropertyChanged(nameof(UndoAvailableCount));
        OnPropertyChanged(nameof(HasUndoAvailable));
        OnPropertyChanged(nameof(UndoActionLabel));
        OnPropertyChanged(nameof(UndoLastRunActionLabel));
        RequestUndoSelectedCommand.NotifyCanExecuteChanged();
        RequestUndoLastRunCommand.NotifyCanExecuteChanged();
        ConfirmUndoCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Moves verified messages from one destination to another inside the completed run and returns
    /// the corrected run statistics. All checks come first: receipt IDs must be distinct and
    /// present in the source list, each receipt's destination must equal the target, and the run's
    /// source count must cover the move.
    /// </summary>
    private OrganizationRunStatistics ApplyServerConfirmedRefile(
        string sourceDestination,
        string targetDestination,
        IReadOnlyCollection<OrganizationMovedMessageReceipt> verifiedMoves)
    {
        if (_lastCompletedRun is null)
        {
            throw new InvalidOperationException("The completed run is no longer available for correction.");
        }

        if (!_runDestinationMessages.TryGetValue(sourceDestination, out var sourceMessages))
        {
            throw new InvalidOperationException("The source destination is no longer available in this completed run.");
        }

        // For example, 3 receipts with distinct IDs of which only 2 appear in the source list give
        // a match count of 2 against 3, so the method throws.
        var movedIds = verifiedMoves.Select(move => move.CandidateId).ToHashSet();
        if (movedIds.Count != verifiedMoves.Count ||
            sourceMessages.Count(message => movedIds.Contains(message.CandidateId)) != movedIds.Count)
        {
            throw new InvalidOperationException(
                "The server-confirmed correction does not match the visible completed-run source list.");
        }

        if (verifiedMoves.Any(move => !string.Equals(
                move.DestinationDisplayName,
                targetDestination,
                StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                "The corrected destination does not match the server-confirmed move receipt.");
        }

        // Example: Shopping 5 and Bills 1, moving 2 from Shopping to Bills, gives Shopping 3 and
        // Bills 3. A source that drops to 0 is removed from the counts.
        var correctedDestinationCounts = new Dictionary<string, int>(
            _lastCompletedRun.DestinationCounts,
            StringComparer.OrdinalIgnoreCase);
        if (!correctedDestinationCounts.TryGetValue(sourceDestination, out var sourceCount) ||
            sourceCount < movedIds.Count)
        {
            throw new InvalidOperationException(
                "The completed-run source count cannot be reconciled with the server-confirmed correction.");
        }

        sourceCount -= movedIds.Count;
        if (sourceCount == 0)
        {
            correctedDestinationCounts.Remove(sourceDestination);
        }
        else
        {
            correctedDestinationCounts[sourceDestination] = sourceCount;
        }

        correctedDestinationCounts.TryGetValue(targetDestination, out var targetCount);
        // checked makes an overflowing target count throw instead of wrapping.
        correctedDestinationCounts[targetDestination] = checked(targetCount + movedIds.Count);

        // Trashed is recomputed because either side of the move may be Trash. Organized is left as
        // it was, since a refile moves messages without changing their total.
        var correctedRun = _lastCompletedRun with
        {
            Trashed = GetTrashCount(correctedDestinationCounts),
            DestinationCounts = correctedDestinationCounts
        };
        if (!correctedRun.IsConsistent)
        {
            throw new InvalidOperationException("The corrected run totals are not internally consistent.");
        }

        var remainingSource = sourceMessages
            .Where(message => !movedIds.Contains(message.CandidateId))
            .ToArray();
        // Target entries with a moved ID are filtered out first, so a message never appears twice,
        // before view models built from the receipts are appended.
        var destinationMessages = _runDestinationMessages.TryGetValue(
            targetDestination,
            out var existingTargetMessages)
            ? existingTargetMessages.Where(message => !movedIds.Contains(message.CandidateId)).ToList()
            : [];
        destinationMessages.AddRange(verifiedMoves.Select(move =>
            new OrganizationRunMessageViewModel(move, OnRunMessageSelectionChanged)));
        // The target list is ordered newest first, with ties broken by sender name ignoring case.
        var correctedTarget = destinationMessages
            .OrderByDescending(message => message.ReceivedAt)
            .ThenBy(message => message.SenderName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // State changes begin here, after every check has passed, so a thrown check leaves the
        // review unchanged.
        if (remainingSource.Length == 0)
        {
            _runDestinationMessages.Remove(sourceDestination);
        }
        else
        {
            _runDestinationMessages[sourceDestination] = remainingSource;
        }

        _runDestinationMessages[targetDestination] = correctedTarget;
        _completionCounts = correctedDestinationCounts;
        ApplyCurrentRunStatistics(correctedRun);
        ApplyInMemoryLifetimeRefile(sourceDestination, targetDestination, movedIds.Count);
        return correctedRun;
    }

    /// <summary>
    /// Shifts movedCount from the source to the target destination in the lifetime counts, leaving
    /// Organized as it was. It does nothing when nothing moved, when there is no lifetime activity,
    /// or when the lifetime source count is below movedCount.
    /// </summary>
    private void ApplyInMemoryLifetimeRefile(
        string sourceDestination,
        string targetDestination,
        int movedCount)
    {
        if (movedCount <= 0 || !_lifetimeStatistics.HasActivity)
        {
            return;
        }

        var destinationCounts = new Dictionary<string, long>(
            _lifetimeStatistics.DestinationCounts,
            StringComparer.OrdinalIgnoreCase);
        destinationCounts.TryGetValue(sourceDestination, out var sourceCount);
        if (sourceCount < movedCount)
        {
            return;
        }

        sourceCount -= movedCount;
        if (sourceCount == 0)
        {
            destinationCounts.Remove(sourceDestination);
        }
        else
        {
            destinationCounts[sourceDestination] = sourceCount;
        }

        destinationCounts.TryGetValue(targetDestination, out var targetCount);
        destinationCounts[targetDestination] = checked(targetCount + movedCount);
        var trashed = destinationCounts
            .Where(static pair => string.Equals(pair.Key, "Trash", StringComparison.OrdinalIgnoreCase))
            .Aggregate(0L, static (total, pair) => checked(total + pair.Value));
        _lifetimeStatistics = _lifetimeStatistics with
        {
            Trashed = trashed,
            DestinationCounts = destinationCounts
        };
        RefreshLifetimeDestinationStatistics();
        RaiseStatisticsProperties();
    }

    /// <summary>
    /// Saves the corrected run through the statistics store with a 3-second limit linked to the
    /// caller's token. On success it applies the returned snapshot while keeping the current run
    /// shown. Cancellation is swallowed silently only when _lifetime is cancelled. Any other
    /// failure, including the timeout or the caller's own cancellation, sets a status message
    /// instead of throwing.
    /// </summary>
    private async Task PersistCorrectedStatisticsSafelyAsync(
        string accountId,
        OrganizationRunStatistics correctedRun,
        CancellationToken cancellationToken)
    {
        try
        {
            using var persistenceTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            persistenceTimeout.CancelAfter(TimeSpan.FromSeconds(3));
            var snapshot = await _statisticsStore.UpdateLastCompletedRunAsync(
                accountId,
                correctedRun,
                persistenceTimeout.Token);
            ApplyStatisticsSnapshot(snapshot, preserveCurrentRun: true);
            StatisticsStatus = string.Empty;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch
        {
            StatisticsStatus =
                "The correction finished successfully, but the updated lifetime statistics could not be saved locally. " +
                "The corrected totals shown here are still valid.";
        }
    }

    /// <summary>
    /// Acts only while the drilldown is open on the corrected source destination. It closes the
    /// drilldown when no messages remain there, and otherwise reloads the list with every selection
    /// cleared.
    /// </summary>
    private void RefreshCurrentDrilldownAfterRefile(string sourceDestination)
    {
        if (!IsRunDestinationDrilldownOpen ||
            !string.Equals(
                SelectedRunDestination,
                sourceDestination,
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!_runDestinationMessages.TryGetValue(sourceDestination, out var remainingMessages) ||
            remainingMessages.Count == 0)
        {
            IsRunDestinationDrilldownOpen = false;
            SelectedRunDestination = string.Empty;
            SelectedRunDestinationMessages.Clear();
            RefileDestinationOptions.Clear();
            SelectedRefileDestination = null;
            OnPropertyChanged(nameof(SelectedRunDestinationHeadline));
            return;
        }

        SelectedRunDestinationMessages.Clear();
        // The flag stays set while IsSelected is reset on each message and is cleared in finally
        // even if an add throws. A single OnRunMessageSelectionChanged call follows the loop.
        _isBulkRunSelectionUpdate = true;
        try
        {
            foreach (var message in remainingMessages)
            {
                message.IsSelected = false;
                SelectedRunDestinationMessages.Add(message);
            }
        }
        finally
        {
            _isBulkRunSelectionUpdate = false;
        }

        OnPropertyChanged(nameof(SelectedRunDestinationHeadline));
        OnRunMessageSelectionChanged();
    }

    /// <summary>
    /// Maps a refile failure kind to user-facing text. A null kind or any unlisted kind gets the
    /// generic message.
    /// </summary>
    private static string BuildRefileFailureMessage(OrganizationFailureKind? failureKind)
    {
        return failureKind switch
        {
            OrganizationFailureKind.Cancelled =>
                "The correction was stopped. No unconfirmed move was added to the run summary.",
            OrganizationFailureKind.ConnectionLost =>
                "The email account could not be reconnected long enough to confirm the correction.",
            OrganizationFailureKind.FolderUnavailable =>
                "The selected destination folder could not be opened safely, so no unconfirmed correction was reported.",
            OrganizationFailureKind.MailboxChanged =>
                "The source folder changed before the correction could be confirmed. Reopen the completed run before trying again.",
            OrganizationFailureKind.MoveVerificationFailed =>
                "E-Mail Janitor could not prove the corrected folder state on the server, so the run summary was not changed for that move.",
            OrganizationFailureKind.MoveNotSupported =>
                "This provider does not support the safe server move required for this correction.",
            OrganizationFailureKind.ProLicenseRequired =>
                "Pro access is required to correct completed Organization moves.",
            _ =>
                "The correction could not be confirmed safely, so no unverified move was added to the run summary."
        };
    }

    /// <summary>
    /// Rebuilds the lifetime destination list with positive counts only, largest first, and ties
    /// ordered by name ignoring case.
    /// </summary>
    private void RefreshLifetimeDestinationStatistics()
    {
        LifetimeDestinationStatistics.Clear();
        foreach (var pair in _lifetimeStatistics.DestinationCounts
                     .Where(static pair => pair.Value > 0)
                     .OrderByDescending(static pair => pair.Value)
                     .ThenBy(static pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            LifetimeDestinationStatistics.Add(
                new OrganizationDestinationStatisticViewModel(pair.Key, pair.Value));
        }
    }

    private void RaiseStatisticsProperties()
    {
        OnPropertyChanged(nameof(RunSelectedCount));
        OnPropertyChanged(nameof(RunOrganizedCount));
        OnPropertyChanged(nameof(RunTrashCount));
        OnPropertyChanged(nameof(RunBillsFifoArchivedCount));
        OnPropertyChanged(nameof(HasRunBillsFifoArchived));
        OnPropertyChanged(nameof(RunBillsFifoArchivedText));
        OnPropertyChanged(nameof(RunInboxRemainingText));
        OnPropertyChanged(nameof(RunDestinationCount));
        OnPropertyChanged(nameof(RunDestinationSummary));
        OnPropertyChanged(nameof(HasRunDestinationStatistics));
        OnPropertyChanged(nameof(HasLifetimeStatistics));
        OnPropertyChanged(nameof(LifetimeRunsCompleted));
        OnPropertyChanged(nameof(LifetimeOrganizedCount));
        OnPropertyChanged(nameof(LifetimeTrashCount));
        OnPropertyChanged(nameof(LifetimeDestinationCount));
        OnPropertyChanged(nameof(LifetimeLastRunText));
    }

    /// <summary>
    /// Sums the values whose key equals "Trash" ignoring case. Enumerable.Sum over int throws
    /// OverflowException on overflow.
    /// </summary>
    private static int GetTrashCount(IReadOnlyDictionary<string, int> destinationCounts)
    {
        return destinationCounts
            .Where(pair => string.Equals(pair.Key, "Trash", StringComparison.OrdinalIgnoreCase))
            .Sum(pair => pair.Value);
    }

    /// <summary>
    /// Stores the summary and rebuilds the message list only when the summary reports complete
    /// details and carries messages. A null summary leaves the list empty. Every dependent property
    /// is raised afterwards.
    /// </summary>
    private void SetInboxRemainder(OrganizationInboxRemainderSummary? summary)
    {
        _inboxRemainder = summary;
        InboxRemainderMessages.Clear();
        if (summary?.HasCompleteMessageDetails == true && summary.Messages is not null)
        {
            foreach (var message in summary.Messages)
            {
                InboxRemainderMessages.Add(new OrganizationInboxRemainderMessageViewModel(message));
            }
        }

        OnPropertyChanged(nameof(HasInboxRemainderSummary));
        OnPropertyChanged(nameof(InboxRemainderHeadline));
        OnPropertyChanged(nameof(InboxRemainderDetail));
        OnPropertyChanged(nameof(HasInboxRemainderMessages));
        OnPropertyChanged(nameof(InboxRemainderMessagesHeadline));
        OnPropertyChanged(nameof(IsInboxRemainderMessageDetailUnavailable));
    }

    /// <summary>
    /// Builds the Inbox-remainder text. A null summary gives an empty string, and zero remaining
    /// gives the "no messages remain" sentence. Otherwise any protected-mail sentences come first,
    /// then the nonzero reasons joined by "; ". For example, LeftUnselected 2 and DeletedFlagged 1
    /// give "2 were left unselected; 1 were already marked deleted on the server."
    /// </summary>
    private string BuildInboxRemainderDetail(OrganizationInboxRemainderSummary? summary)
    {
        if (summary is null || summary.ServerVisibleRemaining == 0)
        {
            return summary is null ? string.Empty : "No server-visible messages remain in Inbox from or after this run.";
        }

        var descriptions = new List<string>();
        if (summary.CurrentDayProtected > 0)
        {
            descriptions.Add($"{summary.CurrentDayProtected:N0} message{(summary.CurrentDayProtected == 1 ? "" : "s")} left in Inbox as current-day / next-day protected mail under your {CurrentDayCutoffTimeInput.Format(_dailyCutoff)} cutoff.");
            descriptions.Add("Mail received after the cutoff is treated as next-day email and stays in Inbox for the following organization run.");
        }

        var reasons = new List<string>();
        // Skips zero or negative counts so only reasons that actually apply are listed.
        void AddReason(int count, string description)
        {
            if (count > 0)
            {
                reasons.Add($"{count:N0} {description}");
            }
        }

        AddReason(summary.ArrivedOrAppearedAfterScan, "arrived or appeared after the scan");
        AddReason(summary.LeftUnselected, "were left unselected");
        AddReason(summary.MissingReceivedDate, "were left in Inbox because the provider did not supply a received date");
        AddReason(summary.ExcludedJunkOrClutter, "were excluded as advertising or bulk clutter");
        AddReason(
            summary.DeletedFlagged,
            "were already marked deleted on the server");
        AddReason(summary.MissingSenderMetadata, "could not be proposed because sender details were unavailable");
        AddReason(summary.OtherFromOriginalSnapshot, "remained for another server-side reason");
        if (reasons.Count > 0)
        {
            descriptions.Add(string.Join("; ", reasons) + ".");
        }

        // Used when mail remains but every counter is zero, so the reader still gets an
        // explanation.
        return descriptions.Count == 0
            ? "The server reports remaining Inbox mail, but no retained-message reason was available."
            : string.Join(" ", descriptions);
    }

    /// <summary>
    /// The Pro flag is always updated. When the session ID matches the current account, the method
    /// returns early and keeps the existing review. Otherwise it cancels the running operation,
    /// switches accounts, clears the statistics and scan state, and starts the four account loads.
    /// </summary>
    public void Activate(ConnectedAccountContext account, bool proEnabled)
    {
        ArgumentNullException.ThrowIfNull(account);

        IsProEnabled = proEnabled;
        if (Account is not null && Account.SessionId == account.SessionId)
        {
            return;
        }

        CancelOperation();
        Account = account;
        ClearStatisticsSnapshot();
        ResetForAnotherScan();
        BeginCustomFolderLoad(account);
        BeginStatisticsLoad(account);
        BeginDailyCutoffLoad(account);
        BeginDailyScheduleLoad(account);
    }

    /// <summary>
    /// Resets a finished, empty or failed review so the page opens ready for a new scan. It does
    /// nothing while busy, without an account, or without Pro.
    /// </summary>
    public void PrepareForDisplay()
    {
        if (IsBusy || Account is null || !IsProEnabled)
        {
            return;
        }

        if (IsCompleted || IsEmpty || IsError)
        {
            ResetForAnotherScan();
        }
    }

    /// <summary>
    /// Enabling Pro only sets the flag. Disabling runs the same teardown as Deactivate, except
    /// ResetCounts, and also starts disabling the closed-app schedule.
    /// </summary>
    public void UpdateProStatus(bool proEnabled)
    {
        IsProEnabled = proEnabled;
        if (!proEnabled)
        {
            CancelOperation();
            _customFolderLoadVersion++;
            _statisticsLoadVersion++;
            _dailyCutoffLoadVersion++;
            _dailyCutoffSaveVersion++;
            _dailyScheduleLoadVersion++;
            _dailyScheduleSaveVersion++;
            var disabledAccount = Account;
            if (disabledAccount is not null)
            {
                var disableScheduleTask = DisableClosedAppScheduleTaskSafelyAsync(
                    disabledAccount.AccountId);
                // Task.WhenAll folds the disable task into _dailyScheduleSaveTask, so that field
                // now completes only after both the earlier save and the disable have finished.
                _dailyScheduleSaveTask = Task.WhenAll(_dailyScheduleSaveTask, disableScheduleTask);
            }
            IsCustomFolderLoading = false;
            IsDailyCutoffLoading = false;
            IsDailyCutoffSaving = false;
            IsDailyScheduleLoading = false;
            IsDailyScheduleSaving = false;
            DailyCutoffStatus = string.Empty;
            DailyScheduleStatus = string.Empty;
            _dailyCutoff = _dailyCutoffStore.DefaultCutoff;
            ApplyDailyCutoffToUi(_dailyCutoff);
            ResetDailyScheduleUi();
            ResetMailboxBrowser();
            Account = null;
            ClearStatisticsSnapshot();
            Candidates.Clear();
            ResetReviewDestinationFilter();
            IsConfirmationOpen = false;
            IsCancelReviewConfirmationOpen = false;
            IsFirstRunNoticeOpen = false;
            ResetSenderMemoryReviewSession();
            ClearScheduledMovedAudit();
            IsCustomFolderDeleting = false;
            CancelRemoveCustomFolder();
            ResetDestinationOptions();
            NewCustomFolderName = string.Empty;
            ClearCustomFolderStatus();
            State = OrganizationUiState.Ready;
        }
    }

    /// <summary>
    /// Cancels work, increments every load and save version counter, and returns all account,
    /// review, folder, cutoff and schedule state to its defaults. Unlike UpdateProStatus, it leaves
    /// the closed-app schedule alone and also resets the counts.
    /// </summary>
    public void Deactivate()
    {
        CancelOperation();
        _customFolderLoadVersion++;
        _statisticsLoadVersion++;
        _dailyCutoffLoadVersion++;
        _dailyCutoffSaveVersion++;
        _dailyScheduleLoadVersion++;
        _dailyScheduleSaveVersion++;
        ResetMailboxBrowser();
        Account = null;
        ClearStatisticsSnapshot();
        Candidates.Clear();
        ResetReviewDestinationFilter();
        ResetDestinationOptions();
        NewCustomFolderName = string.Empty;
        ClearCustomFolderStatus();
        IsCustomFolderLoading = false;
        IsDailyCutoffLoading = false;
        IsDailyCutoffSaving = false;
        IsDailyScheduleLoading = false;
        IsDailyScheduleSaving = false;
        DailyCutoffStatus = string.Empty;
        DailyScheduleStatus = string.Empty;
        _dailyCutoff = _dailyCutoffStore.DefaultCutoff;
        ApplyDailyCutoffToUi(_dailyCutoff);
        ResetDailyScheduleUi();
        State = OrganizationUiState.Ready;
        IsConfirmationOpen = false;
        IsCancelReviewConfirmationOpen = false;
        IsFirstRunNoticeOpen = false;
        ResetSenderMemoryReviewSession();
        ClearScheduledMovedAudit();
        IsCustomFolderDeleting = false;
        CancelRemoveCustomFolder();
        ResetCounts();
    }
}
