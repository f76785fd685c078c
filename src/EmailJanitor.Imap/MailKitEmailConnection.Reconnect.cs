/*
 * Replaces a broken IMAP session with a newly connected and authenticated client, looping under a
 * per-operation reconnect budget kept by the recovery scope. Each pass disposes the current client
 * and builds a new one. It connects to the saved request's endpoint and signs in under a timeout
 * linked to the caller's token. Success stores the new client in the shared field and returns it.
 * Any failure becomes an authentication-failure exception unless the scope uses continuous
 * recovery and the error is recoverable; then it waits with doubling backoff and tries again.
 */
using MailKit.Net.Imap;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Imap;

public sealed partial class MailKitEmailConnection : IEmailConnection, IAsyncDisposable, IBasicCleaningService, IOrganizationService, IOrganizationMailboxReader
{
    private async Task<ImapClient> ReconnectSessionAsync(
        SessionRecoveryScope recoveryScope,
        string operationStage,
        string reason,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(recoveryScope);
        cancellationToken.ThrowIfCancellationRequested();

        // Without a stored reconnect request and connected account there is nothing to replay, so
        // recovery fails at once as an authentication failure.
        var request = _reconnectRequest;
        if (request is null || _connectedAccount is null)
        {
            throw new BasicCleaningException(BasicCleaningFailureKind.AuthenticationFailed);
        }

        var retryDelay = InitialReconnectRetryDelay;
        for (;;)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Every pass, retries included, uses one reservation; once the scope refuses, the
            // exhausted budget is logged and the operation fails.
            if (!recoveryScope.TryReserveReconnect())
            {
                await WriteEventSafelyAsync(
                        "ImapReconnect",
                        "The operation's automatic reconnect budget is exhausted.",
                        CreateSessionContext(
                            recoveryScope,
                            operationStage,
                            "reconnect-budget-exhausted"))
                    .ConfigureAwait(false);
                throw new BasicCleaningException(BasicCleaningFailureKind.AuthenticationFailed);
            }

            // The atomic counter gives each attempt its own number, shared by that attempt's
            // start, success and failure events.
            var reconnectSequence = Interlocked.Increment(ref _reconnectSequence);
            await WriteEventSafelyAsync(
                    "ImapReconnect",
                    "Starting an automatic IMAP reconnection.",
                    CreateSessionContext(
                        recoveryScope,
                        operationStage,
                        reason,
                        reconnectSequence))
                .ConfigureAwait(false);

            // The field is cleared before disposal, so a failed attempt leaves it null rather than
            // pointing at a disposed client.
            var stale = _client;
            _client = null;
            stale?.Dispose();

            ImapClient? replacement = null;
            try
            {
                // The linked source fires on either the caller's cancellation or ReconnectTimeout,
                // bounding connect and authentication together.
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                attempt.CancelAfter(ReconnectTimeout);
                replacement = CreateConfiguredClient();
                await replacement.ConnectAsync(
                        request.Endpoint.Host,
                        request.Endpoint.Port,
                        ToSocketOptions(request.Endpoint.Encryption),
                        attempt.Token)
                    .ConfigureAwait(false);
                await AuthenticateClientAsync(
                        replacement,
                        request,
                        isInitialSignIn: false,
                        attempt)
                    .ConfigureAwait(false);
                // Nulling replacement after publishing it keeps the catch blocks, which dispose
                // replacement, from disposing the live client.
                var reconnectedClient = replacement;
                _client = reconnectedClient;
                replacement = null;
                await WriteEventSafelyAsync(
                        "ImapReconnect",
                        "The IMAP session was reconnected and authenticated. Required folders will be reacquired by the active operation.",
                        CreateSessionContext(
                            recoveryScope,
                            operationStage,
                            "reconnect-succeeded",
                            reconnectSequence))
                    .ConfigureAwait(false);
                return reconnectedClient;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                replacement?.Dispose();
                throw;
            }
            catch (Exception exception)
            {
                replacement?.Dispose();
                await WriteExceptionSafelyAsync(
                        "ImapReconnect",
                        "The automatic IMAP reconnection attempt failed.",
                        exception,
                        CreateSessionContext(
                            recoveryScope,
                            operationStage,
                            "reconnect-failed",
                            reconnectSequence))
                    .ConfigureAwait(false);
                // Scopes without continuous recovery fail on the first error; continuous ones
                // retry only failures judged recoverable.
                if (!recoveryScope.UsesContinuousRecovery
                    || !IsRecoverableReconnectAttemptFailure(exception, cancellationToken))
                {
                    throw new BasicCleaningException(
                        BasicCleaningFailureKind.AuthenticationFailed,
                        exception);
                }

                await WriteEventSafelyAsync(
                        "ImapReconnect",
                        "The long-running operation is still active and will retry the transient reconnection.",
                        CreateSessionContext(
                            recoveryScope,
                            operationStage,
                            "reconnect-retry-scheduled",
                            reconnectSequence))
                    .ConfigureAwait(false);
                // The wait honours the caller's token; the delay then doubles up to the cap, so an
                // initial 2 s with a 10 s cap gives waits of 2, 4, 8, 10, 10 s.
                await Task.Delay(retryDelay, cancellationToken).ConfigureAwait(false);
                retryDelay = TimeSpan.FromMilliseconds(
                    Math.Min(
                        MaximumReconnectRetryDelay.TotalMilliseconds,
                        retryDelay.TotalMilliseconds * 2));
            }
        }
    }
}
