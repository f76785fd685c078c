/*
 * Exposes a validated IMAP folder summary as read-only properties, plus two formatted strings for
 * a status line and a folder selector.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>Read-only IMAP folder summary.</summary>
public sealed class OrganizationMailboxFolderViewModel
{
    public OrganizationMailboxFolderViewModel(OrganizationMailboxFolder folder)
    {
        Folder = folder ?? throw new ArgumentNullException(nameof(folder));
        if (!folder.IsValid)
            throw new ArgumentException("Mailbox folder status must be valid.", nameof(folder));
    }

    public OrganizationMailboxFolder Folder { get; }
    public string FolderId => Folder.FolderId;
    public string DisplayName => Folder.DisplayName;
    public int MessageCount => Folder.MessageCount;
    public int UnreadCount => Folder.UnreadCount;
    public bool IsInbox => Folder.IsInbox;
    /// <summary>
    /// Counts use the N0 format, so 1234 messages with none unread read "1,234 total · all read"
    /// under an English culture.
    /// </summary>
    public string StatusText => UnreadCount == 0
        ? $"{MessageCount:N0} total · all read"
        : $"{MessageCount:N0} total · {UnreadCount:N0} unread";
    /// <summary>
    /// The dot separator here is padded with two spaces on each side, unlike StatusText.
    /// </summary>
    public string SelectorText => $"{DisplayName}  ·  {MessageCount:N0}";
}
