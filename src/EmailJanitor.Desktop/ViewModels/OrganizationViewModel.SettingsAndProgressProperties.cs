/*
 * Exposes the organization screen's state as bindable properties: which dialog is open,
 * custom-folder editing, the current-day cutoff and daily schedule inputs, scan and move progress,
 * completion counts and the scheduled-move audit. Each setter stores its value through
 * SetProperty, and only when that reports a change does it announce the computed read-only
 * properties that depend on the value and re-query the commands whose availability follows it.
 * Computed texts, percentages and flags are worked out on every read, so they have no backing
 * field and appear current only because the related setters raise their names. Status fields are
 * paired with error flags, so a view shows status text with success styling only when the text is
 * non-blank and the error flag is clear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Read-only to the view; the setter also raises IsAnyDialogOpen because that aggregate is
    /// computed and has no setter that could announce itself.
    /// </summary>
    public bool IsConfirmationOpen
    {
        get => _isConfirmationOpen;
        private set
        {
            // Every dialog setter follows this guard, so assigning the value it already holds
            // fires no property or command notifications.
            if (SetProperty(ref _isConfirmationOpen, value))
            {
                OnPropertyChanged(nameof(IsAnyDialogOpen));
                // Confirm and Cancel are re-queried here so the dialog's buttons enable and
                // disable as it opens and closes.
                ConfirmOrganizeCommand.NotifyCanExecuteChanged();
                CancelConfirmationCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsCancelReviewConfirmationOpen
    {
        get => _isCancelReviewConfirmationOpen;
        private set
        {
            if (SetProperty(ref _isCancelReviewConfirmationOpen, value))
            {
                OnPropertyChanged(nameof(IsAnyDialogOpen));
                ConfirmCancelReviewCommand.NotifyCanExecuteChanged();
                KeepReviewCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Closing or opening the first-run notice also re-queries ScanCommand, so whether a scan may
    /// start follows the notice's visibility.
    /// </summary>
    public bool IsFirstRunNoticeOpen
    {
        get => _isFirstRunNoticeOpen;
        private set
        {
            if (SetProperty(ref _isFirstRunNoticeOpen, value))
            {
                OnPropertyChanged(nameof(IsAnyDialogOpen));
                ContinueFirstRunOrganizationCommand.NotifyCanExecuteChanged();
                DismissFirstRunOrganizationCommand.NotifyCanExecuteChanged();
                ScanCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsSenderMemoryPromptOpen
    {
        get => _isSenderMemoryPromptOpen;
        private set
        {
            if (SetProperty(ref _isSenderMemoryPromptOpen, value))
            {
                OnPropertyChanged(nameof(IsAnyDialogOpen));
                // Uses the broader RefreshCommands call instead of naming individual commands,
                // unlike most of the dialog setters above.
                RefreshCommands();
            }
        }
    }

    public string SenderMemoryPromptTitle => "Use this folder for messages like this?";

    /// <summary>
    /// Returns empty text when no destination is held, or when neither a candidate nor a run
    /// message supplies the sender; the candidate wins when both are set.
    /// </summary>
    public string SenderMemoryPromptDetail
    {
        get
        {
            var destination = _senderMemoryPromptDestination;
            if (destination is null)
            {
                return string.Empty;
            }

            string senderName;
            string senderAddress;
            if (_senderMemoryPromptCandidate is not null)
            {
                senderName = _senderMemoryPromptCandidate.SenderName;
                senderAddress = _senderMemoryPromptCandidate.SenderAddress;
            }
            else if (_senderMemoryPromptRunMessage is not null)
            {
                senderName = _senderMemoryPromptRunMessage.SenderName;
                senderAddress = _senderMemoryPromptRunMessage.SenderAddress;
            }
            else
            {
                return string.Empty;
            }

            // When the display name matches the address ignoring case, only the address is shown;
            // otherwise the name comes first with the address in parentheses, so the prompt never
            // prints the same value twice.
            var sender = string.Equals(senderName, senderAddress, StringComparison.OrdinalIgnoreCase)
                ? senderAddress
                : $"{senderName} ({senderAddress})";
            // A Trash destination gets wording that stresses nothing is deleted automatically; any
            // other destination is named by its DisplayName.
            var effect = destination.IsTrash
                ? "Future messages like this from this sender can be preselected for Trash during Pro review. Nothing is deleted automatically; you will still review the plan before anything moves."
                : $"Future messages like this from this sender can be preselected for {destination.DisplayName} during Pro review. You will still review the plan before anything moves.";

            return $"You changed {sender} to {destination.DisplayName}. {effect}";
        }
    }

    public string SenderMemoryPromptConfirmLabel => "Yes, from now on";

    /// <summary>
    /// Opening the refile dialog changes availability for the refile, undo and back-to-summary
    /// commands, so all six are re-queried together.
    /// </summary>
    public bool IsRefileConfirmationOpen
    {
        get => _isRefileConfirmationOpen;
        private set
        {
            if (SetProperty(ref _isRefileConfirmationOpen, value))
            {
                OnPropertyChanged(nameof(IsAnyDialogOpen));
                BackToCompletionSummaryCommand.NotifyCanExecuteChanged();
                RequestRefileCommand.NotifyCanExecuteChanged();
                ConfirmRefileCommand.NotifyCanExecuteChanged();
                RequestUndoSelectedCommand.NotifyCanExecuteChanged();
                RequestUndoLastRunCommand.NotifyCanExecuteChanged();
                CancelRefileConfirmationCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Besides the commands, the undo dialog's title, detail and confirm label are raised here
    /// because they are computed and are read when the dialog opens.
    /// </summary>
    public bool IsUndoConfirmationOpen
    {
        get => _isUndoConfirmationOpen;
        private set
        {
            if (SetProperty(ref _isUndoConfirmationOpen, value))
            {
                OnPropertyChanged(nameof(IsAnyDialogOpen));
                OnPropertyChanged(nameof(UndoConfirmationTitle));
                OnPropertyChanged(nameof(UndoConfirmationDetail));
                OnPropertyChanged(nameof(UndoConfirmLabel));
                RequestUndoSelectedCommand.NotifyCanExecuteChanged();
                RequestUndoLastRunCommand.NotifyCanExecuteChanged();
                ConfirmUndoCommand.NotifyCanExecuteChanged();
                CancelUndoConfirmationCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// True when any of the seven dialog flags is set, and each of those seven setters raises this
    /// name. A new dialog flag must be added to this list and must raise IsAnyDialogOpen from its
    /// setter, or the view will miss the change.
    /// </summary>
    public bool IsAnyDialogOpen =>
        IsConfirmationOpen ||
        IsCancelReviewConfirmationOpen ||
        IsFirstRunNoticeOpen ||
        IsSenderMemoryPromptOpen ||
        IsRefileConfirmationOpen ||
        IsUndoConfirmationOpen ||
        IsCustomFolderDeleteConfirmationOpen;

    /// <summary>
    /// Besides its own buttons, this setter refreshes the title and detail texts so they are
    /// re-read with the pending folder that is current when the dialog opens.
    /// </summary>
    public bool IsCustomFolderDeleteConfirmationOpen
    {
        get => _isCustomFolderDeleteConfirmationOpen;
        private set
        {
            if (SetProperty(ref _isCustomFolderDeleteConfirmationOpen, value))
            {
                OnPropertyChanged(nameof(IsAnyDialogOpen));
                OnPropertyChanged(nameof(CustomFolderDeleteTitle));
                OnPropertyChanged(nameof(CustomFolderDeleteDetail));
                ConfirmRemoveCustomFolderCommand.NotifyCanExecuteChanged();
                CancelRemoveCustomFolderCommand.NotifyCanExecuteChanged();
                RequestRemoveCustomFolderCommand.NotifyCanExecuteChanged();
                RefreshCommands();
            }
        }
    }

    /// <summary>
    /// Falls back to a generic title when no deletion is pending, so the dialog never shows an
    /// empty heading.
    /// </summary>
    public string CustomFolderDeleteTitle =>
        _pendingCustomFolderDeletion is null
            ? "Remove custom folder?"
            : $"Remove {_pendingCustomFolderDeletion.DisplayName}?";

    public string CustomFolderDeleteDetail =>
        _pendingCustomFolderDeletion is null
            ? string.Empty
            : $"E-Mail Janitor will remove the user-created destination {_pendingCustomFolderDeletion.DisplayName}. If the server folder exists, it will be deleted only when it is empty. A folder containing messages is left completely unchanged.";

    /// <summary>
    /// Switches to progress wording while a deletion is under way; the IsCustomFolderDeleting
    /// setter raises this name so the button text updates.
    /// </summary>
    public string CustomFolderDeleteConfirmLabel =>
        IsCustomFolderDeleting ? "Checking folder…" : "Remove folder";

    /// <summary>
    /// The only public setter in the custom-folder group; each edit calls ClearCustomFolderStatus
    /// and re-queries the Add command, so a message from an earlier attempt does not linger while
    /// the name is retyped.
    /// </summary>
    public string NewCustomFolderName
    {
        get => _newCustomFolderName;
        set
        {
            if (SetProperty(ref _newCustomFolderName, value))
            {
                ClearCustomFolderStatus();
                AddCustomFolderCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Raises both HasCustomFolderStatus and IsCustomFolderStatusSuccess, because the success flag
    /// depends on the text as well as on the error flag.
    /// </summary>
    public string CustomFolderStatus
    {
        get => _customFolderStatus;
        private set
        {
            if (SetProperty(ref _customFolderStatus, value))
            {
                OnPropertyChanged(nameof(HasCustomFolderStatus));
                OnPropertyChanged(nameof(IsCustomFolderStatusSuccess));
            }
        }
    }

    public bool HasCustomFolderStatus => !string.IsNullOrWhiteSpace(CustomFolderStatus);

    public bool IsCustomFolderStatusError
    {
        get => _isCustomFolderStatusError;
        private set
        {
            if (SetProperty(ref _isCustomFolderStatusError, value))
            {
                OnPropertyChanged(nameof(IsCustomFolderStatusSuccess));
            }
        }
    }

    /// <summary>
    /// For example, a non-blank status with the error flag clear gives true, while a blank status
    /// gives false whatever the error flag holds.
    /// </summary>
    public bool IsCustomFolderStatusSuccess => HasCustomFolderStatus && !IsCustomFolderStatusError;

    /// <summary>
    /// Each busy flag raises the helper text and calls RefreshCommands, so commands are
    /// re-evaluated when work starts and when it ends.
    /// </summary>
    public bool IsCustomFolderLoading
    {
        get => _isCustomFolderLoading;
        private set
        {
            if (SetProperty(ref _isCustomFolderLoading, value))
            {
                OnPropertyChanged(nameof(CustomFolderHelperText));
                RefreshCommands();
            }
        }
    }

    public bool IsCustomFolderSaving
    {
        get => _isCustomFolderSaving;
        private set
        {
            if (SetProperty(ref _isCustomFolderSaving, value))
            {
                OnPropertyChanged(nameof(CustomFolderHelperText));
                RefreshCommands();
            }
        }
    }

    public bool IsCustomFolderDeleting
    {
        get => _isCustomFolderDeleting;
        private set
        {
            if (SetProperty(ref _isCustomFolderDeleting, value))
            {
                OnPropertyChanged(nameof(CustomFolderHelperText));
                OnPropertyChanged(nameof(CustomFolderDeleteConfirmLabel));
                RefreshCommands();
            }
        }
    }

    /// <summary>
    /// Checked in order: loading, then saving, then deleting. If more than one flag were set, only
    /// the first matching message would show, with the default guidance as the fallback.
    /// </summary>
    public string CustomFolderHelperText =>
        IsCustomFolderLoading ? "Loading saved folders for this account…" :
        IsCustomFolderSaving ? "Saving this destination for the connected account…" :
        IsCustomFolderDeleting ? "Checking the server folder before removal…" :
        "Added names stay account-specific. Empty user-created server folders can be removed; folders containing messages are never deleted.";

    /// <summary>
    /// A null from the view is stored as an empty string, so the formatter and the change handler
    /// never see null; the minute and meridiem setters do the same.
    /// </summary>
    public string DailyCutoffHourText
    {
        get => _dailyCutoffHourText;
        set
        {
            if (SetProperty(ref _dailyCutoffHourText, value ?? string.Empty))
            {
                OnDailyCutoffTimeInputChanged();
            }
        }
    }

    public string DailyCutoffMinuteText
    {
        get => _dailyCutoffMinuteText;
        set
        {
            if (SetProperty(ref _dailyCutoffMinuteText, value ?? string.Empty))
            {
                OnDailyCutoffTimeInputChanged();
            }
        }
    }

    public string DailyCutoffMeridiem
    {
        get => _dailyCutoffMeridiem;
        set
        {
            if (SetProperty(ref _dailyCutoffMeridiem, value ?? string.Empty))
            {
                OnDailyCutoffTimeInputChanged();
            }
        }
    }

    /// <summary>
    /// Built from the raw text the user is typing, not from the saved _dailyCutoff, so it can
    /// differ from the time shown in DailyCutoffHelperText until a save takes effect.
    /// </summary>
    public string DailyCutoffTimeText =>
        CurrentDayCutoffTimeInput.Format(
            DailyCutoffHourText,
            DailyCutoffMinuteText,
            DailyCutoffMeridiem);

    /// <summary>
    /// Reads _dailyCutoff through OrganizationCurrentDayPolicy rather than the input texts, so
    /// typing a new time does not change this flag or the texts that depend on it.
    /// </summary>
    public bool IsCurrentDayProtectionEnabled =>
        OrganizationCurrentDayPolicy.IsProtectionEnabled(_dailyCutoff);

    /// <summary>
    /// Both this card text and the plan intro below switch wording on
    /// IsCurrentDayProtectionEnabled.
    /// </summary>
    public string CurrentDayProtectionCardDescription =>
        IsCurrentDayProtectionEnabled
            ? "Mail received after this time is treated as next-day email and will stay in Inbox until the following organization run."
            : "Current-day protection is off. Eligible mail is no longer held back until you save a time other than 12:00 AM.";

    public string OrganizationPlanIntroText =>
        IsCurrentDayProtectionEnabled
            ? "One Pro pass protects current-day mail, proposes older junk for Trash, and proposes practical folders for older non-junk mail."
            : "Current-day protection is off. One Pro pass proposes eligible junk for Trash and practical folders for other eligible mail.";

    /// <summary>
    /// Same status-and-error pairing as the custom-folder group: HasDailyCutoffStatus and
    /// IsDailyCutoffStatusSuccess are raised because both are computed from this text.
    /// </summary>
    public string DailyCutoffStatus
    {
        get => _dailyCutoffStatus;
        private set
        {
            if (SetProperty(ref _dailyCutoffStatus, value))
            {
                OnPropertyChanged(nameof(HasDailyCutoffStatus));
                OnPropertyChanged(nameof(IsDailyCutoffStatusSuccess));
            }
        }
    }

    public bool HasDailyCutoffStatus => !string.IsNullOrWhiteSpace(DailyCutoffStatus);

    public bool IsDailyCutoffStatusError
    {
        get => _isDailyCutoffStatusError;
        private set
        {
            if (SetProperty(ref _isDailyCutoffStatusError, value))
            {
                OnPropertyChanged(nameof(IsDailyCutoffStatusSuccess));
            }
        }
    }

    public bool IsDailyCutoffStatusSuccess => HasDailyCutoffStatus && !IsDailyCutoffStatusError;

    public bool IsDailyCutoffLoading
    {
        get => _isDailyCutoffLoading;
        private set
        {
            if (SetProperty(ref _isDailyCutoffLoading, value))
            {
                OnPropertyChanged(nameof(DailyCutoffHelperText));
                RefreshCommands();
            }
        }
    }

    public bool IsDailyCutoffSaving
    {
        get => _isDailyCutoffSaving;
        private set
        {
            if (SetProperty(ref _isDailyCutoffSaving, value))
            {
                OnPropertyChanged(nameof(DailyCutoffHelperText));
                RefreshCommands();
            }
        }
    }

    /// <summary>
    /// Loading wins over saving, which wins over the saved-state text. The enabled branch formats
    /// the saved _dailyCutoff, not the values being edited.
    /// </summary>
    public string DailyCutoffHelperText =>
        IsDailyCutoffLoading ? "Loading this account's current-day protection setting…" :
        IsDailyCutoffSaving ? "Saving this account's current-day protection setting…" :
        IsCurrentDayProtectionEnabled
            ? $"Current-day protection starts at {CurrentDayCutoffTimeInput.Format(_dailyCutoff)}. Set 12:00 AM to turn protection off."
            : "Current-day protection is off. Choose any time other than 12:00 AM and save to turn it back on.";

    /// <summary>
    /// A public setter: each toggle calls ClearDailyScheduleStatus, refreshes the helper text and
    /// re-queries SaveDailyScheduleCommand, so an edit starts a fresh save cycle.
    /// </summary>
    public bool IsDailyScheduleEnabled
    {
        get => _isDailyScheduleEnabled;
        set
        {
            if (SetProperty(ref _isDailyScheduleEnabled, value))
            {
                ClearDailyScheduleStatus();
                OnPropertyChanged(nameof(DailyScheduleHelperText));
                SaveDailyScheduleCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string DailyScheduleHourText
    {
        get => _dailyScheduleHourText;
        set
        {
            if (SetProperty(ref _dailyScheduleHourText, value ?? string.Empty))
            {
                OnDailyScheduleTimeInputChanged();
            }
        }
    }

    public string DailyScheduleMinuteText
    {
        get => _dailyScheduleMinuteText;
        set
        {
            if (SetProperty(ref _dailyScheduleMinuteText, value ?? string.Empty))
            {
                OnDailyScheduleTimeInputChanged();
            }
        }
    }

    /// <summary>
    /// Options come from DailyScheduleTimeInput rather than being listed here, so the dropdown and
    /// the formatter share one list.
    /// </summary>
    public IReadOnlyList<string> DailyScheduleMeridiemOptions =>
        DailyScheduleTimeInput.MeridiemOptions;

    public string DailyScheduleMeridiem
    {
        get => _dailyScheduleMeridiem;
        set
        {
            if (SetProperty(ref _dailyScheduleMeridiem, value ?? string.Empty))
            {
                OnDailyScheduleTimeInputChanged();
            }
        }
    }

    /// <summary>
    /// Formatted from the three raw inputs on every read; OnDailyScheduleTimeInputChanged raises it
    /// after each edit.
    /// </summary>
    public string DailyScheduleTimeText =>
        DailyScheduleTimeInput.Format(
            DailyScheduleHourText,
            DailyScheduleMinuteText,
            DailyScheduleMeridiem);

    /// <summary>
    /// Shared by the hour, minute and meridiem setters. It does not raise DailyScheduleHelperText,
    /// because that text reads the saved _dailyScheduleSettings, which these edits leave unchanged.
    /// </summary>
    private void OnDailyScheduleTimeInputChanged()
    {
        OnPropertyChanged(nameof(DailyScheduleTimeText));
        ClearDailyScheduleStatus();
        SaveDailyScheduleCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Handled like IsDailyScheduleEnabled: clears the schedule status, refreshes the helper text
    /// and re-queries the save command.
    /// </summary>
    public bool AllowScheduledScanWhileClosed
    {
        get => _allowScheduledScanWhileClosed;
        set
        {
            if (SetProperty(ref _allowScheduledScanWhileClosed, value))
            {
                ClearDailyScheduleStatus();
                OnPropertyChanged(nameof(DailyScheduleHelperText));
                SaveDailyScheduleCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string DailyScheduleStatus
    {
        get => _dailyScheduleStatus;
        private set
        {
            if (SetProperty(ref _dailyScheduleStatus, value))
            {
                OnPropertyChanged(nameof(HasDailyScheduleStatus));
                OnPropertyChanged(nameof(IsDailyScheduleStatusSuccess));
            }
        }
    }

    public bool HasDailyScheduleStatus => !string.IsNullOrWhiteSpace(DailyScheduleStatus);

    public bool IsDailyScheduleStatusError
    {
        get => _isDailyScheduleStatusError;
        private set
        {
            if (SetProperty(ref _isDailyScheduleStatusError, value))
            {
                OnPropertyChanged(nameof(IsDailyScheduleStatusSuccess));
            }
        }
    }

    public bool IsDailyScheduleStatusSuccess => HasDailyScheduleStatus && !IsDailyScheduleStatusError;

    public bool IsDailyScheduleLoading
    {
        get => _isDailyScheduleLoading;
        private set
        {
            if (SetProperty(ref _isDailyScheduleLoading, value))
            {
                OnPropertyChanged(nameof(DailyScheduleHelperText));
                RefreshCommands();
            }
        }
    }

    public bool IsDailyScheduleSaving
    {
        get => _isDailyScheduleSaving;
        private set
        {
            if (SetProperty(ref _isDailyScheduleSaving, value))
            {
                OnPropertyChanged(nameof(DailyScheduleHelperText));
                RefreshCommands();
            }
        }
    }

    /// <summary>
    /// The enabled branch formats the saved time in the current culture with an hour that has no
    /// leading zero and an AM/PM designator. Loading and saving texts take precedence over it.
    /// </summary>
    public string DailyScheduleHelperText =>
        IsDailyScheduleLoading ? "Loading the Daily review schedule for this account…" :
        IsDailyScheduleSaving ? "Saving the Daily review schedule…" :
        IsDailyScheduleEnabled ? $"Runs once daily at {_dailyScheduleSettings.Time.ToString("h:mm tt", CultureInfo.CurrentCulture)}. At this time the app connects, moves senders you already approved, and leaves the rest for Review." :
        "Off. No scheduled scan runs for this account.";

    /// <summary>
    /// These scan tallies have no dependent properties, so a plain SetProperty is enough.
    /// </summary>
    public int ScannedCount
    {
        get => _scannedCount;
        private set => SetProperty(ref _scannedCount, value);
    }

    public int ProposedCount
    {
        get => _proposedCount;
        private set => SetProperty(ref _proposedCount, value);
    }

    public int ProtectedCount
    {
        get => _protectedCount;
        private set => SetProperty(ref _protectedCount, value);
    }

    public int JunkSkippedCount
    {
        get => _junkSkippedCount;
        private set => SetProperty(ref _junkSkippedCount, value);
    }

    public int CurrentDayProtectedCount
    {
        get => _currentDayProtectedCount;
        private set => SetProperty(ref _currentDayProtectedCount, value);
    }

    /// <summary>
    /// Completed and total both feed the percent, summary and detail texts, so each setter raises
    /// all three.
    /// </summary>
    public int OperationCompleted
    {
        get => _operationCompleted;
        private set
        {
            if (SetProperty(ref _operationCompleted, value))
            {
                OnPropertyChanged(nameof(OperationProgressPercent));
                OnPropertyChanged(nameof(OperationProgressSummary));
                OnPropertyChanged(nameof(ProgressDetail));
            }
        }
    }

    public int OperationTotal
    {
        get => _operationTotal;
        private set
        {
            if (SetProperty(ref _operationTotal, value))
            {
                OnPropertyChanged(nameof(OperationProgressPercent));
                OnPropertyChanged(nameof(OperationProgressSummary));
                OnPropertyChanged(nameof(ProgressDetail));
            }
        }
    }

    /// <summary>
    /// A total of zero yields 0 rather than dividing by zero. For example, 45 of 180 gives 25, and
    /// a completed count above the total is clamped to 100.
    /// </summary>
    public double OperationProgressPercent => OperationTotal > 0
        ? Math.Clamp(OperationCompleted * 100d / OperationTotal, 0d, 100d)
        : 0d;

    /// <summary>
    /// The completed count is capped at the total, so the text never reads more done than exist. N0
    /// adds culture group separators, so 1234 of 5000 reads "1,234 of 5,000" in an English culture.
    /// </summary>
    public string OperationProgressSummary => OperationTotal > 0
        ? $"{Math.Min(OperationCompleted, OperationTotal):N0} of {OperationTotal:N0}"
        : "Preparing";

    /// <summary>
    /// Only SenderProtection counts as phase 1; any other phase value reports phase 2.
    /// </summary>
    public string PhasePosition => ScanPhase == OrganizationScanPhase.SenderProtection
        ? "PHASE 1 OF 2"
        : "PHASE 2 OF 2";

    public string ProgressHeading => ScanPhase == OrganizationScanPhase.SenderProtection
        ? "Building sender protection"
        : "Classifying your inbox";

    /// <summary>
    /// Four cases: with no total yet, a phase-specific preparing message; otherwise a count capped
    /// at the total, worded as sent messages checked in the sender-protection phase and as messages
    /// classified in any other phase.
    /// </summary>
    public string ProgressDetail =>
        OperationTotal <= 0
            ? ScanPhase == OrganizationScanPhase.SenderProtection
                ? "Preparing the sent-mail protection check"
                : "Preparing the Inbox classification"
            : ScanPhase == OrganizationScanPhase.SenderProtection
                ? $"Checked {Math.Min(OperationCompleted, OperationTotal):N0} of {OperationTotal:N0} sent messages"
                : $"Classified {Math.Min(OperationCompleted, OperationTotal):N0} of {OperationTotal:N0} messages";

    /// <summary>
    /// Private, so the phase is changed only within this class; the setter raises the three
    /// phase-dependent texts.
    /// </summary>
    private OrganizationScanPhase ScanPhase
    {
        get => _scanPhase;
        set
        {
            if (SetProperty(ref _scanPhase, value))
            {
                OnPropertyChanged(nameof(PhasePosition));
                OnPropertyChanged(nameof(ProgressHeading));
                OnPropertyChanged(nameof(ProgressDetail));
            }
        }
    }

    public string ProgressStage
    {
        get => _progressStage;
        private set => SetProperty(ref _progressStage, value);
    }

    /// <summary>
    /// The four move counters each call RaiseMoveProgressProperties, since every derived move text
    /// reads several of them.
    /// </summary>
    public int MoveProgress
    {
        get => _moveProgress;
        private set
        {
            if (SetProperty(ref _moveProgress, value))
            {
                RaiseMoveProgressProperties();
            }
        }
    }

    public int MoveProcessed
    {
        get => _moveProcessed;
        private set
        {
            if (SetProperty(ref _moveProcessed, value))
            {
                RaiseMoveProgressProperties();
            }
        }
    }

    public int MoveTotal
    {
        get => _moveTotal;
        private set
        {
            if (SetProperty(ref _moveTotal, value))
            {
                RaiseMoveProgressProperties();
            }
        }
    }

    public int MoveFailedOrSkipped
    {
        get => _moveFailedOrSkipped;
        private set
        {
            if (SetProperty(ref _moveFailedOrSkipped, value))
            {
                RaiseMoveProgressProperties();
            }
        }
    }

    /// <summary>
    /// Raises the position text and the details flag, because both treat a current item of zero or
    /// below as nothing in progress yet.
    /// </summary>
    public int CurrentMoveItem
    {
        get => _currentMoveItem;
        private set
        {
            if (SetProperty(ref _currentMoveItem, value))
            {
                OnPropertyChanged(nameof(MovePositionText));
                OnPropertyChanged(nameof(HasCurrentMoveDetails));
            }
        }
    }

    public string CurrentMoveStatus
    {
        get => _currentMoveStatus;
        private set => SetProperty(ref _currentMoveStatus, value);
    }

    public string CurrentMoveSender
    {
        get => _currentMoveSender;
        private set
        {
            if (SetProperty(ref _currentMoveSender, value))
            {
                OnPropertyChanged(nameof(HasCurrentMoveDetails));
            }
        }
    }

    public string CurrentMoveSubject
    {
        get => _currentMoveSubject;
        private set
        {
            if (SetProperty(ref _currentMoveSubject, value))
            {
                OnPropertyChanged(nameof(HasCurrentMoveDetails));
            }
        }
    }

    public string CurrentMoveDestination
    {
        get => _currentMoveDestination;
        private set
        {
            if (SetProperty(ref _currentMoveDestination, value))
            {
                OnPropertyChanged(nameof(HasCurrentMoveDetails));
            }
        }
    }

    public bool CurrentMoveFailed
    {
        get => _currentMoveFailed;
        private set => SetProperty(ref _currentMoveFailed, value);
    }

    /// <summary>
    /// Switching into or out of verification changes the page title and subtitle as well as every
    /// move metric.
    /// </summary>
    public bool IsMoveVerificationPhase
    {
        get => _isMoveVerificationPhase;
        private set
        {
            if (SetProperty(ref _isMoveVerificationPhase, value))
            {
                RaiseMoveProgressProperties();
                OnPropertyChanged(nameof(PageTitle));
                OnPropertyChanged(nameof(PageSubtitle));
            }
        }
    }

    /// <summary>
    /// For example, a total of 100 with 60 processed and 5 failed or skipped leaves 35; the result
    /// never goes below zero.
    /// </summary>
    public int MoveRemaining => Math.Max(0, MoveTotal - MoveProcessed - MoveFailedOrSkipped);

    /// <summary>
    /// Counts verified messages (MoveProgress) during the verification phase and moved messages
    /// (MoveProcessed) otherwise, adding failed or skipped in both. For example, verifying 200 with
    /// 150 checked and 10 failed gives 80.
    /// </summary>
    public double MoveProgressPercent => MoveTotal > 0
        ? Math.Clamp(
            ((IsMoveVerificationPhase ? MoveProgress : MoveProcessed) + MoveFailedOrSkipped) * 100d / MoveTotal,
            0d,
            100d)
        : 0d;

    /// <summary>
    /// Rounds halves away from zero, so 12.5 shows as 13 rather than the 12 that the default
    /// to-even rounding would give.
    /// </summary>
    public string MoveProgressPercentText => IsMoveVerificationPhase
        ? "Checking server"
        : $"{Math.Round(MoveProgressPercent, MidpointRounding.AwayFromZero):N0}% complete";

    /// <summary>
    /// Shows the preparing text both while the total is zero and before the first item starts;
    /// during verification it names the whole total rather than a position.
    /// </summary>
    public string MovePositionText => MoveTotal <= 0
        ? "Preparing confirmed messages"
        : IsMoveVerificationPhase
            ? $"Verifying {MoveTotal:N0} messages"
            : CurrentMoveItem <= 0
                ? "Preparing confirmed messages"
                : $"Processing {Math.Min(CurrentMoveItem, MoveTotal):N0} of {MoveTotal:N0}";

    /// <summary>
    /// Details appear only once an item is under way and the sender, subject and destination are
    /// all non-blank, so the view never shows a partly filled row.
    /// </summary>
    public bool HasCurrentMoveDetails =>
        CurrentMoveItem > 0 &&
        !string.IsNullOrWhiteSpace(CurrentMoveSender) &&
        !string.IsNullOrWhiteSpace(CurrentMoveSubject) &&
        !string.IsNullOrWhiteSpace(CurrentMoveDestination);

    /// <summary>
    /// The numerator is capped at the total in both phases, like the scan summary, so retried or
    /// double-counted items cannot show more than the total.
    /// </summary>
    public string MoveProgressSummary => MoveTotal <= 0
        ? "Preparing"
        : IsMoveVerificationPhase
            ? $"{Math.Min(MoveProgress + MoveFailedOrSkipped, MoveTotal):N0} of {MoveTotal:N0} checked"
            : $"{Math.Min(MoveProcessed + MoveFailedOrSkipped, MoveTotal):N0} of {MoveTotal:N0} moved";

    public string MoveProgressCaption => IsMoveVerificationPhase
        ? "Final check"
        : "Moving messages";

    public string MoveStageMetricLabel => IsMoveVerificationPhase
        ? "CHECKED"
        : "STATUS";

    /// <summary>
    /// During verification this shows the same capped checked count as MoveProgressSummary;
    /// otherwise it is fixed text.
    /// </summary>
    public string MoveStageMetricValue => IsMoveVerificationPhase
        ? Math.Min(MoveProgress + MoveFailedOrSkipped, MoveTotal).ToString("N0")
        : "Running";

    public string MoveRemainingMetricLabel => IsMoveVerificationPhase
        ? "LEFT TO CHECK"
        : "REMAINING";

    /// <summary>
    /// In verification, remaining is measured against checked messages instead of moved ones, again
    /// floored at zero.
    /// </summary>
    public string MoveRemainingMetricValue => IsMoveVerificationPhase
        ? Math.Max(0, MoveTotal - MoveProgress - MoveFailedOrSkipped).ToString("N0")
        : MoveRemaining.ToString("N0");

    public string MoveSafetyDetail => IsMoveVerificationPhase
        ? "Your email provider may take a short time to show updated folders. E-Mail Janitor will keep checking until the final result is clear."
        : "Messages are moving now. If your email provider pauses or disconnects, E-Mail Janitor checks what happened before continuing.";

    /// <summary>
    /// Raises the completion headline and detail; SkippedCount below raises only the detail.
    /// </summary>
    public int MovedCount
    {
        get => _movedCount;
        private set
        {
            if (SetProperty(ref _movedCount, value))
            {
                OnPropertyChanged(nameof(CompletionHeadline));
                OnPropertyChanged(nameof(CompletionDetail));
            }
        }
    }

    public int SkippedCount
    {
        get => _skippedCount;
        private set
        {
            if (SetProperty(ref _skippedCount, value))
            {
                OnPropertyChanged(nameof(CompletionDetail));
            }
        }
    }

    public int BillsFifoArchivedCount => _billsFifoArchivedCount;

    /// <summary>
    /// Negative input is stored as zero, and an unchanged value raises nothing; the public property
    /// has no setter, so this method raises its name along with CompletionDetail itself.
    /// </summary>
    private void SetBillsFifoArchivedCount(int value)
    {
        var bounded = Math.Max(0, value);
        if (_billsFifoArchivedCount == bounded) return;

        _billsFifoArchivedCount = bounded;
        OnPropertyChanged(nameof(BillsFifoArchivedCount));
        OnPropertyChanged(nameof(CompletionDetail));
    }

    public string ErrorTitle
    {
        get => _errorTitle;
        private set => SetProperty(ref _errorTitle, value);
    }

    public string ErrorDetail
    {
        get => _errorDetail;
        private set => SetProperty(ref _errorDetail, value);
    }

    /// <summary>
    /// HasReviewNotice is raised with it because it is computed from this text.
    /// </summary>
    public string ReviewNotice
    {
        get => _reviewNotice;
        private set
        {
            if (SetProperty(ref _reviewNotice, value))
            {
                OnPropertyChanged(nameof(HasReviewNotice));
            }
        }
    }

    public bool HasReviewNotice => !string.IsNullOrWhiteSpace(ReviewNotice);

    /// <summary>
    /// These audit values read ScheduledMovedMessages on every access; none of the setters in this
    /// class raises them.
    /// </summary>
    public bool HasScheduledMovedMessages => ScheduledMovedMessages.Count > 0;

    public int ScheduledMovedMessageCount => ScheduledMovedMessages.Count;

    /// <summary>
    /// One message takes the singular wording; zero or more than one take the plural, so zero reads
    /// "0 messages".
    /// </summary>
    public string ScheduledMovedAuditHeadline =>
        ScheduledMovedMessageCount == 1
            ? "Automatically moved — 1 message"
            : $"Automatically moved — {ScheduledMovedMessageCount:N0} messages";

    /// <summary>
    /// While the audit list is expanded, the label offers to hide it; collapsed, it offers to view
    /// with singular or plural wording.
    /// </summary>
    public string ScheduledMovedAuditActionLabel =>
        IsScheduledMovedAuditExpanded
            ? "Hide moved messages"
            : ScheduledMovedMessageCount == 1
                ? "View moved message"
                : $"View {ScheduledMovedMessageCount:N0} moved messages";

    public bool IsScheduledMovedAuditExpanded
    {
        get => _isScheduledMovedAuditExpanded;
        private set
        {
            if (SetProperty(ref _isScheduledMovedAuditExpanded, value))
            {
                OnPropertyChanged(nameof(ScheduledMovedAuditActionLabel));
            }
        }
    }

    /// <summary>
    /// Needs a mailbox reader, a connected Account and Pro enabled; if any one is missing, the
    /// browser is unavailable.
    /// </summary>
    public bool IsMailboxBrowserAvailable =>
        _mailboxReader is not null && Account is not null && IsProEnabled;

    /// <summary>
    /// Shown only when available and the screen is either empty or completed, so it stays hidden
    /// during a scan, review or move.
    /// </summary>
    public bool IsMailboxBrowserVisible => IsMailboxBrowserAvailable && (IsEmpty || IsCompleted);
}
