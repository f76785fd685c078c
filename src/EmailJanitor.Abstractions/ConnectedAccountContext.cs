/*
 * Carries identifiers and display details for one connected account session.
 */
namespace EmailJanitor.Abstractions;

public sealed record ConnectedAccountContext(
    string AccountId,
    Guid SessionId,
    string EmailAddress,
    string ProviderDisplayName);
