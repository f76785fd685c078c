/*
 * Builds the Inbox organization proposal: each older Inbox message gets a suggested destination
 * folder, a trash recommendation for junk, or a recorded reason for staying.
 * ScanForOrganizationAsync holds _operationGate for the whole scan and shares one long-budget
 * recovery scope across its steps. The steps run in order: sent-mail recipients and own addresses
 * become protected senders, known company identities are loaded, the Inbox is read in batches, and
 * content rules are searched on the server. Each message then passes through fixed priority rules.
 * The per-UID reasons are stored in _organizationSnapshot, and newly confirmed company senders are
 * written back to the identity store.
 */
using EmailJanitor.Abstractions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;

namespace EmailJanitor.Imap;

public sealed partial class MailKitEmailConnection
{
    /// <summary>The junk that Basic clean trashes; newsletters and social mail get their own folders instead.</summary>
    private static readonly BasicScanOptions OrganizationJunkCategories = new(
        AdvertisingPromotions: true,
        Newsletters: false,
        SocialNotifications: false,
        MarketingBulk: true);

    /// <summary>
    /// Matched as ordinal prefixes of the sender's local part, so "alerts-team" matches "alert".
    /// </summary>
    private static readonly string[] NotificationSenderPrefixes =
    [
        "noreply", "no-reply", "no_reply", "donotreply", "do-not-reply", "notification", "notifications", "alert", "alerts"
    ];

    /// <summary>
    /// Rules are tried in this order and the first folder with a matching word wins. For example,
    /// "Receipt for your order" goes to Receipts, not Orders.
    /// </summary>
    private static readonly (ProFolder Folder, string[] Words)[] SubjectRules =
    [
        (ProFolder.Bills, ["invoice", "your bill", "statement is ready", "payment due", "amount due"]),
        (ProFolder.Receipts, ["receipt", "payment received"]),
        (ProFolder.Orders, ["your order", "order confirmation", "has shipped", "out for delivery"]),
        (ProFolder.Travel, ["itinerary", "boarding pass", "flight", "reservation confirmed", "booking confirmation"]),
        (ProFolder.ActionRequired, ["action required", "verify your", "please confirm"])
    ];

    /// <summary>
    /// The Inbox as the last organization scan of this session saw it: why each message would stay in the Inbox.
    /// The organize step explains the Inbox remainder against it.
    /// </summary>
    private OrganizationInboxSnapshot? _organizationSnapshot;

    private sealed record OrganizationInboxSnapshot(
        Guid SessionId,
        uint UidValidity,
        IReadOnlyDictionary<uint, OrganizationInboxRemainderReason> Reasons);

    /// <summary>
    /// Every Inbox message ends up with a reason, and only messages that got a candidate are
    /// returned as proposals.
    /// </summary>
    public async Task<OrganizationScanResult> ScanForOrganizationAsync(
        OrganizationScanOptions options,
        IProgress<OrganizationScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The scan needs a connected account before it waits on the gate. Otherwise it fails at
        // once as ConnectionLost.
        var account = _connectedAccount ?? throw new OrganizationException(OrganizationFailureKind.ConnectionLost);
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // One scope covers all the sub-steps, so reconnect attempts are counted across the
            // whole scan.
            var scope = new SessionRecoveryScope("OrganizationScan", LongOperationReconnectBudget, usesContinuousRecovery: true);
            // Recipients of sent mail become protected senders. Their progress is mapped into the
            // SenderProtection phase of the organization progress.
            var protectedSenders = await ReadSentRecipientsAsync(
                    scope,
                    new MappedProgress<BasicScanProgress, OrganizationScanProgress>(
                        progress,
                        update => new OrganizationScanProgress(
                            OrganizationScanPhase.SenderProtection, 0, 0, 0, 0, 0, update.OperationCompleted, update.OperationTotal,
                            $"Checked {update.OperationCompleted:N0} of {update.OperationTotal:N0} sent messages")),
                    cancellationToken)
                .ConfigureAwait(false);
            // The account address is added as given, while the extra own addresses are normalized
            // first.
            protectedSenders.Add(account.EmailAddress);
            foreach (var own in options.OwnEmailAddresses ?? [])
            {
                protectedSenders.Add(OrganizationIdentity.NormalizeAddress(own));
            }

            var knownIdentities = await _knownCompanySenderIdentityStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            var inbox = await ReadInboxForOrganizationAsync(scope, progress, cancellationToken).ConfigureAwait(false);
            var contentMatches = await FindContentRuleMatchesAsync(scope, options.EffectiveContentRules, progress, cancellationToken)
                .ConfigureAwait(false);

            // One clock reading serves the whole loop, so every message is judged against the same
            // current-day cut-off and confirmations share one timestamp.
            var now = DateTimeOffset.Now;
            var candidates = new List<OrganizationCandidate>();
            var reasons = new Dictionary<uint, OrganizationInboxRemainderReason>();
            // Keys are compared case-insensitively, so two spellings of one address record only
            // one identity.
            var confirmedIdentities = new Dictionary<string, KnownCompanySenderIdentity>(StringComparer.OrdinalIgnoreCase);
            int protectedCount = 0, junkProposed = 0, currentDayProtected = 0;
            foreach (var summary in inbox.Summaries)
            {
                var uid = summary.UniqueId.Id;
                // The first From mailbox with a non-blank address is the sender. The checks that
                // follow stop at the first failing condition, in order: no sender, \Deleted flag,
                // no date, current-day mail.
                var sender = summary.Envelope?.From.Mailboxes.FirstOrDefault(mailbox => !string.IsNullOrWhiteSpace(mailbox.Address));
                var receivedAt = summary.InternalDate ?? summary.Envelope?.Date;
                if (sender is null)
                {
                    reasons[uid] = OrganizationInboxRemainderReason.MissingSenderMetadata;
                    continue;
                }

                if (summary.Flags?.HasFlag(MessageFlags.Deleted) == true)
                {
                    reasons[uid] = OrganizationInboxRemainderReason.DeletedFlagged;
                    continue;
                }

                if (receivedAt is null)
                {
                    reasons[uid] = OrganizationInboxRemainderReason.MissingReceivedDate;
                    continue;
                }

                if (OrganizationCurrentDayPolicy.IsCurrentDayMail(receivedAt, now, options.DailyCutoffLocal, TimeZoneInfo.Local))
                {
                    currentDayProtected++;
                    reasons[uid] = OrganizationInboxRemainderReason.CurrentDayProtected;
                    continue;
                }

                var address = OrganizationIdentity.NormalizeAddress(sender.Address);
                // Protection does not exclude a message. It steers the message to Personal and
                // keeps it away from the junk check.
                var isProtected = protectedSenders.Contains(address);
                if (isProtected)
                {
                    protectedCount++;
                }

                var senderName = string.IsNullOrWhiteSpace(sender.Name) ? address : sender.Name.Trim();
                var subject = summary.Envelope?.Subject ?? string.Empty;
                var company = MatchKnownCompany(address, knownIdentities);
                // Only catalogue matches for addresses the store does not yet hold are recorded. A
                // match that came from the store already has its key there.
                if (company is { } match && !knownIdentities.ContainsKey(address))
                {
                    confirmedIdentities[address] = new KnownCompanySenderIdentity(
                        address, match.CompanyName, match.BrandFamilyName, match.DivisionName, match.BusinessLine.ToString(), now.ToUniversalTime());
                }

                OrganizationCandidate? candidate;
                // A content-rule match wins. A custom destination has no ProFolder, so the folder
                // falls back to the company folder, then the header rules, then Later. The rule's
                // destination name and matched term travel with the candidate.
                if (contentMatches.TryGetValue(uid, out var rule))
                {
                    candidate = new OrganizationCandidate(
                        Guid.NewGuid(), account.AccountId, account.SessionId, inbox.FolderFullName, inbox.UidValidity, uid,
                        senderName, address, subject, receivedAt,
                        rule.Folder ?? company?.PreferredFolder ?? ClassifyByHeaders(summary, address, isProtected) ?? ProFolder.Later,
                        isProtected, rule.Rule.DestinationName, rule.Term);
                }
                else if ((company?.PreferredFolder ?? (isProtected ? ProFolder.Personal : null)) is { } folder)
                {
                    // The company's preferred folder comes first. Otherwise a protected sender
                    // goes to Personal.
                    candidate = new OrganizationCandidate(
                        Guid.NewGuid(), account.AccountId, account.SessionId, inbox.FolderFullName, inbox.UidValidity, uid,
                        senderName, address, subject, receivedAt, folder, isProtected);
                }
                else if (Classify(summary, sender, OrganizationJunkCategories) is { } junkCategory)
                {
                    // This branch is reached only for senders that are not protected, because
                    // protected senders always took the Personal branch above. Junk becomes a
                    // trash recommendation, not a folder move.
                    junkProposed++;
                    candidate = OrganizationCandidate.CreateTrashRecommendation(
                        Guid.NewGuid(), account.AccountId, account.SessionId, inbox.FolderFullName, inbox.UidValidity, uid,
                        senderName, address, subject, receivedAt, junkCategory);
                }
                else if (ClassifyByHeaders(summary, address, isProtected) is { } headerFolder)
                {
                    // isProtected is false here, so the header rules cannot return Personal.
                    candidate = new OrganizationCandidate(
                        Guid.NewGuid(), account.AccountId, account.SessionId, inbox.FolderFullName, inbox.UidValidity, uid,
                        senderName, address, subject, receivedAt, headerFolder, isProtected);
                }
                else
                {
                    candidate = null;
                }

                // Messages with no proposal, trash recommendations and folder proposals each
                // record a different reason. ExplainInboxRemainder uses these reasons later to
                // explain why a message is still in the Inbox.
                reasons[uid] = candidate switch
                {
                    null => OrganizationInboxRemainderReason.OtherFromOriginalSnapshot,
                    { IsTrashRecommendation: true } => OrganizationInboxRemainderReason.ExcludedJunkOrClutter,
                    _ => OrganizationInboxRemainderReason.LeftUnselected
                };
                if (candidate is not null)
                {
                    candidates.Add(candidate);
                }
            }

            // The store is written only when new identities were confirmed.
            if (confirmedIdentities.Count > 0)
            {
                await _knownCompanySenderIdentityStore.UpsertAsync(confirmedIdentities.Values, cancellationToken).ConfigureAwait(false);
            }

            // The snapshot replaces any earlier one for this connection. Explaining the same
            // summaries against it finds every UID, so the report reflects the scan itself.
            var snapshot = new OrganizationInboxSnapshot(account.SessionId, inbox.UidValidity, reasons);
            _organizationSnapshot = snapshot;
            var remainder = ExplainInboxRemainder(inbox.Summaries, inbox.UidValidity, snapshot);
            progress?.Report(new OrganizationScanProgress(
                OrganizationScanPhase.InboxRemainder, inbox.Summaries.Count, candidates.Count, protectedCount, junkProposed,
                currentDayProtected, inbox.Summaries.Count, inbox.Summaries.Count,
                $"{remainder.ServerVisibleRemaining:N0} messages stay in Inbox until you move them"));
            return new OrganizationScanResult(
                candidates, inbox.Summaries.Count, protectedCount, junkProposed, currentDayProtected, remainder);
        }
        catch (BasicCleaningException exception)
        {
            // Missing contact protection gets its own failure kind. Any other cleaning failure
            // counts as a lost connection.
            throw new OrganizationException(
                exception.FailureKind == BasicCleaningFailureKind.ContactProtectionUnavailable
                    ? OrganizationFailureKind.ContactProtectionUnavailable
                    : OrganizationFailureKind.ConnectionLost,
                exception);
        }
        catch (ImapCommandException exception)
        {
            throw new OrganizationException(OrganizationFailureKind.ServerUnavailable, exception);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>Reads every Inbox message's envelope, date, flags and list headers in batches (InboxClassification).</summary>
    private async Task<(string FolderFullName, uint UidValidity, IList<IMessageSummary> Summaries)> ReadInboxForOrganizationAsync(
        SessionRecoveryScope scope,
        IProgress<OrganizationScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        // One EXAMINE fixes the total and UIDVALIDITY that every later batch is checked against.
        var (folderFullName, uidValidity, total) = await RunWithRecoveryAsync(
                scope,
                "inbox-open",
                async client =>
                {
                    // A fresh EXAMINE: the count and UIDVALIDITY are the server's as of now.
                    var inbox = client.Inbox;
                    await inbox.OpenAsync(FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
                    return (inbox.FullName, inbox.UidValidity, inbox.Count);
                },
                cancellationToken)
            .ConfigureAwait(false);
        var summaries = new List<IMessageSummary>();
        progress?.Report(new OrganizationScanProgress(OrganizationScanPhase.InboxClassification, 0, 0, 0, 0, 0, 0, total, "Classifying Inbox"));
        // Batches cover sequence ranges. For example, with a batch size of 100 and 250 messages,
        // the ranges are 0 to 99, 100 to 199 and 200 to 249.
        for (var start = 0; start < total; start += ScanBatchSize)
        {
            var end = Math.Min(total, start + ScanBatchSize) - 1;
            var batch = await RunWithRecoveryAsync(
                    scope,
                    "inbox-classify",
                    async client =>
                    {
                        var inbox = await OpenInboxAsync(client, cancellationToken).ConfigureAwait(false);
                        // If the mailbox was reset between batches, earlier UIDs no longer match,
                        // so the scan stops.
                        if (inbox.UidValidity != uidValidity)
                        {
                            throw new OrganizationException(OrganizationFailureKind.MailboxChanged);
                        }

                        // If the Inbox shrank, the range is clipped to the current count and a
                        // batch past the end is empty. Summaries can then hold fewer than total.
                        return start < inbox.Count
                            ? await inbox.FetchAsync(start, Math.Min(end, inbox.Count - 1), InboxFetchRequest, cancellationToken).ConfigureAwait(false)
                            : [];
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            summaries.AddRange(batch);
            // Progress counts the planned range end, even when a clipped batch returned fewer
            // messages.
            progress?.Report(new OrganizationScanProgress(
                OrganizationScanPhase.InboxClassification, summaries.Count, 0, 0, 0, 0, end + 1, total,
                $"Classified {end + 1:N0} of {total:N0} messages"));
        }

        return (folderFullName, uidValidity, summaries);
    }

    /// <summary>
    /// Besides the summary items, the List-Unsubscribe, List-Id, Precedence and Auto-Submitted
    /// headers are fetched for the list-mail and notification rules.
    /// </summary>
    private static readonly FetchRequest InboxFetchRequest = new(
        MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate | MessageSummaryItems.Flags,
        [HeaderId.ListUnsubscribe, HeaderId.ListId, HeaderId.Precedence, HeaderId.AutoSubmitted]);

    /// <summary>
    /// Searches the Inbox on the server for each content rule's terms in the subject or body (ContentRuleFolders).
    /// The first rule and term that match a message win.
    /// </summary>
    private async Task<Dictionary<uint, (OrganizationContentRule Rule, string Term, ProFolder? Folder)>> FindContentRuleMatchesAsync(
        SessionRecoveryScope scope,
        IReadOnlyList<OrganizationContentRule> rules,
        IProgress<OrganizationScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        var matches = new Dictionary<uint, (OrganizationContentRule Rule, string Term, ProFolder? Folder)>();
        for (var index = 0; index < rules.Count; index++)
        {
            var rule = rules[index];
            // A built-in destination is resolved by its display name, trimmed and compared
            // case-insensitively. A name that matches no ProFolder drops the whole rule, and that
            // rule reports no progress.
            ProFolder? folder = rule.DestinationIsCustom
                ? null
                : ProFolderNames.All.FirstOrDefault(
                    known => string.Equals(ProFolderNames.GetDisplayName(known), rule.DestinationName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (!rule.DestinationIsCustom && folder is null)
            {
                continue;
            }

            // Blank terms are skipped and the others are trimmed before searching.
            foreach (var term in rule.MatchTerms.Where(term => !string.IsNullOrWhiteSpace(term)).Select(term => term.Trim()))
            {
                var uids = await RunWithRecoveryAsync(
                        scope,
                        "content-rules",
                        async client =>
                        {
                            var inbox = await OpenInboxAsync(client, cancellationToken).ConfigureAwait(false);
                            // One server-side SEARCH per term finds messages whose subject or body
                            // contains it.
                            return await inbox.SearchAsync(SearchQuery.SubjectContains(term).Or(SearchQuery.BodyContains(term)), cancellationToken)
                                .ConfigureAwait(false);
                        },
                        cancellationToken)
                    .ConfigureAwait(false);
                foreach (var uid in uids)
                {
                    // TryAdd keeps the first match, so earlier rules win, and within a rule,
                    // earlier terms win.
                    matches.TryAdd(uid.Id, (rule, term, folder));
                }
            }

            progress?.Report(new OrganizationScanProgress(
                OrganizationScanPhase.ContentRuleFolders, 0, matches.Count, 0, 0, 0, index + 1, rules.Count,
                $"Checked {index + 1:N0} of {rules.Count:N0} content rules"));
        }

        return matches;
    }

    /// <summary>A catalogue company that owns the sender's address or domain, else the company that the identity store confirmed for it.</summary>
    private static KnownCompanyMatch? MatchKnownCompany(
        string address,
        IReadOnlyDictionary<string, KnownCompanySenderIdentity> knownIdentities)
    {
        // The catalogue is checked before the store, so a catalogue match takes precedence over a
        // stored confirmation.
        if (FindCatalogCompany(address) is { } found)
        {
            return ToMatch(found.Company, found.MatchedIdentity);
        }

        // A stored identity counts only while a catalogue company with the same name, ignoring
        // case, still exists.
        return knownIdentities.TryGetValue(address, out var identity)
               && KnownCompanyCatalogData.Definitions.FirstOrDefault(
                   company => string.Equals(company.CompanyName, identity.CompanyName, StringComparison.OrdinalIgnoreCase)) is { } known
            ? ToMatch(known, address)
            : null;

        // A missing brand family falls back to the company name, and a missing division becomes
        // empty.
        static KnownCompanyMatch ToMatch(KnownCompanyDefinition company, string matchedIdentity) => new(
            company.CompanyName,
            company.BrandFamilyName ?? company.CompanyName,
            company.DivisionName ?? string.Empty,
            company.PreferredFolder,
            matchedIdentity,
            company.RoutingKind,
            company.BusinessLine);
    }

    private static (KnownCompanyDefinition Company, string MatchedIdentity)? FindCatalogCompany(string address)
    {
        var normalized = OrganizationIdentity.NormalizeAddress(address);
        var at = normalized.LastIndexOf('@');
        // The domain is everything after the last '@'. An address without one has an empty domain.
        var domain = at < 0 ? string.Empty : normalized[(at + 1)..];
        foreach (var company in KnownCompanyCatalogData.Definitions)
        {
            // Companies are checked in catalogue order, and for each company an exact address
            // beats its domains. The first company with either kind of match wins.
            if (company.SenderAddresses.Contains(normalized))
            {
                return (company, normalized);
            }

            // A domain matches exactly or as a subdomain: "shop.example.com" matches
            // "example.com", but "myexample.com" does not because of the required dot.
            if (company.Domains.FirstOrDefault(known => domain == known || domain.EndsWith("." + known, StringComparison.Ordinal)) is { } matched)
            {
                return (company, matched);
            }
        }

        return null;
    }

    /// <summary>The plainest header rules: personal mail of a protected sender, list mail, automated notifications, subject words.</summary>
    private static ProFolder? ClassifyByHeaders(IMessageSummary summary, string address, bool isProtected)
    {
        // The rules are tried in order: protected sender, list mail, automated sender, subject
        // words.
        if (isProtected)
        {
            return ProFolder.Personal;
        }

        if (IsListMail(summary))
        {
            return ProFolder.Newsletters;
        }

        var localPart = address.Split('@')[0];
        // Any Auto-Submitted value other than "no" marks the message as automated.
        var autoSubmitted = summary.Headers?[HeaderId.AutoSubmitted]?.Trim();
        if (NotificationSenderPrefixes.Any(prefix => localPart.StartsWith(prefix, StringComparison.Ordinal))
            || (!string.IsNullOrEmpty(autoSubmitted) && !autoSubmitted.Equals("no", StringComparison.OrdinalIgnoreCase)))
        {
            return ProFolder.Notifications;
        }

        var subject = summary.Envelope?.Subject ?? string.Empty;
        foreach (var (folder, words) in SubjectRules)
        {
            if (words.Any(word => subject.Contains(word, StringComparison.OrdinalIgnoreCase)))
            {
                return folder;
            }
        }

        return null;
    }

    /// <summary>Explains each message now in the Inbox against the scan snapshot; messages the snapshot lacks arrived after it.</summary>
    private static OrganizationInboxRemainderSummary ExplainInboxRemainder(
        IList<IMessageSummary> inbox,
        uint uidValidity,
        OrganizationInboxSnapshot snapshot)
    {
        var messages = inbox
            .Select(summary =>
            {
                // A UIDVALIDITY change or a UID that the snapshot lacks means the message arrived
                // after the scan. A \Deleted flag set since the scan overrides the stored reason.
                var reason = snapshot.UidValidity != uidValidity || !snapshot.Reasons.TryGetValue(summary.UniqueId.Id, out var known)
                    ? OrganizationInboxRemainderReason.ArrivedOrAppearedAfterScan
                    : summary.Flags?.HasFlag(MessageFlags.Deleted) == true
                        ? OrganizationInboxRemainderReason.DeletedFlagged
                        : known;
                var (senderName, senderAddress) = DescribeSender(summary);
                var subject = summary.Envelope?.Subject;
                return new OrganizationInboxRemainderMessage(
                    summary.UniqueId.Id,
                    senderName,
                    senderAddress,
                    string.IsNullOrWhiteSpace(subject) ? "(no subject)" : subject,
                    summary.InternalDate ?? summary.Envelope?.Date,
                    reason);
            })
            .ToArray();
        // Each reason is counted in a separate pass over the messages.
        int Count(OrganizationInboxRemainderReason reason) => messages.Count(message => message.Reason == reason);
        return new OrganizationInboxRemainderSummary(
            messages.Length,
            Count(OrganizationInboxRemainderReason.ArrivedOrAppearedAfterScan),
            Count(OrganizationInboxRemainderReason.LeftUnselected),
            Count(OrganizationInboxRemainderReason.CurrentDayProtected),
            Count(OrganizationInboxRemainderReason.MissingReceivedDate),
            Count(OrganizationInboxRemainderReason.ExcludedJunkOrClutter),
            Count(OrganizationInboxRemainderReason.DeletedFlagged),
            Count(OrganizationInboxRemainderReason.MissingSenderMetadata),
            Count(OrganizationInboxRemainderReason.OtherFromOriginalSnapshot),
            messages);
    }

    /// <summary>Hands each progress update on at once, in the shape the caller's progress takes.</summary>
    private sealed class MappedProgress<TFrom, TTo>(IProgress<TTo>? target, Func<TFrom, TTo> map) : IProgress<TFrom>
    {
        /// <summary>
        /// With no target, the mapping is skipped and updates are dropped.
        /// </summary>
        public void Report(TFrom value) => target?.Report(map(value));
    }
}
