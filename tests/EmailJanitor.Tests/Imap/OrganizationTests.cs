/*
 * Drives the organization workflow against the test IMAP server. PrepareInboxAsync seeds a fixed
 * Inbox, ScanForOrganizationAsync proposes one destination or a trash recommendation per message,
 * and OrganizeAsync moves the chosen candidates and returns verified receipts plus an account of
 * what stays in the Inbox. Candidates carry the session id, folder, UIDVALIDITY and UID recorded
 * by the scan. The refusal tests change one of these through Relocated or a reconnect and expect
 * nothing to move. Other tests cover refiling and restoring through receipts, skipping a vanished
 * UID, recovering a dropped session and archiving an older bill from the same sender.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Tests.Support;
using MailKit;
using MimeKit;

namespace EmailJanitor.Tests.Imap;

public sealed class OrganizationTests
{
    /// <summary>
    /// Friend is the recipient of the Sent message and the sender of the Inbox photos; the scan is
    /// expected to mark that photo message as contact-protected.
    /// </summary>
    private const string Friend = "friend@example.org";

    /// <summary>
    /// Adds one content rule that sends messages containing "phoenix" to Work. The Garden club
    /// message's body spells it "Phoenix" with a capital, and the scan is still expected to match
    /// it.
    /// </summary>
    private static readonly OrganizationScanOptions WithContentRule = OrganizationScanOptions.Default with
    {
        ContentRules = [new OrganizationContentRule("rule-1", ["phoenix"], "Work", DestinationIsCustom: false)],
        ApplyUserContentRules = true
    };

    [Fact]
    public async Task Scan_proposes_one_destination_per_message_and_counts_what_it_leaves_alone()
    {
        var account = ImapTestAccount.Create();
        var uids = await PrepareInboxAsync(account);
        // The identity store lives in a fresh temporary directory, so it starts empty and anything
        // found in it afterwards was written by this scan.
        var identities = new LocalKnownCompanySenderIdentityStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "known-company-senders.json"));
        await using var connection = await account.ConnectAsync(identities);
        var progress = new RecordingProgress<OrganizationScanProgress>();

        var scan = await connection.ScanForOrganizationAsync(WithContentRule, progress, CancellationToken.None);

        // Seven Inbox messages are scanned, and the Sent message is not among them. Of these, one
        // is counted as protected, one is proposed as junk, and one is held back because it is
        // dated today.
        Assert.Equal(7, scan.Scanned);
        Assert.Equal(1, scan.Protected);
        Assert.Equal(1, scan.JunkProposed);
        Assert.Equal(1, scan.CurrentDayProtected);
        // Five of the seven messages become candidates; "Today's plan" (dated today) and "Hello
        // there" (no rule fits) do not. The junk candidate carries no folder and is a trash
        // recommendation. The friend's photos still get Personal but are flagged as
        // contact-protected.
        Assert.Equal(
            [
                ("50% off: summer sale", (ProFolder?)null, true, false),
                ("Garden club meeting", ProFolder.Work, false, false),
                ("Photos from the weekend", ProFolder.Personal, false, true),
                ("Weekly digest", ProFolder.Newsletters, false, false),
                ("Your bill is ready", ProFolder.Bills, false, false)
            ],
            scan.Candidates
                .Select(candidate => (candidate.Subject, candidate.ProposedFolder, candidate.IsTrashRecommendation, candidate.WasContactProtected))
                .OrderBy(row => row.Subject, StringComparer.Ordinal));
        // Only the Garden club message was routed by the content rule, and the candidate reports
        // both the destination name and the matched term.
        var rule = Assert.Single(scan.Candidates, candidate => candidate.WasContentRuleApplied);
        Assert.Equal(("Work", "phoenix"), (rule.ContentRuleDestinationName, rule.ContentRuleMatch));
        var junk = Assert.Single(scan.Candidates, candidate => candidate.IsTrashRecommendation);
        Assert.Equal(BasicJunkCategory.AdvertisingPromotions, junk.JunkCategory);
        var bill = Assert.Single(scan.Candidates, candidate => candidate.ProposedFolder == ProFolder.Bills);
        // The bill was appended first, so its candidate must point at uids[0] in INBOX within the
        // current session.
        Assert.Equal(("INBOX", uids[0], connection.CurrentAccount!.SessionId), (bill.FolderFullName, bill.MessageUid, bill.SessionId));
        Assert.True(bill.FolderUidValidity > 0);
        // The scan records the catalogue company's billing address in the store, together with its
        // company name.
        Assert.Equal("Verizon", (await identities.LoadAsync(CancellationToken.None))["billing@verizon.com"].CompanyName);
        // Distinct keeps the order in which phases first appear, so this also checks that the four
        // phases were reported in this sequence.
        Assert.Equal(
            [OrganizationScanPhase.SenderProtection, OrganizationScanPhase.InboxClassification, OrganizationScanPhase.ContentRuleFolders, OrganizationScanPhase.InboxRemainder],
            progress.Reports.Select(report => report.Phase).Distinct());
        var remainder = scan.InboxRemainder!;
        Assert.True(remainder.IsConsistent && remainder.HasCompleteMessageDetails);
        // Nothing has moved yet, so all seven messages are still visible, and the parts add up: 4
        // left unselected + 1 current-day + 1 junk + 1 other = 7.
        Assert.Equal((7, 4, 1, 1, 1), (remainder.ServerVisibleRemaining, remainder.LeftUnselected, remainder.CurrentDayProtected,
            remainder.ExcludedJunkOrClutter, remainder.OtherFromOriginalSnapshot));
    }

    [Fact]
    public async Task Organize_moves_the_selected_candidates_with_verified_receipts_and_explains_the_inbox_remainder()
    {
        var account = ImapTestAccount.Create();
        await PrepareInboxAsync(account);
        await using var connection = await account.ConnectAsync();
        var scan = await connection.ScanForOrganizationAsync(WithContentRule, null, CancellationToken.None);
        // Looks up a scan candidate by its unique subject; Single throws if that subject is
        // missing or repeated.
        OrganizationCandidate Candidate(string subject) => scan.Candidates.Single(candidate => candidate.Subject == subject);
        // Three folder moves (one of them to a custom folder named by string) plus one trash move,
        // so every kind of destination is covered.
        OrganizationMoveRequest[] requests =
        [
            new(Candidate("Your bill is ready"), ProFolder.Bills),
            new(Candidate("Weekly digest"), ProFolder.Newsletters),
            new(Candidate("Garden club meeting"), "Garden Club"),
            OrganizationMoveRequest.CreateTrash(Candidate("50% off: summer sale"))
        ];
        var progress = new RecordingProgress<OrganizationMoveProgress>();

        var result = await connection.OrganizeAsync(requests, progress, CancellationToken.None);

        Assert.True(result.Succeeded, $"failure: {result.FailureKind}");
        // Counts are keyed by destination display name, with one message in each.
        Assert.Equal(
            [("Bills", 1), ("Garden Club", 1), ("Newsletters", 1), ("Trash", 1)],
            result.DestinationCounts.Select(pair => (pair.Key, pair.Value)).Order());
        Assert.Equal(4, progress.Reports.Count(report => report.State == OrganizationMoveProgressState.Confirmed));
        using var client = await account.OpenClientAsync();
        // Each receipt is checked on the server: the destination's current UIDVALIDITY must match,
        // and the receipt's UID must lead to a message with the same subject.
        foreach (var receipt in result.VerifiedMoves!)
        {
            var folder = await client.GetFolderAsync(receipt.DestinationFolderFullName);
            await folder.OpenAsync(FolderAccess.ReadOnly);
            Assert.Equal(folder.UidValidity, receipt.DestinationUidValidity);
            var summary = Assert.Single(await folder.FetchAsync([new UniqueId(receipt.DestinationMessageUid)], MessageSummaryItems.Envelope));
            Assert.Equal(receipt.Subject, summary.Envelope!.Subject);
        }

        Assert.Equal(
            ["Hello there", "Photos from the weekend", "Today's plan"],
            await ImapTestAccount.SubjectsAsync(client.Inbox));
        // After the four moves three messages remain: 1 unselected (the photos) + 1 current-day +
        // 1 other = 3.
        var remainder = result.InboxRemainder!;
        Assert.True(remainder.IsConsistent && remainder.HasCompleteMessageDetails);
        Assert.Equal((3, 1, 1, 1), (remainder.ServerVisibleRemaining, remainder.LeftUnselected, remainder.CurrentDayProtected,
            remainder.OtherFromOriginalSnapshot));
    }

    [Fact]
    public async Task A_moved_message_is_refiled_and_then_restored_to_the_inbox_through_its_receipts()
    {
        var account = ImapTestAccount.Create();
        await PrepareInboxAsync(account);
        await using var connection = await account.ConnectAsync();
        var scan = await connection.ScanForOrganizationAsync(OrganizationScanOptions.Default, null, CancellationToken.None);
        var digest = scan.Candidates.Single(candidate => candidate.Subject == "Weekly digest");
        var organized = await connection.OrganizeAsync([new OrganizationMoveRequest(digest, ProFolder.Newsletters)], null, CancellationToken.None);

        // CreateCurrentSourceCandidate turns a receipt into a candidate for where the message now
        // sits, here in Newsletters, so it can be moved again as a correction.
        var refiled = await connection.OrganizeAsync(
            [new OrganizationMoveRequest(organized.VerifiedMoves![0].CreateCurrentSourceCandidate(), ProFolder.Later, isPostRunCorrection: true)],
            null,
            CancellationToken.None);
        var restored = await connection.OrganizeAsync(
            [OrganizationMoveRequest.CreateRestore(refiled.VerifiedMoves![0].CreateCurrentSourceCandidate(), "INBOX", "Inbox")],
            null,
            CancellationToken.None);

        Assert.True(refiled.Succeeded && restored.Succeeded);
        // The restore still reports the candidate id from the first scan, so that id survives
        // through both receipts.
        Assert.Equal([digest.CandidateId], restored.MovedCandidateIds);
        Assert.Equal(("Later", "Inbox"), (refiled.VerifiedMoves[0].DestinationDisplayName, restored.VerifiedMoves![0].DestinationDisplayName));
        // After the refile and the restore, the message is back in INBOX and both intermediate
        // folders are empty.
        Assert.Empty(await account.SubjectsAsync("Newsletters"));
        Assert.Empty(await account.SubjectsAsync("Later"));
        Assert.Contains("Weekly digest", await account.SubjectsAsync("INBOX"));
    }

    [Fact]
    public async Task A_request_whose_source_uidvalidity_changed_moves_nothing()
    {
        var account = ImapTestAccount.Create();
        await PrepareInboxAsync(account);
        await using var connection = await account.ConnectAsync();
        var scan = await connection.ScanForOrganizationAsync(OrganizationScanOptions.Default, null, CancellationToken.None);
        // The UIDVALIDITY is one higher than the server's, so the folder looks as if it was
        // replaced after the scan.
        var stale = Relocated(scan.Candidates.Single(candidate => candidate.Subject == "Weekly digest"), uidValidityOffset: 1);

        var result = await connection.OrganizeAsync([new OrganizationMoveRequest(stale, ProFolder.Newsletters)], null, CancellationToken.None);

        // The request is refused as MailboxChanged, and its single request is counted as skipped.
        Assert.Equal((OrganizationFailureKind.MailboxChanged, 0, 1), (result.FailureKind!.Value, result.Moved, result.Skipped));
        Assert.Contains("Weekly digest", await account.SubjectsAsync("INBOX"));
    }

    [Fact]
    public async Task A_request_of_another_session_is_refused()
    {
        var account = ImapTestAccount.Create();
        await PrepareInboxAsync(account);
        await using var connection = await account.ConnectAsync();
        var scan = await connection.ScanForOrganizationAsync(OrganizationScanOptions.Default, null, CancellationToken.None);
        var digest = scan.Candidates.Single(candidate => candidate.Subject == "Weekly digest");
        // Reconnecting issues a new session id, so the digest candidate now belongs to a session
        // that has ended.
        await connection.DisconnectAsync(CancellationToken.None);
        await connection.ConnectAsync(account.Request, CancellationToken.None);

        var result = await connection.OrganizeAsync([new OrganizationMoveRequest(digest, ProFolder.Newsletters)], null, CancellationToken.None);

        Assert.Equal((OrganizationFailureKind.MailboxChanged, 0), (result.FailureKind!.Value, result.Moved));
        Assert.Contains("Weekly digest", await account.SubjectsAsync("INBOX"));
    }

    [Fact]
    public async Task A_missing_source_uid_is_skipped_while_the_others_move()
    {
        var account = ImapTestAccount.Create();
        await PrepareInboxAsync(account);
        await using var connection = await account.ConnectAsync();
        var scan = await connection.ScanForOrganizationAsync(OrganizationScanOptions.Default, null, CancellationToken.None);
        var digest = scan.Candidates.Single(candidate => candidate.Subject == "Weekly digest");
        // Adding 1000 points the bill's candidate at a UID far beyond those of the seven appended
        // Inbox messages.
        var gone = Relocated(scan.Candidates.Single(candidate => candidate.Subject == "Your bill is ready"), uidOffset: 1000);

        var result = await connection.OrganizeAsync(
            [new OrganizationMoveRequest(digest, ProFolder.Newsletters), new OrganizationMoveRequest(gone, ProFolder.Bills)],
            null,
            CancellationToken.None);

        // A missing UID is skipped without failing the run: the digest moves, the bill stays put,
        // and only the digest's id is reported as moved.
        Assert.True(result.Completed);
        Assert.Equal((1, 1), (result.Moved, result.Skipped));
        Assert.Equal([digest.CandidateId], result.MovedCandidateIds);
        Assert.Equal(["Weekly digest"], await account.SubjectsAsync("Newsletters"));
    }

    [Fact]
    public async Task A_session_dropped_before_the_move_is_restored_and_the_move_completes()
    {
        var account = ImapTestAccount.Create();
        await PrepareInboxAsync(account);
        await using var connection = await account.ConnectAsync();
        var scan = await connection.ScanForOrganizationAsync(OrganizationScanOptions.Default, null, CancellationToken.None);
        var digest = scan.Candidates.Single(candidate => candidate.Subject == "Weekly digest");
        var progress = new RecordingProgress<OrganizationMoveProgress>();

        // Kick drops this account's session on the server side. OrganizeAsync must then report
        // Recovering, reconnect and still finish the move.
        TestImapServer.Kick(account.EmailAddress);
        var result = await connection.OrganizeAsync([new OrganizationMoveRequest(digest, ProFolder.Newsletters)], progress, CancellationToken.None);

        Assert.True(result.Succeeded, $"failure: {result.FailureKind}");
        Assert.Contains(progress.Reports, report => report.State == OrganizationMoveProgressState.Recovering);
        Assert.Equal(["Weekly digest"], await account.SubjectsAsync("Newsletters"));
    }

    [Fact]
    public async Task A_newer_bill_in_bills_archives_the_same_senders_bill_from_a_past_year()
    {
        var account = ImapTestAccount.Create();
        // Both messages in Bills are dated a year back, so they belong to a year before the new
        // bill.
        var lastYear = DateTimeOffset.Now.AddYears(-1);
        await account.AppendToFolderAsync(
            "Bills",
            Dated(ImapTestAccount.Message("billing@verizon.com", "Last year's bill"), lastYear),
            Dated(ImapTestAccount.Message("billing@xfinity.com", "Another company's bill"), lastYear));
        await account.AppendAsync(null, ImapTestAccount.Message("billing@verizon.com", "Your bill is ready"));
        await using var connection = await account.ConnectAsync();
        var scan = await connection.ScanForOrganizationAsync(OrganizationScanOptions.Default, null, CancellationToken.None);

        // The new bill is the only Inbox message and therefore the scan's only candidate.
        var result = await connection.OrganizeAsync(
            [new OrganizationMoveRequest(Assert.Single(scan.Candidates), ProFolder.Bills)], null, CancellationToken.None);

        Assert.True(result.Succeeded, $"failure: {result.FailureKind}");
        // Moving the new bill archives one older bill: the same sender's bill from last year goes
        // to Archive, while the other sender's bill stays in Bills.
        Assert.Equal((1, 1), (result.Moved, result.BillsFifoArchived));
        Assert.Equal(["Another company's bill", "Your bill is ready"], await account.SubjectsAsync("Bills"));
        Assert.Contains("Last year's bill", await account.SubjectsAsync("Archive"));
    }

    [Fact]
    public async Task A_bill_without_a_sender_address_moves_to_bills_without_a_failure()
    {
        var account = ImapTestAccount.Create();
        var unsigned = ImapTestAccount.Message("billing@verizon.com", "Statement attached");
        unsigned.From.Clear();
        var uids = await account.AppendAsync(null, ImapTestAccount.Message("billing@verizon.com", "Your bill is ready"), unsigned);
        await using var connection = await account.ConnectAsync();
        var scan = await connection.ScanForOrganizationAsync(OrganizationScanOptions.Default, null, CancellationToken.None);
        // The scan yields only the first bill. An offset of uids[1] - uids[0] retargets that
        // candidate at the sender-less message, and the empty string clears its sender, whereas
        // null would keep the old address.
        var senderless = Relocated(Assert.Single(scan.Candidates), uidOffset: uids[1] - uids[0], senderAddress: string.Empty);

        var result = await connection.OrganizeAsync([new OrganizationMoveRequest(senderless, ProFolder.Bills)], null, CancellationToken.None);

        // The sender-less bill moves with no failure. The first bill was not requested and stays
        // in the Inbox, so Bills holds only the statement.
        Assert.Equal(((OrganizationFailureKind?)null, 1), (result.FailureKind, result.Moved));
        Assert.Equal(["Statement attached"], await account.SubjectsAsync("Bills"));
    }

    /// <summary>
    /// The Inbox that the scan sorts: a catalogue company's bill (its UID first), a newsletter, a content-rule match,
    /// a current-day message, a protected sender's mail, a junk promotion and a message that fits no rule.
    /// </summary>
    private static async Task<uint[]> PrepareInboxAsync(ImapTestAccount account)
    {
        // This sent message is the only place where the account has written to Friend.
        var toFriend = ImapTestAccount.Message("me@gmail.com", "Lunch?");
        toFriend.To.Clear();
        toFriend.To.Add(MailboxAddress.Parse(Friend));
        await account.AppendAsync(SpecialFolder.Sent, toFriend);
        return await account.AppendAsync(
            null,
            ImapTestAccount.Message("billing@verizon.com", "Your bill is ready"),
            ImapTestAccount.Message("news@letters.example", "Weekly digest", headers: [("List-Id", "<weekly.letters.example>")]),
            ImapTestAccount.Message("anna@example.net", "Garden club meeting", "Notes on project Phoenix attached."),
            Dated(ImapTestAccount.Message("bob@example.net", "Today's plan"), DateTimeOffset.Now),
            ImapTestAccount.Message(Friend, "Photos from the weekend"),
            ImapTestAccount.Message("deals@shop.example", "50% off: summer sale", headers: [("List-Unsubscribe", "<mailto:stop@shop.example>"), ("Precedence", "bulk")]),
            ImapTestAccount.Message("someone@example.com", "Hello there"));
    }

    /// <summary>
    /// Changes the message in place and returns the same instance; the date also becomes the
    /// server's internal date when the message is appended.
    /// </summary>
    private static MimeMessage Dated(MimeMessage message, DateTimeOffset date)
    {
        message.Date = date;
        return message;
    }

    /// <summary>
    /// Rebuilds a candidate with an optional UIDVALIDITY or UID offset, or with another sender
    /// address; a null senderAddress keeps the original. The candidate must have a ProposedFolder
    /// because .Value is read, so a trash recommendation without one would throw
    /// InvalidOperationException.
    /// </summary>
    private static OrganizationCandidate Relocated(
        OrganizationCandidate candidate, uint uidValidityOffset = 0, uint uidOffset = 0, string? senderAddress = null) =>
        new(
            candidate.CandidateId,
            candidate.AccountId,
            candidate.SessionId,
            candidate.FolderFullName,
            candidate.FolderUidValidity + uidValidityOffset,
            candidate.MessageUid + uidOffset,
            candidate.SenderName,
            senderAddress ?? candidate.SenderAddress,
            candidate.Subject,
            candidate.ReceivedAt,
            candidate.ProposedFolder!.Value,
            candidate.WasContactProtected);
}
