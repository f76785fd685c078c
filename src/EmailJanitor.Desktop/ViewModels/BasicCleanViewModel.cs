/*
 * Drives a two-phase junk scan and a confirmed move to Trash for one connected account, exposing
 * bindable counts, texts and commands. State moves from Ready to Scanning, then to Review or
 * Empty, then to Moving and Completed. Error is entered when a scan fails or when a failed move
 * leaves no candidates. Setting State re-announces every derived flag and text and re-evaluates
 * all commands. ScanAsync and ConfirmTrashAsync each create a cancellation source linked to the
 * view model's lifetime, apply service progress reports to the count properties, and clear that
 * source when they end, which CanScan checks. Activate, Deactivate and DisposeAsync cancel any
 * running operation before changing the account or tearing down.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using EmailJanitor.Abstractions;
using EmailJanitor.Windows;

namespace EmailJanitor.Desktop.ViewModels;

public sealed class BasicCleanViewModel : ObservableObject, IAsyncDisposable
{
    private readonly IBasicCleaningService _cleaningService;
    /// <summary>
    /// Parent of every operation's cancellation source, so cancelling it in DisposeAsync also
    /// cancels any scan or move that is running through its linked token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private ConnectedAccountContext? _account;
    private BasicCleanUiState _state;
    /// <summary>
    /// Non-null only while a scan or move runs; both operations' finally blocks dispose and null
    /// it, and CanScan refuses to start a scan while it is set.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    /// <summary>
    /// All four categories start enabled; BuildOptions turns them into scan options, and CanScan
    /// requires AnyEnabled on the result.
    /// </summary>
    private bool _advertisingPromotions = true;
    private bool _newsletters = true;
    private bool _socialNotifications = true;
    private bool _marketingBulk = true;
    private bool _isConfirmationOpen;
    /// <summary>
    /// Set during SelectAll and ClearSelection so the selection callback does not raise the full
    /// set of notifications once per candidate; a single OnSelectionChanged call follows the loop
    /// instead.
    /// </summary>
    private bool _isBulkSelectionUpdate;
    private int _scannedCount;
    private int _foundCount;
    private int _protectedCount;
    private int _operationProgressCompleted;
    private int _operationProgressTotal;
    private int _moveProgress;
    private int _moveTotal;
    private int _movedCount;
    private int _skippedCount;
    private int _keptCount;
    private BasicScanPhase _scanPhase;
    /// <summary>
    /// Same text that ResetCounts restores, so a new instance and a reset one show the same stage.
    /// </summary>
    private string _progressStage = "Preparing your scan";
    private string _errorTitle = string.Empty;
    private string _errorDetail = string.Empty;
    private string _reviewNotice = string.Empty;

    public BasicCleanViewModel(IBasicCleaningService cleaningService)
    {
        _cleaningService = cleaningService ?? throw new ArgumentNullException(nameof(cleaningService));
        Candidates = [];
        // Each command pairs an action with a predicate over State, busy status, account and
        // selection; RefreshCommands and OnSelectionChanged re-evaluate these predicates when
        // their inputs change.
        ScanCommand = new AsyncCommand(ScanAsync, CanScan);
        CancelOperationCommand = new RelayCommand(CancelOperation, () => IsBusy);
        RequestTrashCommand = new RelayCommand(RequestTrash, CanRequestTrash);
        ConfirmTrashCommand = new AsyncCommand(ConfirmTrashAsync, CanConfirmTrash);
        CancelConfirmationCommand = new RelayCommand(CancelConfirmation, () => IsConfirmationOpen && !IsBusy);
        SelectAllCommand = new RelayCommand(SelectAll, () => IsReview && Candidates.Count > 0);
        ClearSelectionCommand = new RelayCommand(ClearSelection, () => IsReview && SelectedCount > 0);
        // Resetting is allowed from any state that is not scanning or moving, including Review,
        // where ScanCommand itself is disabled.
        RunAnotherScanCommand = new RelayCommand(ResetForAnotherScan, () => !IsBusy);
    }

    /// <summary>
    /// Filled only by ScanAsync and emptied on reset, scan cancellation and a fully successful
    /// move; a failed move removes only the candidates confirmed as moved.
    /// </summary>
    public ObservableCollection<BasicJunkCandidateViewModel> Candidates { get; }
    public AsyncCommand ScanCommand { get; }
    public RelayCommand CancelOperationCommand { get; }
    public RelayCommand RequestTrashCommand { get; }
    public AsyncCommand ConfirmTrashCommand { get; }
    public RelayCommand CancelConfirmationCommand { get; }
    public RelayCommand SelectAllCommand { get; }
    public RelayCommand ClearSelectionCommand { get; }
    public RelayCommand RunAnotherScanCommand { get; }

    public ConnectedAccountContext? Account
    {
        get => _account;
        private set
        {
            // The account-derived properties have no backing fields, so they are re-announced
            // here; commands are refreshed because CanScan depends on IsAvailable.
            if (SetProperty(ref _account, value))
            {
                OnPropertyChanged(nameof(AccountEmail));
                OnPropertyChanged(nameof(AccountProvider));
                OnPropertyChanged(nameof(AccountDisplay));
                OnPropertyChanged(nameof(IsAvailable));
                RefreshCommands();
            }
        }
    }

    public string AccountEmail => Account?.EmailAddress ?? string.Empty;
    public string AccountProvider => Account?.ProviderDisplayName ?? string.Empty;
    public string AccountDisplay => Account is null ? "Connection required" : $"{Account.EmailAddress}  ·  {Account.ProviderDisplayName}";
    public bool IsAvailable => Account is not null;

    public BasicCleanUiState State
    {
        get => _state;
        private set
        {
            // Every Is* flag, title, subtitle and button text is computed from State, so each
            // change announces all of them and re-evaluates every command.
            if (!SetProperty(ref _state, value)) return;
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
            OnPropertyChanged(nameof(PrimaryActionText));
            RefreshCommands();
        }
    }

    public bool AdvertisingPromotions
    {
        get => _advertisingPromotions;
        set
        {
            // Toggling a category can switch AnyEnabled, which decides whether ScanCommand may
            // run; the other three category setters follow the same pattern.
            if (SetProperty(ref _advertisingPromotions, value))
            {
                OnPropertyChanged(nameof(CategorySelectionSummary));
                RefreshCommands();
            }
        }
    }

    public bool Newsletters
    {
        get => _newsletters;
        set
        {
            if (SetProperty(ref _newsletters, value))
            {
                OnPropertyChanged(nameof(CategorySelectionSummary));
                RefreshCommands();
            }
        }
    }

    public bool SocialNotifications
    {
        get => _socialNotifications;
        set
        {
            if (SetProperty(ref _socialNotifications, value))
            {
                OnPropertyChanged(nameof(CategorySelectionSummary));
                RefreshCommands();
            }
        }
    }

    public bool MarketingBulk
    {
        get => _marketingBulk;
        set
        {
            if (SetProperty(ref _marketingBulk, value))
            {
                OnPropertyChanged(nameof(CategorySelectionSummary));
                RefreshCommands();
            }
        }
    }

    public string CategorySelectionSummary
    {
        get
        {
            // Counts the enabled categories; for example, with advertising and newsletters on and
            // the other two off, the count is 2 and the text is "2 categories selected".
            var count = (AdvertisingPromotions ? 1 : 0) + (Newsletters ? 1 : 0) + (SocialNotifications ? 1 : 0) + (MarketingBulk ? 1 : 0);
            return count switch
            {
                0 => "No categories selected",
                1 => "1 category selected",
                _ => $"{count} categories selected"
            };
        }
    }

    public bool IsConfirmationOpen
    {
        get => _isConfirmationOpen;
        private set
        {
            // Only the two confirmation commands read this flag directly, so only they are
            // re-evaluated here.
            if (SetProperty(ref _isConfirmationOpen, value))
            {
                ConfirmTrashCommand.NotifyCanExecuteChanged();
                CancelConfirmationCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public int ScannedCount
    {
        get => _scannedCount;
        private set => SetProperty(ref _scannedCount, value);
    }

    public int FoundCount
    {
        get => _foundCount;
        private set => SetProperty(ref _foundCount, value);
    }

    public int ProtectedCount
    {
        get => _protectedCount;
        private set => SetProperty(ref _protectedCount, value);
    }

    public int OperationProgressCompleted
    {
        get => _operationProgressCompleted;
        private set
        {
            // Percent, summary and detail are all derived from the completed/total pair, so both
            // setters announce the same three properties.
            if (SetProperty(ref _operationProgressCompleted, value))
            {
                OnPropertyChanged(nameof(OperationProgressPercent));
                OnPropertyChanged(nameof(OperationProgressSummary));
                OnPropertyChanged(nameof(ProgressDetail));
            }
        }
    }

    public int OperationProgressTotal
    {
        get => _operationProgressTotal;
        private set
        {
            if (SetProperty(ref _operationProgressTotal, value))
            {
                OnPropertyChanged(nameof(OperationProgressPercent));
                OnPropertyChanged(nameof(OperationProgressSummary));
                OnPropertyChanged(nameof(ProgressDetail));
            }
        }
    }

    /// <summary>
    /// A zero or negative total shows 0 instead of dividing. Otherwise the ratio is clamped: 30 of
    /// 120 gives 25, and a report of 130 of 120 still shows 100.
    /// </summary>
    public double OperationProgressPercent => OperationProgressTotal <= 0
        ? 0
        : Math.Clamp(OperationProgressCompleted * 100d / OperationProgressTotal, 0d, 100d);

    /// <summary>
    /// Completed is capped at the total, so 130 against 120 reads "120 of 120".
    /// </summary>
    public string OperationProgressSummary => OperationProgressTotal <= 0
        ? "Preparing"
        : $"{Math.Min(OperationProgressCompleted, OperationProgressTotal):N0} of {OperationProgressTotal:N0}";

    public string ProgressHeading => ScanPhase == BasicScanPhase.SenderProtection
        ? "Building sender protection"
        : "Checking your inbox";

    /// <summary>
    /// Sender protection is shown as the first phase; any other phase value is shown as the second.
    /// </summary>
    public string PhasePosition => ScanPhase == BasicScanPhase.SenderProtection
        ? "PHASE 1 OF 2"
        : "PHASE 2 OF 2";

    public string ProgressDetail
    {
        get
        {
            // Until the service reports a total, a phase-specific preparing message replaces the
            // counts.
            if (OperationProgressTotal <= 0) return ScanPhase == BasicScanPhase.SenderProtection
                ? "Preparing the sent-mail protection check"
                : "Preparing your Inbox scan";

            var completed = Math.Min(OperationProgressCompleted, OperationProgressTotal);
            return ScanPhase == BasicScanPhase.SenderProtection
                ? $"Checked {completed:N0} of {OperationProgressTotal:N0} sent messages"
                : $"Scanned {completed:N0} of {OperationProgressTotal:N0} messages";
        }
    }

    /// <summary>
    /// Private because only the scan progress handler, ScanAsync and ResetCounts change it; it
    /// still raises notifications because the public heading, phase label and detail read it.
    /// </summary>
    private BasicScanPhase ScanPhase
    {
        get => _scanPhase;
        set
        {
            if (SetProperty(ref _scanPhase, value))
            {
                OnPropertyChanged(nameof(ProgressHeading));
                OnPropertyChanged(nameof(PhasePosition));
                OnPropertyChanged(nameof(ProgressDetail));
            }
        }
    }

    public int MoveProgress
    {
        get => _moveProgress;
        private set
        {
            if (SetProperty(ref _moveProgress, value))
            {
                OnPropertyChanged(nameof(MoveRemaining));
                OnPropertyChanged(nameof(MoveProgressSummary));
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
                OnPropertyChanged(nameof(MoveRemaining));
                OnPropertyChanged(nameof(MoveProgressSummary));
            }
        }
    }

    /// <summary>
    /// Never negative; if progress runs past the total, the remaining count shows 0.
    /// </summary>
    public int MoveRemaining => Math.Max(0, MoveTotal - MoveProgress);
    public string MoveProgressSummary => MoveTotal <= 0
        ? "Preparing"
        : $"{Math.Min(MoveProgress, MoveTotal):N0} of {MoveTotal:N0} moved";

    public int MovedCount
    {
        get => _movedCount;
        private set
        {
            // MovedCount also feeds the Error title and subtitle, whose wording changes once
            // anything has moved.
            if (SetProperty(ref _movedCount, value))
            {
                OnPropertyChanged(nameof(CompletionHeadline));
                OnPropertyChanged(nameof(CompletionDetail));
                OnPropertyChanged(nameof(PageTitle));
                OnPropertyChanged(nameof(PageSubtitle));
            }
        }
    }

    public int SkippedCount { get => _skippedCount; private set { if (SetProperty(ref _skippedCount, value)) OnPropertyChanged(nameof(CompletionDetail)); } }
    public int KeptCount { get => _keptCount; private set { if (SetProperty(ref _keptCount, value)) OnPropertyChanged(nameof(CompletionDetail)); } }
    public string ProgressStage { get => _progressStage; private set => SetProperty(ref _progressStage, value); }
    public string ErrorTitle { get => _errorTitle; private set => SetProperty(ref _errorTitle, value); }
    public string ErrorDetail { get => _errorDetail; private set => SetProperty(ref _errorDetail, value); }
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

    public bool IsReady => State == BasicCleanUiState.Ready;
    public bool IsScanning => State == BasicCleanUiState.Scanning;
    public bool IsReview => State == BasicCleanUiState.Review;
    public bool IsEmpty => State == BasicCleanUiState.Empty;
    public bool IsMoving => State == BasicCleanUiState.Moving;
    public bool IsCompleted => State == BasicCleanUiState.Completed;
    public bool IsError => State == BasicCleanUiState.Error;
    public bool IsBusy => IsScanning || IsMoving;
    /// <summary>
    /// Recounted on every read by scanning Candidates; OnSelectionChanged announces it whenever the
    /// selection changes.
    /// </summary>
    public int SelectedCount => Candidates.Count(candidate => candidate.IsSelected);
    public string SelectedSummary => SelectedCount == 1 ? "1 message selected" : $"{SelectedCount:N0} messages selected";

    /// <summary>
    /// The Error wording splits on MovedCount, so a failure after some messages moved reads
    /// differently from one where nothing moved.
    /// </summary>
    public string PageTitle => State switch
    {
        BasicCleanUiState.Scanning => "Scanning your inbox",
        BasicCleanUiState.Review => "Review before anything moves",
        BasicCleanUiState.Empty => "Your inbox looks clear",
        BasicCleanUiState.Moving => "Moving confirmed junk",
        BasicCleanUiState.Completed => "Basic clean complete",
        BasicCleanUiState.Error => MovedCount > 0 ? "The move needs attention" : "The clean could not finish",
        _ => "Clear the obvious junk"
    };

    public string PageSubtitle => State switch
    {
        BasicCleanUiState.Scanning => "E-Mail Janitor is checking message signals and protecting people you have emailed.",
        BasicCleanUiState.Review => "Check every message E-Mail Janitor found. You stay in control of what goes to Trash.",
        BasicCleanUiState.Empty => "No obvious advertising, newsletters, social noise, or bulk marketing matched your choices.",
        BasicCleanUiState.Moving => "Only the messages you confirmed are being moved to your provider’s Trash folder.",
        BasicCleanUiState.Completed => "The confirmed messages were moved directly to your email provider’s Trash folder.",
        BasicCleanUiState.Error => MovedCount > 0
            ? $"{MovedCount:N0} message{(MovedCount == 1 ? " was" : "s were")} confirmed as moved, but the complete result could not be verified."
            : "No messages were confirmed as moved. Review the guidance below and try again when you are ready.",
        _ => "Choose what counts as junk, scan safely, then review every result before anything moves."
    };

    public string PrimaryActionText => IsScanning ? "Scanning…" : "Scan for junk";
    public string ConfirmationTitle => SelectedCount == 1 ? "Move 1 message to Trash?" : $"Move {SelectedCount:N0} messages to Trash?";
    public string CompletionHeadline => MovedCount == 1 ? "1 message moved to Trash" : $"{MovedCount:N0} messages moved to Trash";

    public string CompletionDetail
    {
        get
        {
            // Checked first, so a zero or negative moved count never reaches the plural texts
            // below.
            if (MovedCount <= 0) return "No messages were confirmed as moved. Nothing was permanently deleted.";
            // Any kept or skipped message switches to the text that also reports what stayed in
            // the inbox; for example, 4 moved and 6 kept reads "4 messages were confirmed in
            // Trash. 6 messages remained in the inbox."
            if (KeptCount > 0 || SkippedCount > 0)
            {
                return $"{MovedCount:N0} message{(MovedCount == 1 ? " was" : "s were")} confirmed in Trash. {KeptCount:N0} message{(KeptCount == 1 ? " remained" : "s remained")} in the inbox. Nothing was permanently deleted.";
            }

            return $"All {MovedCount:N0} selected message{(MovedCount == 1 ? " was" : "s were")} confirmed in Trash. Nothing was permanently deleted.";
        }
    }

    public void Activate(ConnectedAccountContext account)
    {
        ArgumentNullException.ThrowIfNull(account);
        // Re-activating with the same session keeps the current scan, review or result instead of
        // resetting it.
        if (Account is not null && Account.SessionId == account.SessionId) return;
        // Cancels any running operation before switching accounts; ResetForAnotherScan then clears
        // candidates, notices and counts and returns to Ready.
        CancelOperation();
        Account = account;
        ResetForAnotherScan();
    }

    public void Deactivate()
    {
        // Leaves no account, no candidates and a Ready state; with Account null, CanScan fails
        // through IsAvailable.
        CancelOperation();
        Account = null;
        Candidates.Clear();
        State = BasicCleanUiState.Ready;
        IsConfirmationOpen = false;
        ResetCounts();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling the lifetime source also cancels any linked operation source; CancelOperation
        // then signals the current operation's source directly before the lifetime source is
        // disposed.
        _lifetime.Cancel();
        CancelOperation();
        await Task.CompletedTask;
        _lifetime.Dispose();
    }

    /// <summary>
    /// A scan may start only when an account is present, no operation is running or still being
    /// cleaned up, State is Ready, Empty, Completed or Error (not Review or Moving), and at least
    /// one category is enabled.
    /// </summary>
    private bool CanScan() => IsAvailable && !IsBusy && _operationCancellation is null
        && State is BasicCleanUiState.Ready or BasicCleanUiState.Empty or BasicCleanUiState.Completed or BasicCleanUiState.Error
        && BuildOptions().AnyEnabled;

    private async Task ScanAsync()
    {
        // Repeats the CanScan check, so a direct or stale invocation does nothing.
        if (!CanScan()) return;

        // Clears what the previous run left behind and sets the first phase with zero progress
        // before entering Scanning, so the progress view starts from its preparing text.
        ReviewNotice = string.Empty;
        ErrorTitle = string.Empty;
        ErrorDetail = string.Empty;
        IsConfirmationOpen = false;
        Candidates.Clear();
        ResetCounts();
        ScanPhase = BasicScanPhase.SenderProtection;
        OperationProgressCompleted = 0;
        OperationProgressTotal = 0;
        // With a total of 0, this produces the sender-protection heading followed by its preparing
        // message.
        ProgressStage = $"{ProgressHeading}. {ProgressDetail}.";
        State = BasicCleanUiState.Scanning;

        _operationCancellation?.Dispose();
        // Linked to the lifetime source, so either disposal or CancelOperationCommand can stop the
        // scan.
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Created with the dispatcher of the thread that started the scan; each report updates the
        // bindable counts and the stage text.
        var progress = new DispatcherProgress<BasicScanProgress>(Dispatcher.CurrentDispatcher, update =>
        {
            // On a phase change the completed count is zeroed and the total replaced first, so
            // percent and detail never combine the old phase's progress with the new phase's
            // labels.
            if (ScanPhase != update.Phase)
            {
                ScanPhase = update.Phase;
                OperationProgressCompleted = 0;
                OperationProgressTotal = update.OperationTotal;
            }

            ScannedCount = update.Scanned;
            FoundCount = update.Found;
            ProtectedCount = update.Protected;
            OperationProgressTotal = update.OperationTotal;
            OperationProgressCompleted = update.OperationCompleted;
            ProgressStage = $"{ProgressHeading}. {ProgressDetail}.";
        });

        try
        {
            // Options are read from the category flags at the moment the scan starts.
            var result = await _cleaningService.ScanAsync(BuildOptions(), progress, _operationCancellation.Token);
            ScannedCount = result.Scanned;
            FoundCount = result.Candidates.Count;
            ProtectedCount = result.Protected;
            OperationProgressCompleted = result.Scanned;
            // Final values come from the result, not from the last report. The total is raised to
            // at least the scanned count so the bar ends full; for example, a total of 0 with 250
            // scanned shows "250 of 250".
            OperationProgressTotal = Math.Max(OperationProgressTotal, result.Scanned);
            // Candidates are listed newest first by ReceivedAt, and each receives
            // OnSelectionChanged as its selection callback.
            foreach (var candidate in result.Candidates.OrderByDescending(candidate => candidate.ReceivedAt))
            {
                Candidates.Add(new BasicJunkCandidateViewModel(candidate, OnSelectionChanged));
            }

            // Announces selection-dependent text and commands once for the newly added set.
            OnSelectionChanged();
            // An empty result goes to the Empty screen and any other result to Review; nothing
            // moves without a later confirmation.
            State = Candidates.Count == 0 ? BasicCleanUiState.Empty : BasicCleanUiState.Review;
        }
        catch (OperationCanceledException)
        {
            // A cancelled scan discards partial counts and results and returns to Ready instead of
            // showing an error.
            ResetCounts();
            Candidates.Clear();
            State = BasicCleanUiState.Ready;
        }
        catch (BasicCleaningException exception)
        {
            // Failures the service classifies map to specific messages; any other exception falls
            // back to the Unexpected wording below.
            SetScanFailure(exception.FailureKind);
        }
        catch
        {
            SetScanFailure(BasicCleaningFailureKind.Unexpected);
        }
        finally
        {
            // Runs after success, cancellation and failure alike, clearing the source that CanScan
            // checks and re-evaluating every command now that nothing is running.
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            RefreshCommands();
        }
    }

    /// <summary>
    /// Chooses a title and detail for each failure kind, with a generic pair for any kind not
    /// listed, then enters Error; every message states that nothing was moved.
    /// </summary>
    private void SetScanFailure(BasicCleaningFailureKind failureKind)
    {
        (ErrorTitle, ErrorDetail) = failureKind switch
        {
            BasicCleaningFailureKind.ContactProtectionUnavailable => (
                "Your protected contacts could not be verified",
                "E-Mail Janitor stopped before scanning because it could not safely read the account’s Sent folder. Nothing was moved."),
            BasicCleaningFailureKind.ConnectionLost => (
                "Your email connection was interrupted",
                "Return to Connection, verify the account, then run the scan again. Nothing was moved."),
            BasicCleaningFailureKind.ServerUnavailable => (
                "Your mail server did not finish the scan",
                "Check your internet connection and try again in a moment. Nothing was moved."),
            _ => (
                "The scan could not finish safely",
                "No messages were moved. Try again; if the problem continues, reconnect the account.")
        };
        State = BasicCleanUiState.Error;
    }

    /// <summary>
    /// Trash can be requested only from Review, with at least one message selected.
    /// </summary>
    private bool CanRequestTrash() => IsReview && SelectedCount > 0 && !IsBusy;

    private void RequestTrash()
    {
        if (!CanRequestTrash()) return;
        IsConfirmationOpen = true;
    }

    /// <summary>
    /// Confirmation stays enabled only while the prompt is open and something is selected.
    /// </summary>
    private bool CanConfirmTrash() => IsConfirmationOpen && SelectedCount > 0 && !IsBusy;

    private async Task ConfirmTrashAsync()
    {
        // Takes a snapshot of the selected candidates before any await, so later selection changes
        // do not alter what is sent to the service.
        var selected = Candidates.Where(candidate => candidate.IsSelected).Select(candidate => candidate.Candidate).ToArray();
        // If the selection is empty by confirmation time, the prompt just closes and nothing is
        // sent.
        if (selected.Length == 0)
        {
            IsConfirmationOpen = false;
            return;
        }

        // The prompt closes and move progress starts at zero of the selected count before State
        // becomes Moving.
        IsConfirmationOpen = false;
        ReviewNotice = string.Empty;
        MoveProgress = 0;
        MoveTotal = selected.Length;
        OperationProgressCompleted = 0;
        OperationProgressTotal = selected.Length;
        ProgressStage = "Preparing the confirmed move";
        State = BasicCleanUiState.Moving;

        _operationCancellation?.Dispose();
        // Uses the same linked-source pattern as ScanAsync, so disposal or CancelOperationCommand
        // can stop the move.
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Each report overwrites both the move counters and the shared operation progress; the
        // stage text comes straight from the service.
        var progress = new DispatcherProgress<BasicTrashProgress>(Dispatcher.CurrentDispatcher, update =>
        {
            MoveProgress = update.Moved;
            MoveTotal = update.Total;
            OperationProgressCompleted = update.Moved;
            OperationProgressTotal = update.Total;
            ProgressStage = update.Stage;
        });

        try
        {
            var result = await _cleaningService.MoveToTrashAsync(selected, progress, _operationCancellation.Token);
            // Success requires the service to report success and the requested, moved and moved-id
            // counts all to equal the selection. Any mismatch is handled as a failure, keeping the
            // service's failure kind or defaulting to MoveVerificationFailed.
            if (!result.Succeeded || result.Requested != selected.Length || result.Moved != selected.Length || result.MovedCandidateIds.Count != selected.Length)
            {
                HandleMoveFailure(result with
                {
                    FailureKind = result.FailureKind ?? BasicCleaningFailureKind.MoveVerificationFailed
                });
                return;
            }

            // Taken before any removal, this is the number of unselected candidates that stay in
            // the inbox; for example, 10 listed with 4 selected gives 6.
            var previousRemainingCount = Candidates.Count - selected.Length;
            RemoveMovedCandidates(result.MovedCandidateIds);
            MoveProgress = result.Moved;
            OperationProgressCompleted = result.Moved;
            MovedCount = result.Moved;
            SkippedCount = result.Skipped;
            // Kept is the unselected remainder plus anything the service skipped; with 6
            // unselected and 0 skipped it is 6, which CompletionDetail reports as remaining in the
            // inbox.
            KeptCount = Math.Max(0, previousRemainingCount + result.Skipped);
            // After a full success the whole review list is cleared, including unselected
            // candidates, and FoundCount drops to 0.
            Candidates.Clear();
            FoundCount = 0;
            // Announced explicitly because the count setters notify CompletionDetail only when
            // their own value changes.
            OnPropertyChanged(nameof(CompletionDetail));
            State = BasicCleanUiState.Completed;
        }
        catch (OperationCanceledException)
        {
            // A cancelled move is treated as nothing confirmed: zero moved, the whole selection
            // counted as skipped, with the Cancelled wording.
            HandleMoveFailure(new BasicTrashResult(
                Requested: selected.Length,
                Moved: 0,
                Skipped: selected.Length,
                MovedCandidateIds: [],
                FailureKind: BasicCleaningFailureKind.Cancelled));
        }
        catch
        {
            // Any other exception produces the same zero-moved shape with the Unexpected wording.
            HandleMoveFailure(new BasicTrashResult(
                Requested: selected.Length,
                Moved: 0,
                Skipped: selected.Length,
                MovedCandidateIds: [],
                FailureKind: BasicCleaningFailureKind.Unexpected));
        }
        finally
        {
            // Same cleanup as the scan: the source is disposed and cleared, and every command is
            // re-evaluated.
            _operationCancellation?.Dispose();
            _operationCancellation = null;
            RefreshCommands();
        }
    }

    /// <summary>
    /// Removes only the candidates confirmed as moved, leaving the rest reviewable, and rebuilds
    /// the counts from the result; with 5 requested and 2 moved, progress shows 2 of 5 and
    /// KeptCount is 3.
    /// </summary>
    private void HandleMoveFailure(BasicTrashResult result)
    {
        RemoveMovedCandidates(result.MovedCandidateIds);
        FoundCount = Candidates.Count;
        MoveProgress = result.Moved;
        MoveTotal = result.Requested;
        OperationProgressCompleted = result.Moved;
        OperationProgressTotal = result.Requested;
        MovedCount = result.Moved;
        SkippedCount = result.Skipped;
        KeptCount = Math.Max(0, result.Requested - result.Moved);
        // Selection text and commands are refreshed because removed candidates may have been
        // selected.
        OnSelectionChanged();

        var details = result.FailureKind switch
        {
            BasicCleaningFailureKind.Cancelled => "The move was stopped. Messages that had not moved yet stayed in the inbox.",
            BasicCleaningFailureKind.ConnectionLost => "The email connection was interrupted. Reconnect the account before trying again.",
            BasicCleaningFailureKind.TrashFolderUnavailable => "Your provider’s Trash folder could not be found. The remaining messages stayed in the inbox.",
            BasicCleaningFailureKind.MailboxChanged => "The inbox changed after the scan. Run a fresh scan before moving anything else.",
            BasicCleaningFailureKind.MoveNotSupported => "This mail server does not support the safe move operation E-Mail Janitor requires.",
            BasicCleaningFailureKind.MoveVerificationFailed => "E-Mail Janitor could not confirm the complete result with the mail server. Check the account before trying again.",
            BasicCleaningFailureKind.ServerUnavailable => "Your mail server did not complete the move. Check the account before trying again.",
            _ => "The remaining messages could not be moved safely. Nothing else was changed."
        };
        // When some messages did move, the notice states how many before the failure detail.
        ReviewNotice = result.Moved <= 0
            ? details
            : $"{result.Moved:N0} message{(result.Moved == 1 ? " was" : "s were")} confirmed as moved before the operation stopped. {details}";

        // If candidates remain, the view returns to Review with the notice shown; only an empty
        // list leads to the Error screen.
        if (Candidates.Count > 0)
        {
            State = BasicCleanUiState.Review;
            return;
        }

        ErrorTitle = result.Moved > 0 ? "The move result needs verification" : "No messages were confirmed as moved";
        // A partial move is stated with both counts, for example "The server confirmed 2 of 5
        // selected messages."
        ErrorDetail = result.Moved <= 0
            ? details
            : $"The server confirmed {result.Moved:N0} of {result.Requested:N0} selected message{(result.Requested == 1 ? "" : "s")}. {details}";
        State = BasicCleanUiState.Error;
    }

    private void RemoveMovedCandidates(IReadOnlyCollection<Guid> movedCandidateIds)
    {
        // An empty id list leaves the collection untouched.
        if (movedCandidateIds.Count == 0) return;
        var ids = movedCandidateIds.ToHashSet();
        // Walks backwards so RemoveAt does not shift the indices still to be visited; the ids go
        // into a hash set for a constant-time check per candidate.
        for (var index = Candidates.Count - 1; index >= 0; index--)
        {
            if (ids.Contains(Candidates[index].Candidate.CandidateId)) Candidates.RemoveAt(index);
        }
    }

    private void CancelConfirmation() => IsConfirmationOpen = false;
    /// <summary>
    /// Only signals the current source; the running operation's catch and finally blocks make the
    /// state changes and do the cleanup.
    /// </summary>
    private void CancelOperation() => _operationCancellation?.Cancel();
    private void SelectAll() => SetAllSelections(true);
    private void ClearSelection() => SetAllSelections(false);

    private void SetAllSelections(bool isSelected)
    {
        // The flag is cleared in finally, so an exception while setting selections cannot leave
        // later selection notifications suppressed.
        _isBulkSelectionUpdate = true;
        try
        {
            foreach (var candidate in Candidates) candidate.IsSelected = isSelected;
        }
        finally
        {
            _isBulkSelectionUpdate = false;
        }

        OnSelectionChanged();
    }

    private void ResetForAnotherScan()
    {
        // Cancels any running operation, then returns to Ready with an empty list, a closed prompt
        // and cleared notices and counts; the category choices are kept.
        CancelOperation();
        Candidates.Clear();
        IsConfirmationOpen = false;
        ReviewNotice = string.Empty;
        ErrorTitle = string.Empty;
        ErrorDetail = string.Empty;
        ResetCounts();
        State = BasicCleanUiState.Ready;
    }

    private void ResetCounts()
    {
        ScannedCount = 0;
        FoundCount = 0;
        ProtectedCount = 0;
        OperationProgressCompleted = 0;
        OperationProgressTotal = 0;
        MoveProgress = 0;
        MoveTotal = 0;
        // The phase returns to sender protection and the stage text to its initial value, matching
        // a fresh instance.
        ScanPhase = BasicScanPhase.SenderProtection;
        ProgressStage = "Preparing your scan";
        MovedCount = 0;
        SkippedCount = 0;
        KeptCount = 0;
        // Announced explicitly in case every input was already zero and no setter raised it.
        OnPropertyChanged(nameof(CompletionDetail));
    }

    /// <summary>
    /// Built fresh on each call, so CanScan and ScanAsync see the current category flags.
    /// </summary>
    private BasicScanOptions BuildOptions() => new(AdvertisingPromotions, Newsletters, SocialNotifications, MarketingBulk);

    private void OnSelectionChanged()
    {
        // Skipped during SetAllSelections, which calls this once after its loop.
        if (_isBulkSelectionUpdate) return;
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectedSummary));
        OnPropertyChanged(nameof(ConfirmationTitle));
        RequestTrashCommand.NotifyCanExecuteChanged();
        ConfirmTrashCommand.NotifyCanExecuteChanged();
        SelectAllCommand.NotifyCanExecuteChanged();
        ClearSelectionCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Re-evaluates every command; called whenever State, the account, a category or the end of an
    /// operation may have changed any predicate.
    /// </summary>
    private void RefreshCommands()
    {
        ScanCommand.NotifyCanExecuteChanged();
        CancelOperationCommand.NotifyCanExecuteChanged();
        RequestTrashCommand.NotifyCanExecuteChanged();
        ConfirmTrashCommand.NotifyCanExecuteChanged();
        CancelConfirmationCommand.NotifyCanExecuteChanged();
        SelectAllCommand.NotifyCanExecuteChanged();
        ClearSelectionCommand.NotifyCanExecuteChanged();
        RunAnotherScanCommand.NotifyCanExecuteChanged();
    }
}
