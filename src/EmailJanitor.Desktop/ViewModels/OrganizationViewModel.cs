/*
 * Drives an interactive organizing workflow for a connected account by holding injected stores and
 * services, the UI state, the observable collections that views bind to, and the commands built
 * over them. The constructor checks each required dependency, creates every collection once and
 * wires each command to an action and a can-execute predicate. Property setters store a new value
 * only when it differs, then raise change notification for the computed properties that read it
 * and refresh the commands whose predicates depend on it. RunInteractiveScanAsync first waits for
 * the pending folder, cutoff and schedule loads, then starts a scan only if one is still allowed.
 */
using System.Collections.ObjectModel;
using System.Threading;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Required collaborators, each checked for null in the constructor, so a missing dependency
    /// fails at construction rather than at first use; all are readonly and stay fixed for the
    /// object's lifetime.
    /// </summary>
    private readonly IOrganizationService _organizationService;
    private readonly ICustomOrganizationFolderStore _customFolderStore;
    private readonly IOrganizationTrashRuleStore _trashRuleStore;
    private readonly IOrganizationSenderMemoryStore _senderMemoryStore;
    private readonly IOrganizationFirstRunNoticeStore _firstRunNoticeStore;
    private readonly IOrganizationStatisticsStore _statisticsStore;
    private readonly IOrganizationDailyCutoffStore _dailyCutoffStore;
    private readonly IOrganizationDailyScheduleStore _dailyScheduleStore;
    private readonly IWindowsDailyScheduleTaskService _dailyScheduleTaskService;
    /// <summary>
    /// This is the one optional dependency: the constructor defaults it to null and stores it
    /// without a check, so any code that reads it must handle a missing reader.
    /// </summary>
    private readonly IOrganizationMailboxReader? _mailboxReader;
    /// <summary>
    /// Keys are compared ignoring case, so two keys that differ only in letter case count as one
    /// entry; a key added in upper case is found again when looked up in lower case.
    /// </summary>
    private readonly HashSet<string> _firstRunNoticeShownThisSession = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unlike the case-insensitive set above, this uses ordinal, case-sensitive comparison, so a
    /// key must match character for character to reach the same entry.
    /// </summary>
    private readonly Dictionary<string, bool> _senderMemoryConsentByMemoryKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by candidate Guid, so each candidate holds at most one entry; writing a second value
    /// for the same Guid through the indexer replaces the first.
    /// </summary>
    private readonly Dictionary<Guid, OrganizationSenderMemory> _senderMemoryOptInsByCandidateId = [];
    /// <summary>
    /// Created once with the instance and never replaced here, unlike the per-operation token
    /// sources further down, which start as null.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// These tasks start as Task.CompletedTask rather than null, so awaiting one before any work
    /// has begun finishes at once; RunInteractiveScanAsync relies on this when it awaits the three
    /// load tasks.
    /// </summary>
    private Task _customFolderLoadTask = Task.CompletedTask;
    private Task _customFolderMutationTask = Task.CompletedTask;
    private int _customFolderLoadVersion;
    private Task _statisticsLoadTask = Task.CompletedTask;
    private int _statisticsLoadVersion;
    private Task _dailyCutoffLoadTask = Task.CompletedTask;
    private Task _dailyCutoffSaveTask = Task.CompletedTask;
    private int _dailyCutoffLoadVersion;
    private int _dailyCutoffSaveVersion;
    private Task _dailyScheduleLoadTask = Task.CompletedTask;
    private Task _dailyScheduleSaveTask = Task.CompletedTask;
    private int _dailyScheduleLoadVersion;
    private int _dailyScheduleSaveVersion;
    private ConnectedAccountContext? _account;
    /// <summary>
    /// Starts in Ready; changes go through the State setter, so every dependent flag and command is
    /// refreshed together.
    /// </summary>
    private OrganizationUiState _state = OrganizationUiState.Ready;
    /// <summary>
    /// Starts as null, unlike _lifetime, which exists for the whole life of the view model.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    private OrganizationScanPhase _scanPhase;
    private bool _isProEnabled;
    private bool _isConfirmationOpen;
    private bool _isCancelReviewConfirmationOpen;
    private bool _isFirstRunNoticeOpen;
    private bool _isSenderMemoryPromptOpen;
    private OrganizationCandidateViewModel? _senderMemoryPromptCandidate;
    private OrganizationRunMessageViewModel? _senderMemoryPromptRunMessage;
    private ProFolderOption? _senderMemoryPromptDestination;
    private bool _continueRefileAfterSenderMemoryPrompt;
    private OrganizationSenderMemory? _pendingPostRunSenderMemory;
    private bool _isBulkSelectionUpdate;
    private bool _isBulkRunSelectionUpdate;
    private bool _isApplyingSenderMemoryToCurrentReview;
    private string? _selectedReviewDestinationFilter;
    /// <summary>
    /// Placeholder text used before the first progress update arrives; this and the stage text
    /// below start non-empty, while the other move strings start empty.
    /// </summary>
    private string _currentMoveStatus = "Preparing confirmed messages";
    private string _currentMoveSender = string.Empty;
    private string _currentMoveSubject = string.Empty;
    private string _currentMoveDestination = string.Empty;
    private string _progressStage = "Preparing organization scan";
    private string _errorTitle = string.Empty;
    private string _errorDetail = string.Empty;
    private int _scannedCount;
    private int _proposedCount;
    private int _protectedCount;
    private int _junkSkippedCount;
    private int _currentDayProtectedCount;
    private int _operationCompleted;
    private int _operationTotal;
    private int _moveProgress;
    private int _moveProcessed;
    private int _moveTotal;
    private int _moveFailedOrSkipped;
    private int _currentMoveItem;
    private int _movedCount;
    private int _skippedCount;
    private int _billsFifoArchivedCount;
    private bool _currentMoveFailed;
    private bool _isMoveVerificationPhase;
    private string _reviewNotice = string.Empty;
    private bool _isCustomFolderStatusError;
    private bool _isCustomFolderLoading;
    private bool _isCustomFolderSaving;
    private bool _isCustomFolderDeleting;
    private bool _isCustomFolderDeleteConfirmationOpen;
    private ProFolderOption? _pendingCustomFolderDeletion;
    private string _newCustomFolderName = string.Empty;
    private string _customFolderStatus = string.Empty;
    /// <summary>
    /// Keys are case-insensitive, so counts recorded under destination names that differ only in
    /// case share one entry; the field starts as an empty dictionary, never null.
    /// </summary>
    private IReadOnlyDictionary<string, int> _completionCounts =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    private OrganizationInboxRemainderSummary? _inboxRemainder;
    /// <summary>
    /// Starts from the Empty instance instead of null, so readers need no null check before
    /// statistics have loaded.
    /// </summary>
    private OrganizationLifetimeStatistics _lifetimeStatistics =
        OrganizationLifetimeStatistics.Empty;
    private OrganizationRunStatistics? _lastCompletedRun;
    private string _statisticsStatus = string.Empty;
    /// <summary>
    /// Uses the same case-insensitive comparer as _completionCounts, so destination names match
    /// however they are cased.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<OrganizationRunMessageViewModel>>
        _runDestinationMessages = new(StringComparer.OrdinalIgnoreCase);
    private string _selectedRunDestination = string.Empty;
    private string _refileStatus = string.Empty;
    private readonly Dictionary<Guid, OrganizationUndoRestoreTarget> _undoRestoreTargets = [];
    private readonly HashSet<Guid> _pendingUndoCandidateIds = [];
    private bool _isRunDestinationDrilldownOpen;
    private bool _isPostRunCorrectionBusy;
    private bool _isRefileConfirmationOpen;
    private ProFolderOption? _selectedRefileDestination;
    private bool _isRefileStatusError;
    private bool _isUndoConfirmationOpen;
    private bool _isUndoBusy;
    private bool _isUndoWholeRunRequest;
    private bool _isUndoStatusError;
    private string _undoStatus = string.Empty;
    private int _undoCompleted;
    private int _undoTotal;
    /// <summary>
    /// The cutoff and its three text fields all start from the same default, so the hour, minute
    /// and meridiem text shown before any load agrees with _dailyCutoff.
    /// </summary>
    private TimeOnly _dailyCutoff = OrganizationScanOptions.DefaultDailyCutoff;
    private string _dailyCutoffHourText =
        CurrentDayCutoffTimeInput.GetHourText(OrganizationScanOptions.DefaultDailyCutoff);
    private string _dailyCutoffMinuteText =
        CurrentDayCutoffTimeInput.GetMinuteText(OrganizationScanOptions.DefaultDailyCutoff);
    private string _dailyCutoffMeridiem =
        CurrentDayCutoffTimeInput.GetMeridiem(OrganizationScanOptions.DefaultDailyCutoff);
    private string _dailyCutoffStatus = string.Empty;
    private bool _isDailyCutoffLoading;
    private bool _isDailyCutoffSaving;
    private bool _isDailyCutoffStatusError;
    /// <summary>
    /// The schedule follows the same pattern: its text fields derive from Default.Time, so they
    /// match _dailyScheduleSettings until something replaces both.
    /// </summary>
    private OrganizationDailyScheduleSettings _dailyScheduleSettings =
        OrganizationDailyScheduleSettings.Default;
    private bool _isDailyScheduleEnabled;
    private bool _allowScheduledScanWhileClosed;
    private string _dailyScheduleHourText =
        DailyScheduleTimeInput.GetHourText(OrganizationDailyScheduleSettings.Default.Time);
    private string _dailyScheduleMinuteText =
        DailyScheduleTimeInput.GetMinuteText(OrganizationDailyScheduleSettings.Default.Time);
    private string _dailyScheduleMeridiem =
        DailyScheduleTimeInput.GetMeridiem(OrganizationDailyScheduleSettings.Default.Time);
    private string _dailyScheduleStatus = string.Empty;
    private bool _isDailyScheduleLoading;
    private bool _isDailyScheduleSaving;
    private bool _isDailyScheduleStatusError;
    private bool _isScheduledMovedAuditExpanded;
    private CancellationTokenSource? _mailboxCancellation;
    private bool _isMailboxLoading;
    private bool _isMailboxStatusError;
    private OrganizationMailboxFolderViewModel? _selectedMailboxFolder;
    private OrganizationMailboxFolderViewModel? _loadedMailboxFolder;
    private int _mailboxOffset;
    private string _mailboxStatus = string.Empty;
    private CancellationTokenSource? _reviewPreviewCancellation;
    private OrganizationCandidateViewModel? _selectedReviewCandidate;
    private bool _isReviewPreviewLoading;
    private bool _isReviewPreviewStatusError;
    private string _reviewPreviewBody = string.Empty;
    private string _reviewPreviewStatus = string.Empty;
    /// <summary>
    /// A compile-time constant page size for mailbox browsing, kept next to _mailboxOffset, which
    /// starts at zero.
    /// </summary>
    private const int MailboxBrowserPageSize = 50;

    /// <summary>
    /// Validates and stores each required dependency, creates every observable collection, then
    /// builds the commands. The collections must exist before the commands, so a predicate such as
    /// SelectAll's, which reads Candidates.Count, finds its collection already created when it is
    /// first evaluated.
    /// </summary>
    public OrganizationViewModel(
        IOrganizationService organizationService,
        ICustomOrganizationFolderStore customFolderStore,
        IOrganizationTrashRuleStore trashRuleStore,
        IOrganizationSenderMemoryStore senderMemoryStore,
        IOrganizationFirstRunNoticeStore firstRunNoticeStore,
        IOrganizationStatisticsStore statisticsStore,
        IOrganizationDailyCutoffStore dailyCutoffStore,
        IOrganizationDailyScheduleStore dailyScheduleStore,
        IWindowsDailyScheduleTaskService dailyScheduleTaskService,
        IOrganizationMailboxReader? mailboxReader = null)
    {
        _organizationService = organizationService ?? throw new ArgumentNullException(nameof(organizationService));
        _customFolderStore = customFolderStore ?? throw new ArgumentNullException(nameof(customFolderStore));
        _trashRuleStore = trashRuleStore ?? throw new ArgumentNullException(nameof(trashRuleStore));
        _senderMemoryStore = senderMemoryStore ?? throw new ArgumentNullException(nameof(senderMemoryStore));
        _firstRunNoticeStore = firstRunNoticeStore ?? throw new ArgumentNullException(nameof(firstRunNoticeStore));
        _statisticsStore = statisticsStore ?? throw new ArgumentNullException(nameof(statisticsStore));
        _dailyCutoffStore = dailyCutoffStore ?? throw new ArgumentNullException(nameof(dailyCutoffStore));
        _dailyScheduleStore = dailyScheduleStore ?? throw new ArgumentNullException(nameof(dailyScheduleStore));
        _dailyScheduleTaskService = dailyScheduleTaskService ?? throw new ArgumentNullException(nameof(dailyScheduleTaskService));
        // Assigned without a null check because the parameter is optional.
        _mailboxReader = mailboxReader;

        Candidates = new ObservableCollection<OrganizationCandidateViewModel>();
        VisibleReviewCandidates = new ObservableCollection<OrganizationCandidateViewModel>();
        ReviewDestinationFilters = new ObservableCollection<ReviewDestinationFilterChipViewModel>();
        RunDestinationStatistics = new ObservableCollection<OrganizationRunDestinationCardViewModel>();
        SelectedRunDestinationMessages = new ObservableCollection<OrganizationRunMessageViewModel>();
        InboxRemainderMessages = new ObservableCollection<OrganizationInboxRemainderMessageViewModel>();
        RefileDestinationOptions = new ObservableCollection<ProFolderOption>();
        LifetimeDestinationStatistics = new ObservableCollection<OrganizationDestinationStatisticViewModel>();
        ScheduledMovedMessages = new ObservableCollection<ScheduledMovedMessageAuditViewModel>();
        MailboxFolders = new ObservableCollection<OrganizationMailboxFolderViewModel>();
        MailboxMessages = new ObservableCollection<OrganizationMailboxMessageViewModel>();
        // Seeded by copying the LockedDefaults sequence into a new collection, so later additions
        // or removals here leave LockedDefaults itself unchanged.
        DestinationOptions = new ObservableCollection<ProFolderOption>(ProFolderOption.LockedDefaults);

        ScanCommand = new AsyncCommand(RequestScanAsync, CanScan);
        ContinueFirstRunOrganizationCommand = new AsyncCommand(
            ContinueFirstRunOrganizationAsync,
            CanContinueFirstRunOrganization);
        // Many predicates here include !IsBusy, so these dialogs and actions are disabled while an
        // operation runs.
        DismissFirstRunOrganizationCommand = new RelayCommand(
            DismissFirstRunOrganization,
            () => IsFirstRunNoticeOpen && !IsBusy);
        // This is the inverse of the usual guard: cancelling is allowed only while IsBusy is true.
        CancelOperationCommand = new RelayCommand(CancelOperation, () => IsBusy);
        RequestOrganizeCommand = new RelayCommand(RequestOrganize, CanRequestOrganize);
        ConfirmOrganizeCommand = new AsyncCommand(ConfirmOrganizeAsync, CanConfirmOrganize);
        CancelConfirmationCommand = new RelayCommand(
            CancelConfirmation,
            () => IsConfirmationOpen && !IsBusy);
        RememberSenderDestinationCommand = new RelayCommand(
            RememberSenderDestination,
            CanAnswerSenderMemoryPrompt);
        KeepSenderCorrectionOneTimeCommand = new RelayCommand(
            KeepSenderCorrectionOneTime,
            CanAnswerSenderMemoryPrompt);
        CancelSenderMemoryPromptCommand = new RelayCommand(
            CancelSenderMemoryPrompt,
            () => IsSenderMemoryPromptOpen && !IsBusy);
        CancelReviewCommand = new RelayCommand(RequestCancelReview, () => IsReview && !IsBusy);
        ConfirmCancelReviewCommand = new RelayCommand(
            ConfirmCancelReview,
            () => IsCancelReviewConfirmationOpen && !IsBusy);
        KeepReviewCommand = new RelayCommand(
            KeepReview,
            () => IsCancelReviewConfirmationOpen && !IsBusy);
        // Select-all needs at least one candidate and clear needs at least one selected item, so
        // both are disabled during an empty review.
        SelectAllCommand = new RelayCommand(SelectAll, () => IsReview && Candidates.Count > 0);
        ClearSelectionCommand = new RelayCommand(ClearSelection, () => IsReview && SelectedCount > 0);
        SelectReviewDestinationFilterCommand = new RelayCommand<ReviewDestinationFilterChipViewModel>(
            SelectReviewDestinationFilter,
            _ => IsReview && !IsBusy);
        ClearReviewPreviewCommand = new RelayCommand(
            ClearReviewPreview,
            () => SelectedReviewCandidate is not null);
        RunAnotherScanCommand = new RelayCommand(ResetForAnotherScan, () => !IsBusy);
        // Returning to the summary is blocked while a refile or undo confirmation is open, so
        // those dialogs must close first.
        BackToCompletionSummaryCommand = new RelayCommand(
            CloseRunDestinationDrilldown,
            () => IsRunDestinationDrilldownOpen && !IsBusy && !IsRefileConfirmationOpen && !IsUndoConfirmationOpen);
        SelectAllRunMessagesCommand = new RelayCommand(SelectAllRunMessages, CanSelectAllRunMessages);
        ClearRunMessageSelectionCommand = new RelayCommand(ClearRunMessageSelection, CanClearRunMessageSelection);
        RequestRefileCommand = new RelayCommand(RequestRefile, CanRequestRefile);
        ConfirmRefileCommand = new AsyncCommand(ConfirmRefileAsync, CanConfirmRefile);
        // Guarded by IsPostRunCorrectionBusy rather than IsBusy, so whether this dialog can be
        // dismissed does not depend on the general busy flag.
        CancelRefileConfirmationCommand = new RelayCommand(
            CancelRefileConfirmation,
            () => IsRefileConfirmationOpen && !IsPostRunCorrectionBusy);
        RequestUndoSelectedCommand = new RelayCommand(RequestUndoSelected, CanRequestUndoSelected);
        RequestUndoLastRunCommand = new RelayCommand(RequestUndoLastRun, CanRequestUndoLastRun);
        ConfirmUndoCommand = new AsyncCommand(ConfirmUndoAsync, CanConfirmUndo);
        // Guarded by IsUndoBusy alone, so the undo dialog stays open while an undo is in progress.
        CancelUndoConfirmationCommand = new RelayCommand(
            CancelUndoConfirmation,
            () => IsUndoConfirmationOpen && !IsUndoBusy);
        AddCustomFolderCommand = new AsyncCommand(AddCustomFolderAsync, CanAddCustomFolder);
        RequestRemoveCustomFolderCommand = new RelayCommand<ProFolderOption>(
            RequestRemoveCustomFolder,
            CanRequestRemoveCustomFolder);
        ConfirmRemoveCustomFolderCommand = new AsyncCommand(
            ConfirmRemoveCustomFolderAsync,
            CanConfirmRemoveCustomFolder);
        // Dismissal is blocked only while a deletion is in progress, so a deletion that has
        // started cannot be cancelled through this command.
        CancelRemoveCustomFolderCommand = new RelayCommand(
            CancelRemoveCustomFolder,
            () => IsCustomFolderDeleteConfirmationOpen && !IsCustomFolderDeleting);
        SaveDailyCutoffCommand = new AsyncCommand(SaveDailyCutoffAsync, CanSaveDailyCutoff);
        SaveDailyScheduleCommand = new AsyncCommand(SaveDailyScheduleAsync, CanSaveDailySchedule);
        ToggleScheduledMovedAuditCommand = new RelayCommand(
            ToggleScheduledMovedAudit,
            () => HasScheduledMovedMessages && !IsBusy);
        RefreshMailboxCommand = new AsyncCommand(RefreshMailboxAsync, CanRefreshMailbox);
        OpenMailboxFolderCommand = new AsyncCommand(
            OpenSelectedMailboxFolderAsync,
            CanOpenSelectedMailboxFolder);
        LoadMoreMailboxMessagesCommand = new AsyncCommand(
            LoadMoreMailboxMessagesAsync,
            CanLoadMoreMailboxMessages);
    }

    /// <summary>
    /// Each collection is created once in the constructor and exposed get-only, so bindings keep a
    /// single instance and contents change in place.
    /// </summary>
    public ObservableCollection<OrganizationCandidateViewModel> Candidates { get; }
    public ObservableCollection<OrganizationCandidateViewModel> VisibleReviewCandidates { get; }
    public ObservableCollection<ReviewDestinationFilterChipViewModel> ReviewDestinationFilters { get; }
    public ObservableCollection<ProFolderOption> DestinationOptions { get; }
    public ObservableCollection<OrganizationRunDestinationCardViewModel> RunDestinationStatistics { get; }
    public ObservableCollection<OrganizationRunMessageViewModel> SelectedRunDestinationMessages { get; }
    public ObservableCollection<OrganizationInboxRemainderMessageViewModel> InboxRemainderMessages { get; }
    public ObservableCollection<ProFolderOption> RefileDestinationOptions { get; }
    public ObservableCollection<OrganizationDestinationStatisticViewModel> LifetimeDestinationStatistics { get; }
    public ObservableCollection<ScheduledMovedMessageAuditViewModel> ScheduledMovedMessages { get; }
    public ObservableCollection<OrganizationMailboxFolderViewModel> MailboxFolders { get; }
    public ObservableCollection<OrganizationMailboxMessageViewModel> MailboxMessages { get; }
    /// <summary>
    /// Holds null until a handler subscribes.
    /// </summary>
    public event EventHandler? FirstRunNoticeDismissed;

    /// <summary>
    /// Custom folders and protected defaults share one destination vocabulary, so
    /// the UI preserves that order when presenting picker options.
    /// </summary>
    public ObservableCollection<ProFolderOption> FolderVocabulary => DestinationOptions;

    public AsyncCommand ScanCommand { get; }
    /// <summary>
    /// Computed on each read by calling CanScan, the same predicate that guards ScanCommand, so the
    /// two always agree.
    /// </summary>
    public bool CanStartInteractiveScan => CanScan();

    /// <summary>
    /// First-run Organization and the normal Refresh action share this exact
    /// path: both wait for custom folders and local settings to load, then start
    /// a fresh scan when one is allowed.
    /// </summary>
    public async Task RunInteractiveScanAsync()
    {
        // Task.WhenAll waits for all three tasks to finish even if one fails; awaiting it then
        // rethrows the first failure, and the catch below absorbs it.
        try
        {
            // The three fields are read once at this point, so a load task assigned to a field
            // after this call starts is not awaited. ConfigureAwait(true) keeps the continuation
            // on the captured context for the state reads and command call that follow.
            await Task.WhenAll(
                _customFolderLoadTask,
                _dailyCutoffLoadTask,
                _dailyScheduleLoadTask).ConfigureAwait(true);
        }
        catch
        {
            // The scan may still proceed without custom-folder memory or a local cutoff.
        }

        // Checked after the wait rather than before, since state can change while the loads
        // finish; if scanning is no longer allowed, the method just returns.
        if (CanScan())
        {
            await RequestScanAsync().ConfigureAwait(true);
        }
    }

    public AsyncCommand ContinueFirstRunOrganizationCommand { get; }
    public RelayCommand DismissFirstRunOrganizationCommand { get; }
    public RelayCommand CancelOperationCommand { get; }
    public RelayCommand RequestOrganizeCommand { get; }
    public AsyncCommand ConfirmOrganizeCommand { get; }
    public RelayCommand CancelConfirmationCommand { get; }
    public RelayCommand RememberSenderDestinationCommand { get; }
    public RelayCommand KeepSenderCorrectionOneTimeCommand { get; }
    public RelayCommand CancelSenderMemoryPromptCommand { get; }
    public RelayCommand CancelReviewCommand { get; }
    public RelayCommand ConfirmCancelReviewCommand { get; }
    public RelayCommand KeepReviewCommand { get; }
    public RelayCommand SelectAllCommand { get; }
    public RelayCommand ClearSelectionCommand { get; }
    public RelayCommand<ReviewDestinationFilterChipViewModel> SelectReviewDestinationFilterCommand { get; }
    public RelayCommand ClearReviewPreviewCommand { get; }
    public RelayCommand RunAnotherScanCommand { get; }
    public RelayCommand BackToCompletionSummaryCommand { get; }
    public RelayCommand SelectAllRunMessagesCommand { get; }
    public RelayCommand ClearRunMessageSelectionCommand { get; }
    public RelayCommand RequestRefileCommand { get; }
    public AsyncCommand ConfirmRefileCommand { get; }
    public RelayCommand CancelRefileConfirmationCommand { get; }
    public RelayCommand RequestUndoSelectedCommand { get; }
    public RelayCommand RequestUndoLastRunCommand { get; }
    public AsyncCommand ConfirmUndoCommand { get; }
    public RelayCommand CancelUndoConfirmationCommand { get; }
    public AsyncCommand AddCustomFolderCommand { get; }
    public RelayCommand<ProFolderOption> RequestRemoveCustomFolderCommand { get; }
    public AsyncCommand ConfirmRemoveCustomFolderCommand { get; }
    public RelayCommand CancelRemoveCustomFolderCommand { get; }
    public AsyncCommand SaveDailyCutoffCommand { get; }
    public AsyncCommand SaveDailyScheduleCommand { get; }
    public RelayCommand ToggleScheduledMovedAuditCommand { get; }
    public AsyncCommand RefreshMailboxCommand { get; }
    public AsyncCommand OpenMailboxFolderCommand { get; }
    public AsyncCommand LoadMoreMailboxMessagesCommand { get; }

    public OrganizationCandidateViewModel? SelectedReviewCandidate
    {
        get => _selectedReviewCandidate;
        set
        {
            // SetProperty returns false when the value is unchanged, so reselecting the same
            // candidate raises no notifications and starts no new preview load.
            if (!SetProperty(ref _selectedReviewCandidate, value))
            {
                return;
            }

            // Each of these computed properties reads SelectedReviewCandidate, so each must be
            // notified by hand whenever the selection changes.
            OnPropertyChanged(nameof(HasReviewPreviewSelection));
            OnPropertyChanged(nameof(ReviewPreviewSender));
            OnPropertyChanged(nameof(ReviewPreviewSubject));
            OnPropertyChanged(nameof(ReviewPreviewReceived));
            OnPropertyChanged(nameof(ReviewPreviewSourceFolder));
            // The clear command's predicate tests for a selection, so it is re-evaluated on every
            // change.
            ClearReviewPreviewCommand.NotifyCanExecuteChanged();
            // Called last, after the notifications, with the new value, which is null when the
            // selection is cleared.
            BeginReviewPreviewLoad(value);
        }
    }

    public bool HasReviewPreviewSelection => SelectedReviewCandidate is not null;
    public bool IsReviewPreviewLoading
    {
        get => _isReviewPreviewLoading;
        private set => SetProperty(ref _isReviewPreviewLoading, value);
    }

    public string ReviewPreviewBody
    {
        get => _reviewPreviewBody;
        // Null is stored as an empty string, so the getter never returns null.
        private set => SetProperty(ref _reviewPreviewBody, value ?? string.Empty);
    }

    public string ReviewPreviewStatus
    {
        get => _reviewPreviewStatus;
        private set
        {
            // HasReviewPreviewStatus is raised only when the stored text actually changes.
            if (SetProperty(ref _reviewPreviewStatus, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(HasReviewPreviewStatus));
            }
        }
    }

    /// <summary>
    /// Whitespace-only status text counts as no status.
    /// </summary>
    public bool HasReviewPreviewStatus => !string.IsNullOrWhiteSpace(ReviewPreviewStatus);

    public bool IsReviewPreviewStatusError
    {
        get => _isReviewPreviewStatusError;
        private set => SetProperty(ref _isReviewPreviewStatusError, value);
    }

    /// <summary>
    /// When the display name equals the address ignoring case, only the address is shown; otherwise
    /// the text is built as the name followed by the address in angle brackets, so a sender whose
    /// name is just its address is not shown twice.
    /// </summary>
    public string ReviewPreviewSender =>
        SelectedReviewCandidate is { } candidate
            ? string.Equals(candidate.SenderName, candidate.SenderAddress, StringComparison.OrdinalIgnoreCase)
                ? candidate.SenderAddress
                : $"{candidate.SenderName} <{candidate.SenderAddress}>"
            : string.Empty;

    public string ReviewPreviewSubject => SelectedReviewCandidate?.Subject ?? string.Empty;
    public string ReviewPreviewReceived => SelectedReviewCandidate?.ReceivedDisplay ?? string.Empty;
    /// <summary>
    /// Prefixed with "Source: " and read from the underlying Candidate's FolderFullName; empty when
    /// nothing is selected.
    /// </summary>
    public string ReviewPreviewSourceFolder =>
        SelectedReviewCandidate is null
            ? string.Empty
            : $"Source: {SelectedReviewCandidate.Candidate.FolderFullName}";

    public ConnectedAccountContext? Account
    {
        get => _account;
        private set
        {
            // Returns early on an unchanged account, so the dependent notifications and the
            // command refresh happen only on a real change.
            if (!SetProperty(ref _account, value))
                return;

            OnPropertyChanged(nameof(AccountEmail));
            OnPropertyChanged(nameof(AccountProvider));
            // IsAvailable reads Account, so it is raised here; the IsProEnabled setter raises the
            // same pair.
            OnPropertyChanged(nameof(IsAvailable));
            OnPropertyChanged(nameof(IsMailboxBrowserAvailable));
            // Commands are refreshed after the notifications above, so their predicates see the
            // new account.
            RefreshCommands();
        }
    }

    public string AccountEmail => Account?.EmailAddress ?? string.Empty;
    public string AccountProvider => Account?.ProviderDisplayName ?? string.Empty;

    public bool IsProEnabled
    {
        get => _isProEnabled;
        private set
        {
            if (!SetProperty(ref _isProEnabled, value))
                return;

            OnPropertyChanged(nameof(IsAvailable));
            OnPropertyChanged(nameof(IsMailboxBrowserAvailable));
            RefreshCommands();
        }
    }

    /// <summary>
    /// True only when an account is connected and Pro is enabled; with no account it is false
    /// whatever IsProEnabled holds.
    /// </summary>
    public bool IsAvailable => Account is not null && IsProEnabled;

    public OrganizationUiState State
    {
        get => _state;
        private set
        {
            // An unchanged state is ignored, so setting the current state again raises nothing.
            if (!SetProperty(ref _state, value))
                return;

            // Every flag and text derived from State is raised in one place, so bindings for
            // IsBusy, IsReview and the page titles never lag behind a state change.
            OnPropertyChanged(nameof(IsReady));
            OnPropertyChanged(nameof(IsScanning));
            OnPropertyChanged(nameof(IsReview));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(IsMoving));
            OnPropertyChanged(nameof(IsCompleted));
            OnPropertyChanged(nameof(IsError));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(PageTitle));
            OnPropertyChanged(nameof(PageSubtitle));
            OnPropertyChanged(nameof(OrganizationStatusLine));
            OnPropertyChanged(nameof(IsSelectionEmpty));
            OnPropertyChanged(nameof(IsPersistentLastRunReviewVisible));
            OnPropertyChanged(nameof(IsPersistentLastRunSummaryVisible));
            OnPropertyChanged(nameof(IsPersistentLastRunDrilldownVisible));
            OnPropertyChanged(nameof(IsMailboxBrowserVisible));
            // Commands are refreshed last, after all notifications, because many predicates read
            // IsBusy or IsReview, and both follow State.
            RefreshCommands();
        }
    }
}
