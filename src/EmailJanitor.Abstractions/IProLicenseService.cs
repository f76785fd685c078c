/*
 * Declares cancellable async operations to read license status, install from a registration key,
 * remove the license and refresh the revocation list.
 */
namespace EmailJanitor.Abstractions;
public interface IProLicenseService
{
    Task<ProLicenseStatus> GetStatusAsync(CancellationToken cancellationToken);
    Task InstallAsync(string registrationKey, CancellationToken cancellationToken);
    Task RemoveAsync(CancellationToken cancellationToken);
    Task RefreshRevocationListAsync(CancellationToken cancellationToken);
}
