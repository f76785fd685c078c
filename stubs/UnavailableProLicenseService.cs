// STAND-IN for the maker's Pro licence verification, which this repository cannot have.
// It refuses every registration key and always reports that no licence is installed, so Pro stays off.
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

public sealed class UnavailableProLicenseService : IProLicenseService
{
    public Task<ProLicenseStatus> GetStatusAsync(CancellationToken cancellationToken)
        => Task.FromResult(ProLicenseStatus.Missing);

    public Task InstallAsync(string registrationKey, CancellationToken cancellationToken)
        => Task.FromException(new ArgumentException("This registration key could not be verified.", nameof(registrationKey)));

    /// <summary>No licence is ever installed, so there is nothing to remove.</summary>
    public Task RemoveAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>There is no revocation list without the licence server.</summary>
    public Task RefreshRevocationListAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
