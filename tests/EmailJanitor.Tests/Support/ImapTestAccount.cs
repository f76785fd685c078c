/*
 * Creates a fresh account on the test server and gives tests two ways in. One is the application's
 * MailKitEmailConnection, built with test doubles. The other is a raw MailKit ImapClient used to
 * seed mail and check results. Each helper that opens its own raw client disposes it when done.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Imap;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace EmailJanitor.Tests.Support;

/// <summary>A fresh account on the Dovecot test server, reached as imap.gmail.com, with MailKit access to prepare and read its mail.</summary>
public sealed class ImapTestAccount
{
    private ImapTestAccount((string EmailAddress, string Password) account)
    {
        (EmailAddress, Password) = account;
    }

    public string EmailAddress { get; }

    public string Password { get; }

    /// <summary>
    /// A new request is built on each read from the account's address, password and the test
    /// server's TLS port; tests vary it with `with` copies.
    /// </summary>
    public ConnectionRequest Request =>
        new(EmailAddress, Password, new ImapEndpoint("imap.gmail.com", TestImapServer.ImapsPort, ConnectionEncryption.SslTls));

    /// <summary>
    /// Each call creates a separate account, so tests share no mail.
    /// </summary>
    public static ImapTestAccount Create() => new(TestImapServer.CreateAccount("gmail.com"));

    /// <summary>
    /// Unless given, OAuth is left not configured and diagnostics are discarded; the identity store
    /// may stay null.
    /// </summary>
    public static MailKitEmailConnection NewConnection(
        IKnownCompanySenderIdentityStore? knownCompanySenderIdentityStore = null, IEmailOAuthTokenProvider? oauthTokenProvider = null) =>
        new(oauthTokenProvider ?? new NotConfiguredEmailOAuthTokenProvider(), new DiscardingDiagnosticLog(), knownCompanySenderIdentityStore);

    public async Task<MailKitEmailConnection> ConnectAsync(IKnownCompanySenderIdentityStore? knownCompanySenderIdentityStore = null)
    {
        var connection = NewConnection(knownCompanySenderIdentityStore);
        var result = await connection.ConnectAsync(Request, CancellationToken.None);
        // A failed connect fails the test here, with the failure kind in the message.
        Assert.True(result.Succeeded, $"connect failed: {result.FailureKind}");
        return connection;
    }

    /// <summary>
    /// The caller owns the returned client and must dispose it.
    /// </summary>
    public async Task<ImapClient> OpenClientAsync()
    {
        var client = new ImapClient();
        await client.ConnectAsync("imap.gmail.com", TestImapServer.ImapsPort, SecureSocketOptions.SslOnConnect);
        await client.AuthenticateAsync(EmailAddress, Password);
        return client;
    }

    /// <summary>Appends the messages to the folder (a special use, or else INBOX) and returns their UIDs.</summary>
    public async Task<uint[]> AppendAsync(SpecialFolder? folder, params MimeMessage[] messages)
    {
        using var client = await OpenClientAsync();
        var target = folder is { } special ? client.GetFolder(special)! : client.Inbox;
        var uids = new List<uint>();
        foreach (var message in messages)
        {
            // No flags are set, so each message arrives unread, and its Date value is used as the
            // internal date.
            var uid = await target.AppendAsync(message, MessageFlags.None, message.Date);
            // Relies on the server returning the new UID for each append; UIDs are collected in
            // append order.
            uids.Add(uid!.Value.Id);
        }

        await client.DisconnectAsync(true);
        return uids.ToArray();
    }

    /// <summary>Appends the messages to the named folder, created when missing.</summary>
    public async Task AppendToFolderAsync(string folderName, params MimeMessage[] messages)
    {
        using var client = await OpenClientAsync();
        var personal = client.GetFolder(client.PersonalNamespaces[0]);
        // Only direct subfolders of the first personal namespace are searched, matched exactly by
        // Name.
        var folder = (await personal.GetSubfoldersAsync()).FirstOrDefault(candidate => candidate.Name == folderName)
                     ?? await personal.CreateAsync(folderName, true);
        foreach (var message in messages)
        {
            await folder!.AppendAsync(message, MessageFlags.None, message.Date);
        }

        await client.DisconnectAsync(true);
    }

    /// <summary>The subjects in the folder, sorted.</summary>
    public static async Task<string[]> SubjectsAsync(IMailFolder folder)
    {
        await folder.OpenAsync(FolderAccess.ReadOnly);
        var uids = await folder.SearchAsync(SearchQuery.All);
        // An empty folder skips the fetch and yields an empty array.
        var summaries = uids.Count == 0 ? [] : await folder.FetchAsync(uids, MessageSummaryItems.Envelope);
        // A missing subject becomes an empty string, and sorting makes comparisons independent of
        // the order the server returns.
        return summaries.Select(summary => summary.Envelope!.Subject ?? string.Empty).Order().ToArray();
    }

    /// <summary>The subjects in the named folder, sorted.</summary>
    public async Task<string[]> SubjectsAsync(string folderName)
    {
        using var client = await OpenClientAsync();
        return await SubjectsAsync(await client.GetFolderAsync(folderName));
    }

    public static MimeMessage Message(string from, string subject, string body = "Hello.", params (string Name, string Value)[] headers)
    {
        var message = new MimeMessage
        {
            Subject = subject,
            Date = DateTimeOffset.Now.AddDays(-2),
            Body = new TextPart("plain") { Text = body }
        };
        message.From.Add(MailboxAddress.Parse(from));
        message.To.Add(MailboxAddress.Parse("me@gmail.com"));
        foreach (var (name, value) in headers)
        {
            message.Headers.Add(name, value);
        }

        return message;
    }

    /// <summary>
    /// Accepts and drops every diagnostic event and exception.
    /// </summary>
    private sealed class DiscardingDiagnosticLog : IInternalDiagnosticLog
    {
        public ValueTask WriteEventAsync(
            string category, string message, IReadOnlyDictionary<string, string>? context = null, CancellationToken cancellationToken = default) =>
            ValueTask.CompletedTask;

        public ValueTask WriteExceptionAsync(
            string category, string message, Exception exception, IReadOnlyDictionary<string, string>? context = null,
            CancellationToken cancellationToken = default) =>
            ValueTask.CompletedTask;
    }
}
