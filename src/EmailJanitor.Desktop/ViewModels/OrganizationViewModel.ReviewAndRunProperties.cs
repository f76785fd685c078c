/*
 * Exposes the organization screen's bindable state as properties over private backing fields. It
 * covers the mailbox folder browser, the flags for each UI state, the review selection summaries,
 * the confirmation and completion text, the persistent last-run review, refile and undo. Setters
 * that change a value raise change notifications for the computed properties derived from it and
 * re-evaluate the related commands' CanExecute, so bound text and buttons stay in step. Computed
 * getters rebuild their result on every read. Many run summaries read _lastCompletedRun first and
 * fall back to in-memory completion counts when it is null.
 */
namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// SetProperty returns false when the value is unchanged, so the dependent notifications and
    /// command refreshes only fire on a real transition. This lets the action label and the three
    /// mailbox commands react as soon as a load starts or ends.
    /// </summary>
    public bool IsMailboxLoading
    {
        get => _isMailboxLoading;
        private set
        {
            if (SetProperty(ref _isMailboxLoading, value))
            {
                OnPropertyChanged(nameof(MailboxActionText));
                RefreshMailboxCommand.NotifyCanExecuteChanged();
                OpenMailboxFolderCommand.NotifyCanExecuteChanged();
                LoadMoreMailboxMessagesCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The status text drives both HasMailboxStatus and IsMailboxStatusSuccess, so both are
    /// re-announced whenever the text changes.
    /// </summary>
    public string MailboxStatus
    {
        get => _mailboxStatus;
        private set
        {
            if (SetProperty(ref _mailboxStatus, value))
            {
                OnPropertyChanged(nameof(HasMailboxStatus));
                OnPropertyChanged(nameof(IsMailboxStatusSuccess));
            }
        }
    }

    public bool HasMailboxStatus => !string.IsNullOrWhiteSpace(MailboxStatus);

    /// <summary>
    /// The error flag re-announces success because success is derived from both values. For
    /// example, the text "Loaded" with the flag false means success, while a blank text means
    /// neither success nor a visible status.
    /// </summary>
    public bool IsMailboxStatusError
    {
        get => _isMailboxStatusError;
        private set
        {
            if (SetProperty(ref _isMailboxStatusError, value))
            {
                OnPropertyChanged(nameof(IsMailboxStatusSuccess));
            }
        }
    }

    public bool IsMailboxStatusSuccess => HasMailboxStatus && !IsMailboxStatusError;

    /// <summary>
    /// This is the folder the user has picked, which only gates the open command.
    /// LoadedMailboxFolder is the folder whose server status has actually been fetched.
    /// </summary>
    public OrganizationMailboxFolderViewModel? SelectedMailboxFolder
    {
        get => _selectedMailboxFolder;
        set
        {
            if (SetProperty(ref _selectedMailboxFolder, value))
            {
                OpenMailboxFolderCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Every folder-derived text and HasMoreMailboxMessages depend on this value, so they are all
    /// re-announced here and the load-more command is re-evaluated.
    /// </summary>
    public OrganizationMailboxFolderViewModel? LoadedMailboxFolder
    {
        get => _loadedMailboxFolder;
        private set
        {
            if (SetProperty(ref _loadedMailboxFolder, value))
            {
                OnPropertyChanged(nameof(HasLoadedMailboxFolder));
                OnPropertyChanged(nameof(MailboxFolderHeadline));
                OnPropertyChanged(nameof(MailboxFolderDetail));
                OnPropertyChanged(nameof(MailboxShowingText));
                OnPropertyChanged(nameof(IsMailboxFolderEmpty));
                LoadMoreMailboxMessagesCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool HasLoadedMailboxFolder => LoadedMailboxFolder is not null;

    public string MailboxActionText => IsMailboxLoading ? "Loading…" : "View folder";

    /// <summary>
    /// An inbox folder gets a fixed headline and any other folder shows its DisplayName. With no
    /// folder loaded, or a null name, the headline falls back to "Inbox status".
    /// </summary>
    public string MailboxFolderHeadline => LoadedMailboxFolder?.IsInbox == true
        ? "Inbox right now"
        : LoadedMailboxFolder?.DisplayName ?? "Inbox status";

    /// <summary>
    /// Pluralisation keys off MessageCount alone. For example, 1 message with 0 unread gives "1
    /// message · all read", and 1250 messages with 3 unread gives "1,250 messages · 3 unread",
    /// using the current culture's N0 grouping.
    /// </summary>
    public string MailboxFolderDetail => LoadedMailboxFolder is not null
        ? LoadedMailboxFolder.UnreadCount != 0
            ? $"{LoadedMailboxFolder.MessageCount:N0} message{(LoadedMailboxFolder.MessageCount == 1 ? string.Empty : "s")} · {LoadedMailboxFolder.UnreadCount:N0} unread"
            : $"{LoadedMailboxFolder.MessageCount:N0} message{(LoadedMailboxFolder.MessageCount == 1 ? string.Empty : "s")} · all read"
        : "Choose a folder to load its current server status.";

    /// <summary>
    /// For example, with 50 messages loaded out of 1250, this reads "Showing 50 of 1,250, newest
    /// first". A loaded folder with no messages in the list reads "No messages to show."
    /// </summary>
    public string MailboxShowingText => LoadedMailboxFolder is null
        ? string.Empty
        : MailboxMessages.Count > 0
            ? $"Showing {MailboxMessages.Count:N0} of {LoadedMailboxFolder.MessageCount:N0}, newest first"
            : "No messages to show.";

    /// <summary>
    /// With no folder loaded, the lifted comparison of null with 0 is false, so an unloaded state
    /// is never reported as an empty folder.
    /// </summary>
    public bool IsMailboxFolderEmpty => LoadedMailboxFolder?.MessageCount == 0;

    public bool HasMailboxMessages => MailboxMessages.Count > 0;

    /// <summary>
    /// _mailboxOffset marks how far paging has reached, and older messages remain while it is below
    /// the folder's MessageCount.
    /// </summary>
    public bool HasMoreMailboxMessages => LoadedMailboxFolder is not null && _mailboxOffset < LoadedMailboxFolder.MessageCount;

    /// <summary>
    /// The count shows the next page size capped at what is left. For example, with a page size of
    /// 100, an offset of 1200 and 1250 messages, it shows 50. The null-forgiving operator relies on
    /// HasMoreMailboxMessages having already checked for a loaded folder.
    /// </summary>
    public string LoadMoreMailboxText => HasMoreMailboxMessages
        ? $"Load older messages ({Math.Min(MailboxBrowserPageSize, LoadedMailboxFolder!.MessageCount - _mailboxOffset):N0})"
        : "No older messages";

    /// <summary>
    /// Each flag compares State against a single enum value, so at most one of these is true at a
    /// time.
    /// </summary>
    public bool IsReady => State == OrganizationUiState.Ready;
    public bool IsScanning => State == OrganizationUiState.Scanning;
    public bool IsReview => State == OrganizationUiState.Review;
    public bool IsEmpty => State == OrganizationUiState.Empty;
    public bool IsMoving => State == OrganizationUiState.Moving;
    public bool IsCompleted => State == OrganizationUiState.Completed;
    public bool IsError => State == OrganizationUiState.Error;

    /// <summary>
    /// A post-run correction counts toward IsBusy and changes the refile button label.
    /// RefreshCommands re-evaluates the commands so other actions lock while it runs.
    /// </summary>
    public bool IsPostRunCorrectionBusy
    {
        get => _isPostRunCorrectionBusy;
        private set
        {
            if (SetProperty(ref _isPostRunCorrectionBusy, value))
            {
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(RefileActionLabel));
                RefreshCommands();
            }
        }
    }

    /// <summary>
    /// Undo also counts toward IsBusy and swaps both undo labels to "Undoing…" while it runs.
    /// </summary>
    public bool IsUndoBusy
    {
        get => _isUndoBusy;
        private set
        {
            if (SetProperty(ref _isUndoBusy, value))
            {
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(UndoActionLabel));
                OnPropertyChanged(nameof(UndoLastRunActionLabel));
                RefreshCommands();
            }
        }
    }

    /// <summary>
    /// IsBusy combines the two long-running states with the two post-run operation flags. It is not
    /// raised when State changes here, so the state flags and this aggregate must be re-announced
    /// together.
    /// </summary>
    public bool IsBusy => IsScanning || IsMoving || IsPostRunCorrectionBusy || IsUndoBusy;

    /// <summary>
    /// An immediate scheduled scan needs the view available, out of review, idle and with no
    /// cancellation source outstanding. No dialog may be open, and no custom-folder, daily-cutoff
    /// or daily-schedule load, save or delete may be in progress.
    /// </summary>
    public bool CanStartScheduledScanNow => IsAvailable
        && !IsReview
        && !IsBusy
        && _operationCancellation is null
        && !IsAnyDialogOpen
        && !IsCustomFolderLoading
        && !IsCustomFolderSaving
        && !IsCustomFolderDeleting
        && !IsDailyCutoffLoading
        && !IsDailyCutoffSaving
        && !IsDailyScheduleLoading
        && !IsDailyScheduleSaving;

    public int ReviewVisibleCount => VisibleReviewCandidates.Count;

    public int ReviewTotalCount => Candidates.Count;

    /// <summary>
    /// The filter value is inserted through string interpolation. For example, with no filter this
    /// reads "Showing all 42 messages", and with a "Bills" filter showing 7 it reads "Showing 7 of
    /// 42 · Bills".
    /// </summary>
    public string ReviewFilterSummary => _selectedReviewDestinationFilter is null
        ? $"Showing all {ReviewTotalCount:N0} messages"
        : $"Showing {ReviewVisibleCount:N0} of {ReviewTotalCount:N0} · {_selectedReviewDestinationFilter}";

    /// <summary>
    /// This re-enumerates Candidates on every read, and the summaries below call it several times
    /// per refresh.
    /// </summary>
    public int SelectedCount => Candidates.Count(candidate => candidate.IsSelected);

    /// <summary>
    /// The selection counts as empty only during review, so other states never show the
    /// empty-selection prompt.
    /// </summary>
    public bool IsSelectionEmpty => IsReview && SelectedCount == 0;

    public bool HasUnsavedReviewChanges => Candidates.Any(candidate => candidate.IsModified);

    /// <summary>
    /// Destinations are counted by display name, ignoring case, so "Bills" and "bills" count as one
    /// folder.
    /// </summary>
    public int SelectedDestinationCount => Candidates
        .Where(candidate => candidate.IsSelected)
        .Select(candidate => candidate.SelectedDestination.DisplayName)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Count();

    public string SelectedSummary => SelectedCount == 1
        ? "1 message selected"
        : $"{SelectedCount:N0} messages selected";

    public string DestinationSummary => SelectedCount == 0
        ? "Select emails to organize, or leave this review without making changes."
        : SelectedDestinationCount == 1
            ? "1 destination folder"
            : $"{SelectedDestinationCount:N0} destination folders";

    /// <summary>
    /// Selected candidates are grouped by destination name ignoring case and listed alphabetically.
    /// For example, three Bills and two Trash give "Folders: Bills (3)  ·  Trash (2)".
    /// </summary>
    public string DestinationFolderBreakdown => SelectedCount == 0
        ? string.Empty
        : "Folders: " + string.Join("  ·  ", Candidates
            .Where(candidate => candidate.IsSelected)
            .GroupBy(candidate => candidate.SelectedDestination.DisplayName, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => $"{group.Key} ({group.Count():N0})"));

    /// <summary>
    /// The default arm covers Ready and any other state. The Empty and Moving titles also depend on
    /// the protection and verification flags.
    /// </summary>
    public string PageTitle => State switch
    {
        OrganizationUiState.Scanning => "Preparing your organization plan",
        OrganizationUiState.Review => "Review every destination",
        OrganizationUiState.Empty => IsCurrentDayProtectionEnabled ? "No older mail needs action" : "No eligible mail needs action",
        OrganizationUiState.Moving => IsMoveVerificationPhase ? "Verifying organization" : "Organizing confirmed messages",
        OrganizationUiState.Completed => "Pro clean + organize complete",
        OrganizationUiState.Error => MovedCount > 0 ? "The organization needs attention" : "The organization could not finish",
        _ => "Clean and organize your inbox"
    };

    /// <summary>
    /// In the Empty state, a positive protected count explains the daily cutoff, formatted through
    /// CurrentDayCutoffTimeInput. For example, 1 protected message reads "1 current-day message
    /// stays in Inbox", and 2 read "2 current-day messages stay".
    /// </summary>
    public string PageSubtitle => State switch
    {
        OrganizationUiState.Scanning => IsCurrentDayProtectionEnabled
            ? "E-Mail Janitor is protecting current-day mail, identifying junk for Trash, and proposing practical folders for older mail."
            : "Current-day protection is off. E-Mail Janitor is identifying junk for Trash and proposing practical folders for eligible mail.",
        OrganizationUiState.Review => "Change any destination or exclude a message. Nothing moves until you confirm the complete plan.",
        OrganizationUiState.Empty => CurrentDayProtectedCount > 0
            ? $"{CurrentDayProtectedCount:N0} current-day message{(CurrentDayProtectedCount == 1 ? " stays" : "s stay")} in Inbox. " +
                $"Mail after {CurrentDayCutoffTimeInput.Format(_dailyCutoff)} is treated as next-day email and stays in Inbox for the following organization run. " +
                "No older eligible mail needs action."
            : IsCurrentDayProtectionEnabled
                ? "No older eligible Inbox messages need cleaning or organization."
                : "No eligible Inbox messages need cleaning or organization.",
        OrganizationUiState.Moving => IsMoveVerificationPhase
            ? "The moves are finished. Your email provider may take a short time to update its folders while E-Mail Janitor checks the final result."
            : "Your confirmed plan is being processed. E-Mail Janitor checks the results before reporting completion.",
        OrganizationUiState.Completed => "Every reported move finished in its chosen folder and is no longer in Inbox. Your email provider may take a short time to show the updated folders in its own app or website.",
        OrganizationUiState.Error => MovedCount > 0
            ? $"{MovedCount:N0} message{(MovedCount == 1 ? " finished" : "s finished")} moving before the operation stopped. The remaining messages were not counted as moved."
            : "E-Mail Janitor only counts a message after it confirms the move finished.",
        _ => IsCurrentDayProtectionEnabled
            ? "Run one Pro pass: current-day mail stays in Inbox while older junk is proposed for Trash and older mail is proposed for folders."
            : "Run one Pro pass with current-day protection off: eligible Inbox mail can be proposed for Trash or organization folders."
    };

    /// <summary>
    /// This status line depends only on State, and each state maps to a fixed sentence.
    /// </summary>
    public string OrganizationStatusLine => State switch
    {
        OrganizationUiState.Ready => "Create a plan · Nothing moves until you review and confirm.",
        OrganizationUiState.Scanning => "Create a plan · Scanning Inbox and building proposed destinations.",
        OrganizationUiState.Review => "Review ready · Check every destination before confirming.",
        OrganizationUiState.Empty => "Inbox clear · No older eligible mail needs action. The current-run Inbox remainder is shown below.",
        OrganizationUiState.Moving => "Applying your confirmed plan · Waiting for provider confirmation.",
        OrganizationUiState.Completed => "Last run · Results and the confirmed current-run Inbox remainder are shown below.",
        OrganizationUiState.Error => "Action needed · Review the message below before trying again.",
        _ => "Ready."
    };

    public string ConfirmationTitle => SelectedCount == 1
        ? "Apply this Pro plan?"
        : $"Apply this Pro plan to {SelectedCount:N0} messages?";

    /// <summary>
    /// The extra Trash sentence appears only when some selected message goes to Trash and its
    /// candidate carried a proposed folder, meaning the choice came from classification rather than
    /// direct junk detection.
    /// </summary>
    public string ConfirmationDetail
    {
        get
        {
            var detail = "The selected messages will move into " +
                $"{SelectedDestinationCount:N0} destination{(SelectedDestinationCount == 1 ? "" : "s")}, including your provider's real Trash when selected. " +
                "Unselected messages stay in Inbox. E-Mail Janitor completes the selected moves, checks the results, and only then reports completion.";

            if (Candidates.Any(candidate => candidate.IsSelected &&
                candidate.SelectedDestination.IsTrash &&
                candidate.Candidate.ProposedFolder.HasValue))
            {
                detail += " Confirmed Trash choices use your provider's real Trash folder and are remembered for future mail from the same sender with the same classified message type.";
            }

            return detail;
        }
    }

    public string CompletionHeadline => MovedCount == 1
        ? "1 message organized"
        : $"{MovedCount:N0} messages organized";

    /// <summary>
    /// The per-destination counts become "Key count" pairs sorted by key ignoring case. Each suffix
    /// is empty when there is nothing to report, so the sentences need no extra separators.
    /// </summary>
    public string CompletionDetail
    {
        get
        {
            var summary = string.Join(" · ", _completionCounts
                .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .Select(pair => $"{pair.Key} {pair.Value:N0}"));

            var summarySuffix = summary.Length == 0 ? string.Empty : $" {summary}.";
            var billsFifoSuffix = _billsFifoArchivedCount > 0
                ? $" Bills FIFO archived {_billsFifoArchivedCount:N0} older bill{(_billsFifoArchivedCount == 1 ? string.Empty : "s")} after a newer bill in the same stream was server-confirmed. Current-year mail and every message outside the Bills folder—including protected folders—were left untouched."
                : string.Empty;

            // A last run whose Selected count exceeds its Organized count is treated as partly
            // undone, and this takes precedence over the move counts. For example, Selected 10 and
            // Organized 7 give "7 of 10 messages remain organized after Undo. 3 messages were
            // restored…". When Organized is 0, the destination summary is left out.
            if (_lastCompletedRun is { Selected: var selected, Organized: var organized } &&
                selected > organized)
            {
                var restored = selected - organized;
                return organized == 0
                    ? $"All {restored:N0} message{(restored == 1 ? string.Empty : "s")} from this run were restored successfully. No selected messages from this run remain organized.{billsFifoSuffix}"
                    : $"{organized:N0} of {selected:N0} messages remain organized after Undo. {restored:N0} message{(restored == 1 ? " was" : "s were")} restored to the recorded previous folder.{summarySuffix}{billsFifoSuffix}";
            }

            // Zero or fewer moves gives fixed text before the skipped count is examined.
            if (MovedCount <= 0)
            {
                return "No messages finished moving.";
            }

            // For example, 8 moved and 2 skipped reads "8 messages finished moving… 2 could not be
            // confirmed…". With none skipped, it reads "All 8 selected messages finished moving…".
            return SkippedCount > 0
                ? $"{MovedCount:N0} message{(MovedCount == 1 ? " finished" : "s finished")} moving to the chosen folders. {SkippedCount:N0} could not be confirmed and were not counted as moved.{summarySuffix}{billsFifoSuffix}"
                : $"All {MovedCount:N0} selected message{(MovedCount == 1 ? " finished" : "s finished")} moving to the chosen folders.{summarySuffix}{billsFifoSuffix}";
        }
    }

    public bool HasInboxRemainderSummary => _inboxRemainder is not null;

    public string InboxRemainderHeadline => _inboxRemainder is not null
        ? $"Inbox remainder tracked · {_inboxRemainder.ServerVisibleRemaining:N0}"
        : string.Empty;

    public string InboxRemainderDetail => BuildInboxRemainderDetail(_inboxRemainder);

    /// <summary>
    /// The message list is shown only when the remainder reports positive visible mail, its details
    /// are complete, and the loaded list matches that count exactly. Any mismatch hides the list
    /// and sets IsInboxRemainderMessageDetailUnavailable instead.
    /// </summary>
    public bool HasInboxRemainderMessages => _inboxRemainder is {
            ServerVisibleRemaining: > 0,
            HasCompleteMessageDetails: true } &&
        InboxRemainderMessages.Count == _inboxRemainder.ServerVisibleRemaining;

    public string InboxRemainderMessagesHeadline => HasInboxRemainderMessages
        ? $"Left in Inbox today · {InboxRemainderMessages.Count:N0}"
        : string.Empty;

    public bool IsInboxRemainderMessageDetailUnavailable => _inboxRemainder is {
            ServerVisibleRemaining: > 0 } &&
        !HasInboxRemainderMessages;

    /// <summary>
    /// When no last run is recorded, the selected count falls back to 0. The following Run
    /// properties instead fall back to MovedCount, the completion counts or the FIFO archive field.
    /// </summary>
    public int RunSelectedCount => _lastCompletedRun?.Selected ?? 0;

    public int RunOrganizedCount => _lastCompletedRun?.Organized ?? MovedCount;

    public int RunTrashCount => _lastCompletedRun?.Trashed ?? GetTrashCount(_completionCounts);

    public int RunBillsFifoArchivedCount => _lastCompletedRun?.BillsFifoArchived ?? _billsFifoArchivedCount;

    public bool HasRunBillsFifoArchived => RunBillsFifoArchivedCount > 0;

    public string RunBillsFifoArchivedText => HasRunBillsFifoArchived
        ? $"Bills FIFO archived {RunBillsFifoArchivedCount:N0} older bill{(RunBillsFifoArchivedCount == 1 ? string.Empty : "s")} after a newer same-stream bill was server-confirmed. Current-year mail and protected folders were left untouched."
        : string.Empty;

    /// <summary>
    /// The persisted run's InboxRemaining is tried first, then the tracked remainder's visible
    /// count. If both are null, the text is an em dash.
    /// </summary>
    public string RunInboxRemainingText => (_lastCompletedRun?.InboxRemaining
        ?? _inboxRemainder?.ServerVisibleRemaining)?.ToString("N0")
        ?? "—";

    /// <summary>
    /// Only destinations with a positive count are counted, so a destination that ended at zero
    /// after Undo or refile drops out.
    /// </summary>
    public int RunDestinationCount => _lastCompletedRun?.DestinationCounts.Count(pair => pair.Value > 0)
        ?? _completionCounts.Count(pair => pair.Value > 0);

    public string RunDestinationSummary => RunDestinationCount == 1
        ? "1 destination"
        : $"{RunDestinationCount:N0} destinations";

    public bool HasRunDestinationStatistics => RunDestinationStatistics.Count > 0;

    /// <summary>
    /// Toggling the drilldown flips which completion and last-run panes are visible. It also
    /// re-evaluates every command that acts on run messages.
    /// </summary>
    public bool IsRunDestinationDrilldownOpen
    {
        get => _isRunDestinationDrilldownOpen;
        private set
        {
            if (SetProperty(ref _isRunDestinationDrilldownOpen, value))
            {
                OnPropertyChanged(nameof(IsCompletionSummaryVisible));
                OnPropertyChanged(nameof(IsPersistentLastRunSummaryVisible));
                OnPropertyChanged(nameof(IsPersistentLastRunDrilldownVisible));
                BackToCompletionSummaryCommand.NotifyCanExecuteChanged();
                SelectAllRunMessagesCommand.NotifyCanExecuteChanged();
                ClearRunMessageSelectionCommand.NotifyCanExecuteChanged();
                RequestRefileCommand.NotifyCanExecuteChanged();
                ConfirmRefileCommand.NotifyCanExecuteChanged();
                RequestUndoSelectedCommand.NotifyCanExecuteChanged();
                RequestUndoLastRunCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsCompletionSummaryVisible => !IsRunDestinationDrilldownOpen;

    /// <summary>
    /// The review is offered only when the recorded run is fully consistent. Destinations with a
    /// positive count must sum to Organized, and _runDestinationMessages must hold exactly one
    /// matching-size list per destination. For example, Organized 5 with Bills 3 and Trash 2 needs
    /// lists of 3 and 2. An extra dictionary entry, or a Trash list of 1, makes this false.
    /// </summary>
    public bool HasPersistentLastRunReview
    {
        get
        {
            if (_lastCompletedRun is not { Organized: > 0 })
            {
                return false;
            }

            var destinations = _lastCompletedRun.DestinationCounts.Where(pair => pair.Value > 0).ToArray();
            if (destinations.Length == 0 || destinations.Sum(pair => pair.Value) != _lastCompletedRun.Organized)
            {
                return false;
            }

            return _runDestinationMessages.Count == destinations.Length &&
                destinations.All(pair => _runDestinationMessages.TryGetValue(pair.Key, out var messages) &&
                    messages.Count == pair.Value);
        }
    }

    /// <summary>
    /// The persistent review shows only in the Ready or Empty states, so it never competes with
    /// scanning, review or moving screens.
    /// </summary>
    public bool IsPersistentLastRunReviewVisible => (IsReady || IsEmpty) && HasPersistentLastRunReview;

    public bool IsPersistentLastRunSummaryVisible => IsPersistentLastRunReviewVisible && !IsRunDestinationDrilldownOpen;

    public bool IsPersistentLastRunDrilldownVisible => IsPersistentLastRunReviewVisible && IsRunDestinationDrilldownOpen;

    /// <summary>
    /// The destination name feeds both the drilldown headline and the refile confirmation wording.
    /// </summary>
    public string SelectedRunDestination
    {
        get => _selectedRunDestination;
        private set
        {
            if (SetProperty(ref _selectedRunDestination, value))
            {
                OnPropertyChanged(nameof(SelectedRunDestinationHeadline));
                OnPropertyChanged(nameof(RefileConfirmationDetail));
            }
        }
    }

    /// <summary>
    /// For example, 4 messages in Bills reads "Bills · 4 messages".
    /// </summary>
    public string SelectedRunDestinationHeadline => SelectedRunDestinationMessages.Count == 1
        ? SelectedRunDestination + " · 1 message"
        : $"{SelectedRunDestination} · {SelectedRunDestinationMessages.Count:N0} messages";

    public int SelectedRunMessageCount => SelectedRunDestinationMessages.Count(message => message.IsSelected);

    public string SelectedRunMessageSummary => SelectedRunMessageCount == 1
        ? "1 message selected"
        : $"{SelectedRunMessageCount:N0} messages selected";

    /// <summary>
    /// This setter is public so the picker can bind both ways. Each change rewrites the
    /// confirmation text and re-evaluates both refile commands.
    /// </summary>
    public ProFolderOption? SelectedRefileDestination
    {
        get => _selectedRefileDestination;
        set
        {
            if (SetProperty(ref _selectedRefileDestination, value))
            {
                OnPropertyChanged(nameof(RefileConfirmationTitle));
                OnPropertyChanged(nameof(RefileConfirmationDetail));
                RequestRefileCommand.NotifyCanExecuteChanged();
                ConfirmRefileCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string RefileStatus
    {
        get => _refileStatus;
        private set
        {
            if (SetProperty(ref _refileStatus, value))
            {
                OnPropertyChanged(nameof(HasRefileStatus));
            }
        }
    }

    public bool HasRefileStatus => !string.IsNullOrWhiteSpace(RefileStatus);

    /// <summary>
    /// Unlike the other status pairs, this setter raises only its own change notification.
    /// </summary>
    public bool IsRefileStatusError
    {
        get => _isRefileStatusError;
        private set => SetProperty(ref _isRefileStatusError, value);
    }

    public string RefileActionLabel => IsPostRunCorrectionBusy ? "Moving…" : "Move selected";

    public string RefileConfirmationTitle => SelectedRunMessageCount == 1
        ? "Move this message?"
        : $"Move {SelectedRunMessageCount:N0} messages?";

    /// <summary>
    /// With no folder chosen, the text falls back to "the selected folder" so the dialog still
    /// reads correctly.
    /// </summary>
    public string RefileConfirmationDetail =>
        $"Move the selected mail from {SelectedRunDestination} to {SelectedRefileDestination?.DisplayName ?? "the selected folder"}? " +
        "E-Mail Janitor will update this run only after the move finishes successfully.";

    /// <summary>
    /// A message counts as undoable only if it is flagged IsUndoAvailable and a restore target is
    /// recorded under its CandidateId. Either condition alone is not enough.
    /// </summary>
    public int UndoAvailableCount => _runDestinationMessages.Values
        .SelectMany(messages => messages)
        .Count(message => message.IsUndoAvailable && _undoRestoreTargets.ContainsKey(message.CandidateId));

    public bool HasUndoAvailable => UndoAvailableCount > 0;

    public string UndoActionLabel => IsUndoBusy ? "Undoing…" : "Undo selected";

    public string UndoLastRunActionLabel => IsUndoBusy ? "Undoing…" : "Undo last run";

    /// <summary>
    /// Setting the undo text also re-announces HasUndoStatus, which is derived from it.
    /// </summary>
    public string UndoStatus
    {
        get => _undoStatus;
        private set
        {
            if (SetProperty(ref _undoStatus, value))
            {
                OnPropertyChanged(nameof(HasUndoStatus));
            }
        }
    }
}
