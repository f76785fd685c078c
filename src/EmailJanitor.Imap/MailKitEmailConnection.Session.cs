/*
 * Owns the one IMAP session. It connects and signs in, records the account under a fresh session
 * id, logs out, and repeats operation steps across reconnects. ConnectAsync first drops any
 * earlier session, then connects and authenticates by OAuth or app password under a 30-second
 * limit linked to the caller's token. Only on success are the client, reconnect request and
 * account set together. DisconnectAsync clears all three before logging out. RunWithRecoveryAsync
 * wraps each step of an operation and reconnects through ReconnectSessionAsync when the step fails
 * with a transient network or protocol error, drawing on a SessionRecoveryScope's budget.
 * Diagnostic writes swallow their own failures.
 */
using System.Net.Sockets;
using EmailJanitor.Abstractions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;

namespace EmailJanitor.Imap;

public sealed partial class MailKitEmailConnection
{
    /// <summary>
    /// Covers both the connect and the sign-in of ConnectAsync, restarted after an interactive
    /// OAuth prompt.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ReconnectTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan InitialReconnectRetryDelay = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan MaximumReconnectRetryDelay = TimeSpan.FromSeconds(8);
    /// <summary>
    /// The reconnect allowance OrganizeAsync gives its scope.
    /// </summary>
    private const int LongOperationReconnectBudget = 5;
    private const int ShortOperationReconnectBudget = 1;

    private readonly IEmailOAuthTokenProvider _oauthTokenProvider;
    private readonly IInternalDiagnosticLog _diagnosticLog;
    private readonly IKnownCompanySenderIdentityStore _knownCompanySenderIdentityStore;
    /// <summary>
    /// A single permit, so only one gated operation uses the session at a time.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    private ImapClient? _client;
    private ConnectionRequest? _reconnectRequest;
    /// <summary>
    /// Its session id is what OrganizeAsync compares against each request's candidate.
    /// </summary>
    private ConnectedAccountContext? _connectedAccount;
    private long _reconnectSequence;

    public MailKitEmailConnection(
        IEmailOAuthTokenProvider oauthTokenProvider,
        IInternalDiagnosticLog diagnosticLog,
        IKnownCompanySenderIdentityStore? knownCompanySenderIdentityStore = null)
    {
        _oauthTokenProvider = oauthTokenProvider ?? throw new ArgumentNullException(nameof(oauthTokenProvider));
        _diagnosticLog = diagnosticLog ?? throw new ArgumentNullException(nameof(diagnosticLog));
        // Without a store, a no-op instance stands in, so later code needs no null checks.
        _knownCompanySenderIdentityStore = knownCompanySenderIdentityStore ?? NoOpKnownCompanySenderIdentityStore.Instance;
    }

    /// <summary>
    /// A connected but unauthenticated client does not count.
    /// </summary>
    public bool IsConnected => _client is { IsConnected: true, IsAuthenticated: true };

    public ConnectedAccountContext? CurrentAccount => _connectedAccount;

    /// <summary>
    /// The interface view throws where the public property returns null.
    /// </summary>
    ConnectedAccountContext IOrganizationService.CurrentAccount =>
        _connectedAccount ?? throw new InvalidOperationException("No email account is connected.");

    public async Task<ConnectionResult> ConnectAsync(ConnectionRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Runs before validation, so even an invalid request drops the previous session.
        await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(request.EmailAddress) || request.Endpoint is not { IsValid: true })
        {
            // A missing address or an invalid endpoint is reported as Unexpected.
            return ConnectionResult.Failure(ConnectionFailureKind.Unexpected);
        }

        var client = CreateConfiguredClient();
        // Cancelled by the caller or after ConnectTimeout, whichever comes first.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        attempt.CancelAfter(ConnectTimeout);
        try
        {
            await client.ConnectAsync(
                    request.Endpoint.Host,
                    request.Endpoint.Port,
                    ToSocketOptions(request.Endpoint.Encryption),
                    attempt.Token)
                .ConfigureAwait(false);
            await AuthenticateClientAsync(client, request, isInitialSignIn: true, attempt)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The failed client is disposed; _client was already cleared by the disconnect above.
            client.Dispose();
            // The caller's own token tells a user cancel apart from a timeout.
            var failureKind = ToConnectionFailureKind(exception, request, cancellationToken);
            await WriteExceptionSafelyAsync(
                    "ImapConnect",
                    $"The IMAP connection failed: {failureKind}.",
                    exception,
                    new Dictionary<string, string> { ["host"] = request.Endpoint.Host, ["port"] = request.Endpoint.Port.ToString() })
                .ConfigureAwait(false);
            return ConnectionResult.Failure(failureKind);
        }

        var emailAddress = request.EmailAddress.Trim();
        _client = client;
        _reconnectRequest = request;
        // A new session id on each connect makes candidates from earlier sessions fail
        // OrganizeAsync's session check.
        _connectedAccount = new ConnectedAccountContext(
            emailAddress,
            Guid.NewGuid(),
            emailAddress,
            GetProviderDisplayName(request.Endpoint.Host));
        return ConnectionResult.Success();
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        // Fields are cleared before the logout is awaited, so no operation picks up a closing
        // client.
        var client = _client;
        _client = null;
        _reconnectRequest = null;
        _connectedAccount = null;
        if (client is null)
        {
            return;
        }

        try
        {
            if (client.IsConnected)
            {
                // Passing true sends LOGOUT before closing the connection.
                await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            await WriteExceptionSafelyAsync("ImapDisconnect", "The IMAP logout did not complete.", exception, null)
                .ConfigureAwait(false);
        }
        finally
        {
            // Disposed whether or not the logout succeeded.
            client.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one step of an operation on the live session; a dropped session is reconnected (after onReconnecting is told)
    /// and the step repeated.
    /// </summary>
    private async Task<T> RunWithRecoveryAsync<T>(
        SessionRecoveryScope recoveryScope,
        string operationStage,
        Func<ImapClient, Task<T>> step,
        CancellationToken cancellationToken,
        Action? onReconnecting = null)
    {
        // With no session, the exception maps to ConnectionLost in OrganizeAsync.
        var client = _client ?? throw new BasicCleaningException(BasicCleaningFailureKind.ConnectionLost);
        // Leaves only by the step's return or by an exception the filter does not treat as
        // recoverable. Reconnect limits are enforced by ReconnectSessionAsync through the scope.
        for (;;)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Catches a client that dropped between steps before the step runs on it.
                if (!client.IsConnected)
                {
                    onReconnecting?.Invoke();
                    client = await ReconnectSessionAsync(recoveryScope, operationStage, "session-not-connected", cancellationToken)
                        .ConfigureAwait(false);
                }

                // The step may run again on a new client, so each step reopens its folders itself.
                return await step(client).ConfigureAwait(false);
            }
            catch (Exception exception) when (IsRecoverableReconnectAttemptFailure(exception, cancellationToken))
            {
                onReconnecting?.Invoke();
                client = await ReconnectSessionAsync(recoveryScope, operationStage, "session-dropped", cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// MailKit's Timeout is in milliseconds: 60000 here.
    /// </summary>
    private static ImapClient CreateConfiguredClient() =>
        new() { Timeout = (int)CommandTimeout.TotalMilliseconds };

    /// <summary>
    /// Any other encryption value lets MailKit choose.
    /// </summary>
    private static SecureSocketOptions ToSocketOptions(ConnectionEncryption encryption) => encryption switch
    {
        ConnectionEncryption.SslTls => SecureSocketOptions.SslOnConnect,
        ConnectionEncryption.StartTls => SecureSocketOptions.StartTls,
        _ => SecureSocketOptions.Auto
    };

    /// <summary>
    /// Signs the client in. Only the first sign-in of a session (isInitialSignIn) may ask the user
    /// interactively for OAuth; the automatic reconnects of a running operation never do.
    /// </summary>
    private async Task AuthenticateClientAsync(
        ImapClient client,
        ConnectionRequest request,
        bool isInitialSignIn,
        CancellationTokenSource attempt)
    {
        var emailAddress = request.EmailAddress.Trim();
        // OAuth2 fetches a token first; every other method signs in with the app password.
        if (request.AuthenticationMethod == EmailAuthenticationMethod.OAuth2)
        {
            // An interactive sign-in waits on the user, not the server: the connect timeout starts again after it.
            var interactive = isInitialSignIn && request.AllowInteractiveOAuth;
            if (interactive)
            {
                // While the user is prompted the attempt has no time limit; the 30-second limit
                // then restarts from the moment the token arrives.
                attempt.CancelAfter(Timeout.InfiniteTimeSpan);
            }

            var token = await _oauthTokenProvider.AcquireAccessTokenAsync(
                    request.OAuthProvider,
                    emailAddress,
                    interactive,
                    attempt.Token)
                .ConfigureAwait(false);
            if (interactive)
            {
                attempt.CancelAfter(ConnectTimeout);
            }

            await client.AuthenticateAsync(new SaslMechanismOAuth2(emailAddress, token.AccessToken), attempt.Token)
                .ConfigureAwait(false);
            return;
        }

        await client.AuthenticateAsync(emailAddress, request.AppPassword, attempt.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// A cancellation counts as recoverable only when the caller did not cancel, which makes it a
    /// timeout. TLS and sign-in failures would recur on a reconnect, so they are not retried. Any
    /// other type, including OrganizationException, propagates.
    /// </summary>
    private static bool IsRecoverableReconnectAttemptFailure(Exception exception, CancellationToken cancellationToken) =>
        exception switch
        {
            OperationCanceledException => !cancellationToken.IsCancellationRequested,
            SslHandshakeException or AuthenticationException => false,
            SocketException or IOException or TimeoutException => true,
            ImapProtocolException or ServiceNotConnectedException => true,
            _ => false
        };

    /// <summary>
    /// Order matters: the caller's cancellation is checked before any cancellation is read as a
    /// timeout.
    /// </summary>
    private static ConnectionFailureKind ToConnectionFailureKind(
        Exception exception,
        ConnectionRequest request,
        CancellationToken cancellationToken) => exception switch
        {
            OperationCanceledException when cancellationToken.IsCancellationRequested => ConnectionFailureKind.Cancelled,
            OperationCanceledException or TimeoutException => ConnectionFailureKind.TimedOut,
            EmailOAuthException oauth => oauth.FailureKind switch
            {
                EmailOAuthFailureKind.UserCancelled => ConnectionFailureKind.OAuthSignInCancelled,
                EmailOAuthFailureKind.SignInRequired => ConnectionFailureKind.OAuthSignInRequired,
                EmailOAuthFailureKind.AuthenticationFailed => ConnectionFailureKind.OAuthAuthenticationFailed,
                _ => ConnectionFailureKind.OAuthNotConfigured
            },
            AuthenticationException => request.AuthenticationMethod == EmailAuthenticationMethod.OAuth2
                ? ConnectionFailureKind.OAuthAuthenticationFailed
                : ConnectionFailureKind.CredentialsRejected,
            SslHandshakeException => ConnectionFailureKind.SecureConnectionRejected,
            SocketException or IOException or ImapProtocolException => ConnectionFailureKind.ServerUnavailable,
            _ => ConnectionFailureKind.Unexpected
        };

    /// <summary>
    /// Known hosts get a provider name; any other host shows as its trimmed, lowercased self.
    /// </summary>
    private static string GetProviderDisplayName(string host) => host.Trim().ToLowerInvariant() switch
    {
        "imap.gmail.com" => "Gmail",
        "imap.mail.yahoo.com" => "Yahoo Mail",
        var other => other
    };

    private async Task WriteEventSafelyAsync(string category, string message, IReadOnlyDictionary<string, string>? context)
    {
        try
        {
            await _diagnosticLog.WriteEventAsync(category, message, context).ConfigureAwait(false);
        }
        catch
        {
            // The diagnostic log never breaks a mail operation.
        }
    }

    private async Task WriteExceptionSafelyAsync(
        string category,
        string message,
        Exception exception,
        IReadOnlyDictionary<string, string>? context)
    {
        try
        {
            await _diagnosticLog.WriteExceptionAsync(category, message, exception, context).ConfigureAwait(false);
        }
        catch
        {
            // The diagnostic log never breaks a mail operation.
        }
    }

    private IReadOnlyDictionary<string, string> CreateSessionContext(
        SessionRecoveryScope recoveryScope,
        string operationStage,
        string reason,
        long? reconnectSequence = null)
    {
        // Ties every log line of one operation together by operation id and session id.
        var context = new Dictionary<string, string>
        {
            ["operation"] = recoveryScope.OperationName,
            ["operationId"] = recoveryScope.OperationId.ToString("N"),
            ["stage"] = operationStage,
            ["reason"] = reason,
            ["sessionId"] = _connectedAccount?.SessionId.ToString("N") ?? string.Empty
        };
        if (reconnectSequence is { } sequence)
        {
            context["reconnectSequence"] = sequence.ToString();
        }

        return context;
    }

    /// <summary>
    /// One operation's allowance of automatic reconnects. A long operation (scan, move) uses continuous
    /// recovery: it keeps retrying transient reconnect failures, with back-off, until its budget is spent.
    /// </summary>
    private sealed class SessionRecoveryScope(string operationName, int reconnectBudget, bool usesContinuousRecovery)
    {
        private int _reconnectsLeft = reconnectBudget;

        public Guid OperationId { get; } = Guid.NewGuid();

        public string OperationName { get; } = operationName;

        public bool UsesContinuousRecovery { get; } = usesContinuousRecovery;

        /// <summary>
        /// With a budget of 5, five reservations succeed and the sixth takes the count to -1 and
        /// fails. Each later call fails too.
        /// </summary>
        public bool TryReserveReconnect() => Interlocked.Decrement(ref _reconnectsLeft) >= 0;
    }
}
