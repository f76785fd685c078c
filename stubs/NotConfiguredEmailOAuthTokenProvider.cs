// STAND-IN for OAuth sign-in (a provider's sign-in service, which this repository cannot have).
// No provider is configured: the program signs in with app passwords only.
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

public sealed class NotConfiguredEmailOAuthTokenProvider : IEmailOAuthTokenProvider
{
    private const string NotConfiguredMessage = "OAuth sign-in is not configured in this build. Use an app password.";

    public bool IsConfigured(EmailOAuthProvider provider) => false;

    public Task<OAuthAccessToken> AcquireAccessTokenAsync(
        EmailOAuthProvider provider,
        string emailAddress,
        bool allowInteractive,
        CancellationToken cancellationToken)
        => Task.FromException<OAuthAccessToken>(new EmailOAuthException(EmailOAuthFailureKind.NotConfigured, NotConfiguredMessage));

    public Task RemoveAccountAsync(EmailOAuthProvider provider, string emailAddress, CancellationToken cancellationToken)
        => Task.FromException(new EmailOAuthException(EmailOAuthFailureKind.NotConfigured, NotConfiguredMessage));
}
