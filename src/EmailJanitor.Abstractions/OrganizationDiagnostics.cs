/*
 * Defines enums that classify how a license integrity check ended, why an organize run failed and
 * why a message remained in the inbox. NotChecked is the default zero value of
 * LicenseIntegrityState.
 */
namespace EmailJanitor.Abstractions;

public enum LicenseIntegrityState
{
    NotChecked,
    Verified,
    DevelopmentBypass,
    ManifestMissing,
    VerificationFailed
}

public enum OrganizationFailureKind
{
    ProLicenseRequired,
    ConnectionLost,
    ContactProtectionUnavailable,
    MailboxChanged,
    FolderUnavailable,
    MoveNotSupported,
    MoveVerificationFailed,
    ServerUnavailable,
    Cancelled,
    Unexpected,
    SavedRulesUnavailable
}

public enum OrganizationInboxRemainderReason
{
    ArrivedOrAppearedAfterScan,
    LeftUnselected,
    CurrentDayProtected,
    MissingReceivedDate,
    ExcludedJunkOrClutter,
    DeletedFlagged,
    MissingSenderMetadata,
    OtherFromOriginalSnapshot
}
