/*
 * Runs an Organization scan and turns its candidates into review rows. A scan request first checks
 * whether the account's one-time safety notice was already shown, checking the store once per
 * account per session, and opens the notice instead when it was not. Continuing the notice records
 * it and starts the scan. ScanAsync posts progress through the dispatcher, then loads saved sender
 * memories and learned Trash rules to choose each row's starting destination. After every await it
 * compares SessionId, and failure kinds map to a title and detail shown in the error state.
 */
using System.Windows.Threading;
using EmailJanitor.Abstractions;
using EmailJanitor.Windows;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel
{
    /// <summary>
    /// Uses the same gate as the scheduled start.
    /// </summary>
    private bool CanScan() => CanStartScheduledScanNow;

    /// <summary>
    /// Before an account's first Organization scan the one-time safety notice is
    /// shown instead; the scan starts when the notice is continued.
    /// </summary>
    private async Task RequestScanAsync()
    {
        if (!CanScan() || Account is not { } account)
        {
            return;
        }

        // Once an account is in the session set, the store is not read again.
        if (!_firstRunNoticeShownThisSession.Contains(account.AccountId))
        {
            bool hasBeenShown;
            try
            {
                hasBeenShown = await _firstRunNoticeStore
                    .HasBeenShownAsync(account.AccountId, _lifetime.Token)
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // A cancelled read abandons the request without a message.
                return;
            }
            catch
            {
                // An unreadable notice record shows the notice again rather than skipping it.
                hasBeenShown = false;
            }

            // Checked again after the await, since the account or command state may have changed
            // while the store was read.
            if (Account is null || Account.SessionId != account.SessionId || !CanScan())
            {
                return;
            }

            // The scan does not start here; ContinueFirstRunOrganizationAsync starts it once the
            // notice is accepted.
            if (!hasBeenShown)
            {
                IsFirstRunNoticeOpen = true;
                return;
            }

            _firstRunNoticeShownThisSession.Add(account.AccountId);
        }

        await ScanAsync().ConfigureAwait(true);
    }

    private bool CanContinueFirstRunOrganization() => IsFirstRunNoticeOpen && !IsBusy && IsAvailable;

    private async Task ContinueFirstRunOrganizationAsync()
    {
        if (!CanContinueFirstRunOrganization() || Account is not { } account)
        {
            return;
        }

        // Added before the write, so a failed save still lets scans run for the rest of this
        // session.
        _firstRunNoticeShownThisSession.Add(account.AccountId);
        IsFirstRunNoticeOpen = false;
        try
        {
            await _firstRunNoticeStore
                .MarkShownAsync(account.AccountId, _lifetime.Token)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            // The notice was accepted for this session; a failed local write only shows it again next time.
        }

        if (Account is null || Account.SessionId != account.SessionId)
        {
            return;
        }

        await ScanAsync().ConfigureAwait(true);
    }

    private void DismissFirstRunOrganization()
    {
        if (!IsFirstRunNoticeOpen)
        {
            return;
        }

        IsFirstRunNoticeOpen = false;
        // Dismissing does not record the notice, so the next scan request shows it again.
        FirstRunNoticeDismissed?.Invoke(this, EventArgs.Empty);
    }

    private async Task ScanAsync()
    {
        if (!CanScan() || Account is not { } account)
        {
            return;
        }

        // Clears the previous results before the state switches to scanning.
        ResetForAnotherScan();
        ScanPhase = OrganizationScanPhase.SenderProtection;
        State = OrganizationUiState.Scanning;

        _operationCancellation?.Dispose();
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var cancellationToken = _operationCancellation.Token;
        var progress = new DispatcherProgress<OrganizationScanProgress>(Dispatcher.CurrentDispatcher, update =>
        {
            ScanPhase = update.Phase;
            ScannedCount = update.Scanned;
            ProposedCount = update.Proposed;
            ProtectedCount = update.Protected;
            JunkSkippedCount = update.JunkSkipped;
            CurrentDayProtectedCount = update.CurrentDayProtected;
            OperationCompleted = update.OperationCompleted;
            OperationTotal = update.OperationTotal;
            // When an update carries no detail, the stage text is built from the current heading
            // and detail.
            ProgressStage = string.IsNullOrWhiteSpace(update.Detail)
                ? $"{ProgressHeading}. {ProgressDetail}."
                : update.Detail;
        });

        // The account's own address and the names of custom destinations are passed on to the
        // scan.
        var options = new OrganizationScanOptions(
            _dailyCutoff,
            OwnEmailAddresses: [account.EmailAddress],
            CustomDestinationNames: DestinationOptions
                .Where(option => option.IsCustom)
                .Select(option => option.DisplayName)
                .ToArray());

        try
        {
            var result = await _organizationService
                .ScanForOrganizationAsync(options, progress, cancellationToken)
                .ConfigureAwait(true);
            // Loaded after the scan with the same token, so cancelling the scan also cancels these
            // loads.
            var senderMemories = await LoadSenderMemoriesSafelyAsync(account.AccountId, cancellationToken)
                .ConfigureAwait(true);
            var learnedTrashRules = await LoadLearnedTrashRulesSafelyAsync(account.AccountId, cancellationToken)
                .ConfigureAwait(true);
            if (Account is null || Account.SessionId != account.SessionId)
            {
                return;
            }

            ScannedCount = result.Scanned;
            ProtectedCount = result.Protected;
            JunkSkippedCount = result.JunkSkipped;
            CurrentDayProtectedCount = result.CurrentDayProtected;
            // Rows are added newest first.
            foreach (var candidate in result.Candidates.OrderByDescending(candidate => candidate.ReceivedAt))
            {
                Candidates.Add(CreateCandidateViewModel(account.AccountId, candidate, senderMemories, learnedTrashRules));
            }

            // Replaces the value from progress reports with the actual number of rows.
            ProposedCount = Candidates.Count;
            RefreshReviewDestinationFilter();
            SetInboxRemainder(result.InboxRemainder);
            // For example, 1 reads "1 current-day message stays" and 3 reads "3 current-day
            // messages stay"; zero gives no notice.
            ReviewNotice = result.CurrentDayProtected > 0
                ? $"{result.CurrentDayProtected:N0} current-day message{(result.CurrentDayProtected == 1 ? " stays" : "s stay")} in Inbox. " +
                  $"Mail after {CurrentDayCutoffTimeInput.Format(_dailyCutoff)} is treated as next-day email and stays in Inbox for the following organization run."
                : string.Empty;
            OnCandidateChanged();
            State = Candidates.Count > 0 ? OrganizationUiState.Review : OrganizationUiState.Empty;
        }
        catch (OperationCanceledException)
        {
            if (Account is not null && Account.SessionId == account.SessionId)
            {
                // A cancelled scan returns to the ready state instead of showing an error.
                ResetForAnotherScan();
            }
        }
        catch (OrganizationException exception)
        {
            SetScanFailure(account, exception.FailureKind);
        }
        catch
        {
            SetScanFailure(account, OrganizationFailureKind.Unexpected);
        }
        finally
        {
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            RefreshCommands();
        }
    }

    /// <summary>
    /// A saved "From now on" choice decides a row first, then a learned Trash
    /// rule, then a content rule; otherwise the row keeps the scan's proposal.
    /// </summary>
    private OrganizationCandidateViewModel CreateCandidateViewModel(
        string accountId,
        OrganizationCandidate candidate,
        IReadOnlyDictionary<string, OrganizationSenderMemory> senderMemories,
        IReadOnlySet<OrganizationTrashRule> learnedTrashRules)
    {
        // A memory for Trash picks the first Trash option, a system folder picks the non-Trash
        // option with the same value, and anything else picks a custom option whose name matches
        // ignoring case. If no option matches, the lookup falls through.
        var rememberedDestination =
            OrganizationSenderMemory.TryCreateMemoryKey(accountId, candidate.SenderAddress, candidate.Subject, out var memoryKey)
            && senderMemories.TryGetValue(memoryKey, out var memory)
                ? DestinationOptions.FirstOrDefault(option => memory.DestinationKind switch
                {
                    OrganizationSenderMemoryDestinationKind.Trash => option.IsTrash,
                    OrganizationSenderMemoryDestinationKind.SystemFolder => !option.IsTrash && option.Value == memory.SystemFolder,
                    _ => option.IsCustom && string.Equals(option.DisplayName, memory.CustomFolderName, StringComparison.OrdinalIgnoreCase)
                })
                : null;
        // A learned Trash rule applies only when the row has a proposed folder and a sender, and
        // the pair of sender and proposed folder is stored. Otherwise a content rule's destination
        // is matched by name, ignoring case. If no source matches, null is passed, leaving the
        // scan's proposal.
        var initialDestination = rememberedDestination
            ?? (candidate.ProposedFolder is { } classifiedFolder
                && !string.IsNullOrWhiteSpace(candidate.SenderAddress)
                && learnedTrashRules.Contains(OrganizationTrashRule.Create(candidate.SenderAddress, classifiedFolder))
                    ? DestinationOptions.FirstOrDefault(option => option.IsTrash)
                    : null)
            ?? DestinationOptions.FirstOrDefault(option => candidate.ContentRuleDestinationName is { } ruleDestination
                && string.Equals(option.DisplayName, ruleDestination, StringComparison.OrdinalIgnoreCase));

        return new OrganizationCandidateViewModel(
            candidate,
            DestinationOptions,
            OnCandidateChanged,
            OnCandidateDestinationChanged,
            initialDestination,
            wasSenderMemoryApplied: rememberedDestination is not null);
    }

    private async Task<IReadOnlyDictionary<string, OrganizationSenderMemory>> LoadSenderMemoriesSafelyAsync(
        string accountId,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _senderMemoryStore.LoadAsync(accountId, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that ScanAsync's cancellation branch handles it.
            throw;
        }
        catch
        {
            // Without saved preferences every row keeps the scan's proposal and still needs review.
            return new Dictionary<string, OrganizationSenderMemory>(StringComparer.Ordinal);
        }
    }

    private void SetScanFailure(ConnectedAccountContext account, OrganizationFailureKind failureKind)
    {
        // A failure from an earlier session is ignored.
        if (Account is null || Account.SessionId != account.SessionId)
        {
            return;
        }

        // No rows stay reviewable after a failure.
        Candidates.Clear();
        ResetReviewDestinationFilter();
        (ErrorTitle, ErrorDetail) = failureKind switch
        {
            OrganizationFailureKind.ContactProtectionUnavailable => (
                "Your protected contacts could not be verified",
                "E-Mail Janitor stopped before scanning because it could not safely read the account’s Sent folder. Nothing was moved."),
            OrganizationFailureKind.ConnectionLost => (
                "Your email connection was interrupted",
                "Return to Connection, verify the account, then run the scan again. Nothing was moved."),
            OrganizationFailureKind.ServerUnavailable => (
                "Your mail server did not finish the scan",
                "Check your internet connection and try again in a moment. Nothing was moved."),
            OrganizationFailureKind.ProLicenseRequired => (
                "Pro access is no longer available",
                "The scan stopped before anything was proposed. Nothing was moved."),
            _ => (
                "The scan could not finish safely",
                "No messages were moved. Try again; if the problem continues, reconnect the account.")
        };
        // Every error detail above states that nothing was moved, because a scan failure comes
        // before any move.
        State = OrganizationUiState.Error;
    }
}
