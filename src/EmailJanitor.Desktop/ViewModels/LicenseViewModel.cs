/*
 * Drives the page where a Pro registration key is entered, activated and later deactivated, and
 * turns the cached ProLicenseStatus into display strings. A single LicenseUiState, written only
 * through the State setter, decides which commands may run; that setter re-raises the dependent
 * properties and most command states together. Activation installs the key through
 * IProLicenseService, then re-reads the status and only switches to Active and raises Activated if
 * that status is valid. Deactivation takes two steps: RequestDeactivate must open the confirmation
 * before ConfirmDeactivateCommand can run. The host pushes outside changes in through
 * UpdateContext and PrepareForDisplay, and Dispose cancels the token handed to each license
 * service call.
 */
using System.Globalization;
using System.Text;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;

namespace EmailJanitor.Desktop.ViewModels;

public sealed class LicenseViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Exact count of letters and digits a key must have; NormalizeEntry stops at this length, so a
    /// complete key is one that reaches it.
    /// </summary>
    private const int RegistrationKeyLength = 24;

    private readonly IProLicenseService _licenseService;
    private readonly IInternalDiagnosticLog _diagnosticLog;
    /// <summary>
    /// Its token goes to each license service call; Dispose cancels and disposes it so pending
    /// install, status and remove calls can observe cancellation.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    private string _registrationKey = string.Empty;
    private LicenseUiState _state;
    private string _errorTitle = string.Empty;
    private string _errorMessage = string.Empty;
    private string _deactivationErrorMessage = string.Empty;
    private string _purchaseStatusMessage = string.Empty;
    private bool _isConnected;
    private bool _showDeactivateConfirmation;
    private bool _isDeactivating;
    /// <summary>
    /// Starts as Missing and is replaced by UpdateContext, a confirmed activation or a successful
    /// deactivation.
    /// </summary>
    private ProLicenseStatus _licenseStatus = ProLicenseStatus.Missing;
    private bool _disposed;

    public LicenseViewModel(
        IProLicenseService licenseService,
        IInternalDiagnosticLog diagnosticLog)
    {
        _licenseService = licenseService
            ?? throw new ArgumentNullException(nameof(licenseService));
        _diagnosticLog = diagnosticLog
            ?? throw new ArgumentNullException(nameof(diagnosticLog));

        // Each CanExecute lambda is re-checked only when that command's NotifyCanExecuteChanged is
        // called, which the State, RegistrationKey, IsDeactivating and ShowDeactivateConfirmation
        // setters do.
        BuyProCommand = new RelayCommand(
            OpenProPurchasePage,
            () => !IsActive && !IsActivating);

        ActivateCommand = new AsyncCommand(
            ActivateAsync,
            CanActivate);

        ContinueCommand = new RelayCommand(
            Continue,
            () => IsActive);

        LeaveReviewCommand = new RelayCommand(
            OpenReviewPage,
            () => IsActive);

        // Cancel and Confirm only become available after RequestDeactivate has set
        // ShowDeactivateConfirmation.
        RequestDeactivateCommand = new RelayCommand(
            RequestDeactivate,
            () => IsActive && !IsDeactivating);
        CancelDeactivateCommand = new RelayCommand(
            CancelDeactivate,
            () => ShowDeactivateConfirmation && !IsDeactivating);
        ConfirmDeactivateCommand = new AsyncCommand(
            DeactivateAsync,
            () => ShowDeactivateConfirmation && !IsDeactivating);
    }

    public event Action<ProLicenseStatus>? Activated;
    public event Action? Deactivated;
    public event Action? ContinueRequested;

    #region Commands

    public RelayCommand BuyProCommand { get; }
    public AsyncCommand ActivateCommand { get; }
    public RelayCommand ContinueCommand { get; }
    public RelayCommand LeaveReviewCommand { get; }
    public RelayCommand RequestDeactivateCommand { get; }
    public RelayCommand CancelDeactivateCommand { get; }
    public AsyncCommand ConfirmDeactivateCommand { get; }

    #endregion

    #region Observable state used by the page

    public string RegistrationKey
    {
        get => _registrationKey;
        set
        {
            // The key is stored normalized; if the cleaned input equals the stored key,
            // SetProperty returns false and no notifications follow.
            string normalized = NormalizeEntry(value);

            if (!SetProperty(ref _registrationKey, normalized))
            {
                return;
            }

            // Editing the key after a failed attempt clears the error and returns to Ready so
            // another attempt can start.
            if (State == LicenseUiState.Error)
            {
                ErrorTitle = string.Empty;
                ErrorMessage = string.Empty;
                State = LicenseUiState.Ready;
            }

            // KeyLengthText and IsKeyComplete derive from the key, and CanActivate reads
            // IsKeyComplete, so all three are refreshed here.
            OnPropertyChanged(nameof(KeyLengthText));
            OnPropertyChanged(nameof(IsKeyComplete));
            ActivateCommand.NotifyCanExecuteChanged();
        }
    }

    public LicenseUiState State
    {
        get => _state;
        private set
        {
            if (!SetProperty(ref _state, value))
            {
                return;
            }

            // These properties and commands read State, so they are re-raised together; Cancel and
            // Confirm deactivate do not read State and are notified by their own setters.
            OnPropertyChanged(nameof(IsReady));
            OnPropertyChanged(nameof(IsActivating));
            OnPropertyChanged(nameof(IsActive));
            OnPropertyChanged(nameof(IsError));
            OnPropertyChanged(nameof(ActivationButtonText));
            OnPropertyChanged(nameof(PageTitle));
            OnPropertyChanged(nameof(PageSubtitle));
            BuyProCommand.NotifyCanExecuteChanged();
            ActivateCommand.NotifyCanExecuteChanged();
            ContinueCommand.NotifyCanExecuteChanged();
            LeaveReviewCommand.NotifyCanExecuteChanged();
            RequestDeactivateCommand.NotifyCanExecuteChanged();
        }
    }

    public string ErrorTitle
    {
        get => _errorTitle;
        private set => SetProperty(ref _errorTitle, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    public string DeactivationErrorMessage
    {
        get => _deactivationErrorMessage;
        private set
        {
            if (SetProperty(ref _deactivationErrorMessage, value))
            {
                OnPropertyChanged(nameof(HasDeactivationError));
            }
        }
    }

    public bool ShowDeactivateConfirmation
    {
        get => _showDeactivateConfirmation;
        private set
        {
            if (!SetProperty(ref _showDeactivateConfirmation, value))
            {
                return;
            }

            CancelDeactivateCommand.NotifyCanExecuteChanged();
            ConfirmDeactivateCommand.NotifyCanExecuteChanged();
        }
    }

    public bool IsDeactivating
    {
        get => _isDeactivating;
        private set
        {
            if (!SetProperty(ref _isDeactivating, value))
            {
                return;
            }

            OnPropertyChanged(nameof(DeactivateButtonText));
            RequestDeactivateCommand.NotifyCanExecuteChanged();
            CancelDeactivateCommand.NotifyCanExecuteChanged();
            ConfirmDeactivateCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Error still counts as ready, so anything bound to IsReady treats a failed attempt like the
    /// idle state.
    /// </summary>
    public bool IsReady =>
        State is LicenseUiState.Ready or LicenseUiState.Error;

    public bool IsActivating =>
        State == LicenseUiState.Activating;

    public bool IsActive =>
        State == LicenseUiState.Active;

    public bool IsError =>
        State == LicenseUiState.Error;

    public bool HasDeactivationError =>
        !string.IsNullOrWhiteSpace(DeactivationErrorMessage);

    public string PurchaseButtonText =>
        "Buy Pro — $79 CAD";

    public string PurchaseHelperText =>
        "Opens secure Stripe checkout in your browser.";

    public string PurchaseStatusMessage
    {
        get => _purchaseStatusMessage;
        private set
        {
            if (SetProperty(ref _purchaseStatusMessage, value))
            {
                OnPropertyChanged(nameof(HasPurchaseStatusMessage));
            }
        }
    }

    public bool HasPurchaseStatusMessage =>
        !string.IsNullOrWhiteSpace(PurchaseStatusMessage);

    /// <summary>
    /// True only at exactly 24 characters; NormalizeEntry never lets the key grow past that.
    /// </summary>
    public bool IsKeyComplete =>
        RegistrationKey.Length is RegistrationKeyLength;

    public string KeyLengthText =>
        $"{RegistrationKey.Length} of {RegistrationKeyLength} characters";

    public string ActivationButtonText =>
        IsActivating
            ? "Activating Pro…"
            : "Activate Pro";

    public string DeactivateButtonText =>
        IsDeactivating
            ? "Deactivating…"
            : "Deactivate this PC";

    public string PageTitle =>
        IsActive ? "Pro license" : "Unlock Pro";

    public string PageSubtitle =>
        IsActive
            ? "Review the Pro registration bound to this PC. Pro activation and saved license state remain local to this PC."
            : "Enter the key once to activate Pro locally. No online account or activation server is required.";

    public string ContinueButtonText =>
        _isConnected
            ? "Continue to Organize Mail"
            : "Connect an account";

    public string LicenseStatusText =>
        _licenseStatus.IsValid ? "Pro active" : "Basic";

    /// <summary>
    /// A blank or whitespace masked key shows Unavailable instead of an empty value.
    /// </summary>
    public string MaskedRegistrationKey =>
        string.IsNullOrWhiteSpace(_licenseStatus.MaskedRegistrationKey)
            ? "Unavailable"
            : _licenseStatus.MaskedRegistrationKey;

    public string ActivatedOnText =>
        _licenseStatus.ActivatedOn?.ToString("MMMM d, yyyy", CultureInfo.CurrentCulture)
        ?? "Not available";

    /// <summary>
    /// A missing expiry date is shown as a perpetual license.
    /// </summary>
    public string ExpiryText =>
        _licenseStatus.ExpiresOn?.ToString("MMMM d, yyyy", CultureInfo.CurrentCulture)
        ?? "Perpetual";

    public string MachineBindingText
    {
        get
        {
            if (!_licenseStatus.IsMachineBound || string.IsNullOrWhiteSpace(_licenseStatus.MachineFingerprint))
            {
                return "Not available";
            }

            string fingerprint = _licenseStatus.MachineFingerprint;
            // Only the last 8 characters are shown: a 20-character fingerprint shows characters 13
            // to 20, while one of 8 or fewer is shown whole.
            string suffix = fingerprint.Length > 8
                ? fingerprint[^8..]
                : fingerprint;
            return $"Bound · {suffix}";
        }
    }

    /// <summary>
    /// 0 and 1 get their own wording; any other count is interpolated, so 3 gives "3 local
    /// reactivations remaining".
    /// </summary>
    public string ReactivationAllowanceText =>
        _licenseStatus.ReactivationsRemaining switch
        {
            0 => "No local reactivations remaining",
            1 => "1 local reactivation remaining",
            _ => $"{_licenseStatus.ReactivationsRemaining} local reactivations remaining",
        };

    /// <summary>
    /// Integrity states not listed here fall back to Not checked.
    /// </summary>
    public string IntegrityStatusText =>
        _licenseStatus.IntegrityState switch
        {
            LicenseIntegrityState.Verified => "Critical files verified",
            LicenseIntegrityState.DevelopmentBypass => "Development build",
            LicenseIntegrityState.ManifestMissing => "Manifest missing",
            LicenseIntegrityState.VerificationFailed => "Verification failed",
            _ => "Not checked",
        };

    #endregion

    /// <summary>
    /// A valid status clears the key, messages and any pending deactivation prompt and forces
    /// Active. A failure that has a customer message shows Error. Otherwise an Active page drops
    /// back to Ready, while Error and Activating are left as they are.
    /// </summary>
    public void UpdateContext(bool isConnected, ProLicenseStatus status)
    {
        _isConnected = isConnected;
        _licenseStatus = status;

        // ContinueButtonText is the only property that reads the connection flag, and it is raised
        // only here.
        OnPropertyChanged(nameof(ContinueButtonText));
        NotifyLicenseDetailsChanged();

        if (_licenseStatus.IsValid)
        {
            RegistrationKey = string.Empty;
            PurchaseStatusMessage = string.Empty;
            ErrorTitle = string.Empty;
            ErrorMessage = string.Empty;
            ShowDeactivateConfirmation = false;
            DeactivationErrorMessage = string.Empty;
            State = LicenseUiState.Active;
            return;
        }

        // None and Missing are ordinary non-Pro states, and a failure without a customer message
        // has nothing to show, so both fall through without an error.
        if (_licenseStatus.FailureKind is not ProLicenseFailureKind.None and not ProLicenseFailureKind.Missing
            && !string.IsNullOrWhiteSpace(_licenseStatus.CustomerMessage))
        {
            ErrorTitle = GetFailureTitle(_licenseStatus.FailureKind);
            ErrorMessage = _licenseStatus.CustomerMessage;
            State = LicenseUiState.Error;
            return;
        }

        if (State == LicenseUiState.Active)
        {
            State = LicenseUiState.Ready;
        }
    }

    /// <summary>
    /// Unlike UpdateContext, a valid status does not clear the key or messages here. An activation
    /// in progress is left alone, and an existing Error is kept instead of being reset to Ready.
    /// </summary>
    public void PrepareForDisplay()
    {
        if (_licenseStatus.IsValid)
        {
            State = LicenseUiState.Active;
            return;
        }

        if (State == LicenseUiState.Activating)
        {
            return;
        }

        if (_licenseStatus.FailureKind is not ProLicenseFailureKind.None and not ProLicenseFailureKind.Missing
            && !string.IsNullOrWhiteSpace(_licenseStatus.CustomerMessage))
        {
            ErrorTitle = GetFailureTitle(_licenseStatus.FailureKind);
            ErrorMessage = _licenseStatus.CustomerMessage;
            State = LicenseUiState.Error;
            return;
        }

        if (State != LicenseUiState.Error)
        {
            State = LicenseUiState.Ready;
        }
    }

    /// <summary>
    /// A second call returns at once. An OperationCanceledException caught after this cancellation
    /// is swallowed by ActivateAsync and DeactivateAsync, and the key field is cleared without
    /// raising a change notification.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _lifetime.Cancel();
        _lifetime.Dispose();

        _registrationKey = string.Empty;
    }

    private void OpenReviewPage()
    {
        if (!IsActive)
        {
            return;
        }

        ProductReviewLink.TryOpenInDefaultBrowser();
    }

    private void OpenProPurchasePage()
    {
        // Repeats the command's CanExecute check, so a direct call also does nothing while the
        // page is active or activating.
        if (IsActive || IsActivating)
        {
            return;
        }

        // The boolean result is ignored; whatever message comes back is shown as the purchase
        // status.
        ProductPurchaseLink.TryOpenInDefaultBrowser(out string message);
        PurchaseStatusMessage = message;
    }

    private bool CanActivate()
    {
        // _disposed is checked because the lifetime token is disposed together with the ViewModel.
        return !_disposed && !IsActivating && !IsActive && IsKeyComplete;
    }

    private async Task ActivateAsync()
    {
        // Checked again because the command can run after its CanExecute was last evaluated.
        if (!CanActivate())
        {
            return;
        }

        // Activating is set before any await, so a second ActivateAsync or BuyPro is blocked for
        // the whole request.
        State = LicenseUiState.Activating;
        ErrorTitle = string.Empty;
        ErrorMessage = string.Empty;

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so property changes after each
            // await are raised there.
            await _licenseService
                .InstallAsync(RegistrationKey, _lifetime.Token)
                .ConfigureAwait(true);

            // A completed install is not taken as success on its own. The status is re-read, and
            // an invalid result becomes a ProLicenseActivationException handled by the catch
            // below, with a fallback message when CustomerMessage is null.
            ProLicenseStatus status = await _licenseService
                .GetStatusAsync(_lifetime.Token)
                .ConfigureAwait(true);

            if (!status.IsValid)
            {
                throw new ProLicenseActivationException(
                    status.FailureKind,
                    status.CustomerMessage ?? "The persisted registration did not produce a valid Pro entitlement.");
            }

            // The confirmed status replaces the cached one and the key is discarded before the
            // page turns Active. Activated is raised before the log write is awaited.
            _licenseStatus = status;
            RegistrationKey = string.Empty;
            State = LicenseUiState.Active;
            NotifyLicenseDetailsChanged();
            Activated?.Invoke(status);

            await WriteEventSafelyAsync(
                "ProActivation",
                "Pro was activated from the in-app customer flow.",
                new Dictionary<string, string?>
                {
                    ["edition"] = status.Edition,
                    ["keyFingerprint"] = status.KeyFingerprint,
                    ["activatedOn"] = status.ActivatedOn?.ToString("yyyy-MM-dd"),
                    ["expiresOn"] = status.ExpiresOn?.ToString("yyyy-MM-dd"),
                    ["machineBound"] = status.IsMachineBound.ToString(),
                    ["reactivationsRemaining"] = status.ReactivationsRemaining.ToString()
                }).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // The user left the page. The key is discarded with this ViewModel.
        }
        catch (ArgumentException invalidKeyException)
        {
            // An ArgumentException from either service call is reported as an invalid key, with a
            // fixed message instead of the exception text.
            ErrorTitle = "This key is not valid";
            ErrorMessage = "Check the characters and try again.";
            State = LicenseUiState.Error;

            await WriteExceptionSafelyAsync(
                    "ProActivation",
                    "An invalid registration key was submitted through the in-app customer flow.",
                    invalidKeyException)
                .ConfigureAwait(true);
        }
        catch (ProLicenseActivationException licenseException)
        {
            // Handles both activation exceptions thrown by the service and the one raised above
            // for an invalid re-read status; the failure kind picks the title.
            ErrorTitle = GetFailureTitle(licenseException.FailureKind);
            ErrorMessage = licenseException.CustomerMessage;
            State = LicenseUiState.Error;

            await WriteExceptionSafelyAsync(
                    "ProActivation",
                    "Pro activation was blocked by a licensing security control.",
                    licenseException)
                .ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // Any other exception ends here with a generic message. This includes an
            // OperationCanceledException raised while the lifetime token is not cancelled, because
            // the earlier filter rejects it.
            ErrorTitle = "Pro could not be activated";
            ErrorMessage = "Try again in a moment. Your current product mode has not changed.";
            State = LicenseUiState.Error;

            await WriteExceptionSafelyAsync(
                    "ProActivation",
                    "In-app Pro activation failed.",
                    exception)
                .ConfigureAwait(true);
        }
    }

    private void RequestDeactivate()
    {
        // An earlier deactivation error is cleared each time the prompt is reopened.
        DeactivationErrorMessage = string.Empty;
        ShowDeactivateConfirmation = true;
    }

    private void CancelDeactivate()
    {
        // The prompt cannot be dismissed while a removal is running.
        if (IsDeactivating)
        {
            return;
        }

        ShowDeactivateConfirmation = false;
        DeactivationErrorMessage = string.Empty;
    }

    private async Task DeactivateAsync()
    {
        if (!ShowDeactivateConfirmation || IsDeactivating)
        {
            return;
        }

        // Setting IsDeactivating first disables Request, Cancel and Confirm, so a second click
        // cannot start another removal; the finally block clears it again.
        IsDeactivating = true;
        DeactivationErrorMessage = string.Empty;

        try
        {
            await _licenseService
                .RemoveAsync(_lifetime.Token)
                .ConfigureAwait(true);

            // After removal the cached status becomes Missing and the page returns to Ready,
            // without asking the service for a fresh status.
            _licenseStatus = ProLicenseStatus.Missing;
            ShowDeactivateConfirmation = false;
            State = LicenseUiState.Ready;
            NotifyLicenseDetailsChanged();
            Deactivated?.Invoke();

            await WriteEventSafelyAsync(
                "ProActivation",
                "Pro was deactivated on this PC.",
                new Dictionary<string, string?>
                {
                    ["result"] = "deactivated"
                }).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // User left the page.
        }
        catch (Exception exception)
        {
            // The confirmation stays open and State is unchanged, so once the finally block clears
            // IsDeactivating, Confirm can be tried again.
            DeactivationErrorMessage = "Pro could not be deactivated. Nothing changed; try again or contact support.";

            await WriteExceptionSafelyAsync(
                    "ProActivation",
                    "Local Pro deactivation failed.",
                    exception)
                .ConfigureAwait(true);
        }
        finally
        {
            IsDeactivating = false;
        }
    }

    /// <summary>
    /// Called after each change to _licenseStatus, because these properties read it directly and
    /// have no setters to raise their own notifications.
    /// </summary>
    private void NotifyLicenseDetailsChanged()
    {
        OnPropertyChanged(nameof(LicenseStatusText));
        OnPropertyChanged(nameof(MaskedRegistrationKey));
        OnPropertyChanged(nameof(ActivatedOnText));
        OnPropertyChanged(nameof(ExpiryText));
        OnPropertyChanged(nameof(MachineBindingText));
        OnPropertyChanged(nameof(ReactivationAllowanceText));
        OnPropertyChanged(nameof(IntegrityStatusText));
    }

    private void Continue()
    {
        if (IsActive)
        {
            ContinueRequested?.Invoke();
        }
    }

    /// <summary>
    /// Unlisted kinds, including None and Missing, get the generic title.
    /// </summary>
    private static string GetFailureTitle(ProLicenseFailureKind failureKind)
    {
        return failureKind switch
        {
            ProLicenseFailureKind.Revoked => "This key has been revoked",
            ProLicenseFailureKind.MachineBindingMismatch => "This license is bound elsewhere",
            ProLicenseFailureKind.ActivationDataInvalid => "Activation data needs attention",
            ProLicenseFailureKind.IntegrityCheckFailed => "Application integrity check failed",
            ProLicenseFailureKind.InvalidRegistration => "This key is not valid",
            _ => "Pro is not available"
        };
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased invariantly, and stops at 24 characters. For
    /// example "ab-cd 12\n" becomes "ABCD12", and pasting 30 alphanumeric characters keeps the
    /// first 24; null or empty input returns empty.
    /// </summary>
    private static string NormalizeEntry(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(RegistrationKeyLength);

        foreach (char character in value)
        {
            bool isSeparator =
                character is '-' or ' ' or '\t' or '\r' or '\n';

            if (isSeparator || !char.IsLetterOrDigit(character))
            {
                // Ignore clipboard line breaks and spacing before validation.
                continue;
            }

            builder.Append(char.ToUpperInvariant(character));

            if (builder.Length is RegistrationKeyLength)
            {
                break;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Log writes use CancellationToken.None so they still run after the page's lifetime is
    /// cancelled, and any failure is swallowed so logging never changes the visible outcome.
    /// </summary>
    private async ValueTask WriteEventSafelyAsync(
        string category,
        string message,
        IReadOnlyDictionary<string, string?>? context)
    {
        try
        {
            await _diagnosticLog
                .WriteEventAsync(category, message, context, CancellationToken.None)
                .ConfigureAwait(true);
        }
        catch
        {
            // Logging is non-blocking.
        }
    }

    /// <summary>
    /// The same swallowing wrapper, used for exception entries.
    /// </summary>
    private async ValueTask WriteExceptionSafelyAsync(
        string category,
        string message,
        Exception exception)
    {
        try
        {
            await _diagnosticLog
                .WriteExceptionAsync(category, message, exception, null, CancellationToken.None)
                .ConfigureAwait(true);
        }
        catch
        {
            // Logging is non-blocking.
        }
    }
}
