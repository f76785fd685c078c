/*
 * Loads and saves one account's current-day cutoff time and mirrors it into the hour, minute and
 * AM/PM fields the view binds to. A load starts from BeginDailyCutoffLoad and runs in the
 * background, and a save runs from the save command once CanSaveDailyCutoff passes. Each load and
 * save takes a version number and remembers the account it started for. Results are applied only
 * while that version is still the latest and the same session is still connected. Both kinds of
 * task are chained into shared fields so that other code can await every one still pending.
 */
using EmailJanitor.Abstractions;
using System;
using System.Threading.Tasks;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel
{
    private void BeginDailyCutoffLoad(ConnectedAccountContext account)
    {
        // Bumping the counter makes any load still in flight stale, so its result, its error
        // message and its loading-flag reset are all skipped. For example, load 1 is pending when
        // load 2 begins; when load 1 finishes, 1 no longer equals 2 and it returns.
        int loadVersion = ++_dailyCutoffLoadVersion;
        DailyCutoffStatus = string.Empty;
        IsDailyCutoffStatusError = false;
        IsDailyCutoffLoading = true;

        Task loadTask = LoadDailyCutoffAsync(account, loadVersion);
        // WhenAll with the previous task keeps every earlier load in the awaited chain, not just
        // the newest one.
        _dailyCutoffLoadTask = Task.WhenAll(_dailyCutoffLoadTask, loadTask);
    }

    private async Task LoadDailyCutoffAsync(ConnectedAccountContext account, int loadVersion)
    {
        try
        {
            TimeOnly cutoff = await _dailyCutoffStore.LoadAsync(account.AccountId, _lifetime.Token);
            // The session check drops a result that arrives after the account was disconnected or
            // reconnected, even if no newer load started.
            if (!IsCurrentDailyCutoffLoad(account, loadVersion))
            {
                return;
            }

            _dailyCutoff = cutoff;
            ApplyDailyCutoffToUi(cutoff);
            OnPropertyChanged(nameof(DailyCutoffHelperText));
            OnPropertyChanged(nameof(IsCurrentDayProtectionEnabled));
        }
        catch (OperationCanceledException)
        {
            // The lifetime token is canceled in DisposeAsync; a canceled load leaves the fields
            // unchanged and shows no status.
            return;
        }
        catch
        {
            if (IsCurrentDailyCutoffLoad(account, loadVersion))
            {
                // On any other failure the store's default replaces the cutoff, so the fields do
                // not keep a value from an earlier account.
                _dailyCutoff = _dailyCutoffStore.DefaultCutoff;
                ApplyDailyCutoffToUi(_dailyCutoff);
                OnPropertyChanged(nameof(DailyCutoffHelperText));
                SetDailyCutoffStatus(
                    "The saved current-day protection setting could not be loaded. The default is being used.",
                    isError: true);
            }
        }
        finally
        {
            // Only the latest load clears the flag, so the flag stays true until the current load
            // ends.
            if (IsCurrentDailyCutoffLoad(account, loadVersion))
            {
                IsDailyCutoffLoading = false;
            }
        }
    }

    /// <summary>
    /// The version rejects superseded loads within the same session, and the session id rejects
    /// loads started for an earlier connection.
    /// </summary>
    private bool IsCurrentDailyCutoffLoad(ConnectedAccountContext account, int loadVersion)
        => loadVersion == _dailyCutoffLoadVersion
            && Account is not null
            && Account.SessionId == account.SessionId;

    /// <summary>
    /// The time is composed here as well, so the save command stays disabled while the fields do
    /// not form a time; the composed value is discarded.
    /// </summary>
    private bool CanSaveDailyCutoff()
        => IsReady
            && IsAvailable
            && !IsDailyCutoffLoading
            && !IsDailyCutoffSaving
            && CurrentDayCutoffTimeInput.TryCompose(
                DailyCutoffHourText,
                DailyCutoffMinuteText,
                DailyCutoffMeridiem,
                out _);

    private async Task SaveDailyCutoffAsync()
    {
        ConnectedAccountContext? account = Account;
        if (account is null)
        {
            return;
        }

        // Composed again because the fields can change between the can-execute check and the
        // click; a failure reports the error without touching the saving flag.
        if (!CurrentDayCutoffTimeInput.TryCompose(
            DailyCutoffHourText,
            DailyCutoffMinuteText,
            DailyCutoffMeridiem,
            out TimeOnly cutoff))
        {
            SetDailyCutoffStatus(
                "Enter a valid time from 1:00 through 12:59 and choose AM or PM. The colon is already provided.",
                isError: true);
            return;
        }

        // Saves have their own counter, separate from loads, so a new save supersedes an older one
        // without affecting loads.
        int saveVersion = ++_dailyCutoffSaveVersion;
        IsDailyCutoffSaving = true;
        try
        {
            Task saveTask = _dailyCutoffStore.SaveAsync(account.AccountId, cutoff, _lifetime.Token);
            // Chained so that DisposeAsync can await the write even if this method has already
            // returned.
            _dailyCutoffSaveTask = Task.WhenAll(_dailyCutoffSaveTask, saveTask);
            await saveTask;

            if (!IsCurrentDailyCutoffSave(account, saveVersion))
            {
                return;
            }

            // The in-memory cutoff changes only after the store accepts the value, so a failed
            // save leaves the previous setting in force, as the error text says.
            _dailyCutoff = cutoff;
            ApplyDailyCutoffToUi(cutoff);
            OnPropertyChanged(nameof(DailyCutoffHelperText));
            OnPropertyChanged(nameof(IsCurrentDayProtectionEnabled));
            // The message branch reads IsCurrentDayProtectionEnabled after _dailyCutoff has been
            // set and its change raised.
            SetDailyCutoffStatus(
                IsCurrentDayProtectionEnabled
                    ? $"Current-day protection saved at {CurrentDayCutoffTimeInput.Format(_dailyCutoff)} for this account."
                    : "Current-day protection is disabled for this account. Change 12:00 AM to any other time and save to turn it back on.",
                isError: false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            if (IsCurrentDailyCutoffSave(account, saveVersion))
            {
                SetDailyCutoffStatus(
                    "The Daily cutoff could not be saved. The previous setting is still in use.",
                    isError: true);
            }
        }
        finally
        {
            if (IsCurrentDailyCutoffSave(account, saveVersion))
            {
                IsDailyCutoffSaving = false;
            }
        }
    }

    private bool IsCurrentDailyCutoffSave(ConnectedAccountContext account, int saveVersion)
        => saveVersion == _dailyCutoffSaveVersion
            && Account is not null
            && Account.SessionId == account.SessionId;

    /// <summary>
    /// Called when a time field is edited: it clears a stale status so an earlier success or error
    /// does not describe the new input, and it re-evaluates the save command.
    /// </summary>
    private void OnDailyCutoffTimeInputChanged()
    {
        DailyCutoffStatus = string.Empty;
        IsDailyCutoffStatusError = false;
        OnPropertyChanged(nameof(DailyCutoffTimeText));
        SaveDailyCutoffCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Writes the backing fields directly and raises each dependent notification itself, including
    /// the page title, subtitle and intro text, then re-evaluates the save command.
    /// </summary>
    private void ApplyDailyCutoffToUi(TimeOnly cutoff)
    {
        _dailyCutoffHourText = CurrentDayCutoffTimeInput.GetHourText(cutoff);
        _dailyCutoffMinuteText = CurrentDayCutoffTimeInput.GetMinuteText(cutoff);
        _dailyCutoffMeridiem = CurrentDayCutoffTimeInput.GetMeridiem(cutoff);
        OnPropertyChanged(nameof(DailyCutoffHourText));
        OnPropertyChanged(nameof(DailyCutoffMinuteText));
        OnPropertyChanged(nameof(DailyCutoffMeridiem));
        OnPropertyChanged(nameof(DailyCutoffTimeText));
        OnPropertyChanged(nameof(IsCurrentDayProtectionEnabled));
        OnPropertyChanged(nameof(CurrentDayProtectionCardDescription));
        OnPropertyChanged(nameof(OrganizationPlanIntroText));
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(PageSubtitle));
        OnPropertyChanged(nameof(DailyCutoffHelperText));
        SaveDailyCutoffCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// IsDailyCutoffStatusSuccess is derived from the status, so its notification is raised here
    /// after both values are set.
    /// </summary>
    private void SetDailyCutoffStatus(string message, bool isError)
    {
        IsDailyCutoffStatusError = isError;
        DailyCutoffStatus = message;
        OnPropertyChanged(nameof(IsDailyCutoffStatusSuccess));
    }
}
