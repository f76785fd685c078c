/*
 * Describes the outcome of a Pro license check. Only the first four values are required, and every
 * other value has a default.
 */
namespace EmailJanitor.Abstractions;

public sealed record ProLicenseStatus(
    bool IsValid,
    string Edition,
    DateOnly? ExpiresOn,
    string? KeyFingerprint,
    DateOnly? ActivatedOn = null,
    string? MaskedRegistrationKey = null,
    ProLicenseFailureKind FailureKind = ProLicenseFailureKind.None,
    string? CustomerMessage = null,
    bool IsMachineBound = false,
    string? MachineFingerprint = null,
    int ReactivationsRemaining = 0,
    DateTimeOffset? RevocationListCheckedAtUtc = null,
    bool IsRevocationListCurrent = false,
    LicenseIntegrityState IntegrityState = LicenseIntegrityState.NotChecked)
{
    /// <summary>
    /// Missing is one shared instance. It reports an invalid Basic edition with FailureKind Missing
    /// and leaves every other value at its default, such as IntegrityState NotChecked.
    /// </summary>
    public static ProLicenseStatus Missing { get; } = new(false, Edition: "Basic", ExpiresOn: null, KeyFingerprint: null, FailureKind: ProLicenseFailureKind.Missing);
}
