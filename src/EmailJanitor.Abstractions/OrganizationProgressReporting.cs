/*
 * Defines the scan phases and move states that the scan and move progress types report.
 */
namespace EmailJanitor.Abstractions;
public enum OrganizationScanPhase
{
    SenderProtection,
    InboxClassification,
    ContentRuleFolders,
    InboxRemainder
}

public enum OrganizationMoveProgressState
{
    Preparing,
    Moving,
    Recovering,
    Verifying,
    Confirmed,
    Failed
}
