/*
 * Runs a move of only those review candidates whose destination came from remembered sender
 * preferences, provided an account is loaded and Pro is enabled. It resets the progress fields,
 * switches the UI to Moving, and calls the organization service with a cancellation source linked
 * to the view model's lifetime. Progress reports go back through the calling thread's dispatcher.
 * A result whose counts don't add up, a cancellation or an exception all go through
 * HandleMoveFailure and return an outcome whose final flag is true. A consistent result removes
 * moved candidates, records and persists run statistics, and picks the next UI state. On every
 * path after the move starts, the review notice captured beforehand is extended, and the finally
 * block clears the cancellation source and refreshes commands.
 */
using System.Windows.Threading;
using EmailJanitor.Abstractions;
using EmailJanitor.Windows;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    private async Task<ScheduledAuthorizedMoveOutcome> ExecuteScheduledAuthorizedMoveAsync()
    {
        // Returns None before any UI state changes, so nothing visible happens when there is no
        // account or Pro is off.
        if (Account is not { } account
            || !IsProEnabled)
        {
            return ScheduledAuthorizedMoveOutcome.None;
        }

        // Zero authorized requests also returns None early, so the progress fields are not reset
        // for an empty run.
        var requests = ScheduledAuthorizedMovePlanner.CreateAuthorizedRequests(Candidates);
        if (requests.Count == 0)
        {
            return ScheduledAuthorizedMoveOutcome.None;
        }

        var operationId = Guid.NewGuid();
        // Captured before any state changes so that each exit path appends to the notice as it
        // stood before this run.
        var priorNotice = ReviewNotice;
        MoveProgress = 0;
        MoveProcessed = 0;
        IsMoveVerificationPhase = false;
        MoveTotal = requests.Count;
        MoveFailedOrSkipped = 0;
        CurrentMoveItem = 0;
        CurrentMoveStatus = "Moving previously authorized sender mail";
        CurrentMoveSender = string.Empty;
        CurrentMoveSubject = string.Empty;
        CurrentMoveDestination = string.Empty;
        CurrentMoveFailed = false;
        OperationCompleted = 0;
        OperationTotal = requests.Count;
        ProgressStage = "Applying exact-sender From now on preferences";
        State = OrganizationUiState.Moving;
        // Any earlier source is disposed before being replaced; the linked source also cancels
        // when _lifetime is cancelled.
        _operationCancellation?.Dispose();
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Dispatcher.CurrentDispatcher belongs to the thread running this method, so it must be
        // the UI thread for progress callbacks to land there.
        var dispatcherProgress = new DispatcherProgress<OrganizationMoveProgress>(
            Dispatcher.CurrentDispatcher,
            ReportAuthorizedMoveProgress);

        try
        {
            var result = await _organizationService.OrganizeAsync(
                requests, dispatcherProgress, _operationCancellation.Token);
            // All four checks must hold even when Completed is true. Example: 10 requests with
            // Moved 7 and Skipped 2 gives 9, not 10, so the run counts as failed.
            if (!result.Completed
                || result.Requested != requests.Count
                || result.Moved + result.Skipped != requests.Count
                || result.MovedCandidateIds.Count != result.Moved)
            {
                // Keeps the service's own failure kind if it set one, and otherwise uses
                // MoveVerificationFailed, so the failure handler always receives a kind.
                var safeResult = result with
                {
                    FailureKind = result.FailureKind ?? OrganizationFailureKind.MoveVerificationFailed
                };
                HandleMoveFailure(safeResult);
                AppendScheduledAuthorizedReviewNotice(
                    safeResult.Moved,
                    safeResult.Skipped,
                    priorNotice);
                return new ScheduledAuthorizedMoveOutcome(
                    safeResult.Requested,
                    safeResult.Moved,
                    safeResult.Skipped,
                    true);
            }

            // Candidates are removed here so that ProposedCount and the state choice below see
            // only what is left.
            RemoveMovedCandidates(result.MovedCandidateIds);
            MoveProgress = result.Moved;
            MoveProcessed = result.Moved + result.Skipped;
            IsMoveVerificationPhase = false;
            MoveFailedOrSkipped = result.Skipped;
            OperationCompleted = result.Moved + result.Skipped;
            MovedCount = result.Moved;
            SkippedCount = result.Skipped;
            _completionCounts = result.DestinationCounts;
            SetBillsFifoArchivedCount(result.BillsFifoArchived);
            SetInboxRemainder(result.InboxRemainder);
            // CompletionDetail depends on the counts just set, so its change is raised by hand.
            OnPropertyChanged(nameof(CompletionDetail));
            if (result.Moved > 0)
            {
                // Candidates and counts are already updated at this point, yet a failed capture
                // still reports the run as a verification failure and skips saving statistics.
                if (!TryCaptureRunDestinationMessages(requests, result))
                {
                    HandleMoveFailure(result with
                    {
                        FailureKind = OrganizationFailureKind.MoveVerificationFailed
                    });
                    AppendScheduledAuthorizedReviewNotice(
                        result.Moved,
                        result.Skipped,
                        priorNotice);
                    return new ScheduledAuthorizedMoveOutcome(
                        result.Requested,
                        result.Moved,
                        result.Skipped,
                        true);
                }

                SetScheduledMovedAudit(result.VerifiedMoves);
                // Copies the remainder with Messages cleared, so the stored statistics keep the
                // summary but no message list.
                var compactInboxRemainder = result.InboxRemainder is not null
                    ? result.InboxRemainder with { Messages = null }
                    : null;
                var runStatistics = new OrganizationRunStatistics(
                    operationId,
                    DateTimeOffset.UtcNow,
                    requests.Count,
                    result.Moved,
                    GetTrashCount(result.DestinationCounts),
                    new Dictionary<string, int>(
                        result.DestinationCounts,
                        StringComparer.OrdinalIgnoreCase),
                    compactInboxRemainder,
                    result.BillsFifoArchived);
                ApplyCurrentRunStatistics(runStatistics);
                // Uses the lifetime token rather than the operation token, because the operation
                // source is disposed in finally.
                await PersistCompletedStatisticsSafelyAsync(
                    account.AccountId,
                    runStatistics,
                    _lifetime.Token);
            }
            ProposedCount = Candidates.Count;
            OnCandidateChanged();
            AppendScheduledAuthorizedReviewNotice(
                result.Moved, result.Skipped, priorNotice);
            // Remaining candidates lead to Review; otherwise any moved mail leads to Completed,
            // else Ready. Example: 3 candidates with 2 authorized and both moved leaves 1, so
            // Review.
            State = Candidates.Count > 0
                ? OrganizationUiState.Review
                : result.Moved > 0
                    ? OrganizationUiState.Completed
                    : OrganizationUiState.Ready;
            return new ScheduledAuthorizedMoveOutcome(
                result.Requested, result.Moved, result.Skipped, false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported with zero moved and zero skipped and the Cancelled kind.
            var cancelled = new OrganizationMoveResult(
                requests.Count,
                0,
                0,
                Array.Empty<Guid>(),
                new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                OrganizationFailureKind.Cancelled);
            HandleMoveFailure(cancelled);
            AppendScheduledAuthorizedReviewNotice(0, 0, priorNotice);
            return new ScheduledAuthorizedMoveOutcome(requests.Count, 0, 0, true);
        }
        catch
        {
            // Any other exception is swallowed here and reported as an Unexpected failure with
            // zero counts.
            var failed = new OrganizationMoveResult(
                requests.Count,
                0,
                0,
                Array.Empty<Guid>(),
                new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
                OrganizationFailureKind.Unexpected);
            HandleMoveFailure(failed);
            AppendScheduledAuthorizedReviewNotice(0, 0, priorNotice);
            return new ScheduledAuthorizedMoveOutcome(requests.Count, 0, 0, true);
        }
        finally
        {
            // Also runs after each return above, so the source is always cleared and command
            // states are re-evaluated.
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            RefreshCommands();
        }
    }
}
