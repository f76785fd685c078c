/*
 * Opens and closes the mail session for one account. ConnectAsync turns a request into a result,
 * and ConnectionFailureKind names why a connection failed. CurrentAccount is nullable, and cleanup
 * also goes through IAsyncDisposable.
 */
namespace EmailJanitor.Abstractions;

public enum ConnectionEncryption
{
    SslTls,
    StartTls,
    Automatic
}

public enum EmailAuthenticationMethod
{
    AppPassword,
    OAuth2
}

public enum ConnectionFailureKind
{
    CredentialsRejected,
    OAuthNotConfigured,
    OAuthSignInRequired,
    OAuthSignInCancelled,
    OAuthAuthenticationFailed,
    ServerUnavailable,
    SecureConnectionRejected,
    TimedOut,
    Cancelled,
    Unexpected
}

public interface IEmailConnection : IAsyncDisposable
{
    bool IsConnected { get; }
    ConnectedAccountContext? CurrentAccount { get; }
    Task<ConnectionResult> ConnectAsync(ConnectionRequest request, CancellationToken cancellationToken);
    Task DisconnectAsync(CancellationToken cancellationToken);
}
