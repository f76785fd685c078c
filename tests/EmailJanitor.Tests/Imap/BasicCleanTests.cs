/*
 * Checks basic junk cleanup end to end against the test IMAP server. Each test seeds the account
 * through a separate MailKit client, connects the application's connection and runs ScanAsync. It
 * then hands the proposed candidates to MoveToTrashAsync and reopens a raw client to see where the
 * mail actually ended up. The second test shows that a move goes ahead only while each candidate's
 * recorded folder UIDVALIDITY still matches the server.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Tests.Support;
using MailKit;

namespace EmailJanitor.Tests.Imap;

public sealed class BasicCleanTests
{
    /// <summary>
    /// All four basic scan options are switched on; both tests share this value.
    /// </summary>
    private static readonly BasicScanOptions AllCategories = new(true, true, true, true);

    [Fact]
    public async Task Scan_proposes_unprotected_junk_and_the_trash_move_takes_it_out_of_the_inbox()
    {
        var account = ImapTestAccount.Create();
        // The account has sent mail to the friend, so the friend's newsletter below is the one
        // message the scan is expected to count as protected instead of proposing it.
        var friend = "friend@example.org";
        var toFriend = ImapTestAccount.Message("me@gmail.com", "Lunch?");
        toFriend.To.Clear();
        toFriend.To.Add(MimeKit.MailboxAddress.Parse(friend));
        await account.AppendAsync(SpecialFolder.Sent, toFriend);
        await account.AppendAsync(
            null,
            ImapTestAccount.Message("news@letters.example", "Weekly digest", headers: [("List-Id", "<weekly.letters.example>"), ("List-Unsubscribe", "<mailto:leave@letters.example>")]),
            ImapTestAccount.Message("deals@shop.example", "50% off: summer sale", headers: [("List-Unsubscribe", "<mailto:stop@shop.example>"), ("Precedence", "bulk")]),
            ImapTestAccount.Message(friend, "Our club newsletter", headers: [("List-Unsubscribe", "<mailto:off@example.org>")]),
            ImapTestAccount.Message("anna@example.net", "Photos from the weekend"));
        await using var connection = await account.ConnectAsync();

        var scan = await connection.ScanAsync(AllCategories, new Progress<BasicScanProgress>(), CancellationToken.None);

        // Only the four Inbox messages are scanned; the message in Sent is not counted.
        Assert.Equal(4, scan.Scanned);
        Assert.Equal(1, scan.Protected);
        // Both sides are sorted by subject, so "50% off: summer sale" comes before "Weekly digest"
        // because the digit sorts before the letter. The friend's newsletter and the plain photo
        // message are not candidates.
        Assert.Equal(
            [("50% off: summer sale", BasicJunkCategory.AdvertisingPromotions), ("Weekly digest", BasicJunkCategory.Newsletters)],
            scan.Candidates.Select(candidate => (candidate.Subject, candidate.Category)).Order());

        var moved = await connection.MoveToTrashAsync(scan.Candidates, new Progress<BasicTrashProgress>(), CancellationToken.None);

        Assert.True(moved.Succeeded);
        // The result must report the ids of exactly the candidates handed in, compared without
        // regard to order.
        Assert.Equal(scan.Candidates.Select(candidate => candidate.CandidateId).Order(), moved.MovedCandidateIds.Order());
        using var client = await account.OpenClientAsync();
        Assert.Equal(["Our club newsletter", "Photos from the weekend"], await ImapTestAccount.SubjectsAsync(client.Inbox));
        Assert.Equal(["50% off: summer sale", "Weekly digest"], await ImapTestAccount.SubjectsAsync(client.GetFolder(SpecialFolder.Trash)!));
    }

    [Fact]
    public async Task A_trash_move_is_refused_when_the_inbox_uidvalidity_changed()
    {
        var account = ImapTestAccount.Create();
        await account.AppendAsync(
            null,
            ImapTestAccount.Message("news@letters.example", "Weekly digest", headers: [("List-Unsubscribe", "<mailto:leave@letters.example>")]));
        await using var connection = await account.ConnectAsync();
        var scan = await connection.ScanAsync(AllCategories, new Progress<BasicScanProgress>(), CancellationToken.None);
        // Adding one to the recorded UIDVALIDITY makes every candidate look as if it came from an
        // earlier incarnation of the folder.
        var stale = scan.Candidates.Select(candidate => candidate with { FolderUidValidity = candidate.FolderUidValidity + 1 }).ToArray();

        var moved = await connection.MoveToTrashAsync(stale, new Progress<BasicTrashProgress>(), CancellationToken.None);

        Assert.Equal(BasicCleaningFailureKind.MailboxChanged, moved.FailureKind);
        Assert.Equal(0, moved.Moved);
        Assert.Empty(moved.MovedCandidateIds);
        using var client = await account.OpenClientAsync();
        // Because the move was refused, the digest is still in the Inbox.
        Assert.Equal(["Weekly digest"], await ImapTestAccount.SubjectsAsync(client.Inbox));
    }
}
