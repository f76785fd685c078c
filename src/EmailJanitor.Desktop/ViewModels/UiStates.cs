using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>The pages of the main window; Connection is the start page.</summary>
public enum NavigationSection
{
    Connection,
    BasicClean,
    Organization,
    License,
    Help
}

public enum ConnectionUiState
{
    Ready,
    Connecting,
    Connected,
    Error
}

public enum ConnectionMessageTone
{
    Neutral,
    Progress,
    Success,
    Error
}

/// <summary>
/// BasicCleanUiState and OrganizationUiState have the same members but are separate types.
/// </summary>
public enum BasicCleanUiState
{
    Ready,
    Scanning,
    Review,
    Empty,
    Moving,
    Completed,
    Error
}

public enum OrganizationUiState
{
    Ready,
    Scanning,
    Review,
    Empty,
    Moving,
    Completed,
    Error
}

public enum LicenseUiState
{
    Ready,
    Activating,
    Active,
    Error
}

/// <summary>Outcome of one call that looks for a due Daily review.</summary>
public enum ScheduledOrganizationScanResult
{
    NotEligible,
    NotDue,
    Deferred,
    Failed,
    ReviewReady,
    NoReviewNeeded,
    AuthorizedMovesCompleted
}

public enum SupportPage
{
    AppPasswordHelp
}

/// <summary>
/// ToString returns DisplayName so that a list showing the record without a template shows the
/// label.
/// </summary>
public sealed record EncryptionOption(string DisplayName, ConnectionEncryption Value)
{
    public override string ToString() => DisplayName;
}
