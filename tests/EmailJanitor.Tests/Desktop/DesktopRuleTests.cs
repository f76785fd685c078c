/*
 * Checks the pure rules and the file-backed stores behind the desktop organization jobs: resolving
 * an address to a mail provider, checking address syntax, reading twelve-hour time fields,
 * deciding when a daily schedule is due, and keeping statistics, trash rules and company senders
 * per account. Each store test writes a JSON file at a temp path with a GUID in its name. It reads
 * the file back through a new store instance where persistence matters, and deletes it in finally.
 * The Run helper builds run statistics in which the selected count equals the organized count.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Desktop.ViewModels;

namespace EmailJanitor.Tests.Desktop;

/// <summary>The rules the desktop jobs rest on: provider resolution, time fields, schedule due-ness, the new stores.</summary>
public sealed class DesktopRuleTests
{
    [Fact]
    public void ProviderResolver_RecognisesGmailAndYahooDomainsAndFallsBackForAnythingElse()
    {
        var resolver = new EmailProviderResolver();

        // The second address shows that resolution trims surrounding spaces and a trailing dot and
        // ignores case. It also shows that the googlemail domain resolves to the same endpoint as
        // gmail: the same host, port 993 and implicit SSL/TLS.
        foreach (var address in new[] { "someone@gmail.com", " Someone@GoogleMail.com. " })
        {
            Assert.Equal(new ImapEndpoint("imap.gmail.com", 993, ConnectionEncryption.SslTls), resolver.Resolve(address).Endpoint);
        }

        // The regional and older Yahoo domains all resolve to one profile; only its display name
        // and host are checked here.
        foreach (var address in new[] { "a@yahoo.com", "a@yahoo.ca", "a@ymail.com", "a@rocketmail.com" })
        {
            var profile = resolver.Resolve(address);
            Assert.Equal("Yahoo Mail", profile.DisplayName);
            Assert.Equal("imap.mail.yahoo.com", profile.Endpoint.Host);
        }

        // Incomplete input (empty, no at sign, empty domain, a domain without a dot) and unknown
        // providers all come back as unrecognized instead of failing.
        foreach (var partial in new[] { "", "someone", "someone@", "someone@gmail", "someone@outlook.com" })
        {
            Assert.False(resolver.Resolve(partial).IsRecognized);
        }
    }

    [Fact]
    public void ProviderResolver_ValidatesAddressSyntax()
    {
        var resolver = new EmailProviderResolver();

        Assert.True(resolver.IsValidEmailAddress("someone@gmail.com"));
        // Spaces around the address are accepted, as are dots and a plus tag in the local part.
        Assert.True(resolver.IsValidEmailAddress(" first.last+tag@yahoo.ca "));
        // Each input breaks one rule: empty, no at sign, empty local part, empty domain, dotless
        // domain, an inner space, two at signs; the second argument names the input that failed.
        foreach (var invalid in new[] { "", "someone", "@gmail.com", "someone@", "someone@gmail", "some one@gmail.com", "a@b@gmail.com" })
        {
            Assert.False(resolver.IsValidEmailAddress(invalid), invalid);
        }
    }

    [Fact]
    public void TimeInput_ComposesTwelveHourFieldsAndRefusesOthers()
    {
        // Twelve-hour mapping: 5 PM becomes 17:00, 12 AM becomes midnight and 12 PM stays at noon.
        // The meridiem ignores case ("pm"), and hours and minutes may have one or two digits
        // ("09", "5").
        Assert.True(CurrentDayCutoffTimeInput.TryCompose("5", "00", "PM", out var evening));
        Assert.Equal(new TimeOnly(17, 0), evening);
        Assert.True(CurrentDayCutoffTimeInput.TryCompose("12", "00", "AM", out var midnight));
        Assert.Equal(new TimeOnly(0, 0), midnight);
        Assert.True(DailyScheduleTimeInput.TryCompose("12", "30", "pm", out var noon));
        Assert.Equal(new TimeOnly(12, 30), noon);
        Assert.True(DailyScheduleTimeInput.TryCompose("09", "5", "AM", out var morning));
        Assert.Equal(new TimeOnly(9, 5), morning);

        // Each tuple breaks one rule: hour 0 or 13, minute 60, an empty or unknown meridiem, an
        // empty field, a non-digit hour, or a three-digit minute even though its value is zero.
        foreach (var (hour, minute, meridiem) in new[]
                 {
                     ("0", "00", "AM"), ("13", "00", "PM"), ("5", "60", "PM"), ("5", "00", ""),
                     ("5", "00", "XM"), ("", "00", "AM"), ("5", "", "AM"), ("1a", "00", "AM"), ("5", "000", "AM")
                 })
        {
            Assert.False(CurrentDayCutoffTimeInput.TryCompose(hour, minute, meridiem, out _), $"{hour}:{minute} {meridiem}");
        }
    }

    [Fact]
    public void TimeInput_SplitsFormatsAndTogglesTheFields()
    {
        var time = new TimeOnly(0, 7);

        // 00:07 splits into hour "12", because midnight shows as 12 AM, and the zero-padded minute
        // "07". Format drops the hour's leading zero but pads the minute, so "09","05" becomes
        // "9:05 AM".
        Assert.Equal(("12", "07", "AM"), (CurrentDayCutoffTimeInput.GetHourText(time), CurrentDayCutoffTimeInput.GetMinuteText(time), CurrentDayCutoffTimeInput.GetMeridiem(time)));
        Assert.Equal("5:00 PM", CurrentDayCutoffTimeInput.Format(new TimeOnly(17, 0)));
        Assert.Equal("9:05 AM", DailyScheduleTimeInput.Format("09", "05", "AM"));
        Assert.Equal("PM", DailyScheduleTimeInput.ToggleMeridiem("AM"));
        Assert.Equal("AM", CurrentDayCutoffTimeInput.ToggleMeridiem("PM"));
    }

    [Fact]
    public void DailySchedule_IsDueOncePerDayFromItsTime()
    {
        // The schedule is enabled for 9:00 and has no claimed day yet. "today" is midnight at
        // offset zero, and each check below adds hours to it.
        var schedule = new OrganizationDailyScheduleSettings(true, new TimeOnly(9, 0), false, null);
        var today = new DateTimeOffset(2026, 3, 2, 0, 0, 0, TimeSpan.Zero);

        // 8.99 hours is 8:59:24, just before 9:00, so the schedule is not due yet; from 9:00
        // through 22:00 the same day it is due.
        Assert.False(schedule.IsDue(today.AddHours(8.99)));
        Assert.True(schedule.IsDue(today.AddHours(9)));
        Assert.True(schedule.IsDue(today.AddHours(22)));
        // Recording that date as the last attempt claims the day, so the schedule is not due that
        // evening but is due again at 9:00 the next day; it fires at most once per date.
        var claimed = schedule with { LastAttemptLocalDate = new DateOnly(2026, 3, 2) };
        Assert.False(claimed.IsDue(today.AddHours(22)));
        Assert.True(claimed.IsDue(today.AddDays(1).AddHours(9)));
        // A disabled schedule is never due, even after its time.
        Assert.False((schedule with { Enabled = false }).IsDue(today.AddHours(10)));
    }

    [Fact]
    public void DailySchedule_ASchedulePastTodaysTimeStartsTomorrow()
    {
        var now = new DateTimeOffset(2026, 3, 2, 10, 0, 0, TimeSpan.Zero);

        // Both schedules are configured at 10:00. The 9:00 one has already missed today, so it is
        // not due now but is due one day later; the 11:00 one becomes due an hour later the same
        // day.
        var late = OrganizationDailyScheduleSettings.Default.WithUserConfiguration(true, new TimeOnly(9, 0), true, now);
        var later = OrganizationDailyScheduleSettings.Default.WithUserConfiguration(true, new TimeOnly(11, 0), true, now);

        Assert.False(late.IsDue(now));
        Assert.True(late.IsDue(now.AddDays(1)));
        Assert.True(later.IsDue(now.AddHours(1)));
        // The third argument of WithUserConfiguration comes through as AllowWhileClosed.
        Assert.True(late.AllowWhileClosed);
    }

    [Fact]
    public async Task StatisticsStore_AddsRunsCorrectsTheLastAndKeepsAccountsApart()
    {
        var path = Path.Combine(Path.GetTempPath(), $"statistics-{Guid.NewGuid():N}.json");
        try
        {
            // The first run has 3 organized and 1 trashed, with destinations Receipts 2 and Trash
            // 1; the second has 2 organized, all to Receipts.
            var first = Run(organized: 3, trashed: 1, ("Receipts", 2), ("Trash", 1));
            var second = Run(organized: 2, trashed: 0, ("Receipts", 2));
            var store = new LocalOrganizationStatisticsStore(path);
            // The two calls spell the address in different case but must land in one account, so
            // account keys ignore case.
            await store.RecordCompletedRunAsync("Someone@Gmail.com", first, default);
            await store.RecordCompletedRunAsync("someone@gmail.com", second, default);
            // Undo of one Receipts message in the last run.
            await store.UpdateLastCompletedRunAsync("someone@gmail.com", second with { Selected = 2, Organized = 1, DestinationCounts = new Dictionary<string, int> { ["Receipts"] = 1 } }, default);

            // A new store on the same path proves the runs were written to the file and not only
            // kept in memory.
            var snapshot = await new LocalOrganizationStatisticsStore(path).LoadAsync("someone@gmail.com", default);

            // The totals count the corrected run, not its first version: organized 3+1=4, trashed
            // 1+0=1. Receipts 2+1=3 is found under the lower-case key, so destination names are
            // folded to lower case.
            Assert.Equal(2, snapshot.Lifetime.CompletedRuns);
            Assert.Equal(4, snapshot.Lifetime.Organized);
            Assert.Equal(1, snapshot.Lifetime.Trashed);
            Assert.Equal(3, snapshot.Lifetime.DestinationCounts["receipts"]);
            Assert.Equal(second.RunId, snapshot.LastCompletedRun!.RunId);
            Assert.Equal(1, snapshot.LastCompletedRun.Organized);
            Assert.False((await store.LoadAsync("other@gmail.com", default)).Lifetime.HasActivity);
            // Updating with the first run's RunId, which is not the latest run, throws
            // InvalidOperationException; only the last completed run can be corrected.
            await Assert.ThrowsAsync<InvalidOperationException>(() => store.UpdateLastCompletedRunAsync("someone@gmail.com", first, default));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task TrashRuleStore_AppliesUpsertsAndRemovalsPerAccount()
    {
        var path = Path.Combine(Path.GetTempPath(), $"trash-rules-{Guid.NewGuid():N}.json");
        try
        {
            var store = new LocalOrganizationTrashRuleStore(path);
            var deals = OrganizationTrashRule.Create("deals@shop.example", ProFolder.Subscriptions);
            var news = OrganizationTrashRule.Create("news@paper.example", ProFolder.Newsletters);
            await store.ApplyAsync("someone@gmail.com", [deals, news], [], default);
            // The removal names the sender in upper case and still removes the news rule, so
            // sender matching ignores case.
            await store.ApplyAsync("someone@gmail.com", [], [new OrganizationTrashRule("NEWS@paper.example", ProFolder.Newsletters)], default);

            // Loading through a new instance with an upper-case account returns only the deals
            // rule, unchanged.
            var rules = await new LocalOrganizationTrashRuleStore(path).LoadAsync("SOMEONE@gmail.com", default);

            Assert.Equal(deals, Assert.Single(rules));
            Assert.Empty(await store.LoadAsync("other@gmail.com", default));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task KnownCompanySenderStore_AnUpsertWhileTheFileIsLockedKeepsTheSavedSenders()
    {
        var path = Path.Combine(Path.GetTempPath(), $"known-company-senders-{Guid.NewGuid():N}.json");
        try
        {
            var store = new LocalKnownCompanySenderIdentityStore(path);
            await store.UpsertAsync([new KnownCompanySenderIdentity("billing@verizon.com", "Verizon", "Verizon", null, "Telecom", DateTimeOffset.UtcNow)], default);

            // While the file is held open with FileShare.None, the second upsert fails with an
            // IOException. The load afterwards shows that the failed write left the saved sender
            // in place.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                await Assert.ThrowsAnyAsync<IOException>(() => store.UpsertAsync(
                    [new KnownCompanySenderIdentity("billing@xfinity.com", "Xfinity", "Comcast", null, "Telecom", DateTimeOffset.UtcNow)], default));
            }

            Assert.Equal(["billing@verizon.com"], (await store.LoadAsync(default)).Keys);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// organized is passed twice, so Selected and Organized are equal; the destination pairs become
    /// the DestinationCounts dictionary.
    /// </summary>
    private static OrganizationRunStatistics Run(int organized, int trashed, params (string Destination, int Count)[] destinations)
        => new(
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            organized,
            organized,
            trashed,
            destinations.ToDictionary(pair => pair.Destination, pair => pair.Count),
            null);
}
