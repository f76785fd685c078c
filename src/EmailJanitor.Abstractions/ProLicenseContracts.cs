/*
 * Classifies why a Pro license check failed, with None as the default zero value.
 */
namespace EmailJanitor.Abstractions;

public enum ProLicenseFailureKind
{
    None,
    Missing,
    InvalidRegistration,
    Revoked,
    MachineBindingMismatch,
    ActivationDataInvalid,
    IntegrityCheckFailed
}
