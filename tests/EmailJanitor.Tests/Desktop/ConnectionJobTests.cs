/*
 * Drives the desktop shell's connection, saved-account, navigation, licence and help commands, and
 * checks the UI state, message titles, the saved-account list and the vault. Each test creates its
 * own server accounts and its own DesktopShell harness, which is disposed at the end of the test.
 * Connect-based tests go through the harness's ConnectAsync, and command-based steps go through
 * RunAsync before anything is asserted.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.ViewModels;
using EmailJanitor.Tests.Support;

namespace EmailJanitor.Tests.Desktop;

/// <summary>The Connection page's jobs through ConnectionViewModel, against the Dovecot test server.</summary>
public sealed class ConnectionJobTests
{
    [Fact]
    public async Task Connect_GmailAccount_IsConnectedSavedAndListed()
    {
        var (address, password) = TestImapServer.CreateAccount();
        await using var desktop = new DesktopShell();

        await desktop.ConnectAsync(address, password);

        Assert.Equal(ConnectionUiState.Connected, desktop.Shell.State);
        Assert.Equal("Connection complete", desktop.Shell.Message.Title);
        // A successful connect stores the app password in the vault under the address.
        Assert.Equal(password, (await desktop.Vault.LoadAsync(address, default))!.AppPassword);
        var saved = Assert.Single(desktop.Shell.SavedAccounts);
        Assert.Equal(address, saved.EmailAddress);
        // The provider name shown for the saved account is expected to be Gmail.
        Assert.Equal("Gmail", saved.ProviderDisplayName);
        Assert.True(saved.IsActive);
    }

    [Fact]
    public async Task Connect_WrongAppPassword_ShowsTheCredentialsMessageAndSavesNothing()
    {
        var (address, _) = TestImapServer.CreateAccount();
        await using var desktop = new DesktopShell();

        await desktop.ConnectAsync(address, "not-the-app-password");

        Assert.Equal(ConnectionUiState.Error, desktop.Shell.State);
        Assert.Equal("Check your email and app password", desktop.Shell.Message.Title);
        // A rejected login leaves the vault empty, so credentials are saved only after the server
        // accepts them.
        Assert.Empty(await desktop.Vault.LoadAllAsync(default));
    }

    [Fact]
    public async Task Connect_UnsupportedProvider_IsRefusedBeforeConnecting()
    {
        await using var desktop = new DesktopShell();
        desktop.Shell.EmailAddress = "someone@example.com";
        desktop.Shell.Server = "imap.gmail.com"; // the test server answers here: only the refusal keeps it from connecting

        await desktop.ConnectAsync("someone@example.com", "an-app-password");

        Assert.Equal(ConnectionUiState.Error, desktop.Shell.State);
        // The example.com address is refused by the support scope check, and nothing is saved.
        Assert.Equal("This mailbox is outside the 1.0 support scope", desktop.Shell.Message.Title);
        Assert.Empty(await desktop.Vault.LoadAllAsync(default));
    }

    [Fact]
    public async Task Disconnect_ReturnsToTheConnectionPageReadyToReconnect()
    {
        var (address, password) = TestImapServer.CreateAccount();
        await using var desktop = new DesktopShell();
        await desktop.ConnectAsync(address, password);
        // The test leaves the connection page first, so it can check that disconnecting brings the
        // connection page back.
        desktop.Shell.ShowBasicCleanCommand.Execute(null);

        await DesktopShell.RunAsync(desktop.Shell.DisconnectCommand);

        Assert.Equal(ConnectionUiState.Ready, desktop.Shell.State);
        Assert.True(desktop.Shell.IsConnectionPage);
        Assert.Equal("Ready to reconnect", desktop.Shell.Message.Title);
        // After disconnecting, the account stays saved but is no longer marked active.
        Assert.False(Assert.Single(desktop.Shell.SavedAccounts).IsActive);
    }

    [Fact]
    public async Task SavedAccounts_AreRestoredAtStartWithoutConnecting()
    {
        var vault = new Stubs.InMemoryCredentialVault();
        await vault.SaveAsync(new StoredCredential("first@gmail.com", "first-password"), default);
        await vault.SaveAsync(new StoredCredential("last@yahoo.com", "last-password"), default);
        await using var desktop = new DesktopShell(vault);

        await desktop.Shell.InitializeAsync();

        // The list is ordered by address, and here that order matches the order in which the
        // accounts were saved.
        Assert.Equal(["first@gmail.com", "last@yahoo.com"], desktop.Shell.SavedAccounts.Select(account => account.EmailAddress));
        Assert.Equal("last@yahoo.com", desktop.Shell.SelectedSavedAccount!.EmailAddress);
        Assert.Equal("last@yahoo.com", desktop.Shell.EmailAddress);
        Assert.Equal("last-password", desktop.Shell.AppPassword);
        Assert.Equal("imap.mail.yahoo.com", desktop.Shell.Server);
        Assert.Equal("Saved sign-in ready", desktop.Shell.Message.Title);
        // The form is filled from the saved sign-in, including the Yahoo server, yet the state
        // stays Ready, so no connection is made at start.
        Assert.Equal(ConnectionUiState.Ready, desktop.Shell.State);
    }

    [Fact]
    public async Task SavedAccounts_AddAnotherThenRemoveIt()
    {
        var (first, firstPassword) = TestImapServer.CreateAccount();
        var (second, secondPassword) = TestImapServer.CreateAccount();
        await using var desktop = new DesktopShell();
        await desktop.ConnectAsync(first, firstPassword);

        await DesktopShell.RunAsync(desktop.Shell.AddAnotherAccountCommand);

        Assert.Equal(ConnectionUiState.Ready, desktop.Shell.State);
        // Adding another account clears the form, and the first account stays saved but inactive.
        Assert.Equal(string.Empty, desktop.Shell.EmailAddress);
        Assert.False(Assert.Single(desktop.Shell.SavedAccounts).IsActive);

        await desktop.ConnectAsync(second, secondPassword);

        Assert.Equal(ConnectionUiState.Connected, desktop.Shell.State);
        Assert.Equal(2, desktop.Shell.SavedAccounts.Count);
        Assert.True(desktop.Shell.SavedAccounts.Single(account => account.EmailAddress == second).IsActive);

        desktop.Shell.SelectedSavedAccount = desktop.Shell.SavedAccounts.Single(account => account.EmailAddress == second);
        // Removing the active second account deletes it from the vault and refills the form with
        // the remaining account and its saved password.
        await DesktopShell.RunAsync(desktop.Shell.RemoveSelectedAccountCommand);

        Assert.Equal(ConnectionUiState.Ready, desktop.Shell.State);
        Assert.Null(await desktop.Vault.LoadAsync(second, default));
        Assert.Equal(first, Assert.Single(desktop.Shell.SavedAccounts).EmailAddress);
        Assert.Equal(first, desktop.Shell.EmailAddress);
        Assert.Equal(firstPassword, desktop.Shell.AppPassword);
    }

    [Fact]
    public async Task SavedAccounts_UseSwitchesTheConnectionToTheSelectedAccount()
    {
        var (first, firstPassword) = TestImapServer.CreateAccount();
        var (second, secondPassword) = TestImapServer.CreateAccount();
        await using var desktop = new DesktopShell();
        await desktop.ConnectAsync(first, firstPassword);
        await DesktopShell.RunAsync(desktop.Shell.AddAnotherAccountCommand);
        await desktop.ConnectAsync(second, secondPassword);
        var firstSession = desktop.Shell.SavedAccounts.Single(account => account.EmailAddress == first);

        desktop.Shell.SelectedSavedAccount = firstSession;
        await DesktopShell.RunAsync(desktop.Shell.UseSelectedAccountCommand);

        Assert.Equal(ConnectionUiState.Connected, desktop.Shell.State);
        Assert.Equal(first, desktop.Shell.BasicClean.Account?.EmailAddress);
        // Switching accounts also resets the port to 993, and only the chosen account is marked
        // active.
        Assert.Equal("993", desktop.Shell.Port);
        Assert.True(desktop.Shell.SavedAccounts.Single(account => account.EmailAddress == first).IsActive);
        Assert.False(desktop.Shell.SavedAccounts.Single(account => account.EmailAddress == second).IsActive);
    }

    [Fact]
    public async Task SavedAccounts_LeavingOneOutOfOrganizationIsStored()
    {
        var (address, password) = TestImapServer.CreateAccount();
        await using var desktop = new DesktopShell();
        await desktop.ConnectAsync(address, password);
        var account = Assert.Single(desktop.Shell.SavedAccounts);
        Assert.True(account.IsSelectedForOrganization);

        account.IsSelectedForOrganization = false;

        // The selected count drops at once, but the store is written in the background, so the
        // loop below polls every 20 ms for up to 10 seconds.
        Assert.Equal(0, desktop.Shell.OrganizationSelectedAccountCount);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (await desktop.SelectionStore.IsIncludedAsync(address, default) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(20);
        }

        Assert.False(await desktop.SelectionStore.IsIncludedAsync(address, default));
    }

    [Fact]
    public async Task Navigation_SwitchesPagesAndKeepsOrganizationBehindPro()
    {
        var (address, password) = TestImapServer.CreateAccount();
        await using var desktop = new DesktopShell();
        await desktop.Shell.InitializeAsync();
        Assert.True(desktop.Shell.IsConnectionPage);
        // Basic Clean cannot be opened before any account is connected.
        Assert.False(desktop.Shell.ShowBasicCleanCommand.CanExecute(null));

        await desktop.ConnectAsync(address, password);
        desktop.Shell.ContinueAfterConnectionCommand.Execute(null);
        Assert.True(desktop.Shell.IsBasicPage);
        desktop.Shell.ShowLicenseCommand.Execute(null);
        Assert.True(desktop.Shell.IsLicensePage);
        desktop.Shell.ShowConnectionCommand.Execute(null);
        Assert.True(desktop.Shell.IsConnectionPage);
        // Organization stays unavailable while Pro is off.
        Assert.False(desktop.Shell.ShowOrganizationCommand.CanExecute(null));
    }

    [Fact]
    public async Task License_KeyIsRefusedAndProStaysOff()
    {
        await using var desktop = new DesktopShell();
        await desktop.Shell.InitializeAsync();
        desktop.Shell.ShowLicenseCommand.Execute(null);
        desktop.Shell.License.RegistrationKey = "ABCD-EFGH-JKLM-NPQR-STUV-WXYZ";

        await DesktopShell.RunAsync(desktop.Shell.License.ActivateCommand);

        Assert.Equal(LicenseUiState.Error, desktop.Shell.License.State);
        Assert.Equal("This key is not valid", desktop.Shell.License.ErrorTitle);
        Assert.False(desktop.Shell.IsProEnabled);
        // After the refused key the shell still reports the Basic edition.
        Assert.Equal("BASIC", desktop.Shell.EditionLabel);
    }

    [Fact]
    public async Task Help_ShowsTheAppPasswordHelpFromTheMenuAndFromItsLink()
    {
        await using var desktop = new DesktopShell();
        await desktop.Shell.InitializeAsync();

        desktop.Shell.ShowHelpCommand.Execute(null);

        Assert.True(desktop.Shell.IsHelpPage);
        Assert.Equal(SupportPage.AppPasswordHelp, desktop.Shell.Help.CurrentPage);
        // The guides are expected in this order, Gmail first.
        Assert.Equal(["Gmail", "Yahoo Mail"], desktop.Shell.Help.AppPasswordGuides.Select(guide => guide.ProviderName));

        desktop.Shell.ShowConnectionCommand.Execute(null);
        // The link inside Help leads to the same help page when it is used from the connection
        // page.
        desktop.Shell.Help.ShowAppPasswordHelpCommand.Execute(null);

        Assert.True(desktop.Shell.IsHelpPage);
    }
}
