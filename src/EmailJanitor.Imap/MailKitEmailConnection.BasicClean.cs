/*
 * Implements the IMAP side of Basic Clean. The scan reads the inbox without changing it and looks
 * for list, bulk and social-network mail. A second operation moves the user-confirmed results to
 * Trash. The scan first collects every To, Cc and Bcc address found in Sent, then reads the inbox
 * in batches of 250 by sequence index and leaves out senders found in that set. Both public
 * operations hold _operationGate for their whole run. Each server step goes through
 * RunWithRecoveryAsync under one recovery scope and reopens its own folder on the client it is
 * given. Candidates carry account, session, folder and UIDVALIDITY so the move can refuse any
 * whose context has changed.
 */
using EmailJanitor.Abstractions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;

namespace EmailJanitor.Imap;

public sealed partial class MailKitEmailConnection
{
    private const int ScanBatchSize = 250;
    private const int TrashBatchSize = 100;

    private static readonly string[] PromotionalWords =
    [
        "sale", "% off", "discount", "deal", "offer", "coupon", "promo", "free shipping", "limited time", "black friday"
    ];

    public async Task<BasicScanResult> ScanAsync(
        BasicScanOptions options,
        IProgress<BasicScanProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        // With no connected account, the scan throws. MoveToTrashAsync instead reports the same
        // case in its result.
        var account = _connectedAccount ?? throw new BasicCleaningException(BasicCleaningFailureKind.ConnectionLost);
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var scope = new SessionRecoveryScope("BasicScan", LongOperationReconnectBudget, usesContinuousRecovery: true);
            // Sender protection is read before the inbox. If Sent cannot be read, the scan fails
            // with ContactProtectionUnavailable rather than continuing without protection.
            var protectedAddresses = await ReadSentRecipientsAsync(scope, progress, cancellationToken).ConfigureAwait(false);

            var candidates = new List<BasicJunkCandidate>();
            var scanned = 0;
            var protectedCount = 0;
            // The inbox count is read once, and every later batch is planned from this total.
            var total = await RunWithRecoveryAsync(
                    scope,
                    "inbox-open",
                    async client => (await OpenInboxAsync(client, cancellationToken).ConfigureAwait(false)).Count,
                    cancellationToken)
                .ConfigureAwait(false);
            progress?.Report(new BasicScanProgress(BasicScanPhase.InboxScan, 0, 0, 0, 0, total));
            // Example: 600 messages give the batches 0-249, 250-499 and 500-599, with end
            // inclusive.
            for (var start = 0; start < total; start += ScanBatchSize)
            {
                var end = Math.Min(total, start + ScanBatchSize) - 1;
                var batch = await RunWithRecoveryAsync(
                        scope,
                        "inbox-scan",
                        async client =>
                        {
                            var inbox = await OpenInboxAsync(client, cancellationToken).ConfigureAwait(false);
                            // Only the UID, envelope, internal date and the List-Unsubscribe,
                            // List-Id and Precedence headers are fetched. Message bodies are not
                            // requested.
                            var request = new FetchRequest(
                                MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate,
                                [HeaderId.ListUnsubscribe, HeaderId.ListId, HeaderId.Precedence]);
                            // The range is clamped to the live count, so an inbox that has shrunk
                            // gives a shorter or empty batch rather than an out-of-range fetch.
                            IList<IMessageSummary> summaries = start < inbox.Count
                                ? await inbox.FetchAsync(start, Math.Min(end, inbox.Count - 1), request, cancellationToken).ConfigureAwait(false)
                                : [];
                            // Folder name and UIDVALIDITY come back with each batch so every
                            // candidate records the context its UID belongs to.
                            return (inbox.FullName, inbox.UidValidity, summaries);
                        },
                        cancellationToken)
                    .ConfigureAwait(false);
                foreach (var summary in batch.summaries)
                {
                    scanned++;
                    var sender = summary.Envelope?.From.Mailboxes.FirstOrDefault();
                    // Messages with no From mailbox, or with no enabled category, are still
                    // counted as scanned but produce no candidate.
                    if (sender is null || Classify(summary, sender, options) is not { } category)
                    {
                        continue;
                    }

                    // A classified message from an address the user has written to is counted as
                    // protected and left out. The match ignores case through the set's comparer.
                    if (protectedAddresses.Contains(sender.Address))
                    {
                        protectedCount++;
                        continue;
                    }

                    // Each candidate gets a new Guid, which the move later uses to report it. The
                    // display name falls back to the address, and the date prefers the server's
                    // internal date over the envelope date.
                    candidates.Add(new BasicJunkCandidate(
                        Guid.NewGuid(),
                        account.AccountId,
                        account.SessionId,
                        batch.FullName,
                        batch.UidValidity,
                        summary.UniqueId.Id,
                        string.IsNullOrWhiteSpace(sender.Name) ? sender.Address : sender.Name,
                        sender.Address,
                        summary.Envelope!.Subject ?? string.Empty,
                        summary.InternalDate ?? summary.Envelope.Date,
                        category));
                }

                progress?.Report(new BasicScanProgress(
                    BasicScanPhase.InboxScan, scanned, candidates.Count, protectedCount, end + 1, total));
            }

            return new BasicScanResult(candidates, scanned, protectedCount);
        }
        catch (ImapCommandException exception)
        {
            // Only IMAP command errors are mapped here. Other exceptions, including cancellation,
            // propagate unchanged.
            throw new BasicCleaningException(BasicCleaningFailureKind.ServerUnavailable, exception);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public async Task<BasicTrashResult> MoveToTrashAsync(
        IReadOnlyCollection<BasicJunkCandidate> candidates,
        IProgress<BasicTrashProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // Unlike the scan, expected failures here come back in the result instead of being thrown.
        var account = _connectedAccount;
        var moved = new List<Guid>();
        BasicCleaningFailureKind? failureKind = null;
        // Every exit builds the result from the current moved list and failure. The failed count
        // is requested minus moved.
        BasicTrashResult Result() =>
            new(candidates.Count, moved.Count, candidates.Count - moved.Count, moved.ToArray(), failureKind);

        if (account is null)
        {
            failureKind = BasicCleaningFailureKind.ConnectionLost;
            return Result();
        }

        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var scope = new SessionRecoveryScope("BasicTrash", LongOperationReconnectBudget, usesContinuousRecovery: true);
            progress?.Report(new BasicTrashProgress(0, candidates.Count, "Preparing the confirmed move"));
            // Candidates from another session or account are left out and the run is flagged
            // MailboxChanged, but the rest are still moved.
            var ofThisSession = candidates
                .Where(candidate => candidate.SessionId == account.SessionId
                                    && string.Equals(candidate.AccountId, account.AccountId, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (ofThisSession.Length != candidates.Count)
            {
                failureKind = BasicCleaningFailureKind.MailboxChanged;
            }

            // Candidates are grouped by folder and UIDVALIDITY so each server call targets one
            // mailbox state, then split into chunks of at most 100.
            foreach (var group in ofThisSession.GroupBy(candidate => (candidate.FolderFullName, candidate.FolderUidValidity)))
            {
                foreach (var chunk in group.Chunk(TrashBatchSize))
                {
                    // Several candidates may share a UID, and all of them are marked moved when
                    // that UID is confirmed.
                    var byUid = chunk.GroupBy(candidate => candidate.MessageUid).ToDictionary(g => new UniqueId(g.Key), g => g.ToArray());
                    var outcome = await RunWithRecoveryAsync(
                            scope,
                            "trash-move",
                            client => MoveChunkToTrashAsync(client, group.Key.FolderFullName, group.Key.FolderUidValidity, byUid, cancellationToken),
                            cancellationToken)
                        .ConfigureAwait(false);
                    moved.AddRange(outcome.Confirmed.SelectMany(uid => byUid[uid]).Select(candidate => candidate.CandidateId));
                    // ??= keeps the first failure kind. Later chunks still run, and their
                    // confirmed moves still count.
                    failureKind ??= outcome.FailureKind;
                    progress?.Report(new BasicTrashProgress(moved.Count, candidates.Count, "Moving the confirmed messages to Trash"));
                }
            }

            // If no specific failure was recorded but not every candidate moved, the shortfall is
            // reported as MoveVerificationFailed.
            if (failureKind is null && moved.Count != candidates.Count)
            {
                failureKind = BasicCleaningFailureKind.MoveVerificationFailed;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of this token is reported as Cancelled. Moves confirmed before it
            // stay in the result.
            failureKind = BasicCleaningFailureKind.Cancelled;
        }
        catch (BasicCleaningException exception)
        {
            failureKind = exception.FailureKind;
        }
        finally
        {
            _operationGate.Release();
        }

        return Result();
    }

    /// <summary>
    /// Moves the chunk's messages that are still in the folder with MOVE (never a delete or expunge) and returns the
    /// UIDs whose arrival in Trash the server confirmed (COPYUID), or, without UIDPLUS, that left the folder.
    /// </summary>
    private static async Task<(IReadOnlyList<UniqueId> Confirmed, BasicCleaningFailureKind? FailureKind)> MoveChunkToTrashAsync(
        ImapClient client,
        string folderFullName,
        uint expectedUidValidity,
        IReadOnlyDictionary<UniqueId, BasicJunkCandidate[]> byUid,
        CancellationToken cancellationToken)
    {
        // Servers without MOVE are refused; no copy-and-delete path is used.
        if (!client.Capabilities.HasFlag(ImapCapabilities.Move))
        {
            return ([], BasicCleaningFailureKind.MoveNotSupported);
        }

        var trash = client.GetFolder(SpecialFolder.Trash);
        if (trash is null)
        {
            return ([], BasicCleaningFailureKind.TrashFolderUnavailable);
        }

        var folder = await OpenFolderAsync(client, folderFullName, FolderAccess.ReadWrite, cancellationToken).ConfigureAwait(false);
        // A changed UIDVALIDITY means the stored UIDs no longer identify the same messages, so
        // nothing in the chunk is moved.
        if (folder.UidValidity != expectedUidValidity)
        {
            return ([], BasicCleaningFailureKind.MailboxChanged);
        }

        // Only UIDs still in the folder are moved. When none remain, the chunk reports
        // MailboxChanged.
        var present = await folder.SearchAsync(SearchQuery.Uids(byUid.Keys.ToArray()), cancellationToken).ConfigureAwait(false);
        if (present.Count == 0)
        {
            return ([], BasicCleaningFailureKind.MailboxChanged);
        }

        var map = await folder.MoveToAsync(present, trash, cancellationToken).ConfigureAwait(false);
        // With UIDPLUS, the server's COPYUID source set is the confirmation. Without it, the
        // folder is searched again and each present UID no longer found counts as moved.
        IReadOnlyList<UniqueId> confirmed = map.Source.Count > 0
            ? map.Source.ToArray()
            : present.Except(await folder.SearchAsync(SearchQuery.Uids(present), cancellationToken).ConfigureAwait(false)).ToArray();
        // MailboxChanged is also returned when some requested UIDs had already gone, even if every
        // present one moved.
        return (confirmed, present.Count == byUid.Count ? null : BasicCleaningFailureKind.MailboxChanged);
    }

    private async Task<HashSet<string>> ReadSentRecipientsAsync(
        SessionRecoveryScope scope,
        IProgress<BasicScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            return await ReadSentRecipientsCoreAsync(scope, progress, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is FolderNotFoundException or ImapCommandException or NotSupportedException)
        {
            // Only a missing Sent folder, IMAP command errors and NotSupportedException are mapped
            // to ContactProtectionUnavailable; other exceptions propagate.
            throw new BasicCleaningException(BasicCleaningFailureKind.ContactProtectionUnavailable, exception);
        }
    }

    private async Task<HashSet<string>> ReadSentRecipientsCoreAsync(
        SessionRecoveryScope scope,
        IProgress<BasicScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The comparer ignores case, so protection matches an address whatever its letter case.
        var recipients = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var total = await RunWithRecoveryAsync(
                scope,
                "sent-open",
                async client => (await OpenSentAsync(client, cancellationToken).ConfigureAwait(false)).Count,
                cancellationToken)
            .ConfigureAwait(false);
        progress?.Report(new BasicScanProgress(BasicScanPhase.SenderProtection, 0, 0, 0, 0, total));
        for (var start = 0; start < total; start += ScanBatchSize)
        {
            var end = Math.Min(total, start + ScanBatchSize) - 1;
            var summaries = await RunWithRecoveryAsync(
                    scope,
                    "sent-read",
                    async client =>
                    {
                        var sent = await OpenSentAsync(client, cancellationToken).ConfigureAwait(false);
                        return start < sent.Count
                            ? await sent.FetchAsync(start, Math.Min(end, sent.Count - 1), MessageSummaryItems.Envelope, cancellationToken).ConfigureAwait(false)
                            : [];
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            foreach (var envelope in summaries.Select(summary => summary.Envelope).OfType<Envelope>())
            {
                foreach (var recipient in envelope.To.Mailboxes.Concat(envelope.Cc.Mailboxes).Concat(envelope.Bcc.Mailboxes))
                {
                    recipients.Add(recipient.Address);
                }
            }

            // This phase reports only the read position. Scanned, candidate and protected counts
            // stay 0.
            progress?.Report(new BasicScanProgress(BasicScanPhase.SenderProtection, 0, 0, 0, end + 1, total));
        }

        return recipients;
    }

    private static async Task<IMailFolder> OpenSentAsync(ImapClient client, CancellationToken cancellationToken)
    {
        // Without a Sent special folder this throws FolderNotFoundException, which
        // ReadSentRecipientsAsync turns into ContactProtectionUnavailable.
        var sent = client.GetFolder(SpecialFolder.Sent) ?? throw new FolderNotFoundException("Sent");
        if (!sent.IsOpen)
        {
            await sent.OpenAsync(FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
        }

        return sent;
    }

    private static async Task<IMailFolder> OpenInboxAsync(ImapClient client, CancellationToken cancellationToken)
    {
        var inbox = client.Inbox;
        if (!inbox.IsOpen)
        {
            await inbox.OpenAsync(FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
        }

        return inbox;
    }

    /// <summary>The junk category that the message's own headers show, when that category is enabled.</summary>
    private static BasicJunkCategory? Classify(IMessageSummary summary, MailboxAddress sender, BasicScanOptions options)
    {
        // Senders whose catalogue entry prefers the Social folder become SocialNotifications
        // whatever their headers. Other messages qualify only with a bulk or junk Precedence or
        // list headers. A promotional word in the subject then gives AdvertisingPromotions;
        // otherwise bulk mail is MarketingBulk and list-only mail is Newsletters. Example: a
        // List-Id message titled "50% off today" matches "% off" and becomes
        // AdvertisingPromotions. The category is returned only if its option is on.
        BasicJunkCategory category;
        // The Precedence value is trimmed and compared in lower case.
        var isBulk = summary.Headers?[HeaderId.Precedence]?.Trim().ToLowerInvariant() is "bulk" or "junk";
        var subject = summary.Envelope?.Subject ?? string.Empty;
        if (IsSocialNetworkSender(sender.Address))
        {
            category = BasicJunkCategory.SocialNotifications;
        }
        else if (!isBulk && !IsListMail(summary))
        {
            return null;
        }
        else if (PromotionalWords.Any(word => subject.Contains(word, StringComparison.OrdinalIgnoreCase)))
        {
            category = BasicJunkCategory.AdvertisingPromotions;
        }
        else
        {
            category = isBulk ? BasicJunkCategory.MarketingBulk : BasicJunkCategory.Newsletters;
        }

        var enabled = category switch
        {
            BasicJunkCategory.AdvertisingPromotions => options.AdvertisingPromotions,
            BasicJunkCategory.Newsletters => options.Newsletters,
            BasicJunkCategory.SocialNotifications => options.SocialNotifications,
            _ => options.MarketingBulk
        };
        return enabled ? category : null;
    }

    /// <summary>Mail of a mailing list: List-Id or List-Unsubscribe headers, or Precedence: list.</summary>
    private static bool IsListMail(IMessageSummary summary) =>
        summary.Headers is { } headers
        && (headers.Contains(HeaderId.ListId) || headers.Contains(HeaderId.ListUnsubscribe)
            || headers[HeaderId.Precedence]?.Trim().ToLowerInvariant() == "list");

    /// <summary>
    /// A sender counts as social when the catalogue company found for the address prefers the
    /// Social folder. An address with no catalogue match is not social.
    /// </summary>
    private static bool IsSocialNetworkSender(string address) =>
        FindCatalogCompany(address)?.Company.PreferredFolder == ProFolder.Social;
}
