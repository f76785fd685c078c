/*
 * Declares the contracts for scanning a connected mailbox for messages to organize, moving them,
 * deleting a custom organization folder, keeping per-account run statistics and preparing
 * spam-to-trash candidates. ScanForOrganizationAsync yields an OrganizationScanResult, and
 * OrganizeAsync takes a collection of OrganizationMoveRequest items. Both accept a nullable
 * IProgress, so a caller may pass null to skip progress reports, and both take a cancellation
 * token.
 */
namespace EmailJanitor.Abstractions;
public interface IOrganizationService
{
    ConnectedAccountContext CurrentAccount { get; }
    Task<OrganizationScanResult> ScanForOrganizationAsync(
        OrganizationScanOptions options,
        IProgress<OrganizationScanProgress>? progress,
        CancellationToken cancellationToken);
    Task<OrganizationMoveResult> OrganizeAsync(
        IReadOnlyCollection<OrganizationMoveRequest> requests,
        IProgress<OrganizationMoveProgress>? progress,
        CancellationToken cancellationToken);
    Task<OrganizationFolderDeletionResult> DeleteCustomOrganizationFolderAsync(
        string folderName,
        CancellationToken cancellationToken);
}
public interface IOrganizationStatisticsStore
{
    Task<OrganizationStatisticsSnapshot> LoadAsync(string accountId, CancellationToken cancellationToken);
    Task<OrganizationStatisticsSnapshot> RecordCompletedRunAsync(
        string accountId,
        OrganizationRunStatistics run,
        CancellationToken cancellationToken);
    /// <summary>
    /// This method, RecordCompletedRunAsync and LoadAsync are all keyed by the same accountId
    /// string, and the two writers return the resulting snapshot.
    /// </summary>
    Task<OrganizationStatisticsSnapshot> UpdateLastCompletedRunAsync(
        string accountId,
        OrganizationRunStatistics run,
        CancellationToken cancellationToken);
}
public interface IOrganizationSupplementalService
{
    Task<OrganizationSpamPlan> PrepareSpamTrashAsync(OrganizationScanOptions options, CancellationToken cancellationToken);
}
public sealed record OrganizationSpamPlan(IReadOnlyList<OrganizationCandidate> Candidates);
