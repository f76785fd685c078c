/*
 * Unit tests for the organization rules kept in the abstractions layer. They cover the daily
 * cutoff that protects current-day mail, checks on custom folder names, when a move result counts
 * as complete, and consistency checks on run statistics and inbox remainder summaries. They also
 * cover address and subject normalization, sender-memory keys with their JSON round trip, and
 * equality of trash rules. Each test builds plain values and asserts on the outcome, with no
 * server or shared state.
 */
using System.Text.Json;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Tests.Abstractions;

public sealed class OrganizationRuleTests
{
    /// <summary>
    /// A 17:00 cutoff; the tests pass UTC as the zone, so local time and offset time coincide.
    /// </summary>
    private static readonly TimeOnly Cutoff = new(17, 0);

    [Fact]
    public void CurrentDayPolicy_StartsTheMailDayAtTheCutoff()
    {
        var utc = TimeZoneInfo.Utc;
        var evening = new DateTimeOffset(2026, 6, 10, 18, 0, 0, TimeSpan.Zero);
        var morning = new DateTimeOffset(2026, 6, 10, 10, 0, 0, TimeSpan.Zero);

        // At 18:00 the mail day began at 17:00 today: a message at exactly 17:00 is included, so
        // the boundary is inclusive, and one tick earlier is not.
        Assert.True(OrganizationCurrentDayPolicy.IsCurrentDayMail(evening.AddHours(-1), evening, Cutoff, utc));
        Assert.False(OrganizationCurrentDayPolicy.IsCurrentDayMail(evening.AddHours(-1).AddTicks(-1), evening, Cutoff, utc));
        // Before today's cutoff the mail day began at yesterday's cutoff.
        Assert.True(OrganizationCurrentDayPolicy.IsCurrentDayMail(morning.AddHours(-16.5), morning, Cutoff, utc));
        // At 10:00 the boundary is yesterday's 17:00, 17 hours back: 16.5 hours back (17:30
        // yesterday) is inside, 18 hours back (16:00 yesterday) is outside.
        Assert.False(OrganizationCurrentDayPolicy.IsCurrentDayMail(morning.AddHours(-18), morning, Cutoff, utc));
        // A message without a date is never treated as current-day mail.
        Assert.False(OrganizationCurrentDayPolicy.IsCurrentDayMail(null, evening, Cutoff, utc));
    }

    [Fact]
    public void CurrentDayPolicy_MidnightCutoffDisablesProtection()
    {
        var now = new DateTimeOffset(2026, 6, 10, 18, 0, 0, TimeSpan.Zero);

        Assert.False(OrganizationCurrentDayPolicy.IsProtectionEnabled(OrganizationScanOptions.DisabledDailyCutoff));
        // With the disabled cutoff, even a message received at the current instant is not
        // protected.
        Assert.False(OrganizationCurrentDayPolicy.IsCurrentDayMail(now, now, OrganizationScanOptions.DisabledDailyCutoff, TimeZoneInfo.Utc));
    }

    [Fact]
    public void CurrentDayPolicy_CutoffInsideSpringForwardGapResolvesToFirstValidMinute()
    {
        // A custom rule with a one-hour shift from the second Sunday of March at 02:00 to the
        // first Sunday of November at 02:00, valid for every year.
        var rule = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(
            DateTime.MinValue.Date,
            DateTime.MaxValue.Date,
            TimeSpan.FromHours(1),
            TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 2, DayOfWeek.Sunday),
            TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 11, 1, DayOfWeek.Sunday));
        var zone = TimeZoneInfo.CreateCustomTimeZone("Test Eastern", TimeSpan.FromHours(-5), "Test Eastern", "EST", "EDT", [rule]);
        // 2026-03-08 02:00 local does not exist: clocks jump to 03:00 (-04:00).
        var now = new DateTimeOffset(2026, 3, 8, 12, 0, 0, TimeSpan.FromHours(-4));

        // 02:30 falls inside the skipped hour, and the test expects the boundary at 03:00 -04:00,
        // the first local time that exists after the gap.
        var boundary = OrganizationCurrentDayPolicy.GetCurrentDayBoundary(now, new TimeOnly(2, 30), zone);

        Assert.Equal(new DateTimeOffset(2026, 3, 8, 3, 0, 0, TimeSpan.FromHours(-4)), boundary);
    }

    /// <summary>
    /// The messages are compared verbatim. "action   required" shows that extra spacing and lower
    /// case still collide with a default folder.
    /// </summary>
    [Theory]
    [InlineData("", "Enter a folder name.")]
    [InlineData("   ", "Enter a folder name.")]
    [InlineData("Clients/2026", "Folder names cannot contain / or \\.")]
    [InlineData(@"Clients\2026", "Folder names cannot contain / or \\.")]
    [InlineData("action   required", "That folder is already included in the default set.")]
    [InlineData("Sent Items", "Choose a name that is not reserved by your email provider.")]
    [InlineData("..", "Choose a more specific folder name.")]
    public void FolderNamePolicy_RefusesUnusableNames(string name, string message)
    {
        Assert.False(OrganizationFolderNamePolicy.TryNormalizeCustomName(name, out _, out var validationMessage));
        Assert.Equal(message, validationMessage);
    }

    [Fact]
    public void FolderNamePolicy_FoldsWhitespaceAndLimitsLength()
    {
        // Trimming removes the outer padding, and the inner run of spaces and tab folds to a
        // single space.
        Assert.True(OrganizationFolderNamePolicy.TryNormalizeCustomName("  Client \t Projects  ", out var name, out _));
        Assert.Equal("Client Projects", name);
        // The 64-character limit is inclusive: 64 passes and 65 is refused.
        Assert.True(OrganizationFolderNamePolicy.TryNormalizeCustomName(new string('a', 64), out _, out _));
        Assert.False(OrganizationFolderNamePolicy.TryNormalizeCustomName(new string('a', 65), out _, out var tooLong));
        Assert.Equal("Use 64 characters or fewer.", tooLong);
        // A locked name is still recognized with padding and in lower case.
        Assert.True(OrganizationFolderNamePolicy.IsLockedName(" bills "));
    }

    [Fact]
    public void MoveResult_CompletesOnlyWhenCountsIdsAndReceiptsAgree()
    {
        var first = Receipt("Bills");
        var second = Receipt("Trash");
        var ids = new[] { first.CandidateId, second.CandidateId };
        var counts = new Dictionary<string, int> { ["Bills"] = 1, ["Trash"] = 1 };

        // Completed is true while Succeeded is false, so the two are separate checks, and the
        // BillsFifoArchived count does not block completion.
        var result = new OrganizationMoveResult(3, 2, 1, ids, counts, VerifiedMoves: [first, second], BillsFifoArchived: 4);

        Assert.True(result.Completed);
        Assert.False(result.Succeeded);
        // Each destination count must match the receipts for that destination: Bills 2 against one
        // Bills receipt fails.
        Assert.False((result with { DestinationCounts = new Dictionary<string, int> { ["Bills"] = 2, ["Trash"] = 1 } }).Completed);
        Assert.False((result with { VerifiedMoves = [first] }).Completed);
        // A receipt whose destination UID is 0 does not count as a verified move.
        Assert.False((result with { VerifiedMoves = [first, second with { DestinationMessageUid = 0 }] }).Completed);
        // Repeated candidate ids fail even when the count of ids is right.
        Assert.False((result with { MovedCandidateIds = [first.CandidateId, first.CandidateId] }).Completed);
        // Any failure kind makes the result incomplete.
        Assert.False((result with { FailureKind = OrganizationFailureKind.ConnectionLost }).Completed);
    }

    [Fact]
    public void RunStatistics_CountTrashAmongOrganizedDestinations()
    {
        // The padded lower-case " trash " key must still be recognized as the trash destination
        // for the totals to agree.
        var counts = new Dictionary<string, int> { ["Bills"] = 2, [" trash "] = 1 };
        var statistics = new OrganizationRunStatistics(Guid.NewGuid(), DateTimeOffset.UtcNow, 4, 3, 1, counts, null, 2);

        Assert.True(statistics.IsConsistent);
        Assert.False((statistics with { Trashed = 0 }).IsConsistent);
        Assert.False((statistics with { Organized = 4 }).IsConsistent);
        Assert.False((statistics with { Selected = 2 }).IsConsistent);
        // An empty run id alone makes the statistics inconsistent.
        Assert.False((statistics with { RunId = Guid.Empty }).IsConsistent);
    }

    [Fact]
    public void InboxRemainder_ExplainsEveryRemainingMessageOnce()
    {
        var messages = new[]
        {
            new OrganizationInboxRemainderMessage(7, "Ann", "ann@example.com", "Lunch", null, OrganizationInboxRemainderReason.LeftUnselected),
            new OrganizationInboxRemainderMessage(9, "Shop", "shop@example.com", "New", null, OrganizationInboxRemainderReason.ArrivedOrAppearedAfterScan)
        };
        // The totals describe the two listed messages: one left unselected and one that arrived
        // after the scan.
        var summary = new OrganizationInboxRemainderSummary(2, 1, 1, 0, 0, 0, 0, 0, 0, messages);

        Assert.True(summary.IsConsistent);
        Assert.False((summary with { ServerVisibleRemaining = 3 }).IsConsistent);
        // Moving the count from one reason to another keeps the total but no longer matches the
        // reasons of the listed messages.
        Assert.False((summary with { ArrivedOrAppearedAfterScan = 0, OtherFromOriginalSnapshot = 1 }).IsConsistent);
        // A blank subject makes a listed message invalid.
        Assert.False((summary with { Messages = [messages[0], messages[1] with { Subject = " " }] }).IsConsistent);
        // The same message listed twice is rejected.
        Assert.False((summary with { Messages = [messages[0], messages[0]] }).IsConsistent);
        // Without a message list, only the totals are checked.
        Assert.True((summary with { Messages = null }).IsConsistent);
    }

    [Fact]
    public void Identity_NormalizesAddressesAndSubjects()
    {
        // The display name and angle brackets are stripped, the "prvs=…=" tag prefix is removed
        // and the address is lowercased.
        Assert.Equal("billing@example.com", OrganizationIdentity.NormalizeAddress(" Billing <PRVS=1234=Billing@Example.COM> "));
        Assert.Equal("ann@example.com", OrganizationIdentity.NormalizeAddress("ANN@example.com"));
        // Accents are removed, punctuation and the curly apostrophe are dropped, case is lowered
        // and the double space is collapsed, so "Café’s  DEALS: 20% off!" becomes "cafes deals 20
        // off".
        Assert.Equal("cafes deals 20 off", OrganizationIdentity.NormalizeSubject("Café’s  DEALS: 20% off!"));
    }

    [Fact]
    public void SenderMemory_KeysOneSenderAndSubjectPatternPerAccount()
    {
        Assert.True(OrganizationSenderMemory.TryCreateMemoryKey("me@gmail.com", "Bills@Power.example", "Invoice 1042", out var key));
        Assert.True(OrganizationSenderMemory.IsMemoryKeyValid(key));
        // The key ignores account padding and case, the sender's display name, the "RE:" prefix
        // and the invoice number, so 1042 and 1043 share one key.
        Assert.True(OrganizationSenderMemory.TryCreateMemoryKey(" ME@gmail.com ", "Power <bills@power.example>", "RE: Invoice 1043", out var sameKey));
        Assert.Equal(key, sameKey);
        Assert.True(OrganizationSenderMemory.TryCreateMemoryKey("other@gmail.com", "bills@power.example", "Invoice 1042", out var otherAccount));
        Assert.NotEqual(key, otherAccount);
        Assert.True(OrganizationSenderMemory.TryCreateMemoryKey("me@gmail.com", "bills@power.example", "Payment received", out var otherPattern));
        Assert.NotEqual(key, otherPattern);
        // A subject made only of punctuation, or a sender with no address, yields no key.
        Assert.False(OrganizationSenderMemory.TryCreateMemoryKey("me@gmail.com", "bills@power.example", " !! ", out _));
        Assert.False(OrganizationSenderMemory.TryCreateMemoryKey("me@gmail.com", "no address", "Invoice", out _));
        // Key validation is case-sensitive, so a lowercased copy of a valid key is refused.
        Assert.False(OrganizationSenderMemory.IsMemoryKeyValid(key.ToLowerInvariant()));
    }

    [Fact]
    public void SenderMemory_MatchesItsDestinationAndSurvivesJson()
    {
        // The custom folder name is trimmed and its inner spacing folded, giving "custom:Home
        // Bills".
        var custom = OrganizationSenderMemory.CreateCustomFolder("me@gmail.com", "bills@power.example", "Invoice 1", "  Home   Bills ");
        var system = OrganizationSenderMemory.CreateSystemFolder("me@gmail.com", "bills@power.example", "Invoice 1", ProFolder.Bills);
        var trash = OrganizationSenderMemory.CreateTrash("me@gmail.com", "bills@power.example", "Invoice 1");

        Assert.Equal("custom:Home Bills", custom.DestinationIdentity);
        Assert.Equal("system:Bills", system.DestinationIdentity);
        Assert.Equal("trash", trash.DestinationIdentity);
        Assert.All(new[] { custom, system, trash }, memory => Assert.True(memory.IsValid));
        Assert.True(custom.Matches("me@gmail.com", "BILLS@power.example", "Invoice 2"));
        Assert.False(custom.Matches("me@gmail.com", "news@power.example", "Invoice 2"));
        // A system-folder memory built without a folder is invalid.
        Assert.False(new OrganizationSenderMemory(custom.SenderFingerprint, custom.SubjectPatternFingerprint, OrganizationSenderMemoryDestinationKind.SystemFolder).IsValid);
        // "Trash" cannot be used as a custom folder name.
        Assert.Throws<ArgumentException>(() => OrganizationSenderMemory.CreateCustomFolder("me@gmail.com", "bills@power.example", "Invoice", "Trash"));

        // A JSON round trip must give an equal record with the same memory key.
        var copy = JsonSerializer.Deserialize<OrganizationSenderMemory>(JsonSerializer.Serialize(system))!;
        Assert.Equal(system, copy);
        Assert.Equal(system.MemoryKey, copy.MemoryKey);
    }

    [Fact]
    public void TrashRule_ComparesByNormalizedSenderAndFolder()
    {
        // The set lookup depends on equality and hashing over the normalized sender and folder, so
        // the display name and case of the address do not matter.
        var rules = new HashSet<OrganizationTrashRule> { OrganizationTrashRule.Create("Deals <DEALS@shop.example>", ProFolder.Subscriptions) };

        Assert.Contains(OrganizationTrashRule.Create("deals@shop.example", ProFolder.Subscriptions), rules);
        Assert.DoesNotContain(OrganizationTrashRule.Create("deals@shop.example", ProFolder.Orders), rules);
    }

    /// <summary>
    /// Every call creates fresh Guids, so two receipts never share a candidate id; the last
    /// argument is true only for the Trash destination.
    /// </summary>
    private static OrganizationMovedMessageReceipt Receipt(string destination) =>
        new(Guid.NewGuid(), "me@gmail.com", Guid.NewGuid(), destination, destination, 1, 5, "Power", "bills@power.example", "Invoice", null, null, destination == "Trash");
}
