/*
 * Runs the daily review schedule: it stores each account's schedule settings, keeps a Windows
 * daily task in step with them, and performs scheduled scans. A caller first claims a due run with
 * TryClaimScheduledScanForAccountAsync, which records the attempt. It then calls
 * RunScheduledClaimedScanAsync, which waits for background loads, scans, runs the scheduled
 * authorized move step and maps the final view state to a result. Loads and saves use the same
 * version and session checks as the other settings, and their tasks are chained into shared
 * fields. Moved-message receipts from a scheduled run fill an expandable audit list.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel
{
    /// <summary>
    /// Works for any account id, not only the connected one. The attempt date is saved before true
    /// is returned, so the claim stands even if the scan later fails; the in-memory settings change
    /// only when the id matches the connected account, ignoring case.
    /// </summary>
    public async Task<bool> TryClaimScheduledScanForAccountAsync(string accountId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (!IsProEnabled || string.IsNullOrWhiteSpace(accountId))
        {
            return false;
        }

        try
        {
            var schedule = await _dailyScheduleStore.LoadAsync(accountId, cancellationToken);
            if (!schedule.IsDue(now))
            {
                return false;
            }

            // now.DateTime is the offset's own clock time, so the date is taken from now as given,
            // without conversion.
            var today = DateOnly.FromDateTime(now.DateTime);
            var attemptedSettings = schedule with { LastAttemptLocalDate = today };
            await _dailyScheduleStore.SaveAsync(accountId, attemptedSettings, cancellationToken);

            var activeAccount = Account;
            if (activeAccount is not null
                && string.Equals(activeAccount.AccountId, accountId, StringComparison.OrdinalIgnoreCase))
            {
                _dailyScheduleSettings = attemptedSettings;
                OnPropertyChanged(nameof(DailyScheduleHelperText));
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch
        {
            // A temporarily unreadable setting must not replace an existing
            // claim or stop the visible app from using its in-session schedule.
            return false;
        }
    }

    public Task DisableScheduledTaskForAccountAsync(string accountId)
        => DisableClosedAppScheduleTaskSafelyAsync(accountId);

    /// <summary>
    /// Runs one scan for an already claimed scheduled attempt. A busy view or
    /// an open dialog returns <see cref="ScheduledOrganizationScanResult.Deferred"/>.
    /// </summary>
    public async Task<ScheduledOrganizationScanResult> RunScheduledClaimedScanAsync()
    {
        var scanAccount = Account;
        if (scanAccount is null || !IsProEnabled)
        {
            return ScheduledOrganizationScanResult.NotEligible;
        }

        try
        {
            // Waits for the folder, cutoff and schedule loads so the scan starts only after those
            // settings have been applied or have failed.
            await Task.WhenAll(
                _customFolderLoadTask,
                _dailyCutoffLoadTask,
                _dailyScheduleLoadTask).ConfigureAwait(true);
        }
        catch
        {
            // Observe background load failures here.
        }

        // Checked again after the await, because the account may have changed or Pro may have been
        // turned off while waiting.
        if (Account is null || Account.SessionId != scanAccount.SessionId || !IsProEnabled)
        {
            return ScheduledOrganizationScanResult.NotEligible;
        }

        // Any busy flag or open dialog defers the run instead of interrupting the current work;
        // the claim already recorded is not undone here.
        if (IsReview
            || IsMoving
            || IsScanning
            || IsAnyDialogOpen
            || IsCustomFolderLoading
            || IsCustomFolderSaving
            || IsCustomFolderDeleting
            || IsDailyCutoffLoading
            || IsDailyCutoffSaving
            || IsDailyScheduleLoading
            || IsDailyScheduleSaving)
        {
            return ScheduledOrganizationScanResult.Deferred;
        }

        // Finished states are reset so a new scan can start; if the view is still not ready
        // afterwards, the run is deferred.
        if (IsCompleted || IsEmpty || IsError)
        {
            ResetForAnotherScan();
        }
        if (!IsReady)
        {
            return ScheduledOrganizationScanResult.Deferred;
        }

        await ScanAsync().ConfigureAwait(true);
        // A changed session after the scan is reported as Failed rather than NotEligible.
        if (Account is null || Account.SessionId != scanAccount.SessionId)
        {
            return ScheduledOrganizationScanResult.Failed;
        }

        // Example: a scan reaching Review whose move step moves 3 messages and leaves the state
        // Completed returns AuthorizedMovesCompleted; moving 0 with Review still showing returns
        // ReviewReady; moving 0 and ending Completed falls through to NoReviewNeeded.
        if (State == OrganizationUiState.Review)
        {
            ScheduledAuthorizedMoveOutcome authorizedMoveOutcome =
                await ExecuteScheduledAuthorizedMoveAsync().ConfigureAwait(true);
            if (Account is null || Account.SessionId != scanAccount.SessionId)
            {
                return ScheduledOrganizationScanResult.Failed;
            }
            if (State == OrganizationUiState.Review)
            {
                return authorizedMoveOutcome.Moved > 0
                    ? ScheduledOrganizationScanResult.AuthorizedMovesCompleted
                    : ScheduledOrganizationScanResult.ReviewReady;
            }
            if (State == OrganizationUiState.Completed && authorizedMoveOutcome.Moved > 0)
            {
                return ScheduledOrganizationScanResult.AuthorizedMovesCompleted;
            }
            if (State == OrganizationUiState.Error)
            {
                return ScheduledOrganizationScanResult.Failed;
            }
        }

        // Any state not listed is treated as Failed.
        return State switch
        {
            OrganizationUiState.Review => ScheduledOrganizationScanResult.ReviewReady,
            OrganizationUiState.Empty => ScheduledOrganizationScanResult.NoReviewNeeded,
            OrganizationUiState.Completed => ScheduledOrganizationScanResult.NoReviewNeeded,
            OrganizationUiState.Error => ScheduledOrganizationScanResult.Failed,
            _ => ScheduledOrganizationScanResult.Failed
        };
    }

    /// <summary>
    /// Invalid receipts are dropped, the rest are listed newest first with ties ordered by sender
    /// name ignoring case, and a null list leaves the audit empty and collapsed.
    /// </summary>
    private void SetScheduledMovedAudit(IReadOnlyList<OrganizationMovedMessageReceipt>? verifiedMoves)
    {
        ScheduledMovedMessages.Clear();
        IsScheduledMovedAuditExpanded = false;

        if (verifiedMoves is not null)
        {
            foreach (OrganizationMovedMessageReceipt receipt in verifiedMoves
                .Where(move => move.IsValid)
                .OrderByDescending(move => move.ReceivedAt)
                .ThenBy(move => move.SenderName, StringComparer.OrdinalIgnoreCase))
            {
                ScheduledMovedMessages.Add(new ScheduledMovedMessageAuditViewModel(receipt));
            }
        }

        RaiseScheduledMovedAuditProperties();
    }

    /// <summary>
    /// Skips the notifications when the list is already empty and collapsed.
    /// </summary>
    private void ClearScheduledMovedAudit()
    {
        if (ScheduledMovedMessages.Count == 0 && !IsScheduledMovedAuditExpanded)
        {
            return;
        }

        ScheduledMovedMessages.Clear();
        IsScheduledMovedAuditExpanded = false;
        RaiseScheduledMovedAuditProperties();
    }

    /// <summary>
    /// Toggling is refused while busy or when there are no moved messages.
    /// </summary>
    private void ToggleScheduledMovedAudit()
    {
        if (!HasScheduledMovedMessages || IsBusy)
        {
            return;
        }

        IsScheduledMovedAuditExpanded = !IsScheduledMovedAuditExpanded;
    }

    /// <summary>
    /// Along with the derived audit properties, the toggle command and the three mailbox commands
    /// are re-queried for can-execute.
    /// </summary>
    private void RaiseScheduledMovedAuditProperties()
    {
        OnPropertyChanged(nameof(HasScheduledMovedMessages));
        OnPropertyChanged(nameof(ScheduledMovedMessageCount));
        OnPropertyChanged(nameof(ScheduledMovedAuditHeadline));
        OnPropertyChanged(nameof(ScheduledMovedAuditActionLabel));
        ToggleScheduledMovedAuditCommand.NotifyCanExecuteChanged();
        RefreshMailboxCommand.NotifyCanExecuteChanged();
        OpenMailboxFolderCommand.NotifyCanExecuteChanged();
        LoadMoreMailboxMessagesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Builds one line per nonzero count, plus the cutoff notice, joined by newlines. For moved 1
    /// and skipped 2 the lines say 1 message was moved and 2 previously authorized messages could
    /// not be moved. ReviewNotice is set only when there is at least one line; otherwise it keeps
    /// its value.
    /// </summary>
    private void AppendScheduledAuthorizedReviewNotice(int moved, int skipped, string cutoffReviewNotice)
    {
        var lines = new List<string>();
        if (moved > 0)
        {
            lines.Add($"Scheduled run: {moved:N0} message{(moved == 1 ? " was" : "s were")} moved automatically using an exact-sender From now on preference. All other mail still requires Review.");
        }
        if (skipped > 0)
        {
            lines.Add($"{skipped:N0} previously authorized message{(skipped == 1 ? " could" : "s could")} not be moved automatically and remain available for Review or retry.");
        }
        if (!string.IsNullOrWhiteSpace(cutoffReviewNotice))
        {
            lines.Add(cutoffReviewNotice);
        }
        if (lines.Count > 0)
        {
            ReviewNotice = string.Join(Environment.NewLine, lines);
        }
    }

    private void BeginDailyScheduleLoad(ConnectedAccountContext account)
    {
        int loadVersion = ++_dailyScheduleLoadVersion;
        ClearDailyScheduleStatus();
        IsDailyScheduleLoading = true;
        Task loadTask = LoadDailyScheduleAsync(account, loadVersion);
        _dailyScheduleLoadTask = Task.WhenAll(_dailyScheduleLoadTask, loadTask);
    }

    private async Task LoadDailyScheduleAsync(ConnectedAccountContext account, int loadVersion)
    {
        try
        {
            OrganizationDailyScheduleSettings settings =
                await _dailyScheduleStore.LoadAsync(account.AccountId, _lifetime.Token);
            if (!IsCurrentDailyScheduleLoad(account, loadVersion))
            {
                return;
            }

            // The settings are shown before the Windows task is configured, so a task failure does
            // not hide them.
            ApplyDailyScheduleSettings(settings);
            // The Windows task is only brought in step for Pro users; otherwise only the in-app
            // fields change.
            if (IsProEnabled)
            {
                try
                {
                    await _dailyScheduleTaskService.ConfigureAsync(
                        account.AccountId,
                        settings.Time,
                        settings.Enabled,
                        settings.AllowWhileClosed,
                        _lifetime.Token);
                }
                catch
                {
                    // The catch is nested so a task failure keeps the loaded settings instead of
                    // reaching the outer catch, which applies defaults.
                    if (IsCurrentDailyScheduleLoad(account, loadVersion))
                    {
                        SetDailyScheduleStatus("The schedule is saved for this app session, but Windows could not update the closed-app daily task.", isError: true);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (IsCurrentDailyScheduleLoad(account, loadVersion))
            {
                // When the load fails, the store's defaults are applied in place of whatever was
                // shown before.
                ApplyDailyScheduleSettings(_dailyScheduleStore.DefaultSettings);
                SetDailyScheduleStatus("The saved Daily review schedule could not be loaded. Scheduling is off.", isError: true);
            }
        }
        finally
        {
            if (IsCurrentDailyScheduleLoad(account, loadVersion))
            {
                IsDailyScheduleLoading = false;
            }
        }
    }

    private bool IsCurrentDailyScheduleLoad(ConnectedAccountContext account, int loadVersion)
        => loadVersion == _dailyScheduleLoadVersion
            && Account is not null
            && Account.SessionId == account.SessionId;

    /// <summary>
    /// When the schedule is switched off the time fields may be blank; only when it is on must all
    /// three be filled. The time itself is validated in SaveDailyScheduleAsync.
    /// </summary>
    private bool CanSaveDailySchedule()
        => IsReady
            && IsAvailable
            && !IsDailyScheduleLoading
            && !IsDailyScheduleSaving
            && (!IsDailyScheduleEnabled
                || (!string.IsNullOrWhiteSpace(DailyScheduleHourText)
                    && !string.IsNullOrWhiteSpace(DailyScheduleMinuteText)
                    && !string.IsNullOrWhiteSpace(DailyScheduleMeridiem)));

    private async Task SaveDailyScheduleAsync()
    {
        ConnectedAccountContext? account = Account;
        if (account is null)
        {
            return;
        }

        // Starts from the saved time, so a disabled save with incomplete fields keeps the last
        // good time.
        TimeOnly scheduleTime = _dailyScheduleSettings.Time;
        if (IsDailyScheduleEnabled
            && !DailyScheduleTimeInput.TryCompose(
                DailyScheduleHourText,
                DailyScheduleMinuteText,
                DailyScheduleMeridiem,
                out scheduleTime))
        {
            SetDailyScheduleStatus("Enter a valid time from 1:00 through 12:59 and choose AM or PM.", isError: true);
            return;
        }

        // Example: disabling with 7, 30 and PM stores 7:30 PM for the next enable, while disabling
        // with the hour blank keeps the previously saved time.
        if (!IsDailyScheduleEnabled
            && DailyScheduleTimeInput.TryCompose(
                DailyScheduleHourText,
                DailyScheduleMinuteText,
                DailyScheduleMeridiem,
                out TimeOnly validEditedTime))
        {
            // Preserve a complete edited value for the next enable without
            // letting an intentionally empty hidden field block the explicit disable.
            scheduleTime = validEditedTime;
        }

        OrganizationDailyScheduleSettings settings = _dailyScheduleSettings.WithUserConfiguration(
            IsDailyScheduleEnabled,
            scheduleTime,
            AllowScheduledScanWhileClosed,
            DateTimeOffset.Now);
        int saveVersion = ++_dailyScheduleSaveVersion;
        IsDailyScheduleSaving = true;
        try
        {
            // The settings are persisted first, and the Windows task is configured only after the
            // store accepts them.
            Task saveTask = _dailyScheduleStore.SaveAsync(account.AccountId, settings, _lifetime.Token);
            _dailyScheduleSaveTask = Task.WhenAll(_dailyScheduleSaveTask, saveTask);
            await saveTask.ConfigureAwait(true);
            if (!IsCurrentDailyScheduleSave(account, saveVersion))
            {
                return;
            }

            _dailyScheduleSettings = settings;
            ApplyDailyScheduleSettings(settings);

            bool taskSchedulerSucceeded = true;
            try
            {
                await _dailyScheduleTaskService.ConfigureAsync(
                    account.AccountId,
                    settings.Time,
                    settings.Enabled,
                    settings.AllowWhileClosed,
                    _lifetime.Token)
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown to the outer empty catch, so no status is shown for it;
                // any other task error is recorded and reported below.
                throw;
            }
            catch
            {
                taskSchedulerSucceeded = false;
            }

            // Checked again because the Windows call awaited once more.
            if (!IsCurrentDailyScheduleSave(account, saveVersion))
            {
                return;
            }

            // The settings stay saved even when the task update fails; the message depends on
            // whether closed-app launch was requested.
            if (!taskSchedulerSucceeded)
            {
                SetDailyScheduleStatus(
                    settings.Enabled && settings.AllowWhileClosed
                        ? "Daily review is saved and will run while E-Mail Janitor is open, but Windows could not enable closed-app launch."
                        : "Daily review is saved, but Windows could not update the previous closed-app task. Only existing exact-sender From now on preferences are eligible for scheduled movement.",
                    isError: true);
                return;
            }

            string closedAppDetail = settings.Enabled && settings.AllowWhileClosed
                ? " Windows may start E-Mail Janitor at that time if it is closed."
                : string.Empty;
            // The time uses the h:mm tt pattern in the current culture, for example 7:30 PM in an
            // English culture.
            string message = settings.Enabled
                ? $"Daily review saved for {settings.Time.ToString("h:mm tt", CultureInfo.CurrentCulture)}. It may move only exact-sender From now on mail; everything else stops at Review.{closedAppDetail}"
                : "Daily review scheduling is off.";
            SetDailyScheduleStatus(message, isError: false);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (IsCurrentDailyScheduleSave(account, saveVersion))
            {
                SetDailyScheduleStatus("The Daily review schedule could not be saved. The previous setting is still in use.", isError: true);
            }
        }
        finally
        {
            if (IsCurrentDailyScheduleSave(account, saveVersion))
            {
                IsDailyScheduleSaving = false;
            }
        }
    }

    private bool IsCurrentDailyScheduleSave(ConnectedAccountContext account, int saveVersion)
        => saveVersion == _dailyScheduleSaveVersion
            && Account is not null
            && Account.SessionId == account.SessionId;

    /// <summary>
    /// Writes the backing fields and then raises the notifications. Closed-app launch shows as on
    /// only when the schedule is also enabled, so Enabled false with AllowWhileClosed true shows it
    /// as off.
    /// </summary>
    private void ApplyDailyScheduleSettings(OrganizationDailyScheduleSettings settings)
    {
        _dailyScheduleSettings = settings;
        _isDailyScheduleEnabled = settings.Enabled;
        _dailyScheduleHourText = DailyScheduleTimeInput.GetHourText(settings.Time);
        _dailyScheduleMinuteText = DailyScheduleTimeInput.GetMinuteText(settings.Time);
        _dailyScheduleMeridiem = DailyScheduleTimeInput.GetMeridiem(settings.Time);
        _allowScheduledScanWhileClosed = settings.Enabled && settings.AllowWhileClosed;
        OnPropertyChanged(nameof(IsDailyScheduleEnabled));
        OnPropertyChanged(nameof(DailyScheduleHourText));
        OnPropertyChanged(nameof(DailyScheduleMinuteText));
        OnPropertyChanged(nameof(DailyScheduleMeridiem));
        OnPropertyChanged(nameof(DailyScheduleTimeText));
        OnPropertyChanged(nameof(AllowScheduledScanWhileClosed));
        OnPropertyChanged(nameof(DailyScheduleHelperText));
        SaveDailyScheduleCommand.NotifyCanExecuteChanged();
    }

    private void ResetDailyScheduleUi()
    {
        ApplyDailyScheduleSettings(_dailyScheduleStore.DefaultSettings);
        ClearDailyScheduleStatus();
    }

    /// <summary>
    /// CancellationToken.None lets the removal run even after the lifetime token is canceled;
    /// ConfigureAwait(false) is used because no view state is touched afterwards.
    /// </summary>
    private async Task DisableClosedAppScheduleTaskSafelyAsync(string accountId)
    {
        try
        {
            await _dailyScheduleTaskService
                .RemoveAsync(accountId, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch
        {
            // A task cleanup failure is ignored so that the caller can continue.
        }
    }

    private void SetDailyScheduleStatus(string message, bool isError)
    {
        IsDailyScheduleStatusError = isError;
        DailyScheduleStatus = message;
        OnPropertyChanged(nameof(IsDailyScheduleStatusSuccess));
    }

    private void ClearDailyScheduleStatus()
    {
        IsDailyScheduleStatusError = false;
        DailyScheduleStatus = string.Empty;
        OnPropertyChanged(nameof(IsDailyScheduleStatusSuccess));
    }
}
