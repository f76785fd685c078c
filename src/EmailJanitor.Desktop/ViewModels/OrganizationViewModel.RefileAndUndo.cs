/*
 * Handles two kinds of correction on a completed organization run: refiling selected messages to
 * another destination, and undoing moves by restoring messages to their recorded previous folders.
 * Both send move requests through the organization service's OrganizeAsync. Each operation uses a
 * cancellation source kept in _operationCancellation and linked to _lifetime. A server result
 * changes run accounting, saved statistics or message state only for verified receipts that also
 * appear in MovedCandidateIds, and only when their count equals Moved. Undo takes two steps: a
 * Request method gathers eligible candidate ids into _pendingUndoCandidateIds and opens a
 * confirmation, then ConfirmUndoAsync checks those ids again, restores the messages group by group
 * and applies accounting for the confirmed restores only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using EmailJanitor.Abstractions;
using EmailJanitor.Windows;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Moves the checked drilldown messages to SelectedRefileDestination as post-run corrections.
    /// For moves the server verified, it then saves sender memory, corrects the run summary and
    /// saves the corrected statistics.
    /// </summary>
    private async Task ConfirmRefileAsync()
    {
        // The guard is checked again here because the command can still fire after the state that
        // enabled it has changed.
        if (!CanConfirmRefile())
            return;

        var account = Account ?? throw new InvalidOperationException("No connected account is available.");
        var destination = SelectedRefileDestination ?? throw new InvalidOperationException("No correction destination is selected.");
        // The current run destination is read once, before any await, so the drilldown refresh at
        // the end uses the destination that was open when the refile began.
        var sourceDestination = SelectedRunDestination;
        var selectedMessages = SelectedRunDestinationMessages.Where(static message => message.IsSelected).ToArray();
        if (selectedMessages.Length == 0)
            return;

        // The confirmation is closed and the busy flag set before the first await, so the same
        // selection cannot be confirmed a second time while the move is running.
        IsRefileConfirmationOpen = false;
        IsRefileStatusError = false;
        RefileStatus = selectedMessages.Length == 1
            ? $"Moving 1 message to {destination.DisplayName} and confirming it on the server…"
            : $"Moving {selectedMessages.Length:N0} messages to {destination.DisplayName} and confirming them on the server…";
        IsPostRunCorrectionBusy = true;


        // Any earlier source is disposed before it is replaced. The new source is linked to
        // _lifetime, so ending the view model's lifetime also cancels this move.
        _operationCancellation?.Dispose();
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // While verifying, the status shows the verified count; in every other state it shows the
        // processed count. Math.Min clamps the shown count, so a report of 12 against a total of
        // 10 displays "10 of 10".
        var progress = new DispatcherProgress<OrganizationMoveProgress>(Dispatcher.CurrentDispatcher, update =>
        {
            var statusWord = update.State == OrganizationMoveProgressState.Verifying
                ? "Confirming the corrected folder on the server"
                : "Moving the selected messages";
            var relevant = update.State == OrganizationMoveProgressState.Verifying
                ? update.EffectiveVerified
                : update.EffectiveProcessed;
            RefileStatus = $"{statusWord} · {Math.Min(relevant, update.Total):N0} of {update.Total:N0}";
        });

        try
        {
            // Each request starts from the receipt's current location, through
            // CreateCurrentSourceCandidate, and is flagged as a post-run correction.
            var batch = selectedMessages
                .Select(message => destination.CreateMoveRequest(message.Receipt.CreateCurrentSourceCandidate(), isPostRunCorrection: true))
                .ToArray();
            var result = await _organizationService.OrganizeAsync(batch, progress, _operationCancellation.Token);
            // A receipt counts only when its candidate id is also listed in MovedCandidateIds. If
            // VerifiedMoves is null, the list is empty.
            var verifiedMoves = result.VerifiedMoves
                ?.Where(move => result.MovedCandidateIds.Contains(move.CandidateId))
                .ToArray()
                ?? [];
            // If the filtered receipts do not match Moved (for example, Moved is 3 but only 2
            // receipts match), the code cannot tell which moves really happened, so nothing is
            // recorded. Finally still runs after this early return.
            if (verifiedMoves.Length != result.Moved)
            {
                RefileStatus = "E-Mail Janitor could not match this result to the completed run. No correction counts were changed.";
                IsRefileStatusError = true;
                return;
            }

            // Sender memory is saved before the run summary is corrected. Both steps use
            // _lifetime.Token rather than the operation token, so stopping the move does not stop
            // the saving of moves that were already verified.
            if (verifiedMoves.Length > 0)
            {
                await PersistPostRunSenderMemorySafelyAsync(account.AccountId, verifiedMoves, destination, _lifetime.Token);
                var correctedRun = ApplyServerConfirmedRefile(sourceDestination, destination.DisplayName, verifiedMoves);
                await PersistCorrectedStatisticsSafelyAsync(account.AccountId, correctedRun, _lifetime.Token);
            }

            // The outcome counts as a full success only when the service reports success and every
            // selected message was moved.
            if (result.Succeeded && result.Moved == selectedMessages.Length)
            {
                RefileStatus = result.Moved == 1
                    ? $"1 message was moved to {destination.DisplayName}."
                    : $"{result.Moved:N0} messages were moved to {destination.DisplayName}.";
                IsRefileStatusError = false;
            }
            else
            {
                // Math.Max keeps the count of unmoved messages from going negative. For example,
                // with 5 selected and 3 moved, the status reads "3 of 5 … 2 messages were not
                // reported as corrected".
                var notMoved = Math.Max(0, selectedMessages.Length - result.Moved);
                RefileStatus = result.Moved <= 0
                    ? BuildRefileFailureMessage(result.FailureKind)
                    : $"{result.Moved:N0} of {selectedMessages.Length:N0} selected messages were moved to {destination.DisplayName}. {notMoved:N0} {(notMoved == 1 ? "message was" : "messages were")} not reported as corrected.";
                IsRefileStatusError = true;
            }

            // The drilldown is refreshed after a full or a partial outcome. It is not refreshed
            // after the mismatch return above.
            RefreshCurrentDrilldownAfterRefile(sourceDestination);
        }
        catch (OperationCanceledException)
        {
            // Moves that the server verified before cancellation were already applied above; only
            // the status text changes here.
            RefileStatus = "The correction was stopped. Only moves that finished successfully are reflected in the run summary.";
            IsRefileStatusError = true;
        }
        catch
        {
            RefileStatus = "E-Mail Janitor could not fully confirm the correction. No uncertain move was added to the run summary; check your email provider before trying again.";
            IsRefileStatusError = true;
        }
        finally
        {
            // Every exit path runs this block: the token source is released, the busy flag and the
            // pending sender memory are cleared, and selection-dependent state is evaluated again.
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            IsPostRunCorrectionBusy = false;
            _pendingPostRunSenderMemory = null;
            OnRunMessageSelectionChanged();
        }
    }

    /// <summary>
    /// Undoing a selection is possible only inside an open drilldown, and only when at least one
    /// checked message is undo-available and has a recorded restore target.
    /// </summary>
    private bool CanRequestUndoSelected()
    {
        return CanInteractWithLastRun()
            && IsRunDestinationDrilldownOpen
            && !IsBusy
            && !IsAnyDialogOpen
            && SelectedRunDestinationMessages.Any(message => message.IsSelected && message.IsUndoAvailable && _undoRestoreTargets.ContainsKey(message.CandidateId));
    }

    /// <summary>
    /// Undoing the whole run is offered only while no drilldown is open, and only when
    /// UndoAvailableCount is above zero.
    /// </summary>
    private bool CanRequestUndoLastRun()
    {
        return CanInteractWithLastRun()
            && !IsRunDestinationDrilldownOpen
            && !IsBusy
            && !IsAnyDialogOpen
            && UndoAvailableCount > 0;
    }

    private void RequestUndoSelected()
    {
        if (!CanRequestUndoSelected())
            return;

        // This uses the same filter as CanRequestUndoSelected, so the confirmation lists exactly
        // the messages that enabled the command.
        var candidateIds = SelectedRunDestinationMessages
            .Where(message => message.IsSelected && message.IsUndoAvailable && _undoRestoreTargets.ContainsKey(message.CandidateId))
            .Select(message => message.CandidateId)
            .ToArray();

        OpenUndoConfirmation(candidateIds, wholeRun: false);
    }

    private void RequestUndoLastRun()
    {
        if (!CanRequestUndoLastRun())
            return;

        // Distinct counts each id once even when it appears in more than one destination list.
        // TryResolveUndoSourceDestinations later rejects such an id.
        var candidateIds = EnumerateRunMessages()
            .Where(message => message.IsUndoAvailable && _undoRestoreTargets.ContainsKey(message.CandidateId))
            .Select(message => message.CandidateId)
            .Distinct()
            .ToArray();

        OpenUndoConfirmation(candidateIds, wholeRun: true);
    }

    /// <summary>
    /// Copies the ids into the shared pending set and records whether the whole run was requested.
    /// An empty request returns early and leaves any earlier confirmation state unchanged. The
    /// title, detail and label notifications make bindings read those values again after the
    /// pending state changes.
    /// </summary>
    private void OpenUndoConfirmation(IReadOnlyCollection<Guid> candidateIds, bool wholeRun)
    {
        if (candidateIds.Count == 0)
            return;

        _pendingUndoCandidateIds.Clear();
        foreach (var candidateId in candidateIds)
            _pendingUndoCandidateIds.Add(candidateId);

        _isUndoWholeRunRequest = wholeRun;
        UndoTotal = _pendingUndoCandidateIds.Count;
        UndoCompleted = 0;
        UndoStatus = string.Empty;
        IsUndoStatusError = false;
        OnPropertyChanged(nameof(UndoConfirmationTitle));
        OnPropertyChanged(nameof(UndoConfirmationDetail));
        OnPropertyChanged(nameof(UndoConfirmLabel));
        IsUndoConfirmationOpen = true;
    }

    private bool CanConfirmUndo() => CanInteractWithLastRun() && IsUndoConfirmationOpen && !IsUndoBusy && _pendingUndoCandidateIds.Count > 0;

    /// <summary>
    /// Ignored while a restore is running, so the pending ids cannot be cleared out from under it.
    /// ConfirmUndoAsync also calls this method on its early failure paths, before IsUndoBusy is
    /// set.
    /// </summary>
    private void CancelUndoConfirmation()
    {
        if (IsUndoBusy)
            return;

        IsUndoConfirmationOpen = false;
        _pendingUndoCandidateIds.Clear();
        _isUndoWholeRunRequest = false;
        UndoTotal = 0;
        UndoCompleted = 0;
        OnPropertyChanged(nameof(UndoConfirmationTitle));
        OnPropertyChanged(nameof(UndoConfirmationDetail));
        OnPropertyChanged(nameof(UndoConfirmLabel));
    }

    /// <summary>
    /// Restores the pending messages to their recorded previous folders. It validates the request
    /// first, restores group by group, applies accounting only for restores the server confirmed,
    /// and then rethrows any interruption so the catch blocks can build the status.
    /// </summary>
    private async Task ConfirmUndoAsync()
    {
        if (!CanConfirmUndo())
            return;

        var undoAccount = Account ?? throw new InvalidOperationException("No connected account is available.");

        // The pending ids are copied here because the finally block clears
        // _pendingUndoCandidateIds.
        var candidateIds = _pendingUndoCandidateIds.ToHashSet();
        var selectedMessages = EnumerateRunMessages()
            .Where(message => candidateIds.Contains(message.CandidateId) && message.IsUndoAvailable && _undoRestoreTargets.ContainsKey(message.CandidateId))
            .ToArray();

        // Every pending id must still resolve to an undo-available message that has a restore
        // target. For example, 4 pending ids with one already undone give 3 ≠ 4, and the undo
        // stops before any server call.
        if (selectedMessages.Length != candidateIds.Count || _lastCompletedRun is null)
        {
            UndoStatus = "The completed-run undo list changed before confirmation. Nothing unverified was reported as undone.";
            IsUndoStatusError = true;
            CancelUndoConfirmation();
            return;
        }

        var restoreTargetsById = selectedMessages.ToDictionary(
            message => message.CandidateId,
            message => _undoRestoreTargets[message.CandidateId]);

        // Each requested id must map to exactly one run destination, or the run totals cannot be
        // adjusted without ambiguity.
        if (!TryResolveUndoSourceDestinations(candidateIds, out var undoSourceDestinations))
        {
            UndoStatus = "E-Mail Janitor could not safely match the saved run totals before Undo. Nothing was changed.";
            IsUndoStatusError = true;
            CancelUndoConfirmation();
            return;
        }

        try
        {
            // ApplyUndo is called once for all requested ids before anything is sent to the
            // server. If the accounting throws, the undo stops with nothing moved. The result of
            // this call is discarded.
            OrganizationRunAccounting.ApplyUndo(_lastCompletedRun, undoSourceDestinations, candidateIds);
        }
        catch
        {
            UndoStatus = "E-Mail Janitor could not safely prepare this Undo from the saved run totals. Nothing was changed.";
            IsUndoStatusError = true;
            CancelUndoConfirmation();
            return;
        }

        IsUndoConfirmationOpen = false;
        UndoTotal = selectedMessages.Length;
        UndoCompleted = 0;
        UndoStatus = selectedMessages.Length == 1
            ? "Restoring 1 message…"
            : $"Restoring {selectedMessages.Length:N0} messages…";
        IsUndoStatusError = false;
        IsUndoBusy = true;

        _operationCancellation?.Dispose();
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var messagesById = selectedMessages.ToDictionary(message => message.CandidateId);
        // Only the receipts collected here count as restored. The accounting, message state and
        // UndoCompleted are all derived from them.
        var verifiedRestoreReceipts = new Dictionary<Guid, OrganizationMovedMessageReceipt>();
        OrganizationFailureKind? lastFailure = null;
        // Running offset of messages from earlier groups, used to turn per-group progress into an
        // overall count.
        var processedBeforeGroup = 0;
        ExceptionDispatchInfo? interruption = null;

        try
        {
            // Messages are grouped by their current folder (name plus UidValidity) together with
            // the restore target. Each group is sent as its own OrganizeAsync call.
            var restoreGroups = selectedMessages
                .Select(message => new
                {
                    Message = message,
                    Target = _undoRestoreTargets[message.CandidateId],
                })
                .GroupBy(item => new OrganizationUndoGroupKey(
                    item.Message.Receipt.DestinationFolderFullName,
                    item.Message.Receipt.DestinationUidValidity,
                    item.Target.FolderFullName,
                    item.Target.DisplayName))
                .ToArray();

            // Restores that the server already confirmed are applied below even when a later group is
            // stopped or fails; the interruption is raised again after that.
            try
            {
                foreach (var group in restoreGroups)
                {
                    // Cancellation is checked between groups, so a stop request does not start a
                    // new group.
                    _operationCancellation.Token.ThrowIfCancellationRequested();
                    var groupItems = group.ToArray();
                    // The offset is copied for each iteration, so a group's progress callback uses
                    // the value from when that group started. For example, after a first group of
                    // 4, a report of 2 shows "6 of" UndoTotal.
                    var groupBase = processedBeforeGroup;
                    var progress = new DispatcherProgress<OrganizationMoveProgress>(Dispatcher.CurrentDispatcher, update =>
                    {
                        var overallProcessed = Math.Min(UndoTotal, groupBase + update.EffectiveProcessed);
                        var overallVerified = Math.Min(UndoTotal, groupBase + update.EffectiveVerified);
                        UndoStatus = update.State == OrganizationMoveProgressState.Verifying
                            ? $"Verifying restored mail on the server · {overallVerified:N0} of {UndoTotal:N0} checked"
                            : $"Restoring mail to its previous folder · {overallProcessed:N0} of {UndoTotal:N0} processed; server confirmation pending";
                    });
                    var batch = groupItems
                        .Select(item => OrganizationMoveRequest.CreateRestore(
                            item.Message.Receipt.CreateCurrentSourceCandidate(),
                            item.Target.FolderFullName,
                            item.Target.DisplayName))
                        .ToArray();

                    var result = await _organizationService.OrganizeAsync(batch, progress, _operationCancellation.Token);
                    var verifiedMoves = result.VerifiedMoves
                        ?.Where(move => result.MovedCandidateIds.Contains(move.CandidateId))
                        .ToArray()
                        ?? [];

                    // A result proves which candidates were restored only when this exact
                    // group's verified receipt count agrees with the service result. Every
                    // receipted candidate must also belong to the completed run; anything
                    // else is treated as a result mismatch, not as a partial success.
                    if (verifiedMoves.Length != result.Moved
                        || verifiedMoves.Any(move => !messagesById.ContainsKey(move.CandidateId)))
                    {
                        // No receipt from a mismatched group is recorded. The failure is reported
                        // as a lost connection, and later groups are skipped.
                        lastFailure = OrganizationFailureKind.ConnectionLost;
                        break;
                    }

                    foreach (var move in verifiedMoves)
                        verifiedRestoreReceipts[move.CandidateId] = move;

                    processedBeforeGroup += groupItems.Length;
                    UndoCompleted = verifiedRestoreReceipts.Count;

                    // A partly failed group keeps the receipts it verified but stops the remaining
                    // groups. A null FailureKind is reported as ConnectionLost.
                    if (!result.Succeeded || result.Moved != groupItems.Length)
                    {
                        lastFailure = result.FailureKind ?? OrganizationFailureKind.ConnectionLost;
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                // Cancellation and any other exception are captured here, so the restores already
                // confirmed are still applied before the exception is rethrown.
                interruption = ExceptionDispatchInfo.Capture(exception);
            }

            if (verifiedRestoreReceipts.Count > 0)
            {
                // ApplyUndo is called again with only the confirmed ids. Its correction drives the
                // message state, the UI and the saved statistics.
                var confirmedIds = verifiedRestoreReceipts.Keys.ToArray();
                var correction = OrganizationRunAccounting.ApplyUndo(_lastCompletedRun, undoSourceDestinations, confirmedIds);

                foreach (var (candidateId, restoreReceipt) in verifiedRestoreReceipts)
                {
                    if (!messagesById.TryGetValue(candidateId, out var message)
                        || !restoreTargetsById.TryGetValue(candidateId, out var restoreTarget))
                    {
                        throw new InvalidOperationException("A server-confirmed Undo receipt could not be matched to its completed-run message.");
                    }

                    // Each confirmed message is marked undone using its restore receipt and the
                    // display name of its restore target.
                    message.MarkUndone(restoreReceipt, restoreTarget.DisplayName);
                }

                ApplyServerConfirmedUndo(correction, confirmedIds);
                await PersistCorrectedStatisticsSafelyAsync(undoAccount.AccountId, correction.Run, _lifetime.Token);

                // Every source destination that lost messages is refreshed, not only the one
                // currently open.
                foreach (var affectedDestination in correction.RestoredBySourceDestination.Keys)
                    RefreshCurrentDrilldownAfterRefile(affectedDestination);
            }

            // UndoCompleted is set again after the accounting step, so the catch blocks below read
            // the final confirmed count.
            UndoCompleted = verifiedRestoreReceipts.Count;
            RaiseUndoAvailabilityChanged();
            OnRunMessageSelectionChanged();
            // Rethrows the captured exception with its original stack trace, sending control to
            // the matching catch block below.
            interruption?.Throw();

            if (verifiedRestoreReceipts.Count == selectedMessages.Length)
            {
                var messageNoun = selectedMessages.Length == 1 ? "message was" : "messages were";
                UndoStatus = $"{selectedMessages.Length:N0} {messageNoun} restored to the recorded previous folder.";
                IsUndoStatusError = false;
            }
            else
            {
                // For example, with 5 selected and 3 restored, the status reads "3 of 5 … 2
                // messages remain available for a safe retry".
                var notRestored = selectedMessages.Length - verifiedRestoreReceipts.Count;
                UndoStatus = verifiedRestoreReceipts.Count <= 0
                    ? BuildUndoFailureMessage(lastFailure)
                    : $"{verifiedRestoreReceipts.Count:N0} of {selectedMessages.Length:N0} selected messages were restored successfully. {notRestored:N0} {(notRestored == 1 ? "message remains" : "messages remain")} available for a safe retry.";
                IsUndoStatusError = true;
            }
        }
        catch (OperationCanceledException)
        {
            // UndoCompleted already holds the confirmed count here, so the message states how many
            // restores succeeded before the stop.
            UndoStatus = UndoCompleted <= 0
                ? "Undo was stopped. No unfinished restore was counted as successful."
                : $"Undo was stopped after {UndoCompleted:N0} successful restore{(UndoCompleted == 1 ? string.Empty : "s")}. Remaining messages were not counted as undone.";
            IsUndoStatusError = true;
        }
        catch
        {
            UndoStatus = UndoCompleted <= 0
                ? "E-Mail Janitor could not fully confirm the Undo. No uncertain restore was counted as successful."
                : $"Undo ended after {UndoCompleted:N0} successful restore{(UndoCompleted == 1 ? string.Empty : "s")}. The remaining messages are still available to retry.";
            IsUndoStatusError = true;
        }
        finally
        {
            // Every exit clears the pending request and the token source, ends the busy state, and
            // tells the bindings and commands to read their state again.
            _pendingUndoCandidateIds.Clear();
            _isUndoWholeRunRequest = false;
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            IsUndoBusy = false;
            OnPropertyChanged(nameof(UndoConfirmationTitle));
            OnPropertyChanged(nameof(UndoConfirmationDetail));
            OnPropertyChanged(nameof(UndoConfirmLabel));
            RaiseUndoAvailabilityChanged();
            RefreshCommands();
        }
    }

    /// <summary>
    /// Flattens the message lists of every destination into one sequence. An id listed under two
    /// destinations appears twice.
    /// </summary>
    private IEnumerable<OrganizationRunMessageViewModel> EnumerateRunMessages()
    {
        return _runDestinationMessages.Values.SelectMany(static messages => messages);
    }

    /// <summary>
    /// Maps each requested id to the destination whose list contains it. Returns false if an id is
    /// found in more than one list or if any requested id is missing; for example, 3 requested ids
    /// with only 2 found gives false.
    /// </summary>
    private bool TryResolveUndoSourceDestinations(
        IReadOnlyCollection<Guid> candidateIds,
        out IReadOnlyDictionary<Guid, string> sourceDestinations)
    {
        var requestedIds = candidateIds.ToHashSet();
        var destinationsById = new Dictionary<Guid, string>();
        foreach (var (destination, messages) in _runDestinationMessages)
        {
            foreach (var message in messages)
            {
                if (!requestedIds.Contains(message.CandidateId))
                    continue;

                if (!destinationsById.TryAdd(message.CandidateId, destination))
                {
                    // On a duplicate, the out value is an empty map and the method returns
                    // immediately.
                    sourceDestinations = new Dictionary<Guid, string>();
                    return false;
                }
            }
        }

        sourceDestinations = destinationsById;
        // On this path the out map is set even when the result is false. Callers rely only on the
        // return value.
        return destinationsById.Count == requestedIds.Count;
    }
}
