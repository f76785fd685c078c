/*
 * Runs the main window of a desktop mail tool for IMAP mailboxes. It holds the connect form, the
 * list of saved accounts, navigation between the Connection, Basic Clean, Organization, License
 * and Help sections, the Pro entitlement, and a queue that organizes several selected accounts in
 * turn. Form edits pass through the provider resolver to fill in the server details. ConnectAsync
 * checks the endpoint and provider, connects, saves the credential, refreshes the entitlement and
 * the account list, then activates the child view models. The State value feeds IsBusy and
 * IsConnected, and a single lifetime token cancels all async work. InitializeAsync is called once
 * at start and ShutdownAsync or DisposeAsync at the end.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// Owns the four child view models it receives. It subscribes to their events in the constructor,
/// and DisposeAsync unsubscribes from them and disposes them, so the two lists of subscriptions
/// must stay in step.
/// </summary>
public sealed class ConnectionViewModel : ObservableObject, IAsyncDisposable
{
    private readonly IEmailProviderResolver _providerResolver;
    private readonly IEmailConnection _emailConnection;
    private readonly ICredentialVault _credentialVault;
    private readonly LocalOrganizationAccountSelectionStore _organizationAccountSelectionStore;
    private readonly IEmailOAuthTokenProvider _oauthTokenProvider;
    private readonly ConnectionMessageFactory _messageFactory;
    private readonly IInternalDiagnosticLog _diagnosticLog;
    private readonly IProLicenseService _proLicenseService;
    /// <summary>
    /// Passed to every vault, connection, store and license call. ShutdownAsync cancels it, so
    /// pending work ends with OperationCanceledException, which most callers here swallow or turn
    /// into Ready or Deferred.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// One-slot semaphore that lets only one entitlement refresh run at a time. ConnectAsync,
    /// InitializeAsync and scheduled scans all call RefreshEntitlementAsync and can overlap.
    /// </summary>
    private readonly SemaphoreSlim _entitlementGate = new(1, 1);
    /// <summary>
    /// One-slot semaphore for scheduled scans, taken with a zero timeout. A second scheduled tick
    /// that arrives while a scan runs returns Deferred at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _scheduledScanGate = new(1, 1);
    private string _emailAddress = string.Empty;
    private string _appPassword = string.Empty;
    private string _server = string.Empty;
    /// <summary>
    /// 993 is the standard port for IMAP over TLS and matches the SSL/TLS option selected by
    /// default.
    /// </summary>
    private string _port = "993";
    private EncryptionOption _selectedEncryption;
    private AuthenticationOption _selectedAuthentication;
    private string _providerHint = "Enter your Gmail or Yahoo Mail address.";
    /// <summary>
    /// Shown as the provider hint when the typed address is not on a supported domain, and when the
    /// fixed Microsoft endpoint is applied.
    /// </summary>
    private const string ReleaseSupportLine = "E-Mail Janitor 1.0 supports Gmail and Yahoo Mail with a provider-issued app password.";
    private ConnectionUiState _state;
    private ConnectionMessage _message;
    private bool _isAdvancedOpen;
    /// <summary>
    /// Set as soon as the user changes the server, port or encryption. While it is true, address
    /// changes no longer overwrite those fields with the resolver's profile.
    /// ApplyStoredCredentialToForm, PrepareAddAnotherAccountAsync and account removal clear it.
    /// </summary>
    private bool _endpointEdited;
    /// <summary>
    /// While false, ApplyProviderProfile replaces the authentication choice with the provider's
    /// recommended option. Once the user picks an option, or a stored non-app-password credential
    /// is loaded, that choice is kept.
    /// </summary>
    private bool _authenticationEdited;
    private bool _initialized;
    private NavigationSection _currentSection;
    /// <summary>
    /// Last known license status. It starts as Missing, so the Basic edition applies until a
    /// refresh or activation succeeds.
    /// </summary>
    private ProLicenseStatus _proLicenseStatus = ProLicenseStatus.Missing;
    private bool _isProEnabled;
    /// <summary>
    /// Marks that a status has been applied at least once. Only a refresh that fails before any
    /// status was applied forces Basic; later failures keep the last known status.
    /// </summary>
    private bool _entitlementInitialized;
    private SavedEmailAccountViewModel? _selectedSavedAccount;
    /// <summary>
    /// Ordered addresses for the current multi-account run. _organizationQueuePosition is advanced
    /// before an account is processed, so while that account runs it equals its 1-based number in
    /// the status text.
    /// </summary>
    private readonly List<string> _organizationAccountQueue = [];
    /// <summary>
    /// Addresses that reached Empty or Completed in this cycle, compared without regard to case.
    /// ContinueWithRemainingSelectedAccountsAsync reads it so that accounts already done are not
    /// organized twice. A manual scan that starts while no queue is active clears it.
    /// </summary>
    private readonly HashSet<string> _organizationAccountsCompletedThisCycle = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True while a saved account is being switched to or removed. It is one of the three inputs to
    /// IsBusy.
    /// </summary>
    private bool _accountSwitchInProgress;
    private bool _organizationQueueActive;
    /// <summary>
    /// Re-entry guard, true while the AdvanceOrganizationQueueAsync loop runs. State-change events
    /// raised by the loop's own scans therefore cannot start a second advance or resume the queue.
    /// </summary>
    private bool _organizationQueueTransitioning;
    /// <summary>
    /// True once the current account's scan has started and its outcome is expected later through
    /// Organization.State changes, such as the end of a review or of a move.
    /// </summary>
    private bool _organizationQueueWaitingForOutcome;
    private int _organizationQueuePosition;
    private int _organizationQueueFailedAccountCount;
    /// <summary>
    /// Organization.State as it was when last seen. OnOrganizationPropertyChanged compares it with
    /// the new state to recognise transitions such as Scanning to Ready.
    /// </summary>
    private OrganizationUiState _organizationQueueLastState;
    private string _organizationQueueStatus = string.Empty;

    /// <summary>
    /// Null checks cover the vault selection store, token provider, log, license service and the
    /// four child view models. The other parameters are stored as given. Event subscriptions are
    /// made before the option lists and commands exist.
    /// </summary>
    public ConnectionViewModel(
        IEmailProviderResolver providerResolver,
        IEmailConnection emailConnection,
        ICredentialVault credentialVault,
        LocalOrganizationAccountSelectionStore organizationAccountSelectionStore,
        IEmailOAuthTokenProvider oauthTokenProvider,
        ConnectionMessageFactory messageFactory,
        IInternalDiagnosticLog diagnosticLog,
        IProLicenseService proLicenseService,
        BasicCleanViewModel basicClean,
        OrganizationViewModel organization,
        LicenseViewModel license,
        HelpViewModel help)
    {
        _providerResolver = providerResolver;
        _emailConnection = emailConnection;
        _credentialVault = credentialVault;
        _organizationAccountSelectionStore = organizationAccountSelectionStore
            ?? throw new ArgumentNullException(nameof(organizationAccountSelectionStore));
        _oauthTokenProvider = oauthTokenProvider ?? throw new ArgumentNullException(nameof(oauthTokenProvider));
        _messageFactory = messageFactory;
        _diagnosticLog = diagnosticLog ?? throw new ArgumentNullException(nameof(diagnosticLog));
        _proLicenseService = proLicenseService ?? throw new ArgumentNullException(nameof(proLicenseService));
        BasicClean = basicClean ?? throw new ArgumentNullException(nameof(basicClean));
        Organization = organization ?? throw new ArgumentNullException(nameof(organization));
        License = license ?? throw new ArgumentNullException(nameof(license));
        Help = help ?? throw new ArgumentNullException(nameof(help));
        License.Activated += OnLicenseActivated;
        License.Deactivated += OnLicenseDeactivated;
        License.ContinueRequested += OnLicenseContinueRequested;
        Help.NavigationRequested += OnHelpNavigationRequested;
        Organization.PropertyChanged += OnOrganizationPropertyChanged;
        Organization.FirstRunNoticeDismissed += OnOrganizationFirstRunNoticeDismissed;

        // Index 0 is the default encryption. ApplyProviderEndpointOnly looks options up with First
        // by Value, so every encryption a provider profile returns must appear here, or First
        // throws InvalidOperationException.
        EncryptionOptions =
        [
            new EncryptionOption("SSL/TLS — recommended", ConnectionEncryption.SslTls),
            new EncryptionOption("STARTTLS", ConnectionEncryption.StartTls),
            new EncryptionOption("Automatic", ConnectionEncryption.Automatic)
        ];
        // Every fallback in the class uses index 0, so this app password entry is the default
        // authentication option. It is also the one chosen when a stored method has no matching
        // entry.
        AuthenticationOptions =
        [
            new AuthenticationOption(
                "App password",
                EmailAuthenticationMethod.AppPassword,
                EmailOAuthProvider.None,
                "E-Mail Janitor 1.0 supports Gmail and Yahoo Mail with a provider-issued app password. Your normal mailbox password is not requested.")
        ];
        // Writes the backing fields directly so the setters do not mark the endpoint or
        // authentication as edited during construction.
        _selectedEncryption = EncryptionOptions[0];
        _selectedAuthentication = AuthenticationOptions[0];
        _message = _messageFactory.Ready();
        SavedAccounts = [];

        // The can-execute predicates are only re-read when RefreshCommandState raises
        // NotifyCanExecuteChanged. Any new state a predicate depends on must trigger that call
        // when it changes.
        ConnectCommand = new AsyncCommand(ConnectAsync, CanConnect);
        DisconnectCommand = new AsyncCommand(DisconnectAsync, () => IsConnected && !IsBusy);
        AddAnotherAccountCommand = new AsyncCommand(PrepareAddAnotherAccountAsync, CanManageAccounts);
        UseSelectedAccountCommand = new AsyncCommand(UseSelectedAccountAsync, CanUseSelectedAccount);
        SwitchOrganizationAccountTabCommand = new AsyncCommand<SavedEmailAccountViewModel>(
            SwitchOrganizationAccountTabAsync,
            CanSwitchOrganizationAccountTab);
        RemoveSelectedAccountCommand = new AsyncCommand(RemoveSelectedAccountAsync, CanRemoveSelectedAccount);
        OrganizeSelectedAccountsCommand = new AsyncCommand(OrganizeSelectedAccountsAsync, CanOrganizeSelectedAccounts);
        // The advanced settings can only be toggled while the form is editable, that is, while not
        // busy and not connected.
        ToggleAdvancedCommand = new RelayCommand(ToggleAdvanced, () => !IsBusy && !IsConnected);
        // Connection, Basic Clean, License and Help navigation are blocked while the queue is
        // active, which keeps the user on the Organization page until the run stops. Organization
        // navigation needs a connection and Pro.
        ShowConnectionCommand = new RelayCommand(ShowConnection, () => !IsOrganizationQueueActive);
        ShowBasicCleanCommand = new RelayCommand(ShowBasicClean, () => IsConnected && !IsOrganizationQueueActive);
        ShowOrganizationCommand = new RelayCommand(ShowOrganization, () => IsConnected && IsProEnabled);
        ShowLicenseCommand = new RelayCommand(ShowLicense, () => !IsOrganizationQueueActive);
        ShowHelpCommand = new RelayCommand(ShowHelp, () => !IsOrganizationQueueActive);
        ContinueAfterConnectionCommand = new RelayCommand(ContinueAfterConnection, () => IsConnected);
    }

    public IReadOnlyList<EncryptionOption> EncryptionOptions { get; }
    public IReadOnlyList<AuthenticationOption> AuthenticationOptions { get; }
    public AsyncCommand ConnectCommand { get; }
    public AsyncCommand DisconnectCommand { get; }
    public AsyncCommand AddAnotherAccountCommand { get; }
    public AsyncCommand UseSelectedAccountCommand { get; }
    public AsyncCommand<SavedEmailAccountViewModel> SwitchOrganizationAccountTabCommand { get; }
    public AsyncCommand RemoveSelectedAccountCommand { get; }
    public AsyncCommand OrganizeSelectedAccountsCommand { get; }
    public RelayCommand ToggleAdvancedCommand { get; }
    public RelayCommand ShowConnectionCommand { get; }
    public RelayCommand ShowBasicCleanCommand { get; }
    public RelayCommand ShowOrganizationCommand { get; }
    public RelayCommand ShowLicenseCommand { get; }
    public RelayCommand ShowHelpCommand { get; }
    public RelayCommand ContinueAfterConnectionCommand { get; }
    public BasicCleanViewModel BasicClean { get; }
    public OrganizationViewModel Organization { get; }
    public LicenseViewModel License { get; }
    public HelpViewModel Help { get; }

    public ObservableCollection<SavedEmailAccountViewModel> SavedAccounts { get; }

    /// <summary>
    /// Changing the selection re-evaluates the Use, Remove and Switch commands, which depend on
    /// which account is selected.
    /// </summary>
    public SavedEmailAccountViewModel? SelectedSavedAccount
    {
        get => _selectedSavedAccount;
        set
        {
            if (!SetProperty(ref _selectedSavedAccount, value)) { return; }
            OnPropertyChanged(nameof(HasSelectedSavedAccount));
            RefreshCommandState();
        }
    }

    /// <summary>
    /// The properties derived from SavedAccounts do not raise changes by themselves.
    /// RefreshSavedAccountsAsync and OnSavedAccountPropertyChanged raise them after the collection
    /// or a checkbox changes.
    /// </summary>
    public bool HasSavedAccounts => SavedAccounts.Count > 0;
    public bool HasSelectedSavedAccount => SelectedSavedAccount is not null;
    /// <summary>
    /// For example, three saved credentials give "3 accounts saved on this PC", and none give "No
    /// saved accounts".
    /// </summary>
    public string SavedAccountSummary => SavedAccounts.Count switch
    {
        0 => "No saved accounts",
        1 => "1 account saved on this PC",
        _ => $"{SavedAccounts.Count} accounts saved on this PC"
    };

    /// <summary>
    /// Recounted on every read from the IsSelectedForOrganization flag of each account. With two of
    /// three accounts ticked, the summary reads "2 accounts will be organized".
    /// </summary>
    public int OrganizationSelectedAccountCount => SavedAccounts.Count(account => account.IsSelectedForOrganization);
    public string OrganizationSelectionSummary => OrganizationSelectedAccountCount switch
    {
        0 => "No accounts selected for Organization",
        1 => "1 account will be organized",
        _ => $"{OrganizationSelectedAccountCount} accounts will be organized"
    };

    /// <summary>
    /// The queue flag feeds IsBusy, so the setter also raises IsBusy and re-evaluates the commands,
    /// which locks account management while a run is active.
    /// </summary>
    public bool IsOrganizationQueueActive
    {
        get => _organizationQueueActive;
        private set
        {
            if (!SetProperty(ref _organizationQueueActive, value)) { return; }
            OnPropertyChanged(nameof(IsBusy));
            RefreshCommandState();
        }
    }

    public string OrganizationQueueStatus
    {
        get => _organizationQueueStatus;
        private set => SetProperty(ref _organizationQueueStatus, value);
    }

    /// <summary>
    /// Each edit re-resolves the provider and fills Server, Port and encryption from its profile,
    /// unless the endpoint was edited by hand. Editing also clears an Error state so the button
    /// returns from "Try again", and IsEmailValid is raised because it depends on the text.
    /// </summary>
    public string EmailAddress
    {
        get => _emailAddress;
        set
        {
            if (!SetProperty(ref _emailAddress, value)) { return; }
            if (!_endpointEdited) { ApplyProviderProfile(_providerResolver.Resolve(value)); }
            ResetRecoverableError();
            RefreshCommandState();
            OnPropertyChanged(nameof(IsEmailValid));
        }
    }

    /// <summary>
    /// Only affects whether Connect is enabled and clears an error. The endpoint is left unchanged.
    /// </summary>
    public string AppPassword
    {
        get => _appPassword;
        set
        {
            if (!SetProperty(ref _appPassword, value)) { return; }
            ResetRecoverableError();
            RefreshCommandState();
        }
    }

    /// <summary>
    /// A manual server change marks the endpoint as edited, so typing a different address later
    /// keeps this server instead of the profile's.
    /// </summary>
    public string Server
    {
        get => _server;
        set
        {
            if (!SetProperty(ref _server, value)) { return; }
            _endpointEdited = true;
            ResetRecoverableError();
            RefreshCommandState();
        }
    }

    /// <summary>
    /// Kept as text so the field can hold unfinished input. TryBuildEndpoint parses it and rejects
    /// values outside 1 to 65535.
    /// </summary>
    public string Port
    {
        get => _port;
        set
        {
            if (!SetProperty(ref _port, value)) { return; }
            _endpointEdited = true;
            ResetRecoverableError();
            RefreshCommandState();
        }
    }

    /// <summary>
    /// Like Server and Port, choosing an encryption pins the endpoint against later profile
    /// updates.
    /// </summary>
    public EncryptionOption SelectedEncryption
    {
        get => _selectedEncryption;
        set
        {
            if (!SetProperty(ref _selectedEncryption, value)) { return; }
            _endpointEdited = true;
            ResetRecoverableError();
            RefreshCommandState();
        }
    }

    /// <summary>
    /// Marks authentication as edited, then refills the endpoint unless it was edited by hand: the
    /// fixed Microsoft endpoint for Microsoft OAuth, otherwise the resolved profile for app
    /// passwords. Choosing OAuth clears the app password through its setter, which also runs that
    /// setter's error reset and command refresh.
    /// </summary>
    public AuthenticationOption SelectedAuthentication
    {
        get => _selectedAuthentication;
        set
        {
            if (!SetProperty(ref _selectedAuthentication, value)) { return; }
            _authenticationEdited = true;
            if (UsesOAuth2 && SelectedAuthentication.OAuthProvider == EmailOAuthProvider.Microsoft && !_endpointEdited)
            {
                ApplyMicrosoftEndpoint();
            }
            else if (UsesAppPassword && !_endpointEdited)
            {
                ApplyProviderProfile(_providerResolver.Resolve(EmailAddress));
            }

            if (UsesOAuth2)
            {
                AppPassword = string.Empty;
            }

            ResetRecoverableError();
            OnPropertyChanged(nameof(UsesAppPassword));
            OnPropertyChanged(nameof(UsesOAuth2));
            OnPropertyChanged(nameof(AuthenticationHelpText));
            OnPropertyChanged(nameof(IsOAuthConfigured));
            OnPropertyChanged(nameof(PrimaryActionText));
            RefreshCommandState();
        }
    }

    public bool UsesAppPassword => SelectedAuthentication.Method == EmailAuthenticationMethod.AppPassword;
    public bool UsesOAuth2 => SelectedAuthentication.Method == EmailAuthenticationMethod.OAuth2;
    /// <summary>
    /// True whenever OAuth is not in use, so it only ever reports false for an OAuth option whose
    /// provider the token provider does not report as configured.
    /// </summary>
    public bool IsOAuthConfigured => !UsesOAuth2 || _oauthTokenProvider.IsConfigured(SelectedAuthentication.OAuthProvider);
    public string AuthenticationHelpText => SelectedAuthentication.HelpText;

    public string ProviderHint
    {
        get => _providerHint;
        private set => SetProperty(ref _providerHint, value);
    }

    /// <summary>
    /// Every property derived from State is raised here because none of them raise on their own.
    /// The License view is told the new connection status, and commands are re-evaluated because
    /// most predicates read IsBusy or IsConnected.
    /// </summary>
    public ConnectionUiState State
    {
        get => _state;
        private set
        {
            if (!SetProperty(ref _state, value)) { return; }
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(IsError));
            OnPropertyChanged(nameof(CanEditConnectionDetails));
            OnPropertyChanged(nameof(PrimaryActionText));
            OnPropertyChanged(nameof(PageTitle));
            OnPropertyChanged(nameof(PageSubtitle));
            OnPropertyChanged(nameof(CanNavigateAfterConnection));
            License.UpdateContext(IsConnected, _proLicenseStatus);
            RefreshCommandState();
        }
    }

    public ConnectionMessage Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    /// <summary>
    /// The Is...Page flags are computed from this value, so each one is raised whenever the section
    /// changes.
    /// </summary>
    public NavigationSection CurrentSection
    {
        get => _currentSection;
        private set
        {
            if (!SetProperty(ref _currentSection, value)) { return; }
            OnPropertyChanged(nameof(IsConnectionPage));
            OnPropertyChanged(nameof(IsBasicPage));
            OnPropertyChanged(nameof(IsOrganizationPage));
            OnPropertyChanged(nameof(IsLicensePage));
            OnPropertyChanged(nameof(IsHelpPage));
        }
    }

    public bool IsConnectionPage => CurrentSection == NavigationSection.Connection;
    public bool IsBasicPage => CurrentSection == NavigationSection.BasicClean;
    public bool IsOrganizationPage => CurrentSection == NavigationSection.Organization;
    public bool IsLicensePage => CurrentSection == NavigationSection.License;
    public bool IsHelpPage => CurrentSection == NavigationSection.Help;

    /// <summary>
    /// Callers assign _proLicenseStatus before setting this, so the License.UpdateContext call
    /// below sees the new status. Gaining Pro while connected activates Organization for the
    /// current account. Losing Pro while on the Organization page deactivates it and moves to Basic
    /// Clean, or to Connection when disconnected.
    /// </summary>
    public bool IsProEnabled
    {
        get => _isProEnabled;
        private set
        {
            if (!SetProperty(ref _isProEnabled, value)) { return; }
            Organization.UpdateProStatus(value);
            if (value && IsConnected && _emailConnection.CurrentAccount is { } current)
            {
                Organization.Activate(current, true);
            }
            else if (!value && IsOrganizationPage)
            {
                Organization.Deactivate();
                CurrentSection = IsConnected ? NavigationSection.BasicClean : NavigationSection.Connection;
            }

            OnPropertyChanged(nameof(IsBasicEdition));
            OnPropertyChanged(nameof(ProductName));
            OnPropertyChanged(nameof(EditionLabel));
            OnPropertyChanged(nameof(ConnectedPrimaryActionText));
            OnPropertyChanged(nameof(ProKeyFingerprint));
            OnPropertyChanged(nameof(LicenseNavigationText));
            License.UpdateContext(IsConnected, _proLicenseStatus);
            RefreshCommandState();
        }
    }

    public bool IsBasicEdition => !IsProEnabled;
    public string ProductName => "E-Mail Janitor";
    public string EditionLabel => IsProEnabled ? "PRO" : "BASIC";
    public string ConnectedPrimaryActionText => IsProEnabled
        ? "Continue to Organization"
        : "Continue to Basic Clean";
    /// <summary>
    /// Reads the status field rather than IsProEnabled, so callers raise it themselves when the
    /// status changes but the Pro flag does not.
    /// </summary>
    public string? ProKeyFingerprint => _proLicenseStatus.KeyFingerprint;
    public string LicenseNavigationText => IsProEnabled ? "Pro License" : "Unlock Pro";

    public bool IsAdvancedOpen
    {
        get => _isAdvancedOpen;
        private set
        {
            if (SetProperty(ref _isAdvancedOpen, value)) { OnPropertyChanged(nameof(AdvancedActionText)); }
        }
    }

    /// <summary>
    /// Busy while connecting, during a saved-account switch or removal, or while the multi-account
    /// queue runs. Each of those setters raises IsBusy.
    /// </summary>
    public bool IsBusy => State == ConnectionUiState.Connecting || _accountSwitchInProgress || IsOrganizationQueueActive;
    public bool IsConnected => State == ConnectionUiState.Connected;
    public bool CanNavigateAfterConnection => IsConnected;
    public bool IsError => State == ConnectionUiState.Error;
    public bool CanEditConnectionDetails => !IsBusy && !IsConnected;
    /// <summary>
    /// Delegates the address check to the resolver. The EmailAddress setter raises this after every
    /// edit.
    /// </summary>
    public bool IsEmailValid => _providerResolver.IsValidEmailAddress(EmailAddress);

    public string PageTitle => IsConnected
        ? "Account connected"
        : HasSavedAccounts ? "Manage email accounts" : "Connect your email";

    public string PageSubtitle => IsConnected
        ? "This mailbox is active. You can add, switch, or remove saved Gmail and Yahoo accounts without changing mail on the server."
        : HasSavedAccounts
            ? "Choose a saved mailbox or add another Gmail or Yahoo account. Credentials stay protected by Windows Credential Manager."
            : "E-Mail Janitor 1.0 supports Gmail and Yahoo Mail with a provider-issued app password. Nothing is cleaned or moved during this step.";

    /// <summary>
    /// Ready and any other state not listed fall to "Connect securely".
    /// </summary>
    public string PrimaryActionText => State switch
    {
        ConnectionUiState.Connecting => "Connecting…",
        ConnectionUiState.Connected => "Connection verified",
        ConnectionUiState.Error => "Try again",
        _ => "Connect securely"
    };

    public string AdvancedActionText => IsAdvancedOpen
        ? "Hide advanced Gmail/Yahoo server settings"
        : "Advanced Gmail/Yahoo server settings";

    /// <summary>
    /// Runs only once; later calls return at once. The entitlement is refreshed first so the saved
    /// list and the form appear with the right edition. Then the last-used credential, or else the
    /// first saved one, is loaded into the form without connecting. Failures are logged and not
    /// rethrown.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_initialized) { return; }
        _initialized = true;
        await RefreshEntitlementAsync();

        try
        {
            await RefreshSavedAccountsAsync().ConfigureAwait(true);
            // The vault's last-used entry takes priority. The first entry LoadAllAsync returns is
            // used only when no last-used one exists.
            var stored = await _credentialVault.LoadLastAsync(_lifetime.Token).ConfigureAwait(true)
                ?? await GetFirstSavedCredentialAsync().ConfigureAwait(true);
            if (stored is null) { return; }

            ApplyStoredCredentialToForm(stored);
            // Overrides the selection RefreshSavedAccountsAsync just made, so the list highlights
            // the account now shown in the form.
            SelectedSavedAccount = SavedAccounts.FirstOrDefault(account =>
                account.EmailAddress.Equals(stored.EmailAddress, StringComparison.OrdinalIgnoreCase));
            Message = _messageFactory.Restored(stored.EmailAddress);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync("CredentialVault", "Credential restore failed.", exception);
        }
    }

    /// <summary>
    /// Fetches the license status under _entitlementGate and applies it. If the wait is cancelled
    /// the method returns before the try/finally, so Release is only called when the slot was
    /// actually taken.
    /// </summary>
    public async Task RefreshEntitlementAsync()
    {
        if (_lifetime.IsCancellationRequested) { return; }

        try
        {
            await _entitlementGate.WaitAsync(_lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            var status = await _proLicenseService.GetStatusAsync(_lifetime.Token);
            // Kept so the change check below can compare old and new values.
            var previous = _proLicenseStatus;
            // The field is updated before IsProEnabled so the setter's License.UpdateContext reads
            // the new status.
            _proLicenseStatus = status;
            _entitlementInitialized = true;
            IsProEnabled = status.IsValid;
            // Called again here because the IsProEnabled setter returns early when the flag is
            // unchanged, for example when a valid key is replaced by another valid one. The
            // fingerprint and navigation text would otherwise not refresh.
            License.UpdateContext(IsConnected, status);
            OnPropertyChanged(nameof(ProKeyFingerprint));
            OnPropertyChanged(nameof(LicenseNavigationText));
            // Logs only when validity, failure kind or fingerprint changed, with the fingerprint
            // compared by ordinal. Periodic refreshes with the same result therefore write
            // nothing. Null dates become null values in the log context.
            if (status.IsValid != previous.IsValid
                || status.FailureKind != previous.FailureKind
                || !string.Equals(status.KeyFingerprint, previous.KeyFingerprint, StringComparison.Ordinal))
            {
                await LogEventSafelyAsync("ProductMode", status.IsValid ? "Product mode changed to Pro." : "Product mode changed to Basic.", new Dictionary<string, string?>
                {
                    ["edition"] = status.Edition,
                    ["isValid"] = status.IsValid.ToString(),
                    ["keyFingerprint"] = status.KeyFingerprint,
                    ["activatedOn"] = status.ActivatedOn?.ToString("yyyy-MM-dd"),
                    ["expiresOn"] = status.ExpiresOn?.ToString("yyyy-MM-dd"),
                    ["failureKind"] = status.FailureKind.ToString(),
                    ["machineBound"] = status.IsMachineBound.ToString(),
                    ["integrityState"] = status.IntegrityState.ToString()
                });
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // Before any status has been applied, a failed fetch falls back to Missing and Basic.
            // After that, a failure leaves the last known status in place and is only logged.
            if (!_entitlementInitialized)
            {
                _proLicenseStatus = ProLicenseStatus.Missing;
                IsProEnabled = false;
                _entitlementInitialized = true;
            }

            await LogExceptionSafelyAsync("ProductMode", "Pro entitlement refresh failed.", exception);
        }
        finally
        {
            _entitlementGate.Release();
        }
    }

    /// <summary>
    /// Handles one scheduled tick and returns as soon as one account's claimed scan finishes.
    /// Without Pro it disables the scheduled task for every saved account. It defers while any part
    /// of the UI is busy, in review or showing a dialog. Otherwise it walks the saved credentials,
    /// claims the first account that Organization accepts, and connects to it without interactive
    /// sign-in if needed.
    /// </summary>
    public async Task<ScheduledOrganizationScanResult> RunScheduledOrganizationScanIfDueAsync(
        DateTimeOffset now)
    {
        if (_lifetime.IsCancellationRequested)
        {
            return ScheduledOrganizationScanResult.NotEligible;
        }

        // A zero timeout makes an overlapping tick return Deferred at once. The finally below
        // releases only the slot taken here.
        if (!await _scheduledScanGate.WaitAsync(0, _lifetime.Token).ConfigureAwait(true))
        {
            return ScheduledOrganizationScanResult.Deferred;
        }

        try
        {
            // Refreshed first so an expired or removed license stops unattended scans before any
            // mailbox is touched.
            await RefreshEntitlementAsync().ConfigureAwait(true);
            var credentials = await _credentialVault.LoadAllAsync(_lifetime.Token).ConfigureAwait(true);
            if (!IsProEnabled)
            {
                foreach (var credential in credentials)
                {
                    await Organization.DisableScheduledTaskForAccountAsync(credential.EmailAddress)
                        .ConfigureAwait(true);
                }

                return ScheduledOrganizationScanResult.NotEligible;
            }

            // NotDue rather than NotEligible: Pro is active but no saved account exists to scan.
            if (credentials.Count == 0)
            {
                return ScheduledOrganizationScanResult.NotDue;
            }

            // Any interactive activity defers the scheduled scan so it never disconnects or
            // replaces a mailbox the user is working in.
            if (IsBusy || BasicClean.IsBusy || Organization.IsBusy || Organization.IsReview || Organization.IsAnyDialogOpen)
            {
                return ScheduledOrganizationScanResult.Deferred;
            }

            foreach (var credential in credentials)
            {
                var normalizedEmail = credential.EmailAddress.Trim();
                // Credentials with blank addresses are skipped, and so is any account whose scan
                // claim is refused; the loop then tries the next one.
                if (string.IsNullOrWhiteSpace(normalizedEmail)) { continue; }
                if (!await Organization.TryClaimScheduledScanForAccountAsync(
                        normalizedEmail,
                        now,
                        _lifetime.Token).ConfigureAwait(true))
                {
                    continue;
                }

                var current = _emailConnection.CurrentAccount;
                if (!IsConnected || current is null || !string.Equals(
                        current.EmailAddress,
                        credential.EmailAddress,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Leaves the current mailbox cleanly before connecting to the claimed one.
                    // Both child view models are deactivated and State is reset to Ready so
                    // ConnectAsync starts from a consistent state.
                    if (IsConnected)
                    {
                        await _emailConnection.DisconnectAsync(_lifetime.Token).ConfigureAwait(true);
                        BasicClean.Deactivate();
                        Organization.Deactivate();
                        State = ConnectionUiState.Ready;
                    }

                    ApplyStoredCredentialToForm(credential);
                    // Interactive OAuth is off because nobody may be at the screen. An OAuth
                    // account that needs sign-in then fails and the tick returns Failed.
                    await ConnectAsync(allowInteractiveOAuth: false).ConfigureAwait(true);
                    // Pro is checked again because ConnectAsync refreshes the entitlement, which
                    // may have changed.
                    if (!IsConnected || !IsProEnabled)
                    {
                        return ScheduledOrganizationScanResult.Failed;
                    }
                }

                var active = _emailConnection.CurrentAccount;
                if (active is null)
                {
                    return ScheduledOrganizationScanResult.Failed;
                }

                // Activated with the Pro flag set and shown on the Organization page, so that a
                // result needing review is visible when the user returns.
                Organization.Activate(active, true);
                CurrentSection = NavigationSection.Organization;
                var result = await Organization.RunScheduledClaimedScanAsync().ConfigureAwait(true);
                if (result is ScheduledOrganizationScanResult.ReviewReady or
                    ScheduledOrganizationScanResult.AuthorizedMovesCompleted)
                {
                    CurrentSection = NavigationSection.Organization;
                }

                // Only one account is scanned per call. Any other due accounts are picked up by
                // later ticks.
                return result;
            }

            // Reached when no credential was claimed, meaning no account was due.
            return ScheduledOrganizationScanResult.NotDue;
        }
        catch (OperationCanceledException)
        {
            return ScheduledOrganizationScanResult.Deferred;
        }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync(
                "DailySchedule",
                "The scheduled Pro scan did not complete.",
                exception);
            return ScheduledOrganizationScanResult.Failed;
        }
        finally
        {
            _scheduledScanGate.Release();
        }
    }

    /// <summary>
    /// The token is cancelled first so in-flight calls abort. The disconnect then uses
    /// CancellationToken.None so it is not cancelled by that same token. Failures are logged, not
    /// thrown.
    /// </summary>
    public async Task ShutdownAsync()
    {
        _lifetime.Cancel();
        try { await _emailConnection.DisconnectAsync(CancellationToken.None); }
        catch (Exception exception) { await LogExceptionSafelyAsync("ApplicationShutdown", "Disconnect during shutdown failed.", exception); }
    }

    /// <summary>
    /// Unsubscribes every handler, disposes the child view models, shuts down, and disposes the
    /// connection. The finally then waits on each semaphore with no timeout, so a refresh or scan
    /// still holding it finishes before disposal. The lifetime source is disposed after the gates
    /// because their holders use its token, and the in-memory password is cleared.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            License.Activated -= OnLicenseActivated;
            License.Deactivated -= OnLicenseDeactivated;
            License.ContinueRequested -= OnLicenseContinueRequested;
            Help.NavigationRequested -= OnHelpNavigationRequested;
            Organization.PropertyChanged -= OnOrganizationPropertyChanged;
            Organization.FirstRunNoticeDismissed -= OnOrganizationFirstRunNoticeDismissed;
            foreach (var account in SavedAccounts)
            {
                account.PropertyChanged -= OnSavedAccountPropertyChanged;
            }

            License.Dispose();
            await BasicClean.DisposeAsync();
            await Organization.DisposeAsync();
            await ShutdownAsync();
            await _emailConnection.DisposeAsync();
        }
        catch (Exception exception) { await LogExceptionSafelyAsync("ApplicationShutdown", "Connection disposal failed.", exception); }
        finally
        {
            await _entitlementGate.WaitAsync(CancellationToken.None);
            _entitlementGate.Release();
            _entitlementGate.Dispose();
            await _scheduledScanGate.WaitAsync(CancellationToken.None);
            _scheduledScanGate.Release();
            _scheduledScanGate.Dispose();
            _lifetime.Dispose();
            _appPassword = string.Empty;
        }
    }

    /// <summary>
    /// Enabled only when idle and disconnected, with a valid address, a non-blank password for
    /// app-password sign-in and a buildable endpoint. For example, port "0" or "70000" keeps it
    /// disabled. Whether the provider is supported is checked later by ConnectAsync, which shows
    /// UnsupportedProvider.
    /// </summary>
    private bool CanConnect()
    {
        return !IsBusy && !IsConnected && IsEmailValid && (UsesOAuth2 || !string.IsNullOrWhiteSpace(AppPassword)) && TryBuildEndpoint(out _);
    }

    /// <summary>
    /// The command's entry point. User-started connections may open an interactive OAuth sign-in.
    /// </summary>
    private Task ConnectAsync()
    {
        return ConnectAsync(allowInteractiveOAuth: true);
    }

    /// <summary>
    /// Checks the endpoint, then the supported provider and host, then connects. The credential is
    /// saved only after a successful connection, and if saving fails the session is closed again,
    /// so no connection stays open without a saved credential. The entitlement is refreshed before
    /// State becomes Connected so Organization.Activate receives the current Pro flag.
    /// </summary>
    private async Task ConnectAsync(bool allowInteractiveOAuth)
    {
        if (!TryBuildEndpoint(out var endpoint))
        {
            State = ConnectionUiState.Error;
            Message = _messageFactory.InvalidServerSettings();
            return;
        }

        if (!IsReleaseSupportedConfiguration(endpoint))
        {
            State = ConnectionUiState.Error;
            Message = _messageFactory.UnsupportedProvider();
            return;
        }

        // From here until a result arrives, IsBusy is true and the form and commands are locked.
        State = ConnectionUiState.Connecting;
        Message = _messageFactory.Connecting();
        // The address is trimmed, and the password is sent only for app-password sign-in; OAuth
        // requests carry an empty string.
        var request = new ConnectionRequest(
            EmailAddress.Trim(),
            UsesAppPassword ? AppPassword : string.Empty,
            endpoint,
            SelectedAuthentication.Method,
            SelectedAuthentication.OAuthProvider,
            allowInteractiveOAuth);

        var result = await _emailConnection.ConnectAsync(request, _lifetime.Token);
        if (!result.Succeeded)
        {
            // A cancelled OAuth sign-in is treated as the user changing their mind, so it returns
            // to Ready instead of showing an error.
            if (result.FailureKind == ConnectionFailureKind.OAuthSignInCancelled)
            {
                State = ConnectionUiState.Ready;
                Message = _messageFactory.Ready();
                return;
            }

            State = ConnectionUiState.Error;
            // A missing failure kind is reported as Unexpected so the message factory always gets
            // a value.
            Message = _messageFactory.Failure(result.FailureKind ?? ConnectionFailureKind.Unexpected);
            return;
        }

        try
        {
            await _credentialVault.SaveAsync(new StoredCredential(
                EmailAddress.Trim(),
                UsesAppPassword ? AppPassword : string.Empty,
                SelectedAuthentication.Method,
                SelectedAuthentication.OAuthProvider), _lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            // The disconnect uses CancellationToken.None because the lifetime token may be the one
            // that was just cancelled.
            await _emailConnection.DisconnectAsync(CancellationToken.None);
            State = ConnectionUiState.Ready;
            Message = _messageFactory.Ready();
            return;
        }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync("CredentialVault", "Credential storage failed.", exception);
            await _emailConnection.DisconnectAsync(CancellationToken.None);
            State = ConnectionUiState.Error;
            Message = _messageFactory.CredentialStorageUnavailable();
            return;
        }

        await RefreshEntitlementAsync();
        IsAdvancedOpen = false;
        State = ConnectionUiState.Connected;
        Message = _messageFactory.Connected(EmailAddress.Trim());
        // The just-connected address is passed as the preferred selection so the list highlights
        // it and marks it active.
        await RefreshSavedAccountsAsync(EmailAddress.Trim()).ConfigureAwait(true);
        if (_emailConnection.CurrentAccount is { } current)
        {
            BasicClean.Activate(current);
            Organization.Activate(current, IsProEnabled);
        }
    }

    /// <summary>
    /// Returns the UI to the Connection page in Ready state and clears the active markers. A
    /// cancelled disconnect changes nothing; any other failure is logged and shown as an error.
    /// </summary>
    private async Task DisconnectAsync()
    {
        try
        {
            await _emailConnection.DisconnectAsync(_lifetime.Token);
            BasicClean.Deactivate();
            Organization.Deactivate();
            CurrentSection = NavigationSection.Connection;
            State = ConnectionUiState.Ready;
            Message = _messageFactory.Disconnected();
            UpdateActiveAccountIndicators();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync("ImapDisconnect", "Disconnect failed.", exception);
            State = ConnectionUiState.Error;
            Message = _messageFactory.DisconnectFailed();
        }
    }

    /// <summary>
    /// Shared guard for adding, switching, removing and tab switching. Changing accounts mid-scan,
    /// mid-review or under an open dialog would pull the mailbox out from under the child view
    /// models.
    /// </summary>
    private bool CanManageAccounts()
    {
        return !IsOrganizationQueueActive && !IsBusy && !BasicClean.IsBusy && !Organization.IsBusy && !Organization.IsReview && !Organization.IsAnyDialogOpen;
    }

    /// <summary>
    /// Also disabled when the selected account is already the connected one, because switching to
    /// it would only reconnect the same mailbox. Addresses are compared without regard to case.
    /// </summary>
    private bool CanUseSelectedAccount()
    {
        return CanManageAccounts()
            && SelectedSavedAccount is not null
            && (!IsConnected || _emailConnection.CurrentAccount is null
                || !string.Equals(
                    _emailConnection.CurrentAccount.EmailAddress,
                    SelectedSavedAccount.EmailAddress,
                    StringComparison.OrdinalIgnoreCase));
    }

    private bool CanRemoveSelectedAccount()
    {
        return CanManageAccounts() && SelectedSavedAccount is not null;
    }

    /// <summary>
    /// The account argument is not inspected; only the general management guard applies.
    /// </summary>
    private bool CanSwitchOrganizationAccountTab(SavedEmailAccountViewModel? account)
    {
        return CanManageAccounts();
    }

    /// <summary>
    /// For the account already connected it only navigates. For any other it switches first and
    /// navigates to Organization only if the switch ended connected to that account.
    /// </summary>
    private async Task SwitchOrganizationAccountTabAsync(SavedEmailAccountViewModel? account)
    {
        if (!CanSwitchOrganizationAccountTab(account)) { return; }

        SelectedSavedAccount = account;
        if (account!.IsActive)
        {
            CurrentSection = NavigationSection.Organization;
            Organization.PrepareForDisplay();
            return;
        }

        if (await SwitchToSavedAccountAsync(account).ConfigureAwait(true))
        {
            CurrentSection = NavigationSection.Organization;
            Organization.PrepareForDisplay();
        }
    }

    /// <summary>
    /// Besides the management guard, needs a connection, Pro, an inactive queue and at least one
    /// account ticked for Organization.
    /// </summary>
    private bool CanOrganizeSelectedAccounts()
    {
        return IsConnected
            && IsProEnabled
            && !IsOrganizationQueueActive
            && !IsBusy
            && !BasicClean.IsBusy
            && !Organization.IsBusy
            && !Organization.IsReview
            && !Organization.IsAnyDialogOpen
            && OrganizationSelectedAccountCount > 0;
    }

    /// <summary>
    /// Builds the run from the ticked accounts, connected account first, then the rest
    /// alphabetically ignoring case. For example, with b@, a@ and c@ ticked and c@ connected, the
    /// queue is [c@, a@, b@]. Starting with the current mailbox avoids a reconnect for the first
    /// account.
    /// </summary>
    private async Task OrganizeSelectedAccountsAsync()
    {
        if (!CanOrganizeSelectedAccounts()) { return; }

        _organizationAccountQueue.Clear();
        _organizationAccountsCompletedThisCycle.Clear();
        _organizationAccountQueue.AddRange(SavedAccounts
            .Where(account => account.IsSelectedForOrganization)
            .OrderByDescending(account => account.IsActive)
            .ThenBy(account => account.EmailAddress, StringComparer.OrdinalIgnoreCase)
            .Select(account => account.EmailAddress));
        if (_organizationAccountQueue.Count == 0) { return; }

        _organizationQueuePosition = 0;
        _organizationQueueFailedAccountCount = 0;
        _organizationQueueWaitingForOutcome = false;
        // The baseline state lets OnOrganizationPropertyChanged compare against Organization's
        // state when the run began.
        _organizationQueueLastState = Organization.State;
        IsOrganizationQueueActive = true;
        OrganizationQueueStatus = $"Starting Organization for {_organizationAccountQueue.Count:N0} selected account{(_organizationAccountQueue.Count == 1 ? string.Empty : "s")}.";
        RefreshCommandState();
        await AdvanceOrganizationQueueAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Works through the queue from the current position. Each account is connected and its
    /// interactive scan run. Error or connection failure skips the account, and Empty or Completed
    /// moves on at once. A first-run notice, a review or another unfinished state returns, leaving
    /// _organizationQueueWaitingForOutcome set so OnOrganizationPropertyChanged calls this method
    /// again when the outcome arrives.
    /// </summary>
    private async Task AdvanceOrganizationQueueAsync()
    {
        // Returns when the queue is inactive or a loop is already running. State events raised by
        // this loop's own scans therefore cannot start a second loop.
        if (!IsOrganizationQueueActive || _organizationQueueTransitioning) { return; }
        _organizationQueueTransitioning = true;
        try
        {
            while (IsOrganizationQueueActive && _organizationQueuePosition < _organizationAccountQueue.Count)
            {
                var emailAddress = _organizationAccountQueue[_organizationQueuePosition];
                _organizationQueuePosition++;
                var selected = SavedAccounts.FirstOrDefault(candidate =>
                    string.Equals(candidate.EmailAddress, emailAddress, StringComparison.OrdinalIgnoreCase));
                // An address whose saved account was removed during the run is skipped without
                // being counted as a failure.
                if (selected is null) { continue; }

                OrganizationQueueStatus = $"Account {_organizationQueuePosition:N0} of {_organizationAccountQueue.Count:N0}: preparing {emailAddress}.";
                var prepared = await EnsureOrganizationAccountActiveAsync(selected).ConfigureAwait(true);
                if (!prepared)
                {
                    _organizationQueueFailedAccountCount++;
                    OrganizationQueueStatus = $"Account {_organizationQueuePosition:N0} of {_organizationAccountQueue.Count:N0}: {emailAddress} could not be connected and was skipped. Continuing with the remaining selected accounts.";
                    continue;
                }

                CurrentSection = NavigationSection.Organization;
                Organization.PrepareForDisplay();
                // Set before the scan so that, if the scan ends in review, the later state events
                // are treated as this account's outcome.
                _organizationQueueWaitingForOutcome = true;
                _organizationQueueLastState = Organization.State;
                OrganizationQueueStatus = $"Scanning {emailAddress} — account {_organizationQueuePosition:N0} of {_organizationAccountQueue.Count:N0}.";
                await Organization.RunInteractiveScanAsync().ConfigureAwait(true);
                // Recorded after the scan so the handler's next comparison starts from the state
                // the loop saw.
                _organizationQueueLastState = Organization.State;
                if (Organization.IsFirstRunNoticeOpen)
                {
                    OrganizationQueueStatus = $"Account {_organizationQueuePosition:N0} of {_organizationAccountQueue.Count:N0}: review the one-time safety notice for {emailAddress} to continue.";
                    return;
                }

                if (Organization.IsReview)
                {
                    OrganizationQueueStatus = $"Account {_organizationQueuePosition:N0} of {_organizationAccountQueue.Count:N0}: review {emailAddress}. The next selected account starts after this review is completed or cancelled.";
                    return;
                }

                if (Organization.IsError)
                {
                    _organizationQueueFailedAccountCount++;
                    _organizationQueueWaitingForOutcome = false;
                    OrganizationQueueStatus = $"Account {_organizationQueuePosition:N0} of {_organizationAccountQueue.Count:N0}: {emailAddress} could not be scanned safely and was skipped. Continuing with the remaining selected accounts.";
                    continue;
                }

                if (Organization.IsEmpty || Organization.IsCompleted)
                {
                    _organizationAccountsCompletedThisCycle.Add(emailAddress);
                    _organizationQueueWaitingForOutcome = false;
                    continue;
                }

                // Ready after a scan means it never produced a result, for example because it was
                // cancelled, so the whole run stops. Any other state simply returns and waits for
                // the event handler.
                if (Organization.IsReady)
                {
                    StopOrganizationQueue($"Organization stopped before {emailAddress} could be scanned. Run it again when the account is ready.");
                }
                return;
            }

            // For example, 3 queued accounts with 1 failure report "2 processed, 1 skipped".
            // Math.Max keeps the processed count from going negative.
            var total = _organizationAccountQueue.Count;
            var processed = Math.Max(0, total - _organizationQueueFailedAccountCount);
            IsOrganizationQueueActive = false;
            _organizationQueueWaitingForOutcome = false;
            OrganizationQueueStatus = _organizationQueueFailedAccountCount == 0
                ? $"Organization finished cycling through {total:N0} selected account{(total == 1 ? string.Empty : "s")}."
                : $"Organization finished the selected-account cycle: {processed:N0} processed, {_organizationQueueFailedAccountCount:N0} skipped because they could not connect or scan safely.";
            RefreshCommandState();
        }
        catch (OperationCanceledException)
        {
            StopOrganizationQueue("Organization across selected accounts was cancelled.");
        }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync("MultiAccountOrganization", "Multi-account Organization queue failed.", exception).ConfigureAwait(true);
            StopOrganizationQueue("Organization across selected accounts stopped unexpectedly. No silent moves were performed.");
        }
        finally
        {
            // Cleared in finally so that later Organization state events can resume the queue even
            // after an exception.
            _organizationQueueTransitioning = false;
        }
    }

    /// <summary>
    /// For the account already connected, it only re-activates Organization with Pro and selects it
    /// in the list. Otherwise it performs a full saved-account switch, whose result says whether
    /// the right mailbox ended up connected.
    /// </summary>
    private async Task<bool> EnsureOrganizationAccountActiveAsync(SavedEmailAccountViewModel selected)
    {
        var current = _emailConnection.CurrentAccount;
        if (IsConnected && current is not null && string.Equals(current.EmailAddress, selected.EmailAddress, StringComparison.OrdinalIgnoreCase))
        {
            SelectedSavedAccount = selected;
            Organization.Activate(current, true);
            return true;
        }

        return await SwitchToSavedAccountAsync(selected).ConfigureAwait(true);
    }

    /// <summary>
    /// Reacts only to Organization.State changes. With no queue active, a newly started scan clears
    /// the completed set, and a scan ending Empty or Completed starts
    /// ContinueWithRemainingSelectedAccountsAsync. While the queue waits for an outcome, review
    /// only updates the status. Completion, or leaving review back to Ready, advances the queue. An
    /// error during scanning skips the account, an error in any other state stops the run, and
    /// Ready after Scanning or Moving counts as cancellation.
    /// </summary>
    private void OnOrganizationPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!string.Equals(e.PropertyName, nameof(Organization.State), StringComparison.Ordinal)) { return; }
        var previous = _organizationQueueLastState;
        var current = Organization.State;
        _organizationQueueLastState = current;
        RefreshCommandState();
        if (!IsOrganizationQueueActive && current == OrganizationUiState.Scanning && previous != OrganizationUiState.Scanning)
        {
            _organizationAccountsCompletedThisCycle.Clear();
        }
        if (!IsOrganizationQueueActive && !_organizationQueueTransitioning && (current == OrganizationUiState.Empty || current == OrganizationUiState.Completed)
            && (previous is OrganizationUiState.Scanning or OrganizationUiState.Completed or OrganizationUiState.Moving))
        {
            // Not awaited because event handlers are synchronous. The called method yields first
            // and checks the state again before doing anything.
            _ = ContinueWithRemainingSelectedAccountsAsync();
            return;
        }

        if (!IsOrganizationQueueActive || _organizationQueueTransitioning || !_organizationQueueWaitingForOutcome) { return; }

        if (current == OrganizationUiState.Review)
        {
            var reviewEmail = _emailConnection.CurrentAccount?.EmailAddress ?? "the current account";
            OrganizationQueueStatus = $"Account {_organizationQueuePosition:N0} of {_organizationAccountQueue.Count:N0}: review {reviewEmail}. The next selected account starts after this review is completed or cancelled.";
            return;
        }

        // && binds tighter than ||, so this matches Empty or Completed, or a review that returned
        // to Ready (finished or cancelled without an error).
        if (current is OrganizationUiState.Empty or OrganizationUiState.Completed
            || previous == OrganizationUiState.Review && current == OrganizationUiState.Ready)
        {
            if (current is OrganizationUiState.Empty or OrganizationUiState.Completed)
            {
                var completedAccount = _emailConnection.CurrentAccount;
                if (completedAccount is not null)
                {
                    _organizationAccountsCompletedThisCycle.Add(completedAccount.EmailAddress);
                }
            }

            _organizationQueueWaitingForOutcome = false;
            _ = AdvanceOrganizationQueueAsync();
            return;
        }

        if (current == OrganizationUiState.Error)
        {
            var failedEmail = _emailConnection.CurrentAccount?.EmailAddress ?? "the current account";
            // An error right after scanning skips only this account. An error in any other state,
            // such as during a reviewed move, stops the whole run.
            if (previous == OrganizationUiState.Scanning)
            {
                _organizationQueueFailedAccountCount++;
                _organizationQueueWaitingForOutcome = false;
                OrganizationQueueStatus = $"{failedEmail} could not be scanned safely and was skipped. Continuing with the remaining selected accounts.";
                _ = AdvanceOrganizationQueueAsync();
            }
            else
            {
                StopOrganizationQueue($"Organization stopped on {failedEmail} because the reviewed move could not finish safely.");
            }
            return;
        }

        // The "or" pattern binds to "is", so this reads: current is Ready and previous was
        // Scanning or Moving.
        if (current == OrganizationUiState.Ready && previous is OrganizationUiState.Scanning or OrganizationUiState.Moving)
        {
            StopOrganizationQueue("Organization across selected accounts was cancelled.");
        }
    }

    /// <summary>
    /// Started after a manual scan of one ticked account finishes. It marks that account done and
    /// queues the other ticked accounts not yet done this cycle, alphabetically. For example, with
    /// a@, b@ and c@ ticked and b@ finished by hand, the new queue is [a@, c@]. Task.Yield lets the
    /// current PropertyChanged dispatch finish before the busy checks run.
    /// </summary>
    private async Task ContinueWithRemainingSelectedAccountsAsync()
    {
        await Task.Yield();
        if (IsOrganizationQueueActive || _organizationQueueTransitioning || Organization.IsBusy || Organization.IsReview || Organization.IsAnyDialogOpen) { return; }

        var currentEmail = _emailConnection.CurrentAccount?.EmailAddress;
        if (string.IsNullOrWhiteSpace(currentEmail)) { return; }

        var current = SavedAccounts.FirstOrDefault(account =>
            string.Equals(account.EmailAddress, currentEmail, StringComparison.OrdinalIgnoreCase));
        // Only continues when the mailbox just finished is itself ticked for Organization; scans
        // of accounts outside the selection do not start a run.
        if (current is null || !current.IsSelectedForOrganization) { return; }
        _organizationAccountsCompletedThisCycle.Add(currentEmail);
        var remaining = SavedAccounts
            .Where(account =>
                account.IsSelectedForOrganization
                && !_organizationAccountsCompletedThisCycle.Contains(account.EmailAddress))
            .OrderBy(account => account.EmailAddress, StringComparer.OrdinalIgnoreCase)
            .Select(account => account.EmailAddress)
            .ToArray();
        if (remaining.Length == 0) { return; }

        _organizationAccountQueue.Clear();
        _organizationAccountQueue.AddRange(remaining);
        _organizationQueuePosition = 0;
        _organizationQueueFailedAccountCount = 0;
        _organizationQueueWaitingForOutcome = false;
        _organizationQueueLastState = Organization.State;
        IsOrganizationQueueActive = true;
        OrganizationQueueStatus = $"{currentEmail} is complete. Continuing automatically with {remaining.Length:N0} remaining selected account{(remaining.Length == 1 ? string.Empty : "s")}.";
        RefreshCommandState();
        await AdvanceOrganizationQueueAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Dismissing the one-time notice while the queue waits on an account pauses the run instead of
    /// moving on without the user's consent.
    /// </summary>
    private void OnOrganizationFirstRunNoticeDismissed(object? sender, EventArgs e)
    {
        if (IsOrganizationQueueActive && _organizationQueueWaitingForOutcome)
        {
            StopOrganizationQueue("Organization across selected accounts was paused because the one-time safety notice was dismissed.");
        }
    }

    /// <summary>
    /// Leaves the queue list and position as they are. Each new run clears and rebuilds them before
    /// use.
    /// </summary>
    private void StopOrganizationQueue(string status)
    {
        _organizationQueueWaitingForOutcome = false;
        IsOrganizationQueueActive = false;
        OrganizationQueueStatus = status;
        RefreshCommandState();
    }

    /// <summary>
    /// Disconnects if needed, then resets every form field through its backing field. This bypasses
    /// the setters, so no resolver lookup, edited flag or error reset fires while the form is half
    /// cleared. All change notifications are raised together at the end. Saved accounts stay in the
    /// list; only the selection is cleared.
    /// </summary>
    private async Task PrepareAddAnotherAccountAsync()
    {
        if (!CanManageAccounts()) { return; }

        if (IsConnected)
        {
            await _emailConnection.DisconnectAsync(_lifetime.Token).ConfigureAwait(true);
            BasicClean.Deactivate();
            Organization.Deactivate();
            UpdateActiveAccountIndicators();
        }

        _endpointEdited = false;
        _authenticationEdited = false;
        _selectedAuthentication = AuthenticationOptions[0];
        _selectedEncryption = EncryptionOptions[0];
        _emailAddress = string.Empty;
        _appPassword = string.Empty;
        _server = string.Empty;
        _port = "993";
        ProviderHint = "Enter your Gmail or Yahoo Mail address.";
        SelectedSavedAccount = null;
        IsAdvancedOpen = false;
        State = ConnectionUiState.Ready;
        Message = _messageFactory.Ready();
        CurrentSection = NavigationSection.Connection;

        OnPropertyChanged(nameof(EmailAddress));
        OnPropertyChanged(nameof(AppPassword));
        OnPropertyChanged(nameof(Server));
        OnPropertyChanged(nameof(Port));
        OnPropertyChanged(nameof(SelectedAuthentication));
        OnPropertyChanged(nameof(SelectedEncryption));
        OnPropertyChanged(nameof(UsesAppPassword));
        OnPropertyChanged(nameof(AuthenticationHelpText));
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(PageSubtitle));
        RefreshCommandState();
    }

    /// <summary>
    /// The selection is read once and the management guard checked again, because the command can
    /// be run after its can-execute state was last read.
    /// </summary>
    private async Task UseSelectedAccountAsync()
    {
        var selected = SelectedSavedAccount;
        if (selected is null || !CanManageAccounts()) { return; }

        await SwitchToSavedAccountAsync(selected).ConfigureAwait(true);
    }

    /// <summary>
    /// Marks a switch in progress, loads the stored credential, disconnects the current mailbox,
    /// fills the form and connects without interactive sign-in. Returns true only if it ends
    /// connected to the requested address. A missing credential refreshes the list to drop the
    /// stale entry and shows a storage error. The finally clears the busy flag even when an
    /// exception escapes to the caller.
    /// </summary>
    private async Task<bool> SwitchToSavedAccountAsync(SavedEmailAccountViewModel selected)
    {
        _accountSwitchInProgress = true;
        OnPropertyChanged(nameof(IsBusy));
        RefreshCommandState();
        try
        {
            var stored = await _credentialVault.LoadAsync(selected.EmailAddress, _lifetime.Token).ConfigureAwait(true);
            if (stored is null)
            {
                await RefreshSavedAccountsAsync().ConfigureAwait(true);
                State = ConnectionUiState.Error;
                Message = _messageFactory.CredentialStorageUnavailable();
                return false;
            }

            if (IsConnected)
            {
                await _emailConnection.DisconnectAsync(_lifetime.Token).ConfigureAwait(true);
                BasicClean.Deactivate();
                Organization.Deactivate();
                State = ConnectionUiState.Ready;
            }

            ApplyStoredCredentialToForm(stored);
            // ConnectAsync does not consult CanConnect, so it runs even though IsBusy is true
            // here. On failure it leaves the Error state and message for the user.
            await ConnectAsync(allowInteractiveOAuth: false).ConfigureAwait(true);
            return IsConnected && _emailConnection.CurrentAccount is { } current
                   && string.Equals(current.EmailAddress, selected.EmailAddress, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            _accountSwitchInProgress = false;
            OnPropertyChanged(nameof(IsBusy));
            RefreshCommandState();
        }
    }

    /// <summary>
    /// Disconnects first if the removed account is the connected one. It then deletes the
    /// credential and the Organization selection and rebuilds the list. If the form was showing the
    /// removed address, it loads the last-used or first remaining credential into the form, or
    /// clears the form when none is left.
    /// </summary>
    private async Task RemoveSelectedAccountAsync()
    {
        var selected = SelectedSavedAccount;
        if (selected is null || !CanManageAccounts()) { return; }

        _accountSwitchInProgress = true;
        OnPropertyChanged(nameof(IsBusy));
        RefreshCommandState();
        try
        {
            if (_emailConnection.CurrentAccount is { } current
                && string.Equals(current.EmailAddress, selected.EmailAddress, StringComparison.OrdinalIgnoreCase))
            {
                await _emailConnection.DisconnectAsync(_lifetime.Token).ConfigureAwait(true);
                BasicClean.Deactivate();
                Organization.Deactivate();
                State = ConnectionUiState.Ready;
                Message = _messageFactory.Disconnected();
                CurrentSection = NavigationSection.Connection;
            }

            await _credentialVault.DeleteAsync(selected.EmailAddress, _lifetime.Token).ConfigureAwait(true);
            await _organizationAccountSelectionStore.RemoveAsync(
                selected.EmailAddress,
                _lifetime.Token).ConfigureAwait(true);
            await RefreshSavedAccountsAsync().ConfigureAwait(true);

            if (string.Equals(EmailAddress, selected.EmailAddress, StringComparison.OrdinalIgnoreCase))
            {
                var replacement = await _credentialVault.LoadLastAsync(_lifetime.Token).ConfigureAwait(true)
                    ?? await GetFirstSavedCredentialAsync().ConfigureAwait(true);
                if (replacement is null)
                {
                    // Backing fields are cleared directly, then the empty-address profile resets
                    // the endpoint and brings back the "Enter your Gmail or Yahoo Mail address."
                    // hint, since EmailAddress is now blank.
                    _emailAddress = string.Empty;
                    _appPassword = string.Empty;
                    _endpointEdited = false;
                    _authenticationEdited = false;
                    ApplyProviderProfile(_providerResolver.Resolve(string.Empty));
                    OnPropertyChanged(nameof(EmailAddress));
                    OnPropertyChanged(nameof(AppPassword));
                    Message = _messageFactory.Ready();
                    return;
                }

                ApplyStoredCredentialToForm(replacement);
                SelectedSavedAccount = SavedAccounts.FirstOrDefault(account =>
                    string.Equals(account.EmailAddress, replacement.EmailAddress, StringComparison.OrdinalIgnoreCase));
                Message = _messageFactory.Restored(replacement.EmailAddress);
            }
        }
        finally
        {
            _accountSwitchInProgress = false;
            OnPropertyChanged(nameof(IsBusy));
            RefreshCommandState();
        }
    }

    /// <summary>
    /// Returns the first entry in the vault's own order, or null when nothing is saved.
    /// </summary>
    private async Task<StoredCredential?> GetFirstSavedCredentialAsync()
    {
        var credentials = await _credentialVault.LoadAllAsync(_lifetime.Token).ConfigureAwait(true);
        return credentials.FirstOrDefault();
    }

    /// <summary>
    /// Rebuilds the list from the vault, unsubscribing the old items first so discarded objects do
    /// not keep calling back. The active flag comes from the current connection, and the
    /// Organization tick is read from the selection store, one await per account. The selection
    /// prefers the given address, then the previous selection, then the active account, then the
    /// first entry; it is null when the list is empty.
    /// </summary>
    private async Task RefreshSavedAccountsAsync(string? preferredEmail = null)
    {
        var credentials = await _credentialVault.LoadAllAsync(_lifetime.Token).ConfigureAwait(true);
        var activeEmail = _emailConnection.CurrentAccount?.EmailAddress;
        var selectedEmail = preferredEmail ?? SelectedSavedAccount?.EmailAddress;

        foreach (var account in SavedAccounts)
        {
            account.PropertyChanged -= OnSavedAccountPropertyChanged;
        }

        SavedAccounts.Clear();
        foreach (var stored in credentials)
        {
            var provider = _providerResolver.Resolve(stored.EmailAddress);
            var includesInOrganization = await _organizationAccountSelectionStore.IsIncludedAsync(
                stored.EmailAddress,
                _lifetime.Token).ConfigureAwait(true);
            var account = new SavedEmailAccountViewModel(
                stored.EmailAddress,
                provider.DisplayName,
                !string.IsNullOrWhiteSpace(activeEmail)
                    && string.Equals(activeEmail, stored.EmailAddress, StringComparison.OrdinalIgnoreCase),
                includesInOrganization);
            account.PropertyChanged += OnSavedAccountPropertyChanged;
            SavedAccounts.Add(account);
        }

        SelectedSavedAccount = SavedAccounts.FirstOrDefault(account =>
                !string.IsNullOrWhiteSpace(selectedEmail)
                && string.Equals(account.EmailAddress, selectedEmail, StringComparison.OrdinalIgnoreCase))
            ?? SavedAccounts.FirstOrDefault(account => account.IsActive)
            ?? SavedAccounts.FirstOrDefault();

        OnPropertyChanged(nameof(HasSavedAccounts));
        OnPropertyChanged(nameof(SavedAccountSummary));
        OnPropertyChanged(nameof(OrganizationSelectedAccountCount));
        OnPropertyChanged(nameof(OrganizationSelectionSummary));
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(PageSubtitle));
        RefreshCommandState();
    }

    /// <summary>
    /// Only the Organization tickbox matters here. The count, summary and Organize command are
    /// updated at once, and the choice is saved in the background with failures logged.
    /// </summary>
    private void OnSavedAccountPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not SavedEmailAccountViewModel account
            || !string.Equals(
                e.PropertyName,
                nameof(SavedEmailAccountViewModel.IsSelectedForOrganization),
                StringComparison.Ordinal))
        {
            return;
        }

        OnPropertyChanged(nameof(OrganizationSelectedAccountCount));
        OnPropertyChanged(nameof(OrganizationSelectionSummary));
        OrganizeSelectedAccountsCommand.NotifyCanExecuteChanged();
        _ = PersistOrganizationAccountSelectionAsync(account);
    }

    private async Task PersistOrganizationAccountSelectionAsync(SavedEmailAccountViewModel account)
    {
        try
        {
            await _organizationAccountSelectionStore.SetIncludedAsync(
                account.EmailAddress,
                account.IsSelectedForOrganization,
                _lifetime.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await LogExceptionSafelyAsync(
                "OrganizationAccountSelection",
                "The Organization account selection could not be saved.",
                exception).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// With no current account every marker is cleared, so after a disconnect no entry shows as
    /// active.
    /// </summary>
    private void UpdateActiveAccountIndicators()
    {
        var activeEmail = _emailConnection.CurrentAccount?.EmailAddress;
        foreach (var account in SavedAccounts)
        {
            account.IsActive = !string.IsNullOrWhiteSpace(activeEmail)
                && string.Equals(activeEmail, account.EmailAddress, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// _endpointEdited is cleared first so the EmailAddress setter applies the provider profile.
    /// The final ApplyProviderProfile is still needed because that setter returns early when the
    /// address is unchanged, and it sets the endpoint and hint from the resolved profile. The app
    /// password is loaded only for credentials that use one.
    /// </summary>
    private void ApplyStoredCredentialToForm(StoredCredential stored)
    {
        _endpointEdited = false;
        EmailAddress = stored.EmailAddress;
        ApplyStoredAuthentication(stored);
        AppPassword = stored.AuthenticationMethod == EmailAuthenticationMethod.AppPassword
            ? stored.AppPassword
            : string.Empty;
        ApplyProviderProfile(_providerResolver.Resolve(stored.EmailAddress));
    }

    /// <summary>
    /// Logging must never break the UI flow, so every logging failure is swallowed.
    /// CancellationToken.None lets entries still be written during shutdown.
    /// </summary>
    private async ValueTask LogEventSafelyAsync(string category, string message, IReadOnlyDictionary<string, string?>? context)
    {
        try { await _diagnosticLog.WriteEventAsync(category, message, context, CancellationToken.None); }
        catch { }
    }

    private async ValueTask LogExceptionSafelyAsync(string category, string message, Exception exception)
    {
        try { await _diagnosticLog.WriteExceptionAsync(category, message, exception, context: null, CancellationToken.None); }
        catch { }
    }

    /// <summary>
    /// Pro users go to Organization and Basic users to Basic Clean, matching
    /// ConnectedPrimaryActionText.
    /// </summary>
    private void ContinueAfterConnection()
    {
        if (IsProEnabled)
        {
            ShowOrganization();
            return;
        }

        ShowBasicClean();
    }

    /// <summary>
    /// If the UI still says Connected but the connection reports it is closed, and Organization is
    /// not busy, the UI is reset to the disconnected state before the Connection page is shown.
    /// </summary>
    private void ShowConnection()
    {
        if (State == ConnectionUiState.Connected && !_emailConnection.IsConnected && !Organization.IsBusy)
        {
            BasicClean.Deactivate();
            Organization.Deactivate();
            State = ConnectionUiState.Ready;
            Message = _messageFactory.Disconnected();
            UpdateActiveAccountIndicators();
        }

        CurrentSection = NavigationSection.Connection;
    }

    /// <summary>
    /// Re-activates Basic Clean for the current account on every visit and does nothing when there
    /// is no connected account.
    /// </summary>
    private void ShowBasicClean()
    {
        if (!IsConnected || _emailConnection.CurrentAccount is not { } account) { return; }
        BasicClean.Activate(account);
        CurrentSection = NavigationSection.BasicClean;
    }

    /// <summary>
    /// Requires a connection, Pro and a current account; otherwise the section does not change.
    /// </summary>
    private void ShowOrganization()
    {
        if (!IsConnected || !IsProEnabled || _emailConnection.CurrentAccount is not { } account) { return; }
        Organization.Activate(account, true);
        Organization.PrepareForDisplay();
        CurrentSection = NavigationSection.Organization;
    }

    private void ShowLicense()
    {
        License.UpdateContext(IsConnected, _proLicenseStatus);
        License.PrepareForDisplay();
        CurrentSection = NavigationSection.License;
    }

    private void ShowHelp()
    {
        Help.PrepareForDisplay(SupportPage.AppPasswordHelp);
        CurrentSection = NavigationSection.Help;
    }

    private void OnHelpNavigationRequested(object? sender, EventArgs e)
    {
        CurrentSection = NavigationSection.Help;
    }

    /// <summary>
    /// Same order as RefreshEntitlementAsync: the status field first, so the IsProEnabled setter
    /// passes the new status to the License view.
    /// </summary>
    private void OnLicenseActivated(ProLicenseStatus status)
    {
        _proLicenseStatus = status;
        _entitlementInitialized = true;
        IsProEnabled = status.IsValid;
        License.UpdateContext(IsConnected, status);
    }

    /// <summary>
    /// The fingerprint and navigation text are raised explicitly because IsProEnabled may already
    /// be false, in which case its setter raises nothing.
    /// </summary>
    private void OnLicenseDeactivated()
    {
        _proLicenseStatus = ProLicenseStatus.Missing;
        _entitlementInitialized = true;
        IsProEnabled = false;
        License.UpdateContext(IsConnected, _proLicenseStatus);
        OnPropertyChanged(nameof(ProKeyFingerprint));
        OnPropertyChanged(nameof(LicenseNavigationText));
    }

    /// <summary>
    /// Goes to Organization only when connected with Pro. Otherwise it shows the Connection page,
    /// which also resets a connection that has silently dropped.
    /// </summary>
    private void OnLicenseContinueRequested()
    {
        if (IsConnected && IsProEnabled)
        {
            ShowOrganization();
            return;
        }

        ShowConnection();
    }

    private void ToggleAdvanced()
    {
        IsAdvancedOpen = !IsAdvancedOpen;
    }

    /// <summary>
    /// Always overwrites the endpoint with the profile's values. The hint has three cases: blank
    /// address, supported domain, or any other domain. Unless the user chose an authentication
    /// option, the profile's recommended option is applied, falling back to index 0. The backing
    /// field is written directly so the setter does not mark authentication as edited.
    /// </summary>
    private void ApplyProviderProfile(ProviderProfile profile)
    {
        ApplyProviderEndpointOnly(profile);

        if (string.IsNullOrWhiteSpace(EmailAddress))
        {
            ProviderHint = "Enter your Gmail or Yahoo Mail address.";
        }
        else if (IsReleaseSupportedEmail(EmailAddress))
        {
            ProviderHint = $"{profile.DisplayName} detected. Use a provider-issued app password.";
        }
        else
        {
            ProviderHint = ReleaseSupportLine;
        }

        if (!_authenticationEdited)
        {
            _selectedAuthentication = AuthenticationOptions.FirstOrDefault(option =>
                    option.Method == profile.RecommendedAuthenticationMethod
                    && option.OAuthProvider == profile.RecommendedOAuthProvider)
                ?? AuthenticationOptions[0];
            OnPropertyChanged(nameof(SelectedAuthentication));
            OnPropertyChanged(nameof(UsesAppPassword));
            OnPropertyChanged(nameof(UsesOAuth2));
            OnPropertyChanged(nameof(AuthenticationHelpText));
            OnPropertyChanged(nameof(IsOAuthConfigured));
            OnPropertyChanged(nameof(PrimaryActionText));
        }
    }

    /// <summary>
    /// First throws InvalidOperationException if the profile's encryption is not in
    /// EncryptionOptions. The port is formatted with the invariant culture so the text matches what
    /// TryBuildEndpoint parses.
    /// </summary>
    private void ApplyProviderEndpointOnly(ProviderProfile profile)
    {
        _server = profile.Endpoint.Host;
        _port = profile.Endpoint.Port.ToString(CultureInfo.InvariantCulture);
        _selectedEncryption = EncryptionOptions.First(option => option.Value == profile.Endpoint.Encryption);
        OnPropertyChanged(nameof(Server));
        OnPropertyChanged(nameof(Port));
        OnPropertyChanged(nameof(SelectedEncryption));
    }

    /// <summary>
    /// Fixed IMAP endpoint for Microsoft OAuth sign-in, using port 993 with SSL/TLS. Fields are
    /// written directly so _endpointEdited stays false.
    /// </summary>
    private void ApplyMicrosoftEndpoint()
    {
        _server = "outlook.office365.com";
        _port = "993";
        _selectedEncryption = EncryptionOptions.First(option => option.Value == ConnectionEncryption.SslTls);
        ProviderHint = ReleaseSupportLine;
        OnPropertyChanged(nameof(Server));
        OnPropertyChanged(nameof(Port));
        OnPropertyChanged(nameof(SelectedEncryption));
    }

    /// <summary>
    /// Picks the option matching the stored method and OAuth provider, or index 0. Anything other
    /// than a plain app password counts as an explicit choice, so later profile updates keep it.
    /// Microsoft OAuth also applies its fixed endpoint unless the endpoint was edited.
    /// </summary>
    private void ApplyStoredAuthentication(StoredCredential stored)
    {
        var option = AuthenticationOptions.FirstOrDefault(candidate =>
                         candidate.Method == stored.AuthenticationMethod
                         && candidate.OAuthProvider == stored.OAuthProvider)
                     ?? AuthenticationOptions[0];
        _authenticationEdited = stored.AuthenticationMethod != EmailAuthenticationMethod.AppPassword
                                || stored.OAuthProvider != EmailOAuthProvider.None;
        _selectedAuthentication = option;
        if (option.Method == EmailAuthenticationMethod.OAuth2 && option.OAuthProvider == EmailOAuthProvider.Microsoft && !_endpointEdited)
        {
            ApplyMicrosoftEndpoint();
        }

        OnPropertyChanged(nameof(SelectedAuthentication));
        OnPropertyChanged(nameof(UsesAppPassword));
        OnPropertyChanged(nameof(UsesOAuth2));
        OnPropertyChanged(nameof(AuthenticationHelpText));
        OnPropertyChanged(nameof(IsOAuthConfigured));
        OnPropertyChanged(nameof(PrimaryActionText));
        RefreshCommandState();
    }

    private static bool IsReleaseSupportedEmail(string emailAddress)
    {
        return GetReleaseProviderKey(emailAddress) is not null;
    }

    private static string? GetReleaseProviderKey(string emailAddress)
    {
        if (string.IsNullOrWhiteSpace(emailAddress)) { return null; }

        var trimmed = emailAddress.Trim();
        var at = trimmed.LastIndexOf('@');
        if (at <= 0 || at == trimmed.Length - 1) { return null; }

        var domain = trimmed[(at + 1)..].Trim().TrimEnd('.').ToLowerInvariant();
        return domain switch
        {
            "gmail.com" or "googlemail.com" => "gmail",
            "yahoo.com" or "yahoo.ca" or "ymail.com" or "rocketmail.com" => "yahoo",
            _ => null
        };
    }

    /// <summary>
    /// The host must be exactly the provider's IMAP host, ignoring case and a trailing dot. For
    /// example, a Gmail address with host imap.mail.yahoo.com fails. Port and encryption are not
    /// checked here.
    /// </summary>
    private bool IsReleaseSupportedConfiguration(ImapEndpoint endpoint)
    {
        var provider = GetReleaseProviderKey(EmailAddress);
        var host = endpoint.Host.Trim().TrimEnd('.');

        return provider switch
        {
            "gmail" => host.Equals("imap.gmail.com", StringComparison.OrdinalIgnoreCase),
            "yahoo" => host.Equals("imap.mail.yahoo.com", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>
    /// The out value is always assigned, even on failure. A blank server, a port that does not
    /// parse, or a port outside 1 to 65535 fails early. ImapEndpoint.IsValid has the final say for
    /// the rest.
    /// </summary>
    private bool TryBuildEndpoint(out ImapEndpoint endpoint)
    {
        endpoint = new ImapEndpoint(string.Empty, 0, SelectedEncryption.Value);
        if (string.IsNullOrWhiteSpace(Server) || !int.TryParse(Port, out var parsedPort) || parsedPort is <= 0 or > 65535)
        {
            return false;
        }

        endpoint = new ImapEndpoint(Server.Trim(), parsedPort, SelectedEncryption.Value);
        return endpoint.IsValid;
    }

    /// <summary>
    /// Only an Error state is cleared, so editing the form never changes Connecting or Connected.
    /// </summary>
    private void ResetRecoverableError()
    {
        if (State != ConnectionUiState.Error) { return; }
        State = ConnectionUiState.Ready;
        Message = _messageFactory.Ready();
    }

    /// <summary>
    /// Re-evaluates every command and the two button texts. It is called after any change that a
    /// can-execute predicate or a button label might depend on.
    /// </summary>
    private void RefreshCommandState()
    {
        ConnectCommand.NotifyCanExecuteChanged();
        DisconnectCommand.NotifyCanExecuteChanged();
        AddAnotherAccountCommand.NotifyCanExecuteChanged();
        UseSelectedAccountCommand.NotifyCanExecuteChanged();
        SwitchOrganizationAccountTabCommand.NotifyCanExecuteChanged();
        RemoveSelectedAccountCommand.NotifyCanExecuteChanged();
        OrganizeSelectedAccountsCommand.NotifyCanExecuteChanged();
        ToggleAdvancedCommand.NotifyCanExecuteChanged();
        ShowConnectionCommand.NotifyCanExecuteChanged();
        ShowBasicCleanCommand.NotifyCanExecuteChanged();
        ShowOrganizationCommand.NotifyCanExecuteChanged();
        ShowLicenseCommand.NotifyCanExecuteChanged();
        ShowHelpCommand.NotifyCanExecuteChanged();
        ContinueAfterConnectionCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(PrimaryActionText));
        OnPropertyChanged(nameof(ConnectedPrimaryActionText));
    }
}
