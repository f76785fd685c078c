/*
 * Serves the mailbox browser: lists selectable folders, pages through one folder newest first,
 * previews a message's text and deletes empty custom folders. Each public call hands a lambda to
 * RunOrganizationStepAsync, which holds _operationGate for the whole step, runs the lambda through
 * RunWithRecoveryAsync with the short reconnect budget, and turns connection, missing-folder and
 * server-command failures into OrganizationException. Folders are reopened only when their open
 * state or access mode differs. UIDVALIDITY and missing-message checks report a changed mailbox as
 * MailboxChanged, so stale folder ids and UIDs never read the wrong message.
 */
using EmailJanitor.Abstractions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using System.Text;
using MimeKit.Text;

namespace EmailJanitor.Imap;

public sealed partial class MailKitEmailConnection
{
    public Task<IReadOnlyList<OrganizationMailboxFolder>> GetMailboxFoldersAsync(CancellationToken cancellationToken) =>
        RunOrganizationStepAsync<IReadOnlyList<OrganizationMailboxFolder>>(
            "MailboxFolders",
            async client =>
            {
                // Lists every folder under the first personal namespace, subscribed or not, and
                // asks STATUS for message and unread counts in the same call.
                var folders = await client.GetFoldersAsync(
                        client.PersonalNamespaces[0],
                        StatusItems.Count | StatusItems.Unread,
                        subscribedOnly: false,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Nonexistent and \NoSelect folders are dropped because they cannot be opened.
                // Unread is capped at Count. The descending sort on the IsInbox flag puts the
                // Inbox first, and the stable sort keeps the other folders in server order.
                return folders
                    .Where(folder => folder.Exists && !folder.Attributes.HasFlag(FolderAttributes.NoSelect))
                    .Select(folder => new OrganizationMailboxFolder(
                        folder.FullName,
                        GetFolderDisplayName(client, folder),
                        folder.Count,
                        Math.Min(folder.Unread, folder.Count),
                        folder == client.Inbox))
                    .OrderByDescending(folder => folder.IsInbox)
                    .ToArray();
            },
            cancellationToken);

    public Task<OrganizationMailboxPage> ReadMailboxFolderAsync(
        string folderId,
        int offset,
        int pageSize,
        CancellationToken cancellationToken) =>
        RunOrganizationStepAsync(
            "MailboxPage",
            async client =>
            {
                var folder = await OpenFolderAsync(client, folderId, FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
                var count = folder.Count;
                // An empty folder skips the SEARCH round trip.
                var unread = count == 0
                    ? 0
                    : (await folder.SearchAsync(SearchQuery.NotSeen, cancellationToken).ConfigureAwait(false)).Count;
                // Worked example: with count 100, offset 20 and pageSize 50, start is 20, taken is
                // 50 and sequence indexes 30 to 79 are fetched. With offset 120, start clamps to
                // 100 and taken to 0, so nothing is fetched. A negative pageSize also gives 0.
                var start = Math.Clamp(offset, 0, count);
                var taken = Math.Clamp(pageSize, 0, count - start);
                IList<IMessageSummary> summaries = [];
                if (taken > 0)
                {
                    // Newest first: offset 0 is the highest sequence index.
                    summaries = await folder.FetchAsync(
                            count - start - taken,
                            count - start - 1,
                            MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate | MessageSummaryItems.Flags,
                            cancellationToken)
                        .ConfigureAwait(false);
                }

                // FetchAsync gives no promised order, so sorting by sequence index descending
                // restores newest first within the page.
                var messages = summaries
                    .OrderByDescending(summary => summary.Index)
                    .Select(summary =>
                    {
                        var (senderName, senderAddress) = DescribeSender(summary);
                        return new OrganizationMailboxMessage(
                            summary.UniqueId.Id,
                            senderName,
                            senderAddress,
                            summary.Envelope?.Subject ?? string.Empty,
                            summary.InternalDate ?? summary.Envelope?.Date,
                            summary.Flags?.HasFlag(MessageFlags.Seen) == true);
                    })
                    .ToArray();
                var mailboxFolder = new OrganizationMailboxFolder(
                    folder.FullName,
                    GetFolderDisplayName(client, folder),
                    count,
                    Math.Min(unread, count),
                    folder == client.Inbox);
                // The range is half-open: start + taken is the offset of the next page.
                return new OrganizationMailboxPage(mailboxFolder, messages, start, start + taken);
            },
            cancellationToken);

    public Task<OrganizationMessagePreview> ReadMessagePreviewAsync(
        string folderFullName,
        uint expectedUidValidity,
        uint messageUid,
        CancellationToken cancellationToken) =>
        RunOrganizationStepAsync(
            "MessagePreview",
            async client =>
            {
                var folder = await OpenFolderAsync(client, folderFullName, FolderAccess.ReadOnly, cancellationToken).ConfigureAwait(false);
                // A UID means something only under the UIDVALIDITY that the caller saw when it
                // listed the page. A reset mailbox is reported instead of showing another message.
                if (folder.UidValidity != expectedUidValidity)
                {
                    throw new OrganizationException(OrganizationFailureKind.MailboxChanged);
                }

                MimeKit.MimeMessage message;
                try
                {
                    // A read-only folder fetches BODY.PEEK[]: the \Seen flag stays as it was.
                    message = await folder.GetMessageAsync(new UniqueId(messageUid), cancellationToken).ConfigureAwait(false);
                }
                catch (MessageNotFoundException exception)
                {
                    // The message was expunged after the page was listed.
                    throw new OrganizationException(OrganizationFailureKind.MailboxChanged, exception);
                }

                // The plain-text part is preferred. Otherwise the HTML part is flattened, and a
                // message with neither part previews as an empty string.
                var bodyText = message.TextBody
                               ?? (message.HtmlBody is { } html ? HtmlToPlainText(html) : string.Empty);
                return new OrganizationMessagePreview(bodyText);
            },
            cancellationToken);

    public Task<OrganizationFolderDeletionResult> DeleteCustomOrganizationFolderAsync(
        string folderName,
        CancellationToken cancellationToken)
    {
        // Locked (default set), reserved and malformed names are refused by the same policy that creates custom folders.
        if (!OrganizationFolderNamePolicy.TryNormalizeCustomName(folderName, out var normalizedName, out _))
        {
            // A refused name returns without taking the gate or touching the server.
            return Task.FromResult(OrganizationFolderDeletionResult.Blocked());
        }

        return RunOrganizationStepAsync(
            "DeleteCustomFolder",
            async client =>
            {
                IMailFolder folder;
                try
                {
                    folder = await client.GetFolderAsync(normalizedName, cancellationToken).ConfigureAwait(false);
                }
                catch (FolderNotFoundException)
                {
                    // A missing folder is a normal result here. Letting the exception escape would
                    // turn it into FolderUnavailable in RunOrganizationStepAsync.
                    return OrganizationFolderDeletionResult.NotFound();
                }

                // The Inbox and special-use folders are refused even when their name passed the
                // custom-name policy.
                if (folder == client.Inbox || HasSpecialUse(folder))
                {
                    return OrganizationFolderDeletionResult.Blocked();
                }

                // A fresh STATUS gives the current count. A folder that still holds mail reports
                // that count instead of being deleted.
                await folder.StatusAsync(StatusItems.Count, cancellationToken).ConfigureAwait(false);
                if (folder.Count > 0)
                {
                    return OrganizationFolderDeletionResult.NotEmpty(folder.Count);
                }

                await folder.DeleteAsync(cancellationToken).ConfigureAwait(false);
                return OrganizationFolderDeletionResult.Deleted();
            },
            cancellationToken);
    }

    /// <summary>Runs a short organization step under the operation gate; connection failures become OrganizationException.</summary>
    private async Task<T> RunOrganizationStepAsync<T>(
        string operationName,
        Func<ImapClient, Task<T>> step,
        CancellationToken cancellationToken)
    {
        // The wait comes before the try, so a cancelled wait never reaches the Release in finally
        // and the gate count stays balanced.
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A short step gets the short reconnect budget and no continuous recovery.
            var scope = new SessionRecoveryScope(operationName, ShortOperationReconnectBudget, usesContinuousRecovery: false);
            return await RunWithRecoveryAsync(scope, operationName, step, cancellationToken).ConfigureAwait(false);
        }
        catch (BasicCleaningException exception)
        {
            throw new OrganizationException(OrganizationFailureKind.ConnectionLost, exception);
        }
        catch (FolderNotFoundException exception)
        {
            throw new OrganizationException(OrganizationFailureKind.FolderUnavailable, exception);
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

    private static async Task<IMailFolder> OpenFolderAsync(
        ImapClient client, string folderFullName, FolderAccess access, CancellationToken cancellationToken)
    {
        var folder = await client.GetFolderAsync(folderFullName, cancellationToken).ConfigureAwait(false);
        // The folder is reopened when it is closed or open in another mode. Otherwise the server's
        // selection stays as it is.
        if (!folder.IsOpen || folder.Access != access)
        {
            await folder.OpenAsync(access, cancellationToken).ConfigureAwait(false);
        }

        return folder;
    }

    /// <summary>
    /// True when any special-use attribute is set: All, Archive, Drafts, Flagged, Important, Junk,
    /// Sent or Trash.
    /// </summary>
    private static bool HasSpecialUse(IMailFolder folder) =>
        (folder.Attributes & (FolderAttributes.All | FolderAttributes.Archive | FolderAttributes.Drafts | FolderAttributes.Flagged
                              | FolderAttributes.Important | FolderAttributes.Junk | FolderAttributes.Sent | FolderAttributes.Trash)) != 0;

    private static string HtmlToPlainText(string html)
    {
        var text = new StringBuilder();
        var tokenizer = new HtmlTokenizer(new StringReader(html));
        var skipping = false;
        // Example: "<p>Hi</p><script>x</script>there" gives a line break for <p>, "Hi", another
        // break for </p>, skips "x" between the script tags, then "there". After trimming, the
        // result is "Hi", a line break, "there".
        while (tokenizer.ReadNextToken(out var token))
        {
            switch (token)
            {
                case HtmlTagToken tag when tag.Id is HtmlTagId.Script or HtmlTagId.Style:
                    // The start tag turns skipping on and the matching end tag turns it off again.
                    skipping = !tag.IsEndTag;
                    break;
                // Start and end tags both add a line break, because the tag id is matched without
                // checking IsEndTag.
                case HtmlTagToken tag when tag.Id is HtmlTagId.Br or HtmlTagId.P or HtmlTagId.Div or HtmlTagId.TR or HtmlTagId.LI:
                    text.AppendLine();
                    break;
                case HtmlDataToken data when !skipping:
                    text.Append(data.Data);
                    break;
            }
        }

        return text.ToString().Trim();
    }

    /// <summary>The first sender's name (else its address, else "(unknown sender)") and address.</summary>
    private static (string Name, string Address) DescribeSender(IMessageSummary summary)
    {
        var sender = summary.Envelope?.From.Mailboxes.FirstOrDefault();
        // A blank display name falls back to the address. With no From mailbox at all, both the
        // name and the address fall back.
        var name = string.IsNullOrWhiteSpace(sender?.Name) ? sender?.Address : sender.Name;
        return (string.IsNullOrWhiteSpace(name) ? "(unknown sender)" : name, sender?.Address ?? string.Empty);
    }

    /// <summary>
    /// Only the Inbox gets a friendly name. Every other folder shows its full server path.
    /// </summary>
    private static string GetFolderDisplayName(ImapClient client, IMailFolder folder) =>
        folder == client.Inbox ? "Inbox" : folder.FullName;
}
