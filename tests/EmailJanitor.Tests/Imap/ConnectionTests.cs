/*
 * Exercises the connection's session lifecycle: connect, disconnect and reconnect, a rejected
 * password, and an OAuth sign-in that runs longer than the connect timeout. Each test builds a
 * fresh connection and varies the account's prepared request with a `with` copy.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Tests.Support;

namespace EmailJanitor.Tests.Imap;

public sealed class ConnectionTests
{
    [Fact]
    public async Task Connect_opens_a_new_session_each_time_and_disconnect_closes_it()
    {
        var account = ImapTestAccount.Create();
        await using var connection = ImapTestAccount.NewConnection();

        // The address is padded with spaces, and the assertions below expect the account id to be
        // the trimmed address.
        var result = await connection.ConnectAsync(account.Request with { EmailAddress = $" {account.EmailAddress} " }, CancellationToken.None);

        Assert.True(result.Succeeded);
        Assert.True(connection.IsConnected);
        var first = connection.CurrentAccount!;
        Assert.Equal(account.EmailAddress, first.AccountId);
        Assert.Equal("Gmail", first.ProviderDisplayName);

        await connection.DisconnectAsync(CancellationToken.None);
        Assert.False(connection.IsConnected);
        Assert.Null(connection.CurrentAccount);
        // A second disconnect on an already closed connection is expected to complete without
        // throwing.
        await connection.DisconnectAsync(CancellationToken.None);

        Assert.True((await connection.ConnectAsync(account.Request, CancellationToken.None)).Succeeded);
        // Each successful connect issues a new session id, even for the same account.
        Assert.NotEqual(first.SessionId, connection.CurrentAccount!.SessionId);
    }

    [Fact]
    public async Task A_wrong_app_password_is_reported_as_rejected_credentials()
    {
        var account = ImapTestAccount.Create();
        await using var connection = ImapTestAccount.NewConnection();

        var result = await connection.ConnectAsync(account.Request with { AppPassword = "wrong" }, CancellationToken.None);

        Assert.False(result.Succeeded);
        Assert.Equal(ConnectionFailureKind.CredentialsRejected, result.FailureKind);
        // A failed connect leaves the connection disconnected, with no current account.
        Assert.False(connection.IsConnected);
        Assert.Null(connection.CurrentAccount);
    }

    [Fact]
    public async Task An_interactive_sign_in_that_outlasts_the_connect_timeout_is_not_reported_as_timed_out()
    {
        var account = ImapTestAccount.Create();
        await using var connection = ImapTestAccount.NewConnection(oauthTokenProvider: new SlowSignIn());

        var result = await connection.ConnectAsync(
            account.Request with { AuthenticationMethod = EmailAuthenticationMethod.OAuth2, OAuthProvider = EmailOAuthProvider.Google, AllowInteractiveOAuth = true },
            CancellationToken.None);

        // The sign-in ends with the user-cancelled error, and that kind must be reported instead
        // of a timeout; this test therefore runs for more than 31 seconds.
        Assert.Equal(ConnectionFailureKind.OAuthSignInCancelled, result.FailureKind);
    }

    /// <summary>A user who closes the sign-in prompt after 31 seconds, longer than the connect timeout.</summary>
    private sealed class SlowSignIn : IEmailOAuthTokenProvider
    {
        public bool IsConfigured(EmailOAuthProvider provider) => true;

        public async Task<OAuthAccessToken> AcquireAccessTokenAsync(
            EmailOAuthProvider provider, string emailAddress, bool allowInteractive, CancellationToken cancellationToken)
        {
            // The delay honours the token. If the connection cancelled it at its timeout,
            // Task.Delay would throw OperationCanceledException and the user-cancelled exception
            // below would never be raised.
            await Task.Delay(TimeSpan.FromSeconds(31), cancellationToken);
            throw new EmailOAuthException(EmailOAuthFailureKind.UserCancelled, "The sign-in window was closed.");
        }

        public Task RemoveAccountAsync(EmailOAuthProvider provider, string emailAddress, CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
