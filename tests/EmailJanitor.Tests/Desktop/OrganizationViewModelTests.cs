/*
 * Drives OrganizationViewModel against a real IMAP test account. Each test builds a DesktopShell,
 * connects through its connect command, turns Pro on in ProAsync, and then polls, because the
 * loads that Activate starts return nothing to await. Commands run through DesktopShell.RunAsync,
 * which returns once the command has finished. Persistence is checked with a second view model
 * from the same shell, which reads the same store files, or with a store opened on the shell's
 * path. Server-side state is set up and checked through a separate IMAP client.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Desktop.ViewModels;
using EmailJanitor.Tests.Support;
using MailKit;

namespace EmailJanitor.Tests.Desktop;

/// <summary>
/// The organization jobs that run without the WPF Dispatcher, through OrganizationViewModel as ConnectionViewModel
/// holds it, on an account connected to the Dovecot test server. Pro stays behind the licence: each test turns it on
/// itself with Activate(account, true).
/// </summary>
public sealed class OrganizationViewModelTests
{
    /// <summary>
    /// Each test gets a fresh account. Connecting fills Organization.Account, Pro is switched on
    /// for it, and the method returns the account so tests can prepare mail on the server.
    /// </summary>
    private static async Task<(ImapTestAccount Mail, OrganizationViewModel Organization)> ProAsync(DesktopShell desktop)
    {
        var mail = ImapTestAccount.Create();
        await desktop.ConnectAsync(mail.EmailAddress, mail.Password);
        var organization = desktop.Shell.Organization;
        organization.Activate(organization.Account!, true);
        await UntilLoadedAsync(organization);
        return (mail, organization);
    }

    /// <summary>
    /// The view model counts as loaded only when it is available and none of the custom-folder,
    /// cutoff or schedule loads is running; reading fields earlier would risk values that a later
    /// load overwrites.
    /// </summary>
    private static Task UntilLoadedAsync(OrganizationViewModel organization) => UntilAsync(() => organization.IsAvailable
        && !organization.IsCustomFolderLoading && !organization.IsDailyCutoffLoading && !organization.IsDailyScheduleLoading);

    /// <summary>Waits for the loads that Activate starts in the background; they have no awaitable of their own.</summary>
    private static async Task UntilAsync(Func<bool> condition)
    {
        // Polls every 10 ms for up to 10 seconds, then throws TimeoutException, so a load that
        // never finishes fails the test instead of hanging it.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The view model did not reach the expected state.");
            await Task.Delay(10);
        }
    }

    [Fact]
    public async Task CustomFolders_AddedThenRemoved_OnlyAnEmptyServerFolderIsDeleted()
    {
        await using var desktop = new DesktopShell();
        var (mail, organization) = await ProAsync(desktop);
        var store = new LocalCustomOrganizationFolderStore(desktop.StorePath("custom-organization-folders.json"));

        // A name of only spaces disables the add command. "Receipts" can be added but is refused
        // with an error status because it is one of the default folders.
        organization.NewCustomFolderName = "   ";
        Assert.False(organization.AddCustomFolderCommand.CanExecute(null));
        organization.NewCustomFolderName = "Receipts";
        await DesktopShell.RunAsync(organization.AddCustomFolderCommand);
        Assert.True(organization.IsCustomFolderStatusError);
        Assert.Equal("That folder is already included in the default set.", organization.CustomFolderStatus);

        foreach (var name in new[] { "Old Projects", "Receipts 2020", "Someday" })
        {
            organization.NewCustomFolderName = name;
            await DesktopShell.RunAsync(organization.AddCustomFolderCommand);
        }

        // The custom folders keep the order they were added in, Trash stays last in
        // DestinationOptions, and the store holds the same three names under the account id.
        Assert.Equal(["Old Projects", "Receipts 2020", "Someday"], organization.DestinationOptions.Where(option => option.IsCustom).Select(option => option.DisplayName));
        Assert.True(organization.DestinationOptions.Last().IsTrash);
        Assert.Equal(["Old Projects", "Receipts 2020", "Someday"], await store.LoadAsync(organization.Account!.AccountId, default));

        // Three server states are prepared: Old Projects exists and is empty, Receipts 2020 holds
        // one message, and Someday has no server folder.
        using (var client = await mail.OpenClientAsync())
        {
            await client.GetFolder(client.PersonalNamespaces[0])!.CreateAsync("Old Projects", true);
        }

        await mail.AppendToFolderAsync("Receipts 2020", ImapTestAccount.Message("shop@example.com", "Receipt"));

        // Removing takes two steps: the request, with the option as its parameter, opens a
        // confirmation, and confirming closes it and carries out the removal.
        async Task RemoveAsync(string name)
        {
            var option = organization.DestinationOptions.Single(option => option.DisplayName == name);
            await DesktopShell.RunAsync(organization.RequestRemoveCustomFolderCommand, option);
            Assert.True(organization.IsCustomFolderDeleteConfirmationOpen);
            await DesktopShell.RunAsync(organization.ConfirmRemoveCustomFolderCommand);
            Assert.False(organization.IsCustomFolderDeleteConfirmationOpen);
        }

        // The status differs by server state: an empty folder is deleted, a missing folder is
        // noted, and a folder that still holds messages is refused with its message count and an
        // error status.
        await RemoveAsync("Old Projects");
        Assert.Equal("Old Projects was removed, and its empty server folder was deleted.", organization.CustomFolderStatus);
        await RemoveAsync("Someday");
        Assert.Equal("Someday was removed. No server folder existed for it.", organization.CustomFolderStatus);

        await RemoveAsync("Receipts 2020");
        Assert.True(organization.IsCustomFolderStatusError);
        Assert.StartsWith("Receipts 2020 was not removed because the server folder contains 1 message.", organization.CustomFolderStatus);

        // The refused folder stays in the options, in the store and on the server with its one
        // message, while Old Projects is gone from the server.
        Assert.Equal(["Receipts 2020"], organization.DestinationOptions.Where(option => option.IsCustom).Select(option => option.DisplayName));
        Assert.Equal(["Receipts 2020"], await store.LoadAsync(organization.Account!.AccountId, default));
        using var check = await mail.OpenClientAsync();
        var folders = await check.GetFoldersAsync(check.PersonalNamespaces[0], StatusItems.Count);
        Assert.DoesNotContain(folders, folder => folder.FullName == "Old Projects");
        Assert.Equal(1, folders.Single(folder => folder.FullName == "Receipts 2020").Count);
    }

    [Fact]
    public async Task DailyCutoff_SavedTimeIsKeptForTheAccountAndAnInvalidTimeCannotBeSaved()
    {
        await using var desktop = new DesktopShell();
        var organization = (await ProAsync(desktop)).Organization;

        // Hour 13 makes the save command unavailable, so an invalid cutoff can never reach the
        // store.
        organization.DailyCutoffHourText = "13";
        Assert.False(organization.SaveDailyCutoffCommand.CanExecute(null));

        (organization.DailyCutoffHourText, organization.DailyCutoffMinuteText, organization.DailyCutoffMeridiem) = ("5", "30", "PM");
        await DesktopShell.RunAsync(organization.SaveDailyCutoffCommand);
        Assert.False(organization.IsDailyCutoffStatusError);
        Assert.Equal("Current-day protection saved at 5:30 PM for this account.", organization.DailyCutoffStatus);

        // A second view model from the same shell acts as a restart: it reads the same cutoff
        // file, splits the saved 17:30 back into "5", "30", "PM" and turns protection on.
        await using var restarted = desktop.NewOrganizationViewModel();
        restarted.Activate(organization.Account!, true);
        await UntilLoadedAsync(restarted);
        Assert.Equal(("5", "30", "PM"), (restarted.DailyCutoffHourText, restarted.DailyCutoffMinuteText, restarted.DailyCutoffMeridiem));
        Assert.True(restarted.IsCurrentDayProtectionEnabled);
    }

    [Fact]
    public async Task DailySchedule_SavedWithTheClosedAppTask_ClaimedOnceADayAtItsTime()
    {
        await using var desktop = new DesktopShell();
        var organization = (await ProAsync(desktop)).Organization;
        var accountId = organization.Account!.AccountId;

        // Unlike the cutoff, the schedule save still runs with hour 13. It reports the validation
        // message and registers no task.
        organization.IsDailyScheduleEnabled = true;
        (organization.DailyScheduleHourText, organization.DailyScheduleMinuteText, organization.DailyScheduleMeridiem) = ("13", "15", "AM");
        await DesktopShell.RunAsync(organization.SaveDailyScheduleCommand);
        Assert.Equal("Enter a valid time from 1:00 through 12:59 and choose AM or PM.", organization.DailyScheduleStatus);
        Assert.Empty(desktop.TaskScheduler.Tasks);

        // With hour 7 and the closed-app option on, the save registers a task for the account at
        // 7:15 in the recording scheduler.
        organization.DailyScheduleHourText = "7";
        organization.AllowScheduledScanWhileClosed = true;
        await DesktopShell.RunAsync(organization.SaveDailyScheduleCommand);
        Assert.False(organization.IsDailyScheduleStatusError);
        Assert.Equal(new TimeOnly(7, 15), desktop.TaskScheduler.Tasks[accountId]);

        // Claims are tried on tomorrow's local date, for which no claim exists yet. 7:14 is before
        // the time and fails, 7:16 claims the day, and 8:00 fails because the day is already
        // claimed.
        var tomorrow = DateOnly.FromDateTime(DateTime.Now).AddDays(1);
        DateTimeOffset At(int hour, int minute) => new(tomorrow.ToDateTime(new TimeOnly(hour, minute)));
        Assert.False(await organization.TryClaimScheduledScanForAccountAsync(accountId, At(7, 14), default));
        Assert.True(await organization.TryClaimScheduledScanForAccountAsync(accountId, At(7, 16), default));
        Assert.False(await organization.TryClaimScheduledScanForAccountAsync(accountId, At(8, 0), default));

        // Saving with the closed-app option off removes the task. Turning it back on registers it
        // again, and DisableScheduledTaskForAccountAsync removes it once more.
        organization.AllowScheduledScanWhileClosed = false;
        await DesktopShell.RunAsync(organization.SaveDailyScheduleCommand);
        Assert.Empty(desktop.TaskScheduler.Tasks);

        organization.AllowScheduledScanWhileClosed = true;
        await DesktopShell.RunAsync(organization.SaveDailyScheduleCommand);
        await organization.DisableScheduledTaskForAccountAsync(accountId);
        Assert.Empty(desktop.TaskScheduler.Tasks);
    }

    [Fact]
    public async Task Statistics_LifetimeTotalsAndTheLastRunLoadForTheAccount()
    {
        await using var desktop = new DesktopShell();
        var organization = (await ProAsync(desktop)).Organization;
        var account = organization.Account!;
        var store = new LocalOrganizationStatisticsStore(desktop.StorePath("organization-statistics.json"));
        // The two runs go straight into the store. The expected totals are 2 runs, 5+2=7
        // organized, 1+0=1 trashed, and 3 distinct destinations (Bills, Trash, Travel).
        await store.RecordCompletedRunAsync(account.AccountId, new OrganizationRunStatistics(
            Guid.NewGuid(), DateTimeOffset.UtcNow.AddDays(-1), 5, 5, 1, new Dictionary<string, int> { ["Bills"] = 4, ["Trash"] = 1 }, null), default);
        await store.RecordCompletedRunAsync(account.AccountId, new OrganizationRunStatistics(
            Guid.NewGuid(), DateTimeOffset.UtcNow, 3, 2, 0, new Dictionary<string, int> { ["Travel"] = 2 }, null), default);

        await using var restarted = desktop.NewOrganizationViewModel();
        restarted.Activate(account, true);
        await UntilAsync(() => restarted.HasRunDestinationStatistics); // filled last, after the lifetime totals

        Assert.Equal((2L, 7L, 1L, 3), (restarted.LifetimeRunsCompleted, restarted.LifetimeOrganizedCount, restarted.LifetimeTrashCount, restarted.LifetimeDestinationCount));
        // The last run is the second one recorded: selected 3, organized 2, trashed 0, and Travel
        // as its only destination.
        Assert.Equal((3, 2, 0), (restarted.RunSelectedCount, restarted.RunOrganizedCount, restarted.RunTrashCount));
        Assert.Equal("Travel", Assert.Single(restarted.RunDestinationStatistics).Destination);
        Assert.False(restarted.HasStatisticsStatus);
    }

    [Fact]
    public async Task ReviewPreview_LoadsThePlainBody_AndAChangedMailboxShowsItsStatus()
    {
        await using var desktop = new DesktopShell();
        var (mail, organization) = await ProAsync(desktop);
        // Append returns the new message's UIDs. INBOX's UIDVALIDITY is then read in read-only
        // mode, so the row can name the exact message.
        var uid = (await mail.AppendAsync(null, ImapTestAccount.Message("friend@example.com", "Plans", "See you on Friday.")))[0];
        uint uidValidity;
        using (var client = await mail.OpenClientAsync())
        {
            await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
            uidValidity = client.Inbox.UidValidity;
        }

        // The scan that lists review rows needs the WPF Dispatcher; the row here holds what it reports for the message.
        var account = organization.Account!;
        // Builds a review row for that UID under a given UIDVALIDITY, with callbacks that do
        // nothing.
        OrganizationCandidateViewModel Row(uint validity) => new(
            new OrganizationCandidate(Guid.NewGuid(), account.AccountId, account.SessionId, "INBOX", validity, uid,
                "Friend", "friend@example.com", "Plans", DateTimeOffset.Now.AddDays(-2), ProFolder.Personal, false),
            organization.DestinationOptions, () => { }, (_, _, _) => { });

        // Selecting the row starts a background preview load; once it ends, the body holds the
        // plain text part.
        organization.SelectedReviewCandidate = Row(uidValidity);
        await UntilAsync(() => !organization.IsReviewPreviewLoading);
        Assert.Equal("See you on Friday.", organization.ReviewPreviewBody.Trim());
        Assert.False(organization.IsReviewPreviewStatusError);

        // UIDVALIDITY + 1 no longer matches the mailbox, so the preview is refused: the body is
        // empty and the status is an error asking for a new scan.
        organization.SelectedReviewCandidate = Row(uidValidity + 1);
        await UntilAsync(() => !organization.IsReviewPreviewLoading);
        Assert.Equal(string.Empty, organization.ReviewPreviewBody);
        Assert.True(organization.IsReviewPreviewStatusError);
        Assert.Equal("This message changed or is no longer available at its scanned location. Run Organization again before moving it.", organization.ReviewPreviewStatus);
    }

    [Fact]
    public async Task FirstRunNotice_ShownBeforeTheFirstScan_NotNowReturnsWithoutScanningAndAsksAgain()
    {
        await using var desktop = new DesktopShell();
        var organization = (await ProAsync(desktop)).Organization;
        var dismissed = 0;
        organization.FirstRunNoticeDismissed += (_, _) => dismissed++;

        // The first scan request opens the notice instead of scanning. The state stays Ready, and
        // Scan is unavailable while the notice is open.
        await DesktopShell.RunAsync(organization.ScanCommand);

        Assert.True(organization.IsFirstRunNoticeOpen);
        Assert.Equal(OrganizationUiState.Ready, organization.State);
        Assert.False(organization.ScanCommand.CanExecute(null));

        // Dismissing closes the notice and raises FirstRunNoticeDismissed exactly once without
        // starting a scan.
        await DesktopShell.RunAsync(organization.DismissFirstRunOrganizationCommand);

        Assert.False(organization.IsFirstRunNoticeOpen);
        Assert.Equal(1, dismissed);
        Assert.Equal(OrganizationUiState.Ready, organization.State);

        // "Not now": nothing was accepted, so the next scan request shows the notice again.
        await DesktopShell.RunAsync(organization.ScanCommand);
        Assert.True(organization.IsFirstRunNoticeOpen);
    }
}
