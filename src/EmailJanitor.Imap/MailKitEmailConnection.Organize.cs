/*
 * Moves confirmed messages out of their scanned source folders into destination folders on the
 * IMAP server, and counts a move only once it is proved. OrganizeAsync holds the operation gate
 * for the whole run. It groups requests by source folder and UIDVALIDITY, fetches each group's
 * message identities, and resolves and caches each destination. It then moves one message at a
 * time through RunWithRecoveryAsync, so a dropped session is reconnected and the step repeated. A
 * move counts only when a COPYUID answer, or a later search of the destination above the UIDNEXT
 * taken before the move, fixes its destination UID. Confirmed bills then drive an archive of the
 * same sender's older bills, and the Inbox remainder is read last.
 */
using EmailJanitor.Abstractions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;

namespace EmailJanitor.Imap;

public sealed partial class MailKitEmailConnection
{
    /// <summary>
    /// Records every failure in failureKind and returns a result rather than throwing for mail
    /// errors. Only a cancellation while waiting for the gate leaves this method as an exception.
    /// </summary>
    public async Task<OrganizationMoveResult> OrganizeAsync(
        IReadOnlyCollection<OrganizationMoveRequest> requests,
        IProgress<OrganizationMoveProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(requests);
        var account = _connectedAccount;
        var receipts = new List<OrganizationMovedMessageReceipt>();
        // Keyed by destination display name, ignoring case, and counting confirmed receipts per
        // destination.
        var destinationCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        OrganizationFailureKind? failureKind = null;
        OrganizationInboxRemainderSummary? remainder = null;
        var billsFifoArchived = 0;
        // Built from whatever state exists when it is called, so each exit reports the work done
        // so far. The not-moved count is requests minus receipts: 10 requests with 7 receipts
        // gives 3, whether they were skipped, unconfirmed, duplicated or never reached.
        OrganizationMoveResult Result() => new(
            requests.Count,
            receipts.Count,
            requests.Count - receipts.Count,
            receipts.Select(receipt => receipt.CandidateId).ToArray(),
            destinationCounts,
            failureKind,
            remainder,
            receipts.ToArray(),
            billsFifoArchived);

        // Without a connected account, the method returns before the gate is taken and leaves the
        // remainder null.
        if (account is null)
        {
            failureKind = OrganizationFailureKind.ConnectionLost;
            return Result();
        }

        // Every request must come from the scan or run of this very session; anything else is refused whole.
        if (requests.Any(request => request.Candidate.SessionId != account.SessionId
                                    || !string.Equals(request.Candidate.AccountId, account.AccountId, StringComparison.OrdinalIgnoreCase)))
        {
            failureKind = OrganizationFailureKind.MailboxChanged;
            return Result();
        }

        // processed counts moves attempted and is undone for a move that is not confirmed.
        // currentItem is the ordinal of the request being handled, and only the per-message loop
        // advances it.
        int processed = 0, failedOrSkipped = 0, currentItem = 0;
        void Report(OrganizationMoveProgressState state, string stage, OrganizationMoveRequest? request = null) =>
            progress?.Report(new OrganizationMoveProgress(
                receipts.Count,
                requests.Count,
                failedOrSkipped,
                currentItem,
                state,
                stage,
                request?.Candidate.SenderName,
                request?.Candidate.Subject,
                request?.DestinationFolderName,
                processed,
                receipts.Count));

        // A cancellation here throws out of the method before the try. The gate is released in the
        // finally below only once it has been acquired.
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // One scope with a budget of 5 reconnects is shared by every step of this run, including
        // the Inbox remainder read at the end.
        var scope = new SessionRecoveryScope("Organize", LongOperationReconnectBudget, usesContinuousRecovery: true);
        OrganizationMoveRequest? current = null;
        // current is set for each message and cleared before the bills archive, so a reconnect
        // report names the request in flight, if any.
        void Reconnecting() => Report(
            OrganizationMoveProgressState.Recovering, "The server connection dropped; reconnecting and continuing automatically", current);
        try
        {
            Report(OrganizationMoveProgressState.Preparing, "Preparing the confirmed move");
            var destinations = new Dictionary<string, (string FullName, string DisplayName)>(StringComparer.OrdinalIgnoreCase);
            var billsBySender = new Dictionary<string, List<OrganizationMovedMessageReceipt>>(StringComparer.OrdinalIgnoreCase);
            // DistinctBy drops repeated candidates, but requests.Count still includes them. For 3
            // requests where two share a candidate id, at most 2 receipts result and 1 is reported
            // not moved. Grouping by folder and UIDVALIDITY means one identity fetch per source
            // folder state.
            foreach (var group in requests
                         .DistinctBy(request => request.Candidate.CandidateId)
                         .GroupBy(request => (request.Candidate.FolderFullName, request.Candidate.FolderUidValidity)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sourceUids = group.Select(request => new UniqueId(request.Candidate.MessageUid)).Distinct().ToArray();
                // Only this preparing step honours the caller's token. Once a message's move
                // begins, the steps below run with CancellationToken.None.
                var identities = await RunWithRecoveryAsync(
                        scope,
                        "organize-prepare",
                        client => FetchMoveIdentitiesAsync(client, group.Key.FolderFullName, group.Key.FolderUidValidity, sourceUids, cancellationToken),
                        cancellationToken,
                        Reconnecting)
                    .ConfigureAwait(false);
                // A changed UIDVALIDITY means the scan's UIDs no longer name the same messages.
                // The whole group is skipped and the run goes on with the other groups.
                if (identities is null)
                {
                    failureKind = OrganizationFailureKind.MailboxChanged;
                    failedOrSkipped += group.Count();
                    Report(OrganizationMoveProgressState.Failed, "The source folder changed after the scan");
                    continue;
                }

                foreach (var request in group)
                {
                    // Cancellation stops between messages: a move that started is finished and verified.
                    cancellationToken.ThrowIfCancellationRequested();
                    current = request;
                    currentItem++;
                    var sourceUid = new UniqueId(request.Candidate.MessageUid);
                    // A UID missing from the fetch means the message left the folder after the
                    // scan.
                    if (!identities.TryGetValue(sourceUid, out var identity))
                    {
                        failedOrSkipped++;
                        Report(OrganizationMoveProgressState.Failed, "The message is no longer in its folder and was skipped", request);
                        continue;
                    }

                    // The keys for trash and for each restore folder begin with a NUL character,
                    // keeping them apart in the cache from plain folder names that do not begin
                    // with one.
                    var destinationKey = request.IsTrashDestination ? "\0trash"
                        : request.IsRestoreDestination ? "\0restore\0" + request.RestoreDestinationFolderFullName
                        : request.DestinationFolderName;
                    if (!destinations.TryGetValue(destinationKey, out var destination))
                    {
                        // Resolving may create the folder, and each distinct destination is
                        // resolved once per run.
                        destination = await RunWithRecoveryAsync(
                                scope,
                                "organize-destination",
                                client => ResolveDestinationAsync(client, request, CancellationToken.None),
                                CancellationToken.None,
                                Reconnecting)
                            .ConfigureAwait(false);
                        destinations[destinationKey] = destination;
                    }

                    // The work item carries state across retries after a reconnect: the UID floor
                    // taken before the move, whether MOVE was sent, and the proof found.
                    var item = new OrganizationMoveWorkItem(request, sourceUid, identity, destination.FullName);
                    Report(OrganizationMoveProgressState.Moving, $"Moving to {destination.DisplayName}", request);
                    // If the session drops mid-move, the repeated step searches the source first,
                    // so a message already gone is not moved twice. The result is read from item,
                    // not from the return value.
                    await RunWithRecoveryAsync(
                            scope,
                            "organize-move",
                            client => MoveWorkItemAsync(client, item, CancellationToken.None),
                            CancellationToken.None,
                            Reconnecting)
                        .ConfigureAwait(false);
                    processed++;
                    // A move that the server acknowledged but that produced no COPYUID UID is
                    // proved by searching the destination instead.
                    if (item is { Verified: false, ServerAcknowledged: true })
                    {
                        Report(OrganizationMoveProgressState.Verifying, $"Confirming the message in {destination.DisplayName}", request);
                        await RunWithRecoveryAsync(
                                scope,
                                "organize-verify",
                                client => VerifyBySearchAsync(client, item, CancellationToken.None),
                                CancellationToken.None,
                                Reconnecting)
                            .ConfigureAwait(false);
                    }

                    // Confirmation needs all three: Verified, a destination UID and a destination
                    // UIDVALIDITY.
                    if (item is not { Verified: true, DestinationUid: { } destinationUid, DestinationUidValidity: { } destinationUidValidity })
                    {
                        // Counted once: as failed or skipped, no longer as processed.
                        processed--;
                        failedOrSkipped++;
                        // The first failure kind is kept. A move never acknowledged, such as a
                        // message gone from the source before MOVE was sent, adds no kind.
                        failureKind ??= item.ServerAcknowledged ? OrganizationFailureKind.MoveVerificationFailed : null;
                        Report(OrganizationMoveProgressState.Failed, "The move could not be confirmed and was not counted", request);
                        continue;
                    }

                    var verified = new VerifiedOrganizationMove(
                        sourceUid, destinationUid, item.MoveIdentity, request.Candidate.CandidateId, destination.FullName, request.IsTrashDestination);
                    // The sender falls back to the normalized From address of the fetched
                    // envelope, and the received time falls back to the server's internal date.
                    var receipt = new OrganizationMovedMessageReceipt(
                        verified.CandidateId,
                        account.AccountId,
                        account.SessionId,
                        destination.DisplayName,
                        verified.DestinationFolderFullName,
                        destinationUidValidity,
                        verified.DestinationUid.Id,
                        request.Candidate.SenderName,
                        string.IsNullOrWhiteSpace(request.Candidate.SenderAddress) ? identity.SenderAddress ?? string.Empty : request.Candidate.SenderAddress,
                        request.Candidate.Subject,
                        request.Candidate.ReceivedAt ?? identity.InternalDate,
                        verified.Identity.MessageId,
                        verified.IsTrashDestination);
                    receipts.Add(receipt);
                    destinationCounts[receipt.DestinationDisplayName] = destinationCounts.GetValueOrDefault(receipt.DestinationDisplayName) + 1;
                    // Bills receipts are grouped by sender for the archive pass; a receipt with an
                    // empty sender address takes no part.
                    if (request.DestinationFolder == ProFolder.Bills && receipt.SenderAddress.Length > 0)
                    {
                        billsBySender.TryAdd(receipt.SenderAddress, []);
                        billsBySender[receipt.SenderAddress].Add(receipt);
                    }

                    Report(OrganizationMoveProgressState.Confirmed, $"Confirmed in {destination.DisplayName}", request);
                }
            }

            current = null;
            // Runs only after every move, so each sender's newest just-confirmed bill bounds which
            // older bills are archived.
            foreach (var (sender, newBills) in billsBySender)
            {
                billsFifoArchived += await RunWithRecoveryAsync(
                        scope,
                        "bills-fifo",
                        client => ArchiveOlderBillsAsync(client, sender, newBills, CancellationToken.None),
                        CancellationToken.None,
                        Reconnecting)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's own cancellation maps to Cancelled; any other
            // OperationCanceledException falls through to Unexpected below.
            failureKind = OrganizationFailureKind.Cancelled;
        }
        catch (OrganizationException exception)
        {
            failureKind = exception.FailureKind;
        }
        catch (BasicCleaningException)
        {
            // Raised by RunWithRecoveryAsync when no client exists, or by a reconnect that could
            // not restore the session.
            failureKind = OrganizationFailureKind.ConnectionLost;
        }
        catch (FolderNotFoundException)
        {
            failureKind = OrganizationFailureKind.FolderUnavailable;
        }
        catch (ImapCommandException)
        {
            failureKind = OrganizationFailureKind.ServerUnavailable;
        }
        catch (Exception)
        {
            failureKind = OrganizationFailureKind.Unexpected;
        }

        try
        {
            // The remainder is read after any failure except cancellation, still inside the gate
            // and drawing on the same reconnect budget.
            if (!cancellationToken.IsCancellationRequested)
            {
                remainder = await ReadInboxRemainderAsync(scope, account.SessionId).ConfigureAwait(false);
            }
        }
        finally
        {
            // Released in finally, so the gate is freed even when the remainder read throws.
            _operationGate.Release();
        }

        return Result();
    }

    /// <summary>The identity of each requested message still in the source folder, or null when its UIDVALIDITY changed.</summary>
    private static async Task<IReadOnlyDictionary<UniqueId, OrganizationMoveIdentity>?> FetchMoveIdentitiesAsync(
        ImapClient client,
        string folderFullName,
        uint expectedUidValidity,
        IList<UniqueId> uids,
        CancellationToken cancellationToken)
    {
        // Opened read-write, as the MOVE on the same folder needs.
        var source = await OpenFolderAsync(client, folderFullName, FolderAccess.ReadWrite, cancellationToken).ConfigureAwait(false);
        // The UIDs are only meaningful under the UIDVALIDITY the scan saw.
        if (source.UidValidity != expectedUidValidity)
        {
            return null;
        }

        var summaries = await source.FetchAsync(uids, MoveIdentityItems, cancellationToken).ConfigureAwait(false);
        // UIDs the server did not return are absent from the dictionary, which OrganizeAsync
        // treats as skipped messages.
        return summaries.ToDictionary(summary => summary.UniqueId, ToMoveIdentity);
    }

    /// <summary>
    /// Fetches exactly the fields ToMoveIdentity reads, plus the UID.
    /// </summary>
    private const MessageSummaryItems MoveIdentityItems =
        MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Size | MessageSummaryItems.InternalDate;

    /// <summary>
    /// The identity compares a moved message with one found in the destination. The sender is
    /// normalized so address case or format differences do not split a match.
    /// </summary>
    private static OrganizationMoveIdentity ToMoveIdentity(IMessageSummary summary) => new(
        summary.Envelope?.MessageId,
        summary.Size,
        summary.Envelope?.From.Mailboxes.FirstOrDefault()?.Address is { } address ? OrganizationIdentity.NormalizeAddress(address) : null,
        summary.Envelope?.Subject,
        summary.InternalDate);

    /// <summary>The server folder of the request's destination: Trash by special use, the recorded folder of a restore, else the named folder, created when missing.</summary>
    private static async Task<(string FullName, string DisplayName)> ResolveDestinationAsync(
        ImapClient client,
        OrganizationMoveRequest request,
        CancellationToken cancellationToken)
    {
        // Trash is found by its special-use flag. If it is missing, FolderNotFoundException ends
        // the run as FolderUnavailable.
        if (request.IsTrashDestination)
        {
            var trash = client.GetFolder(SpecialFolder.Trash) ?? throw new FolderNotFoundException("Trash");
            return (trash.FullName, request.DestinationFolderName);
        }

        if (request.IsRestoreDestination)
        {
            // A restore goes back to the folder recorded earlier, which is looked up but never
            // created.
            var recorded = await client.GetFolderAsync(request.RestoreDestinationFolderFullName!, cancellationToken).ConfigureAwait(false);
            return (recorded.FullName, request.DestinationFolderName);
        }

        var folder = await GetOrCreateFolderAsync(client, request.DestinationFolderName, cancellationToken).ConfigureAwait(false);
        return (folder.FullName, request.DestinationFolderName);
    }

    private static async Task<IMailFolder> GetOrCreateFolderAsync(ImapClient client, string name, CancellationToken cancellationToken)
    {
        // Named destinations live under the first personal namespace.
        var personal = client.GetFolder(client.PersonalNamespaces[0]);
        try
        {
            return await personal.GetSubfolderAsync(name, cancellationToken).ConfigureAwait(false);
        }
        catch (FolderNotFoundException)
        {
            // A missing folder is created; a null result from creation is raised as not found.
            return await personal.CreateAsync(name, isMessageFolder: true, cancellationToken).ConfigureAwait(false)
                   ?? throw new FolderNotFoundException(name);
        }
    }

    /// <summary>
    /// Moves the item's message with MOVE; the COPYUID answer proves its destination UID. Repeated after a reconnect, it
    /// moves the message only when it is still in the source; one that left after this item's MOVE was sent awaits the
    /// search of the destination above the UIDNEXT taken before the move.
    /// </summary>
    private static async Task<bool> MoveWorkItemAsync(ImapClient client, OrganizationMoveWorkItem item, CancellationToken cancellationToken)
    {
        // Without MOVE support the exception ends the whole run, since RunWithRecoveryAsync does
        // not retry it.
        if (!client.Capabilities.HasFlag(ImapCapabilities.Move))
        {
            throw new OrganizationException(OrganizationFailureKind.MoveNotSupported);
        }

        var candidate = item.Request.Candidate;
        var source = await OpenFolderAsync(client, candidate.FolderFullName, FolderAccess.ReadWrite, cancellationToken).ConfigureAwait(false);
        // A UIDVALIDITY change after the identity fetch ends the run as MailboxChanged.
        if (source.UidValidity != candidate.FolderUidValidity)
        {
            throw new OrganizationException(OrganizationFailureKind.MailboxChanged);
        }

        var destination = await client.GetFolderAsync(item.DestinationFolderFullName, cancellationToken).ConfigureAwait(false);
        // The floor is taken only on the first attempt, before any MOVE. A retry keeps it, so a
        // message that landed during a dropped attempt still lies above it. With UIDNEXT 120, the
        // moved message gets a UID of 120 or more.
        if (item.DestinationUidFloor is null)
        {
            await destination.StatusAsync(StatusItems.UidNext | StatusItems.UidValidity, cancellationToken).ConfigureAwait(false);
            // Without UIDNEXT the floor is 0, which VerifyBySearchAsync raises to 1.
            item.DestinationUidFloor = destination.UidNext?.Id ?? UniqueId.MinValue.Id;
            item.DestinationUidValidity = destination.UidValidity;
        }

        var present = await source.SearchAsync(SearchQuery.Uids([item.SourceUid]), cancellationToken).ConfigureAwait(false);
        if (present.Count == 0)
        {
            // An absent message counts as acknowledged only if an earlier attempt reached MOVE. On
            // a first attempt it fails without verification.
            item.ServerAcknowledged = item.Processed;
            return false;
        }

        // Set before the command, so a drop during MOVE leaves the message marked as possibly
        // moved.
        item.Processed = true;
        var map = await source.MoveToAsync(present, destination, cancellationToken).ConfigureAwait(false);
        item.ServerAcknowledged = true;
        if (map.TryGetValue(item.SourceUid, out var destinationUid) && destinationUid.IsValid)
        {
            item.DestinationUid = destinationUid;
            // The validity comes from the COPYUID answer, else from the status taken before the
            // move. Verification needs a nonzero value.
            item.DestinationUidValidity = destinationUid.Validity != 0 ? destinationUid.Validity : item.DestinationUidValidity;
            item.Verified = item.DestinationUidValidity is > 0;
        }

        return item.Verified;
    }

    /// <summary>Without a COPYUID answer: the one message above the destination's earlier UIDNEXT whose identity is the moved one's.</summary>
    private static async Task<bool> VerifyBySearchAsync(ImapClient client, OrganizationMoveWorkItem item, CancellationToken cancellationToken)
    {
        var destination = await OpenFolderAsync(client, item.DestinationFolderFullName, FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
        // A changed UIDVALIDITY, or a move with no floor, leaves the move unproved.
        if (destination.UidValidity != item.DestinationUidValidity || item.DestinationUidFloor is not { } floor)
        {
            return false;
        }

        // The range runs from the floor to the highest UID, starting at 1 at least.
        SearchQuery query = SearchQuery.Uids(new UniqueIdRange(new UniqueId(Math.Max(1, floor)), UniqueId.MaxValue));
        // A Message-ID narrows the server search; without one, every message above the floor is
        // fetched and compared.
        if (!string.IsNullOrWhiteSpace(item.Identity.MessageId))
        {
            query = query.And(SearchQuery.HeaderContains("Message-ID", item.Identity.MessageId));
        }

        var found = await destination.SearchAsync(query, cancellationToken).ConfigureAwait(false);
        var matches = found.Count == 0
            ? []
            : (await destination.FetchAsync(found, MoveIdentityItems, cancellationToken).ConfigureAwait(false))
                .Where(summary => ToMoveIdentity(summary) == item.Identity)
                .ToArray();
        // Exactly one match proves the move. None or several leave it unverified.
        if (matches.Length == 1)
        {
            item.DestinationUid = matches[0].UniqueId;
            item.Verified = true;
        }

        return item.Verified;
    }

    /// <summary>
    /// Bills FIFO: the sender's bills in Bills that are older than the newest bill just confirmed there and from before
    /// the current year move to Archive. Returns how many the server confirmed.
    /// </summary>
    private static async Task<int> ArchiveOlderBillsAsync(
        ImapClient client,
        string senderAddress,
        IReadOnlyCollection<OrganizationMovedMessageReceipt> newBills,
        CancellationToken cancellationToken)
    {
        // When every new bill lacks a received time, no bound exists and nothing is archived.
        var newest = newBills.Max(bill => bill.ReceivedAt);
        if (newest is null)
        {
            return 0;
        }

        // Every receipt in newBills went to the Bills destination, so the first receipt's folder
        // stands for all of them.
        var bills = await OpenFolderAsync(client, newBills.First().DestinationFolderFullName, FolderAccess.ReadWrite, cancellationToken).ConfigureAwait(false);
        var newUids = newBills.Select(bill => bill.DestinationMessageUid).ToHashSet();
        // The server search matches a substring, so the exact normalized sender is compared again
        // below.
        var fromSender = await bills.SearchAsync(SearchQuery.FromContains(senderAddress), cancellationToken).ConfigureAwait(false);
        if (fromSender.Count == 0)
        {
            return 0;
        }

        var currentYear = DateTimeOffset.Now.Year;
        // The just-confirmed bills stay. Each remaining bill uses its internal date, else its
        // envelope date, and is skipped without one. For current year Y, a bill from year Y-1
        // older than the newest moves, while one from earlier in Y stays.
        var older = (await bills.FetchAsync(fromSender, MoveIdentityItems, cancellationToken).ConfigureAwait(false))
            .Where(summary => !newUids.Contains(summary.UniqueId.Id)
                              && ToMoveIdentity(summary).SenderAddress == OrganizationIdentity.NormalizeAddress(senderAddress)
                              && (summary.InternalDate ?? summary.Envelope?.Date) is { } date
                              && date < newest.Value
                              && date.ToLocalTime().Year < currentYear)
            .Select(summary => summary.UniqueId)
            .ToArray();
        if (older.Length == 0)
        {
            return 0;
        }

        // Archive is found or created by its display name, like any named destination.
        var archive = await GetOrCreateFolderAsync(client, ProFolderNames.GetDisplayName(ProFolder.Archive), cancellationToken).ConfigureAwait(false);
        var map = await bills.MoveToAsync(older, archive, cancellationToken).ConfigureAwait(false);
        // Without a COPYUID map, the count is bills no longer in Bills: of 4 moved, 1 still found
        // gives 3.
        return map.Count > 0
            ? map.Count
            : older.Length - (await bills.SearchAsync(SearchQuery.Uids(older), cancellationToken).ConfigureAwait(false)).Count;
    }

    /// <summary>The Inbox as the server shows it now, explained against this session's last scan; null without one.</summary>
    private async Task<OrganizationInboxRemainderSummary?> ReadInboxRemainderAsync(SessionRecoveryScope scope, Guid sessionId)
    {
        // Needs a scan snapshot from this same session to explain the Inbox against.
        if (_organizationSnapshot is not { } snapshot || snapshot.SessionId != sessionId)
        {
            return null;
        }

        try
        {
            // Runs without cancellation and without a progress callback for reconnects.
            return await RunWithRecoveryAsync(
                    scope,
                    "inbox-remainder",
                    async client =>
                    {
                        var inbox = client.Inbox;
                        await inbox.OpenAsync(FolderAccess.ReadOnly, CancellationToken.None).ConfigureAwait(false);
                        // Fetches every Inbox message, skipping the fetch for an empty Inbox.
                        var summaries = inbox.Count == 0
                            ? []
                            : await inbox.FetchAsync(0, -1, InboxFetchRequest, CancellationToken.None).ConfigureAwait(false);
                        return ExplainInboxRemainder(summaries, inbox.UidValidity, snapshot);
                    },
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Any failure is logged and leaves the remainder null, so the moves' result still
            // returns.
            await WriteExceptionSafelyAsync("OrganizationRemainder", "The Inbox remainder could not be read after the moves.", exception, null)
                .ConfigureAwait(false);
            return null;
        }
    }
}
