using System.Reflection;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Desktop.ViewModels;
using EmailJanitor.Imap;
using EmailJanitor.Tests.Stubs;

namespace EmailJanitor.Tests.Desktop;

/// <summary>
/// The program's object graph as its start builds it, with the stores in a temporary folder and the
/// test stand-ins for Windows Credential Manager and Task Scheduler.
/// </summary>
internal sealed class DesktopShell : IAsyncDisposable
{
    /// <summary>
    /// Each shell gets its own temporary folder, so store files do not collide between tests.
    /// DisposeAsync deletes the folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("emailjanitor-desktop-").FullName;
    private readonly MailKitEmailConnection _mail;

    public DesktopShell(InMemoryCredentialVault? vault = null)
    {
        Vault = vault ?? new InMemoryCredentialVault();
        var log = new LocalInternalDiagnosticLog(Path.Combine(_folder, "diagnostic.log"));
        var oauth = new NotConfiguredEmailOAuthTokenProvider();
        var licence = new UnavailableProLicenseService();
        _mail = new MailKitEmailConnection(oauth, log, new LocalKnownCompanySenderIdentityStore(StorePath("known-company-senders.json")));
        // _mail must already be assigned here, because NewOrganizationViewModel passes it on.
        // TaskScheduler is set by its initializer before the constructor body runs.
        var organization = NewOrganizationViewModel();
        SelectionStore = new LocalOrganizationAccountSelectionStore(Path.Combine(_folder, "organization-account-selection.json"));
        Shell = new ConnectionViewModel(
            new EmailProviderResolver(),
            _mail,
            Vault,
            SelectionStore,
            oauth,
            new ConnectionMessageFactory(),
            log,
            licence,
            new BasicCleanViewModel(_mail),
            organization,
            new LicenseViewModel(licence, log),
            new HelpViewModel());
    }

    public InMemoryCredentialVault Vault { get; }

    public RecordingDailyScheduleTaskService TaskScheduler { get; } = new();

    public LocalOrganizationAccountSelectionStore SelectionStore { get; }

    public ConnectionViewModel Shell { get; }

    /// <summary>Fills the form for a test account on the test server (imap.gmail.com, its TLS port) and connects.</summary>
    public async Task ConnectAsync(string emailAddress, string appPassword)
    {
        Shell.EmailAddress = emailAddress;
        Shell.AppPassword = appPassword;
        // The port is written with the invariant culture, so it reads the same under any locale.
        Shell.Port = Support.TestImapServer.ImapsPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        await RunAsync(Shell.ConnectCommand);
    }

    /// <summary>
    /// Runs a command as the view does (its Execute is async void) and waits until it has finished: an
    /// AsyncCommand raises CanExecuteChanged once it is no longer executing.
    /// </summary>
    public static async Task RunAsync(System.Windows.Input.ICommand command, object? parameter = null)
    {
        Assert.True(command.CanExecute(parameter));
        // The executing flag is read by reflection. If the command type has no such field, the
        // first CanExecuteChanged ends the wait.
        var executing = command.GetType().GetField("_isExecuting", BindingFlags.NonPublic | BindingFlags.Instance);
        // Continuations run asynchronously, so raising the event does not run the rest of the test
        // inline.
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler changed = (_, _) =>
        {
            if (executing is null || !(bool)executing.GetValue(command)!) finished.TrySetResult();
        };
        command.CanExecuteChanged += changed;
        try
        {
            command.Execute(parameter);
            // Checking once by hand after Execute ends the wait even if the command finished
            // without raising CanExecuteChanged.
            changed(command, EventArgs.Empty);
            // The sixty-second limit turns a hung command into a TimeoutException instead of a
            // stalled test.
            await finished.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally
        {
            command.CanExecuteChanged -= changed;
        }
    }

    /// <summary>The path of a store file in this shell's temporary folder.</summary>
    public string StorePath(string fileName) => Path.Combine(_folder, fileName);

    /// <summary>An organization view model as the program builds it, on this shell's connection, stores and Task Scheduler stand-in.</summary>
    public OrganizationViewModel NewOrganizationViewModel() => new(
        _mail,
        new LocalCustomOrganizationFolderStore(StorePath("custom-organization-folders.json")),
        new LocalOrganizationTrashRuleStore(StorePath("organization-trash-rules.json")),
        new LocalOrganizationSenderMemoryStore(StorePath("organization-sender-memory.json")),
        new LocalOrganizationFirstRunNoticeStore(StorePath("organization-first-run-notice.json")),
        new LocalOrganizationStatisticsStore(StorePath("organization-statistics.json")),
        new LocalOrganizationDailyCutoffStore(StorePath("organization-daily-cutoff.json")),
        new LocalOrganizationDailyScheduleStore(StorePath("organization-daily-schedule.json")),
        TaskScheduler,
        _mail);

    public async ValueTask DisposeAsync()
    {
        await Shell.DisposeAsync();
        // An IOException while deleting the folder is ignored, so a file still in use does not
        // fail the test.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}
