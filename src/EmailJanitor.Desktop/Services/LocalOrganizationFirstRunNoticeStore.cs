/*
 * Remembers, per account, whether a first-run notice has already been shown, as a JSON set of
 * hashed account keys. Both public methods take the semaphore and read the whole file.
 * MarkShownAsync writes the document back only when the key is new. A missing file, a null
 * document or one with another version reads as an empty set, so the notice counts as not yet
 * shown. Malformed JSON is renamed aside before an empty set is returned, and writes go through a
 * temporary file that then replaces the store.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Text.Json;

namespace EmailJanitor.Desktop.Services;

public sealed class LocalOrganizationFirstRunNoticeStore : IOrganizationFirstRunNoticeStore
{
    private const int CurrentVersion = 1;
    private readonly string _storePath;
    /// <summary>
    /// Serializes the read and write steps of this instance so two concurrent MarkShownAsync calls
    /// cannot lose one key. It does not coordinate other instances.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalOrganizationFirstRunNoticeStore(string? storePath = null)
    {
        // Tests may pass a path. Otherwise the file is placed in the user's local application data
        // folder.
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "organization-first-run-notice.json");
    }

    public async Task<bool> HasBeenShownAsync(string accountId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            // Membership of the hashed key is the whole answer. A reset or unreadable store
            // therefore reports false, and the notice would show again.
            return document.AccountKeys.Contains(CreateAccountKey(accountId));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task MarkShownAsync(string accountId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadDocumentAsync(cancellationToken).ConfigureAwait(false);
            // HashSet.Add returns false for a key already present, so repeated calls skip the
            // write and leave the file untouched.
            if (!document.AccountKeys.Add(CreateAccountKey(accountId)))
            {
                return;
            }
            await WriteDocumentAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<NoticeStoreDocument> ReadDocumentAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_storePath))
        {
            return new NoticeStoreDocument();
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
            var document = await JsonSerializer.DeserializeAsync<NoticeStoreDocument>(
                stream,
                cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // A different Version is treated as no data. The next write produces a version 1 file
            // with only the new key.
            if (document is null || document.Version != CurrentVersion)
            {
                return new NoticeStoreDocument();
            }

            // Converts an explicit JSON null into an empty set and ensures ordinal comparison of
            // the hex keys.
            document.AccountKeys = new HashSet<string>(
                document.AccountKeys ?? new HashSet<string>(),
                StringComparer.Ordinal);
            return document;
        }
        catch (JsonException)
        {
            // Only malformed JSON reaches here. Other I/O errors and cancellation propagate
            // unchanged.
            await PreserveCorruptStoreAsync(cancellationToken).ConfigureAwait(false);
            return new NoticeStoreDocument();
        }
    }

    private async Task WriteDocumentAsync(NoticeStoreDocument document, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)
            ?? throw new InvalidOperationException("The Organization notice storage path is invalid."));

        // The GUID makes each temporary name unique, and CreateNew refuses to open an existing
        // file.
        var temporaryPath = _storePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(
                temporaryPath,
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

            // Overwriting in a single move swaps the complete file in, so a failed write leaves
            // the old set readable.
            File.Move(temporaryPath, _storePath, overwrite: true);
        }
        finally
        {
            try
            {
                // The temporary file exists only when the write or move did not complete. Removing
                // it is best effort, so a cleanup error does not replace the original exception.
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
            }
        }
    }

    private Task PreserveCorruptStoreAsync(CancellationToken cancellationToken)
    {
        // Runs synchronously. If cancellation was requested, the exception is thrown here out of
        // the catch block in ReadDocumentAsync, and the malformed file is left unrenamed.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var backupPath = _storePath + ".corrupt-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss");
            // The backup name gains a UTC timestamp to the second. A missing source, an existing
            // backup with that name or any other failure is swallowed, and reading still returns
            // an empty set.
            File.Move(_storePath, backupPath, overwrite: false);
        }
        catch
        {
        }

        return Task.CompletedTask;
    }

    private static string CreateAccountKey(string accountId)
    {
        var normalized = accountId.Trim().ToUpperInvariant();
        // Trim and upper-case first, so " Id " and "ID" give the same 64-character uppercase hex
        // SHA-256 key.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    private sealed class NoticeStoreDocument
    {
        public int Version { get; set; } = CurrentVersion;
        public HashSet<string> AccountKeys { get; set; } = new(StringComparer.Ordinal);
    }
}
