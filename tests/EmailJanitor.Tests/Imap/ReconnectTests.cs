/*
 * Checks that a session dropped by the server is restored transparently at the next call and keeps
 * its session id.
 */
using EmailJanitor.Tests.Support;

namespace EmailJanitor.Tests.Imap;

public sealed class ReconnectTests
{
    [Fact]
    public async Task A_session_dropped_by_the_server_is_restored_at_the_next_operation_with_the_same_session_id()
    {
        var account = ImapTestAccount.Create();
        await using var connection = await account.ConnectAsync();
        var sessionId = connection.CurrentAccount!.SessionId;

        // Kick drops this account's session on the server side before the next call is made.
        TestImapServer.Kick(account.EmailAddress);
        var folders = await connection.GetMailboxFoldersAsync(CancellationToken.None);

        Assert.Contains(folders, folder => folder.IsInbox);
        Assert.True(connection.IsConnected);
        Assert.Equal(sessionId, connection.CurrentAccount!.SessionId);
    }
}
