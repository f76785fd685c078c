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
    private readonly string _folder = Directory.CreateTempSubdirectory("emailjanitor-desktop-").FullName;

    public DesktopShell(InMemoryCredentialVault? vault = null)
    {
        Vault = vault ?? new InMemoryCredentialVault();
        var log = new LocalInternalDiagnosticLog(Path.Combine(_folder, "diagnostic.log"));
        var oauth = new NotConfiguredEmailOAuthTokenProvider();
        var licence = new UnavailableProLicenseService();
        var mail = new MailKitEmailConnection(oauth, log, new LocalKnownCompanySenderIdentityStore(Path.Combine(_folder, "known-company-senders.json")));
        var organization = new OrganizationViewModel(
            mail,
            new LocalCustomOrganizationFolderStore(Path.Combine(_folder, "custom-organization-folders.json")),
            new LocalOrganizationTrashRuleStore(Path.Combine(_folder, "organization-trash-rules.json")),
            new LocalOrganizationSenderMemoryStore(Path.Combine(_folder, "organization-sender-memory.json")),
            new LocalOrganizationFirstRunNoticeStore(Path.Combine(_folder, "organization-first-run-notice.json")),
            new LocalOrganizationStatisticsStore(Path.Combine(_folder, "organization-statistics.json")),
            new LocalOrganizationDailyCutoffStore(Path.Combine(_folder, "organization-daily-cutoff.json")),
            new LocalOrganizationDailyScheduleStore(Path.Combine(_folder, "organization-daily-schedule.json")),
            new RecordingDailyScheduleTaskService(),
            mail);
        SelectionStore = new LocalOrganizationAccountSelectionStore(Path.Combine(_folder, "organization-account-selection.json"));
        Shell = new ConnectionViewModel(
            new EmailProviderResolver(),
            mail,
            Vault,
            SelectionStore,
            oauth,
            new ConnectionMessageFactory(),
            log,
            licence,
            new BasicCleanViewModel(mail),
            organization,
            new LicenseViewModel(licence, log),
            new HelpViewModel());
    }

    public InMemoryCredentialVault Vault { get; }

    public LocalOrganizationAccountSelectionStore SelectionStore { get; }

    public ConnectionViewModel Shell { get; }

    /// <summary>Fills the form for a test account on the test server (imap.gmail.com, its TLS port) and connects.</summary>
    public async Task ConnectAsync(string emailAddress, string appPassword)
    {
        Shell.EmailAddress = emailAddress;
        Shell.AppPassword = appPassword;
        Shell.Port = Support.TestImapServer.ImapsPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        await RunAsync(Shell.ConnectCommand);
    }

    /// <summary>Runs a command as the view does (its Execute is async void) and waits until it has finished.</summary>
    public static async Task RunAsync(System.Windows.Input.ICommand command, object? parameter = null)
    {
        Assert.True(command.CanExecute(parameter));
        var executing = command.GetType().GetField("_isExecuting", BindingFlags.NonPublic | BindingFlags.Instance)!;
        command.Execute(parameter);
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while ((bool)executing.GetValue(command)!)
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The command did not finish.");
            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Shell.DisposeAsync();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}
