using System.Windows;
using System.Windows.Threading;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Desktop.ViewModels;
using EmailJanitor.Imap;
using EmailJanitor.Windows;

namespace EmailJanitor.Desktop;

/// <summary>
/// The program's start: builds the object graph once on the UI thread, shows the main window with
/// ConnectionViewModel as its DataContext, restores the saved sign-in and runs due Daily reviews once a minute.
/// The window's views come with the views issue.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main()
    {
        var application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        IInternalDiagnosticLog log = new LocalInternalDiagnosticLog();
        var oauth = new NotConfiguredEmailOAuthTokenProvider();
        var licence = new UnavailableProLicenseService();
        var mail = new MailKitEmailConnection(oauth, log, new LocalKnownCompanySenderIdentityStore());
        var shell = new ConnectionViewModel(
            new EmailProviderResolver(),
            mail,
            new WindowsCredentialManagerVault(),
            new LocalOrganizationAccountSelectionStore(),
            oauth,
            new ConnectionMessageFactory(),
            log,
            licence,
            new BasicCleanViewModel(mail),
            new OrganizationViewModel(
                mail,
                new LocalCustomOrganizationFolderStore(),
                new LocalOrganizationTrashRuleStore(),
                new LocalOrganizationSenderMemoryStore(),
                new LocalOrganizationFirstRunNoticeStore(),
                new LocalOrganizationStatisticsStore(),
                new LocalOrganizationDailyCutoffStore(),
                new LocalOrganizationDailyScheduleStore(),
                new WindowsDailyScheduleTaskService(),
                mail),
            new LicenseViewModel(licence, log),
            new HelpViewModel());

        application.DispatcherUnhandledException += (_, e) =>
            _ = log.WriteExceptionAsync("Unhandled", "An unhandled error reached the window.", e.Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
            _ = log.WriteExceptionAsync("Unhandled", "A background task failed unobserved.", e.Exception);

        var window = new Window { Title = shell.ProductName, Width = 1100, Height = 760, DataContext = shell };
        var scheduledScanTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        scheduledScanTimer.Tick += async (_, _) => await shell.RunScheduledOrganizationScanIfDueAsync(DateTimeOffset.Now);
        window.Loaded += async (_, _) =>
        {
            await shell.InitializeAsync();
            await shell.RunScheduledOrganizationScanIfDueAsync(DateTimeOffset.Now);
            scheduledScanTimer.Start();
        };
        var closed = false;
        window.Closing += async (_, e) =>
        {
            if (closed) return;
            e.Cancel = true;
            scheduledScanTimer.Stop();
            await shell.DisposeAsync();
            closed = true;
            window.Close();
        };

        application.Run(window);
    }
}
