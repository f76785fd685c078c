/*
 * Builds the single object graph around one shared MailKitEmailConnection and a shared diagnostic
 * log. It then shows the main window and awaits the shell's initialization before starting the
 * review timer. Closing is made asynchronous: the first close request is cancelled, the shell is
 * disposed, and the window is closed again. Unhandled dispatcher exceptions are logged.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Desktop.ViewModels;
using EmailJanitor.Imap;
using EmailJanitor.Windows;

namespace EmailJanitor.Desktop;

/// <summary>
/// The program's start: creates the object graph once, shows the main window, runs the daily review when it is due
/// (once at start, which is how a launch by the Windows task runs it, then once a minute) and disposes on closing.
/// </summary>
public partial class App : Application
{
    private IInternalDiagnosticLog? _diagnosticLog;
    private ConnectionViewModel? _shell;
    private DispatcherTimer? _scheduledScanTimer;
    private bool _isClosing;
    private bool _isDisposed;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var diagnosticLog = new LocalInternalDiagnosticLog();
        _diagnosticLog = diagnosticLog;
        // Hooked before anything else is built, so failures during startup are logged too.
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        var oauthTokenProvider = new NotConfiguredEmailOAuthTokenProvider();
        var licenseService = new UnavailableProLicenseService();
        var emailConnection = new MailKitEmailConnection(
            oauthTokenProvider,
            diagnosticLog,
            new LocalKnownCompanySenderIdentityStore());
        var organization = new OrganizationViewModel(
            emailConnection,
            new LocalCustomOrganizationFolderStore(),
            new LocalOrganizationTrashRuleStore(),
            new LocalOrganizationSenderMemoryStore(),
            new LocalOrganizationFirstRunNoticeStore(),
            new LocalOrganizationStatisticsStore(),
            new LocalOrganizationDailyCutoffStore(),
            new LocalOrganizationDailyScheduleStore(),
            new WindowsDailyScheduleTaskService(),
            emailConnection);
        _shell = new ConnectionViewModel(
            new EmailProviderResolver(),
            emailConnection,
            new WindowsCredentialManagerVault(),
            new LocalOrganizationAccountSelectionStore(),
            oauthTokenProvider,
            new ConnectionMessageFactory(),
            diagnosticLog,
            licenseService,
            new BasicCleanViewModel(emailConnection),
            organization,
            new LicenseViewModel(licenseService, diagnosticLog),
            new HelpViewModel());

        var window = new MainWindow { DataContext = _shell };
        window.Closing += OnMainWindowClosing;
        MainWindow = window;
        window.Show();
        await _shell.InitializeAsync();
        // The user may close the window while initialization is awaited. In that case no timer is
        // created and no review starts during disposal.
        if (_isClosing) { return; }

        // The tick only asks whether a review is due; the shell decides, using the current local
        // time.
        _scheduledScanTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _scheduledScanTimer.Tick += OnScheduledScanTimerTick;
        _scheduledScanTimer.Start();
        // This immediate check is what runs the review when the program is launched at the
        // scheduled time.
        await _shell.RunScheduledOrganizationScanIfDueAsync(DateTimeOffset.Now);
    }

    private async void OnScheduledScanTimerTick(object? sender, EventArgs e)
    {
        // DispatcherTimer ticks on the UI thread, the same thread that sets _isClosing, so the
        // flag needs no locking.
        if (_shell is null || _isClosing) { return; }
        await _shell.RunScheduledOrganizationScanIfDueAsync(DateTimeOffset.Now);
    }

    private async void OnMainWindowClosing(object? sender, CancelEventArgs e)
    {
        if (_isDisposed || _shell is null) { return; }

        // Every close request is cancelled until disposal has finished. A repeated request during
        // disposal only returns.
        e.Cancel = true;
        if (_isClosing) { return; }
        _isClosing = true;
        _scheduledScanTimer?.Stop();
        await _shell.DisposeAsync();
        // Set before Close so that this handler, entered again by Close, returns early and lets
        // the window close.
        _isDisposed = true;
        ((Window)sender!).Close();
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Logged without awaiting, because a dispatcher handler must decide synchronously.
        _ = _diagnosticLog?.WriteExceptionAsync("UnhandledException", "An operation failed unexpectedly.", e.Exception);
        // The exception is marked handled only while the main window is visible. With no visible
        // window, the default unhandled behaviour applies.
        e.Handled = MainWindow?.IsVisible == true;
    }
}
