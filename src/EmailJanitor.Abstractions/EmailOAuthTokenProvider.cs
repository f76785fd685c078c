/*
 * Gets OAuth access tokens per provider and email address. IsConfigured reports whether a provider
 * can be asked at all. EmailOAuthFailureKind lists the failure causes, and a token comes back
 * wrapped in OAuthAccessToken.
 */
namespace EmailJanitor.Abstractions;

public enum EmailOAuthProvider
{
    None,
    Microsoft,
    Google,
    Yahoo,
    Custom
}

public enum EmailOAuthFailureKind
{
    ProviderNotSupported,
    NotConfigured,
    SignInRequired,
    UserCancelled,
    AuthenticationFailed
}

public interface IEmailOAuthTokenProvider
{
    bool IsConfigured(EmailOAuthProvider provider);
    Task<OAuthAccessToken> AcquireAccessTokenAsync(
        EmailOAuthProvider provider,
        string emailAddress,
        bool allowInteractive,
        CancellationToken cancellationToken);

    Task RemoveAccountAsync(EmailOAuthProvider provider, string emailAddress, CancellationToken cancellationToken);
}

public sealed record OAuthAccessToken(string AccessToken);
