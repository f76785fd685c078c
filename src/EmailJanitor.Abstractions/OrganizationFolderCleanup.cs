/*
 * Holds two folder-cleanup contracts. Emptying a folder goes prepare, then act:
 * PrepareFolderEmptyAsync yields a plan, and EmptyFolderAsync and UndoFolderEmptyAsync refer to
 * that plan only by planId. Legacy cleanup first finds the empty folders among the source folders
 * and then deletes them one name at a time, with both calls given the custom destinations.
 */
namespace EmailJanitor.Abstractions;

public interface IOrganizationFolderEmptyService
{
    Task<IReadOnlyList<OrganizationMailboxFolder>> GetFolderEmptyChoicesAsync(CancellationToken token);
    Task<OrganizationFolderEmptyPlan> PrepareFolderEmptyAsync(string folderFullName, CancellationToken token);

    Task<OrganizationMoveResult> EmptyFolderAsync(
        Guid planId,
        bool protectedAcknowledged,
        IProgress<OrganizationMoveProgress>? progress,
        CancellationToken token);

    Task<OrganizationMoveResult> UndoFolderEmptyAsync(Guid planId, IProgress<OrganizationMoveProgress>? progress, CancellationToken token);
}

public interface IOrganizationLegacyFolderService
{
    Task<IReadOnlyList<string>> FindEmptyLegacyFoldersAsync(
        IReadOnlyList<string> sourceFolders,
        IReadOnlyList<string> customDestinations,
        CancellationToken cancellationToken);

    Task<OrganizationFolderDeletionResult> DeleteEmptyLegacyFolderAsync(
        string folderName,
        IReadOnlyList<string> customDestinations,
        CancellationToken cancellationToken);
}
