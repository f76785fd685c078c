/*
 * Keeps per-account sender memories in one JSON file, keyed by a SHA-256 hex hash of the
 * normalized account identifier. LoadAsync and ApplyAsync both take the one-slot semaphore and
 * read the whole document. Each then normalizes that account's rules. ApplyAsync also rewrites the
 * whole file through a temporary file that is moved over the store path. A file with a different
 * version number, or one that fails JSON parsing, is renamed aside and treated as empty, so the
 * next write starts a fresh document.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Persists explicit sender memories outside the mailbox and outside the runtime configuration.
/// The account-specific entry is isolated by the SHA-256 hash of the trimmed, upper-cased IMAP username and keeps
/// no passwords or credentials. Synchronized access guarantees atomic multi-record memory updates.
/// </summary>
public sealed class LocalOrganizationSenderMemoryStore : IOrganizationSenderMemoryStore
{
    /// <summary>
    /// Any stored document whose Version differs from this is moved aside on read rather than
    /// migrated.
    /// </summary>
    private const int CurrentVersion = 2;
    /// <summary>
    /// Checked after removals and upserts are merged, so an update can add entries as long as the
    /// final count of distinct memory keys stays at or under 5,000.
    /// </summary>
    private const int MaximumRulesPerAccount = 5_000;
    private readonly string _storePath;
    /// <summary>
    /// This one-slot semaphore serializes loads and read-modify-write updates within this instance.
    /// It does not coordinate separate instances or processes that share the file.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(initialCount: 1, maxCount: 1);

    public LocalOrganizationSenderMemoryStore(string? storePath = null)
    {
        // With no path given, the file lives under the per-user local application data folder.
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "organization-sender-memory.json");
    }

    public async Task<IReadOnlyDictionary<string, OrganizationSenderMemory>> LoadAsync(
        string accountId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            var accountKey = CreateAccountKey(accountId);
            if (!document.Accounts.TryGetValue(accountKey, out var rules))
            {
                // An unknown account yields an empty, ordinal-keyed dictionary rather than null.
                return new Dictionary<string, OrganizationSenderMemory>(StringComparer.Ordinal);
            }

            // Duplicate memory keys in the stored list collapse to the last one in list order.
            // Rules dropped by normalization never appear in the result.
            return NormalizeRules(rules)
                .GroupBy(rule => rule.MemoryKey, StringComparer.Ordinal)
                .ToDictionary(
                    group => group.Key,
                    group => group.Last(),
                    StringComparer.Ordinal);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Removals run before upserts, so a key named in both ends up holding the upserted rule. The
    /// limit is checked before writing, so an oversized update leaves the file untouched.
    /// </summary>
    public async Task ApplyAsync(
        string accountId,
        IReadOnlyCollection<OrganizationSenderMemory> upserts,
        IReadOnlyCollection<string> removeMemoryKeys,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentNullException.ThrowIfNull(upserts);
        ArgumentNullException.ThrowIfNull(removeMemoryKeys);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            var accountKey = CreateAccountKey(accountId);
            var rulesByKey = document.Accounts.TryGetValue(accountKey, out var rules)
                ? NormalizeRules(rules)
                    .GroupBy(rule => rule.MemoryKey, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal)
                : new Dictionary<string, OrganizationSenderMemory>(StringComparer.Ordinal);

            foreach (var memoryKey in NormalizeMemoryKeys(removeMemoryKeys))
            {
                rulesByKey.Remove(memoryKey);
            }

            foreach (var normalizedRule in NormalizeRules(upserts))
            {
                rulesByKey[normalizedRule.MemoryKey] = normalizedRule;
            }

            if (rulesByKey.Count > MaximumRulesPerAccount)
            {
                throw new InvalidOperationException(
                    $"No more than {MaximumRulesPerAccount} message-pattern memories can be stored for one account.");
            }

            // An account with no remaining rules is deleted from the document instead of being
            // stored as an empty list.
            if (rulesByKey.Count == 0)
            {
                document.Accounts.Remove(accountKey);
            }
            else
            {
                // Ordinal sorting by memory key gives a stable order in the file regardless of
                // dictionary enumeration order.
                document.Accounts[accountKey] = rulesByKey.Values
                    .OrderBy(rule => rule.MemoryKey, StringComparer.Ordinal)
                    .ToList();
            }

            // Writing happens while the gate is still held, so no other call on this instance can
            // read between the merge and the write.
            await WriteDocumentAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<SenderMemoryStoreDocument> ReadDocumentAsync(CancellationToken cancellationToken)
    {
        // A missing file counts as an empty current-version document, and nothing is created until
        // a write.
        if (!File.Exists(_storePath))
        {
            return new SenderMemoryStoreDocument();
        }

        try
        {
            await using var stream = new FileStream(
                _storePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                useAsync: true);
            var document = await JsonSerializer.DeserializeAsync<SenderMemoryStoreDocument>(
                    stream,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            // Disposing here closes the read handle before the version check below may rename the
            // same file.
            await stream.DisposeAsync().ConfigureAwait(false);
            if (document is null) return new SenderMemoryStoreDocument();

            // A mismatch moves the file aside and returns an empty document. For example, a
            // Version 1 file becomes a .legacy-v1-timestamp sibling, and the next ApplyAsync
            // writes a fresh version 2 file.
            if (document.Version != CurrentVersion)
            {
                await PreserveLegacyStoreAsync(document.Version, cancellationToken).ConfigureAwait(false);
                return new SenderMemoryStoreDocument();
            }

            // Rebuilds the account map with an explicit ordinal comparer and replaces a JSON null
            // map with an empty one.
            document.Accounts = new Dictionary<string, List<OrganizationSenderMemory>>(
                document.Accounts ?? new Dictionary<string, List<OrganizationSenderMemory>>(),
                StringComparer.Ordinal);
            return document;
        }
        catch (JsonException)
        {
            // Malformed JSON moves the file to a .corrupt-timestamp sibling and continues with an
            // empty document. Other exceptions, such as I/O errors or cancellation, are not caught
            // here and reach the caller.
            await PreserveCorruptStoreAsync(cancellationToken).ConfigureAwait(false);
            return new SenderMemoryStoreDocument();
        }
    }

    private async Task WriteDocumentAsync(SenderMemoryStoreDocument document, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)
            ?? throw new InvalidOperationException("The sender-memory storage path is invalid."));
        // A unique temporary name in the target's directory avoids clashing with another writer's
        // temp file.
        var tempPath = $"{_storePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(
                             tempPath,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             bufferSize: 4096,
                             useAsync: true))
            {
                await JsonSerializer.SerializeAsync(stream, document, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // The store is replaced only after serialization and flush finish, so a failure
            // mid-write leaves the previous file in place.
            File.Move(tempPath, _storePath, overwrite: true);
        }
        finally
        {
            try
            {
                // Removes the temp file when serialization or the move fails. Cleanup errors are
                // ignored so they cannot replace the original exception.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Renaming is best effort. Any failure, such as a backup name already taken within the same
    /// second, is swallowed, and the caller still proceeds with an empty document.
    /// </summary>
    private Task PreserveCorruptStoreAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var backupPath = $"{_storePath}.corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
            File.Move(_storePath, backupPath, overwrite: false);
        }
        catch
        {
        }

        return Task.CompletedTask;
    }

    private Task PreserveLegacyStoreAsync(int legacyVersion, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // Clamps negative versions to 0, so Version -3 gives a legacy-v0 backup name.
            var safeVersion = Math.Max(0, legacyVersion);
            var backupPath = $"{_storePath}.legacy-v{safeVersion}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
            File.Move(_storePath, backupPath, overwrite: false);
        }
        catch
        {
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Rebuilds each rule from scratch with only the fields its destination kind uses, trimming and
    /// upper-casing both fingerprints. Some rules are skipped silently: null rules, SystemFolder
    /// rules without a folder, CustomFolder names the folder policy rejects, unknown kinds, and
    /// results that are not IsValid.
    /// </summary>
    private static IEnumerable<OrganizationSenderMemory> NormalizeRules(
        IEnumerable<OrganizationSenderMemory> rules)
    {
        foreach (var rule in rules)
        {
            if (rule is null) continue;
            var senderFingerprint = rule.SenderFingerprint?.Trim().ToUpperInvariant() ?? string.Empty;
            var subjectPatternFingerprint = rule.SubjectPatternFingerprint?.Trim().ToUpperInvariant()
                                            ?? string.Empty;
            var normalized = rule.DestinationKind switch
            {
                OrganizationSenderMemoryDestinationKind.SystemFolder when rule.SystemFolder is not null =>
                    new OrganizationSenderMemory(
                        senderFingerprint,
                        subjectPatternFingerprint,
                        OrganizationSenderMemoryDestinationKind.SystemFolder,
                        systemFolder: rule.SystemFolder),
                OrganizationSenderMemoryDestinationKind.Trash => new OrganizationSenderMemory(
                    senderFingerprint,
                    subjectPatternFingerprint,
                    OrganizationSenderMemoryDestinationKind.Trash),
                OrganizationSenderMemoryDestinationKind.CustomFolder =>
                    OrganizationFolderNamePolicy.TryNormalizeCustomName(
                        rule.CustomFolderName,
                        out var custom,
                        out _)
                        ? new OrganizationSenderMemory(
                            senderFingerprint,
                            subjectPatternFingerprint,
                            OrganizationSenderMemoryDestinationKind.CustomFolder,
                            customFolderName: custom)
                        : null,
                _ => null
            };
            if (normalized?.IsValid == true) yield return normalized;
        }
    }

    private static IEnumerable<string> NormalizeMemoryKeys(IEnumerable<string> memoryKeys)
    {
        foreach (var memoryKey in memoryKeys)
        {
            // Keys get the same trim and upper-casing as fingerprints, with null turned into an
            // empty string before validation. Keys that fail validation are ignored rather than
            // rejected.
            var normalized = memoryKey?.Trim().ToUpperInvariant() ?? string.Empty;
            if (OrganizationSenderMemory.IsMemoryKeyValid(normalized)) yield return normalized;
        }
    }

    /// <summary>
    /// Trimming and upper-casing before hashing make identifiers that differ only by case or
    /// surrounding spaces share one entry. For example, " Abc " and "ABC" give the same
    /// 64-character hex key.
    /// </summary>
    private static string CreateAccountKey(string accountId)
    {
        var normalized = accountId.Trim().ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    /// <summary>
    /// Shape of the JSON file: a version number and, for each hashed account key, the list of
    /// stored rules.
    /// </summary>
    private sealed class SenderMemoryStoreDocument
    {
        public int Version { get; set; } = CurrentVersion;
        public Dictionary<string, List<OrganizationSenderMemory>> Accounts { get; set; }
            = new(StringComparer.Ordinal);
    }
}
