/*
 * Keeps learned Trash rules for several accounts in one local JSON document. Each account is keyed
 * by a hash of its id, so the file holds no readable account ids. LoadAsync and ApplyAsync each
 * hold a one-slot semaphore around a full read of the document, and ApplyAsync also holds it
 * around a full rewrite, so calls on one instance run one at a time. A read falls back to an empty
 * document when the file is missing, has another version, or holds invalid JSON; in the last case
 * the bad file is first renamed aside. A write goes to a uniquely named temporary file, which then
 * replaces the store in one move.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Stores per-account learned Trash rules (sender address and classified folder), without message content.
/// </summary>
public sealed class LocalOrganizationTrashRuleStore : IOrganizationTrashRuleStore
{
    /// <summary>
    /// A document whose Version differs from this value is discarded on read, not migrated.
    /// </summary>
    private const int CurrentVersion = 1;
    private readonly string _storePath;
    /// <summary>
    /// Shared by load and apply, so ApplyAsync's read-modify-write cannot interleave with another
    /// call on this instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Creates a Trash rule store at an optional deterministic path, mainly for tests.</summary>
    public LocalOrganizationTrashRuleStore(string? storePath = null)
    {
        // Without an explicit path, the file lives under the user's local application data folder.
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "organization-trash-rules.json");
    }

    /// <summary>
    /// Returns a new normalized set for the account, or an empty set when the account has no entry.
    /// The store is not rewritten here, though ReadAsync may rename a corrupt file aside.
    /// </summary>
    public async Task<IReadOnlySet<OrganizationTrashRule>> LoadAsync(string accountId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // Normalize rebuilds every stored rule, so callers get rules in Create's form even if
            // the file was edited by hand.
            return document.Accounts.TryGetValue(CreateAccountKey(accountId), out var rules)
                ? Normalize(rules)
                : new HashSet<OrganizationTrashRule>();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Removals are applied before upserts, so a rule named in both ends up stored. Example: stored
    /// {A}, removals {A, B} and upserts {A} give {A}.
    /// </summary>
    public async Task ApplyAsync(
        string accountId,
        IReadOnlyCollection<OrganizationTrashRule> upserts,
        IReadOnlyCollection<OrganizationTrashRule> removals,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentNullException.ThrowIfNull(upserts);
        ArgumentNullException.ThrowIfNull(removals);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The whole document is reread under the gate, so entries written for other accounts
            // since the last read are kept.
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            var accountKey = CreateAccountKey(accountId);
            // An account with no entry starts from an empty list.
            var rules = Normalize(document.Accounts.GetValueOrDefault(accountKey) ?? []);
            rules.ExceptWith(Normalize(removals));
            rules.UnionWith(Normalize(upserts));
            // Even an empty result keeps the account key, with an empty list, rather than deleting
            // it.
            document.Accounts[accountKey] = [.. rules];
            await WriteAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Drops null rules and rules with a blank sender, then recreates each rule through Create.
    /// HashSet equality therefore compares rules in Create's form, and duplicates collapse into
    /// one.
    /// </summary>
    private static HashSet<OrganizationTrashRule> Normalize(IEnumerable<OrganizationTrashRule> rules)
        => rules
            .Where(static rule => rule is not null && !string.IsNullOrWhiteSpace(rule.SenderAddress))
            .Select(static rule => OrganizationTrashRule.Create(rule.SenderAddress, rule.ClassifiedFolder))
            .ToHashSet();

    /// <summary>
    /// Only a JsonException moves the file aside. Other file errors, such as a locked or unreadable
    /// file, propagate to the caller.
    /// </summary>
    private async Task<TrashRuleDocument> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_storePath)) return new TrashRuleDocument();
        try
        {
            await using var stream = new FileStream(_storePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            var document = await JsonSerializer.DeserializeAsync<TrashRuleDocument>(stream, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            if (document is null || document.Version != CurrentVersion) return new TrashRuleDocument();
            // Rebuilds the account map with an ordinal comparer and replaces a null Accounts value
            // from the JSON with an empty map.
            document.Accounts = new Dictionary<string, List<OrganizationTrashRule>>(
                document.Accounts ?? new Dictionary<string, List<OrganizationTrashRule>>(),
                StringComparer.Ordinal);
            return document;
        }
        catch (JsonException)
        {
            PreserveCorruptStore();
            return new TrashRuleDocument();
        }
    }

    private async Task WriteAsync(TrashRuleDocument document, CancellationToken cancellationToken)
    {
        // Creates the folder on every write, so the first save works on a fresh machine.
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)
            ?? throw new InvalidOperationException("The Trash rule storage path is invalid."));
        // The GUID suffix gives each write its own temporary name, and CreateNew fails rather than
        // overwrite an existing file.
        var temporaryPath = _storePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                await JsonSerializer.SerializeAsync(stream, document, cancellationToken: cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            // The store is replaced only after the whole document has been serialized and flushed,
            // so a cancelled or failed write leaves the previous file as it was.
            File.Move(temporaryPath, _storePath, true);
        }
        finally
        {
            // After a successful move the temporary file is gone; after a failure it is deleted.
            // Errors from the delete are swallowed so they cannot replace the original exception.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
        }
    }

    /// <summary>
    /// Renames the unreadable file to a name with a UTC timestamp to the second, so the next write
    /// starts fresh without losing it. Any failure here is ignored, including a file already at
    /// that name.
    /// </summary>
    private void PreserveCorruptStore()
    {
        try
        {
            if (File.Exists(_storePath))
            {
                File.Move(_storePath, _storePath + ".corrupt-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"), false);
            }
        }
        catch { }
    }

    private static string CreateAccountKey(string accountId)
    {
        var normalized = accountId.Trim().ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    private sealed class TrashRuleDocument
    {
        /// <summary>
        /// A new document carries the current version, so whatever WriteAsync saves passes the
        /// version check on the next read.
        /// </summary>
        public int Version { get; set; } = CurrentVersion;
        public Dictionary<string, List<OrganizationTrashRule>> Accounts { get; set; } = new(StringComparer.Ordinal);
    }
}
