/*
 * Keeps saved sign-ins keyed by email address. LoadLastAsync and LoadAsync may return null, while
 * LoadAllAsync always returns a list, which may be empty.
 */
namespace EmailJanitor.Abstractions;

public interface ICredentialVault
{
    Task SaveAsync(StoredCredential credential, CancellationToken cancellationToken);
    Task<StoredCredential?> LoadLastAsync(CancellationToken cancellationToken);
    Task<StoredCredential?> LoadAsync(string emailAddress, CancellationToken cancellationToken);
    Task<IReadOnlyList<StoredCredential>> LoadAllAsync(CancellationToken cancellationToken);
    Task DeleteAsync(string emailAddress, CancellationToken cancellationToken);
}
