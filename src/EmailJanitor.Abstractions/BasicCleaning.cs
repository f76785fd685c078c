/*
 * Describes a two-step junk cleanup for one connected account. ScanAsync takes the enabled
 * categories, reports counts through progress, and returns the candidates it found together with
 * the scanned and protected totals. MoveToTrashAsync then takes those candidates, or a subset of
 * them, and reports how many have moved out of the total. Failures come as BasicCleaningException,
 * whose FailureKind names the cause. Each candidate records its folder's UID validity next to its
 * message UID, so a move can be checked against the place the scan saw.
 */
namespace EmailJanitor.Abstractions;

public enum BasicJunkCategory
{
    AdvertisingPromotions,
    Newsletters,
    SocialNotifications,
    MarketingBulk
}

public enum BasicScanPhase
{
    SenderProtection,
    InboxScan
}

public enum BasicCleaningFailureKind
{
    ConnectionLost,
    ContactProtectionUnavailable,
    TrashFolderUnavailable,
    MailboxChanged,
    MoveNotSupported,
    MoveVerificationFailed,
    ServerUnavailable,
    Cancelled,
    Unexpected,
    AuthenticationFailed
}

public interface IBasicCleaningService
{
    ConnectedAccountContext? CurrentAccount { get; }
    Task<BasicScanResult> ScanAsync(BasicScanOptions options, IProgress<BasicScanProgress> progress, CancellationToken cancellationToken);

    Task<BasicTrashResult> MoveToTrashAsync(
        IReadOnlyCollection<BasicJunkCandidate> candidates,
        IProgress<BasicTrashProgress> progress,
        CancellationToken cancellationToken);
}

/// <summary>
/// Each flag switches on the BasicJunkCategory of the same name. AnyEnabled is true when at least
/// one flag is set: only Newsletters gives true, and all four false gives false.
/// </summary>
public sealed record BasicScanOptions(
    bool AdvertisingPromotions,
    bool Newsletters,
    bool SocialNotifications,
    bool MarketingBulk)
{
    public bool AnyEnabled => AdvertisingPromotions || Newsletters || SocialNotifications || MarketingBulk;
}

public sealed record BasicScanProgress(
    BasicScanPhase Phase,
    int Scanned,
    int Found,
    int Protected,
    int OperationCompleted,
    int OperationTotal);

public sealed record BasicScanResult(IReadOnlyList<BasicJunkCandidate> Candidates, int Scanned, int Protected);

/// <summary>
/// One Inbox message proposed for Trash, with the server location that the Trash move verifies.
/// </summary>
public sealed record BasicJunkCandidate(
    Guid CandidateId,
    string AccountId,
    Guid SessionId,
    string FolderFullName,
    uint FolderUidValidity,
    uint MessageUid,
    string SenderName,
    string SenderAddress,
    string Subject,
    DateTimeOffset? ReceivedAt,
    BasicJunkCategory Category);

public sealed record BasicTrashProgress(int Moved, int Total, string Stage);

/// <summary>
/// Both constructors build the message from the kind, so MoveNotSupported gives "Basic cleaning
/// failed: MoveNotSupported.". The second one also keeps the underlying exception as
/// InnerException.
/// </summary>
public sealed class BasicCleaningException : Exception
{
    public BasicCleaningException(BasicCleaningFailureKind failureKind)
        : base($"Basic cleaning failed: {failureKind}.")
    {
        FailureKind = failureKind;
    }

    public BasicCleaningException(BasicCleaningFailureKind failureKind, Exception innerException)
        : base($"Basic cleaning failed: {failureKind}.", innerException)
    {
        FailureKind = failureKind;
    }

    public BasicCleaningFailureKind FailureKind { get; }
}
