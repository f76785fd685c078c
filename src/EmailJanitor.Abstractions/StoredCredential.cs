/*
 * Saved sign-in for one address. By default it uses app-password sign-in with no OAuth provider.
 */
namespace EmailJanitor.Abstractions;

public sealed record StoredCredential(
    string EmailAddress,
    string AppPassword,
    EmailAuthenticationMethod AuthenticationMethod = EmailAuthenticationMethod.AppPassword,
    EmailOAuthProvider OAuthProvider = EmailOAuthProvider.None);
