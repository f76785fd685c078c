/*
 * Supplies a do-nothing sender identity store: one shared instance returns an empty
 * case-insensitive dictionary on load and discards upserted identities, so nothing persists.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Imap;

internal sealed class NoOpKnownCompanySenderIdentityStore : IKnownCompanySenderIdentityStore
{
    public static NoOpKnownCompanySenderIdentityStore Instance { get; } = new();

    private NoOpKnownCompanySenderIdentityStore()
    {
    }

    public Task<IReadOnlyDictionary<string, KnownCompanySenderIdentity>> LoadAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A new dictionary is built on every call, so changes made to one result never reach later
        // loads.
        return Task.FromResult<IReadOnlyDictionary<string, KnownCompanySenderIdentity>>(
            new Dictionary<string, KnownCompanySenderIdentity>(StringComparer.OrdinalIgnoreCase));
    }

    public Task UpsertAsync(
        IReadOnlyCollection<KnownCompanySenderIdentity> identities,
        CancellationToken cancellationToken)
    {
        // A cancelled token still throws here; otherwise the identities are ignored.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }
}
