// STAND-IN for Windows Credential Manager, which these (Linux) machines lack. Tests only: it keeps the
// saved sign-ins in memory, with the behaviour the program's vault has (upsert by address, last saved first).
using EmailJanitor.Abstractions;

namespace EmailJanitor.Tests.Stubs;

public sealed class InMemoryCredentialVault : ICredentialVault
{
    private readonly List<StoredCredential> _credentials = [];
    private readonly object _gate = new();

    public Task SaveAsync(StoredCredential credential, CancellationToken cancellationToken)
    {
        var normalized = credential with { EmailAddress = credential.EmailAddress.Trim() };
        lock (_gate)
        {
            _credentials.RemoveAll(existing => SameAddress(existing, normalized.EmailAddress));
            _credentials.Add(normalized);
        }

        return Task.CompletedTask;
    }

    public Task<StoredCredential?> LoadLastAsync(CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult(_credentials.LastOrDefault());
    }

    public Task<StoredCredential?> LoadAsync(string emailAddress, CancellationToken cancellationToken)
    {
        lock (_gate) return Task.FromResult(_credentials.FirstOrDefault(existing => SameAddress(existing, emailAddress)));
    }

    public Task<IReadOnlyList<StoredCredential>> LoadAllAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            IReadOnlyList<StoredCredential> all = _credentials
                .OrderBy(credential => credential.EmailAddress, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return Task.FromResult(all);
        }
    }

    public Task DeleteAsync(string emailAddress, CancellationToken cancellationToken)
    {
        lock (_gate) _credentials.RemoveAll(existing => SameAddress(existing, emailAddress));

        return Task.CompletedTask;
    }

    private static bool SameAddress(StoredCredential credential, string emailAddress)
        => string.Equals(credential.EmailAddress, emailAddress.Trim(), StringComparison.OrdinalIgnoreCase);
}
