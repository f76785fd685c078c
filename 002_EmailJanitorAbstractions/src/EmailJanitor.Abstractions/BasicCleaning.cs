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
    Unexpected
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
