using EmailJanitor.Abstractions;

namespace EmailJanitor.Tests.Support;

/// <summary>Keeps the known-company sender identities in memory, as the desktop's file store keeps them on disk.</summary>
public sealed class InMemoryKnownCompanySenderIdentityStore : IKnownCompanySenderIdentityStore
{
    public Dictionary<string, KnownCompanySenderIdentity> Identities { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Task<IReadOnlyDictionary<string, KnownCompanySenderIdentity>> LoadAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyDictionary<string, KnownCompanySenderIdentity>>(
            new Dictionary<string, KnownCompanySenderIdentity>(Identities, StringComparer.OrdinalIgnoreCase));

    public Task UpsertAsync(IReadOnlyCollection<KnownCompanySenderIdentity> identities, CancellationToken cancellationToken)
    {
        foreach (var identity in identities)
        {
            Identities[identity.SenderAddress] = identity;
        }

        return Task.CompletedTask;
    }
}
