namespace EmailJanitor.Abstractions;

/// <summary>
/// Progress snapshot emitted while scanning, so the GUI can show counts
/// rather than a frozen spinner.
/// </summary>
public sealed record OrganizationScanProgress(
	OrganizationScanPhase Phase,
	int Scanned,
	int Proposed,
	int Protected,
	int JunkSkipped,
	int CurrentDayProtected,
	int OperationCompleted,
	int OperationTotal,
	string Detail = "");
