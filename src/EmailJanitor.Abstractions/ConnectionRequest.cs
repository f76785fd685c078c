/*
 * Bundles what a connection attempt needs; the defaults mean app-password sign-in, no OAuth
 * provider and no interactive OAuth.
 */
namespace EmailJanitor.Abstractions;

public sealed record ConnectionRequest(
    string EmailAddress,
    string AppPassword,
    ImapEndpoint Endpoint,
    EmailAuthenticationMethod AuthenticationMethod = EmailAuthenticationMethod.AppPassword,
    EmailOAuthProvider OAuthProvider = EmailOAuthProvider.None,
    bool AllowInteractiveOAuth = false);
