/*
 * Reads folders, pages of message headers and single message previews for browsing a mailbox. A
 * page is requested by folder id, offset and page size. Its NextOffset is where the next request
 * starts, and IsValid checks that it stays within the folder's message count. The IsValid checks
 * on the three records nest, so a page passes only if its folder and all of its messages pass.
 */
namespace EmailJanitor.Abstractions;

public interface IOrganizationMailboxReader
{
    Task<IReadOnlyList<OrganizationMailboxFolder>> GetMailboxFoldersAsync(CancellationToken cancellationToken);

    Task<OrganizationMailboxPage> ReadMailboxFolderAsync(
        string folderId,
        int offset,
        int pageSize,
        CancellationToken cancellationToken);

    /// <summary>
    /// Under IMAP a UID only has meaning together with the UIDVALIDITY it was read under, so the
    /// expected value is passed along with the UID.
    /// </summary>
    Task<OrganizationMessagePreview> ReadMessagePreviewAsync(
        string folderFullName,
        uint expectedUidValidity,
        uint messageUid,
        CancellationToken cancellationToken);
}

public sealed record OrganizationMailboxFolder(
    string FolderId,
    string DisplayName,
    int MessageCount,
    int UnreadCount,
    bool IsInbox)
{
    /// <summary>
    /// Requires 0 &lt;= UnreadCount &lt;= MessageCount and non-blank text values. For example, 5
    /// unread out of 3 messages fails.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(FolderId)
                           && !string.IsNullOrWhiteSpace(DisplayName)
                           && MessageCount >= 0
                           && UnreadCount >= 0
                           && UnreadCount <= MessageCount;
}

public sealed record OrganizationMailboxMessage(
    uint MessageUid,
    string SenderName,
    string SenderAddress,
    string Subject,
    DateTimeOffset? ReceivedAt,
    bool IsRead)
{
    /// <summary>
    /// The sender address and the subject are not checked here.
    /// </summary>
    public bool IsValid => MessageUid > 0 && !string.IsNullOrWhiteSpace(SenderName);
}

public sealed record OrganizationMailboxPage(
    OrganizationMailboxFolder Folder,
    IReadOnlyList<OrganizationMailboxMessage> Messages,
    int Offset,
    int NextOffset)
{
    /// <summary>
    /// For example, offset 50 with next offset 100 in a folder of 120 messages passes, while next
    /// offset 130 fails. An empty message list passes the All check.
    /// </summary>
    public bool IsValid => Folder.IsValid
                           && Messages.All(message => message.IsValid)
                           && Offset >= 0
                           && NextOffset >= Offset
                           && NextOffset <= Folder.MessageCount;
}

public sealed record OrganizationMessagePreview(string BodyText);
