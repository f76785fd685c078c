/*
 * Maps an email address to a ProviderProfile with an endpoint and display texts. Unless a profile
 * sets them, it recommends app-password sign-in and no OAuth provider.
 */
namespace EmailJanitor.Abstractions;

public interface IEmailProviderResolver
{
    ProviderProfile Resolve(string emailAddress);
    bool IsValidEmailAddress(string emailAddress);
}

public sealed record ProviderProfile(
    string DisplayName,
    ImapEndpoint Endpoint,
    string DetectionMessage,
    bool IsRecognized,
    EmailAuthenticationMethod RecommendedAuthenticationMethod = EmailAuthenticationMethod.AppPassword,
    EmailOAuthProvider RecommendedOAuthProvider = EmailOAuthProvider.None);
