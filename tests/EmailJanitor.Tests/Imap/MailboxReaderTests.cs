/*
 * Checks read-only mailbox browsing: folder listing with counts, paged reading newest first, and a
 * body preview that must not set the Seen flag. A preview is addressed by folder, UIDVALIDITY and
 * UID, and a stale UIDVALIDITY is refused.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Tests.Support;
using MailKit;
using MailKit.Search;

namespace EmailJanitor.Tests.Imap;

public sealed class MailboxReaderTests
{
    [Fact]
    public async Task Reader_lists_folders_pages_newest_first_and_previews_without_marking_read()
    {
        var account = ImapTestAccount.Create();
        var messages = Enumerable.Range(1, 3)
            .Select(day =>
            {
                var message = ImapTestAccount.Message("anna@example.net", $"Message {day}", $"Body of message {day}.");
                // Message 1 is dated nine days ago and Message 3 seven days ago, so newest first
                // gives the order 3, 2, 1.
                message.Date = DateTimeOffset.Now.AddDays(day - 10);
                return message;
            })
            .ToArray();
        var uids = await account.AppendAsync(null, messages);
        await using var connection = await account.ConnectAsync();

        var folders = await connection.GetMailboxFoldersAsync(CancellationToken.None);
        var firstPage = await connection.ReadMailboxFolderAsync("INBOX", 0, 2, CancellationToken.None);
        // NextOffset is the offset to pass for the following page: 0 + 2 gives 2, then 2 + 1 gives
        // 3 once the last message has been read.
        var secondPage = await connection.ReadMailboxFolderAsync("INBOX", firstPage.NextOffset, 2, CancellationToken.None);
        // uids[0] is Message 1, the oldest message, which lands on the second page.
        var preview = await connection.ReadMessagePreviewAsync("INBOX", await InboxUidValidityAsync(account), uids[0], CancellationToken.None);

        var inbox = Assert.Single(folders, folder => folder.IsInbox);
        Assert.Equal((3, 3), (inbox.MessageCount, inbox.UnreadCount));
        Assert.Contains(folders, folder => folder.DisplayName == "Trash");
        Assert.True(firstPage.IsValid);
        Assert.Equal(["Message 3", "Message 2"], firstPage.Messages.Select(message => message.Subject));
        Assert.Equal(2, firstPage.NextOffset);
        Assert.Equal(["Message 1"], secondPage.Messages.Select(message => message.Subject));
        Assert.Equal(3, secondPage.NextOffset);
        Assert.Equal("Body of message 1.", preview.BodyText.Trim());
        using var client = await account.OpenClientAsync();
        await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
        // All three messages were appended without flags, so finding three unseen messages after
        // the preview shows the preview left the Seen flag unset.
        Assert.Equal(3, (await client.Inbox.SearchAsync(SearchQuery.NotSeen)).Count);
    }

    [Fact]
    public async Task A_preview_is_refused_when_the_folder_uidvalidity_changed()
    {
        var account = ImapTestAccount.Create();
        var uids = await account.AppendAsync(null, ImapTestAccount.Message("anna@example.net", "Hello"));
        // One more than the real value, read before the connection opens.
        var staleUidValidity = await InboxUidValidityAsync(account) + 1;
        await using var connection = await account.ConnectAsync();

        var refused = await Assert.ThrowsAsync<OrganizationException>(() =>
            connection.ReadMessagePreviewAsync("INBOX", staleUidValidity, uids[0], CancellationToken.None));

        Assert.Equal(OrganizationFailureKind.MailboxChanged, refused.FailureKind);
    }

    private static async Task<uint> InboxUidValidityAsync(ImapTestAccount account)
    {
        using var client = await account.OpenClientAsync();
        // UidValidity is filled in only after the folder is opened, so the folder is opened
        // read-only first.
        await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
        return client.Inbox.UidValidity;
    }
}
