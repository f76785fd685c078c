namespace EmailJanitor.Abstractions;

public interface IOrganizationMailboxReader
{
    Task<IReadOnlyList<OrganizationMailboxFolder>> GetMailboxFoldersAsync(CancellationToken cancellationToken);

    Task<OrganizationMailboxPage> ReadMailboxFolderAsync(
        string folderId,
        int offset,
        int pageSize,
        CancellationToken cancellationToken);

    Task<OrganizationMessagePreview> ReadMessagePreviewAsync(
        string folderFullName,
        uint expectedUidValidity,
        uint messageUid,
        CancellationToken cancellationToken);
}
