using EmailJanitor.Abstractions;
using EmailJanitor.Tests.Support;
using MailKit;
using MimeKit;

namespace EmailJanitor.Tests.Imap;

public sealed class OrganizationTests
{
    private const string Friend = "friend@example.org";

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
        var identities = new InMemoryKnownCompanySenderIdentityStore();
        await using var connection = await account.ConnectAsync(identities);
        var progress = new RecordingProgress<OrganizationScanProgress>();

        var scan = await connection.ScanForOrganizationAsync(WithContentRule, progress, CancellationToken.None);

        Assert.Equal(7, scan.Scanned);
        Assert.Equal(1, scan.Protected);
        Assert.Equal(1, scan.JunkProposed);
        Assert.Equal(1, scan.CurrentDayProtected);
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
        var rule = Assert.Single(scan.Candidates, candidate => candidate.WasContentRuleApplied);
        Assert.Equal(("Work", "phoenix"), (rule.ContentRuleDestinationName, rule.ContentRuleMatch));
        var junk = Assert.Single(scan.Candidates, candidate => candidate.IsTrashRecommendation);
        Assert.Equal(BasicJunkCategory.AdvertisingPromotions, junk.JunkCategory);
        var bill = Assert.Single(scan.Candidates, candidate => candidate.ProposedFolder == ProFolder.Bills);
        Assert.Equal(("INBOX", uids[0], connection.CurrentAccount!.SessionId), (bill.FolderFullName, bill.MessageUid, bill.SessionId));
        Assert.True(bill.FolderUidValidity > 0);
        Assert.Equal("Verizon", identities.Identities["billing@verizon.com"].CompanyName);
        Assert.Equal(
            [OrganizationScanPhase.SenderProtection, OrganizationScanPhase.InboxClassification, OrganizationScanPhase.ContentRuleFolders, OrganizationScanPhase.InboxRemainder],
            progress.Reports.Select(report => report.Phase).Distinct());
        var remainder = scan.InboxRemainder!;
        Assert.True(remainder.IsConsistent && remainder.HasCompleteMessageDetails);
        Assert.Equal((7, 4, 1, 1, 1), (remainder.ServerVisibleRemaining, remainder.LeftUnselected, remainder.CurrentDayProtected,
            remainder.ExcludedJunkOrClutter, remainder.OtherFromOriginalSnapshot));
    }

    /// <summary>
    /// The Inbox that the scan sorts: a catalogue company's bill (its UID first), a newsletter, a content-rule match,
    /// a current-day message, a protected sender's mail, a junk promotion and a message that fits no rule.
    /// </summary>
    private static async Task<uint[]> PrepareInboxAsync(ImapTestAccount account)
    {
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

    private static MimeMessage Dated(MimeMessage message, DateTimeOffset date)
    {
        message.Date = date;
        return message;
    }
}
