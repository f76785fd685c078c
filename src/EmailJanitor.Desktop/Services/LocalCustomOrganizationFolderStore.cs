/*
 * Keeps each account's custom organization folder names in one JSON file, by default under the
 * user's local application data folder. LoadAsync and SaveAsync both hold a single-slot semaphore
 * while they read the whole document, and SaveAsync writes it back through a uniquely named
 * temporary file that then replaces the store. Account ids are never written as given: each is
 * hashed to a hex key. Folder names go through the same normalization on save and on load, giving
 * a de-duplicated list sorted without regard to case.
 */
using EmailJanitor.Abstractions;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EmailJanitor.Desktop.Services;

public sealed class LocalCustomOrganizationFolderStore : ICustomOrganizationFolderStore
{
    /// <summary>
    /// A file whose Version differs from this reads as empty and is overwritten by the next save.
    /// </summary>
    private const int CurrentVersion = 1;
    /// <summary>
    /// Checked after normalization, so duplicates and rejected names do not count toward the limit.
    /// </summary>
    private const int MaximumFoldersPerAccount = 50;

    private readonly string _storePath;
    /// <summary>
    /// Serializes file access only within this instance; another instance or process using the same
    /// path is not blocked.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalCustomOrganizationFolderStore(string? storePath = null)
    {
        _storePath = storePath ??
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Example Software",
                "E-Mail Janitor",
                "custom-organization-folders.json");
    }

    public async Task<IReadOnlyList<string>> LoadAsync(
        string accountId,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            var accountKey = CreateAccountKey(accountId);
            // An unknown account gets an empty list, not an error.
            if (!document.Accounts.TryGetValue(accountKey, out var names))
            {
                return Array.Empty<string>();
            }

            // Names are normalized again on load, so hand-edited entries still come back
            // de-duplicated and sorted.
            return NormalizeNames(names);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(
        string accountId,
        IReadOnlyCollection<string> folderNames,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentNullException.ThrowIfNull(folderNames);
        // Validation and the limit check run before the semaphore is taken, so a rejected save
        // never touches the file.
        var normalizedNames = NormalizeNames(folderNames);
        if (normalizedNames.Count > MaximumFoldersPerAccount)
        {
            throw new InvalidOperationException(
                $"No more than {MaximumFoldersPerAccount} custom organization folders can be stored for one account.");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            var accountKey = CreateAccountKey(accountId);
            // An empty list removes the account entry rather than storing an empty array.
            if (normalizedNames.Count == 0)
            {
                document.Accounts.Remove(accountKey);
            }
            else
            {
                document.Accounts[accountKey] = normalizedNames.ToList();
            }

            await WriteDocumentAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<FolderStoreDocument> ReadDocumentAsync(CancellationToken cancellationToken)
    {
        // A missing file means nothing has been saved yet.
        if (!File.Exists(_storePath))
        {
            return new FolderStoreDocument();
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
            var document = await JsonSerializer.DeserializeAsync<FolderStoreDocument>(
                stream,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // A JSON null document and any other version both fall back to an empty
            // current-version document.
            if (document?.Version != CurrentVersion)
            {
                return new FolderStoreDocument();
            }

            // Forces ordinal key comparison and replaces a null Accounts, from a JSON null, with
            // an empty dictionary.
            document.Accounts = new Dictionary<string, List<string>>(
                document.Accounts ?? new Dictionary<string, List<string>>(),
                StringComparer.Ordinal);
            return document;
        }
        catch (JsonException)
        {
            // Malformed JSON is moved aside rather than overwritten, and loading continues as if
            // nothing were saved.
            await PreserveCorruptStoreAsync(cancellationToken).ConfigureAwait(false);
            return new FolderStoreDocument();
        }
    }

    private async Task WriteDocumentAsync(
        FolderStoreDocument document,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(
            Path.GetDirectoryName(_storePath) ?? throw new InvalidOperationException(
                "The custom-folder storage path is invalid."));
        // A fresh name for each write, so FileMode.CreateNew cannot collide with a temp file left
        // behind earlier.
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

            // The store is replaced only after the temp file is fully written and flushed, so a
            // failed serialization leaves the previous store intact.
            File.Move(tempPath, _storePath, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temp file is gone, so this only removes what a
                // failed write left behind.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // Preserve the original save failure or previously committed
                // store. A stale temp file is ignored on the next load.
            }
        }
    }

    private Task PreserveCorruptStoreAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // The name is precise to the second. A second corrupt file in the same second makes
            // the move fail, since overwrite is false, and that file stays in place.
            var preservedPath = $"{_storePath}.corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
            File.Move(_storePath, preservedPath, overwrite: false);
        }
        catch
        {
            // Reading can continue with no saved folders; the corrupt file is
            // not deleted if it cannot be preserved.
        }

        return Task.CompletedTask;
    }

    private static IReadOnlyList<string> NormalizeNames(IEnumerable<string> folderNames)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folderName in folderNames)
        {
            // Names the policy rejects are dropped silently, and its error detail is discarded.
            if (OrganizationFolderNamePolicy.TryNormalizeCustomName(
                folderName,
                out var normalizedName,
                out _))
            {
                names.Add(normalizedName);
            }
        }

        // The HashSet keeps the first spelling among names that differ only in case. For example,
        // "Receipts" then "RECEIPTS" keeps "Receipts".
        return names.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static string CreateAccountKey(string accountId)
    {
        var normalized = accountId.Trim().ToUpperInvariant();
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexString(digest);
    }

    private sealed class FolderStoreDocument
    {
        /// <summary>
        /// New documents start at the current version, so the first save writes Version 1.
        /// </summary>
        public int Version { get; set; } = CurrentVersion;

        public Dictionary<string, List<string>> Accounts { get; set; } =
            new(StringComparer.Ordinal);
    }
}
