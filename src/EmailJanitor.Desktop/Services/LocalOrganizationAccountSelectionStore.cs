/*
 * Records which accounts are excluded, so that every address counts as included until it is
 * explicitly excluded. Each public method takes the semaphore, reads the whole JSON file through
 * ReadAsync, changes the in-memory set and, where needed, writes the whole document back through
 * WriteAsync before releasing the gate. A missing file, a null document or one with another
 * version reads as empty. Malformed JSON is renamed aside first, so the next write starts a fresh
 * file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Text.Json;

namespace EmailJanitor.Desktop.Services;

public sealed class LocalOrganizationAccountSelectionStore
{
    private const int CurrentVersion = 1;
    private readonly string _storePath;
    /// <summary>
    /// Serializes each read-modify-write cycle within this instance so two overlapping calls cannot
    /// both read the old file and lose one update. It does not coordinate separate instances or
    /// processes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalOrganizationAccountSelectionStore(string? storePath = null)
    {
        // Without an explicit path the file sits under the user's local application data folder.
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "organization-account-selection.json");
    }

    public async Task<bool> IsIncludedAsync(string emailAddress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(emailAddress);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // Absence from the exclusion set means included, so an empty, missing or reset store
            // reports every address as included.
            return !document.ExcludedAccountKeys.Contains(CreateAccountKey(emailAddress));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SetIncludedAsync(string emailAddress, bool isIncluded, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(emailAddress);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            var key = CreateAccountKey(emailAddress);
            // Remove on an absent key and Add on a present key are no-ops, yet the document is
            // still rewritten in both cases.
            if (isIncluded)
            {
                document.ExcludedAccountKeys.Remove(key);
            }
            else
            {
                document.ExcludedAccountKeys.Add(key);
            }
            await WriteAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RemoveAsync(string emailAddress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(emailAddress);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // Writing only when a key was really removed avoids creating or touching the file for
            // addresses that were never excluded.
            if (document.ExcludedAccountKeys.Remove(CreateAccountKey(emailAddress)))
            {
                await WriteAsync(document, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<SelectionDocument> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_storePath)) return new SelectionDocument();
        try
        {
            await using var stream = new FileStream(_storePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);
            var document = await JsonSerializer.DeserializeAsync<SelectionDocument>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            // A document with another Version is discarded rather than migrated. The next write
            // replaces it with a version 1 file holding only the new change.
            if (document is null || document.Version != CurrentVersion) return new SelectionDocument();
            // Rebuilds the set with ordinal comparison and turns an explicit JSON null into an
            // empty set, so callers never need null checks.
            document.ExcludedAccountKeys = new HashSet<string>(document.ExcludedAccountKeys ?? new HashSet<string>(), StringComparer.Ordinal);
            return document;
        }
        catch (JsonException)
        {
            // Only JsonException is handled here; I/O errors and cancellation propagate to the
            // caller with the gate released by the caller's finally.
            PreserveCorruptStore();
            return new SelectionDocument();
        }
    }

    private async Task WriteAsync(SelectionDocument document, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath) ?? throw new InvalidOperationException("The organization account-selection path is invalid."));
        // The GUID in N format gives a unique sibling name, and CreateNew refuses to reuse an
        // existing file.
        var tempPath = $"{_storePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, true))
            {
                await JsonSerializer.SerializeAsync(stream, document, cancellationToken: cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            // Serializing to a side file and then replacing the store in one move means a failure
            // mid-write leaves the previous store intact.
            File.Move(tempPath, _storePath, true);
        }
        finally
        {
            // After a successful move the temporary file is gone. It only remains when
            // serializing, flushing or moving failed or was cancelled. Cleanup errors are
            // swallowed so they do not replace the original exception.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    private void PreserveCorruptStore()
    {
        // Renames the unreadable file with a UTC timestamp suffix to the second. Because overwrite
        // is false, a second failure within the same second fails silently, and the file stays put
        // until the next write replaces it.
        try { if (File.Exists(_storePath)) File.Move(_storePath, $"{_storePath}.corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}", false); }
        catch { }
    }

    private static string CreateAccountKey(string emailAddress)
    {
        var normalized = emailAddress.Trim().ToUpperInvariant();
        // The stored key is the 64-character uppercase hex SHA-256 of the UTF-8 bytes, so the file
        // holds no readable address.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    private sealed class SelectionDocument
    {
        public int Version { get; set; } = CurrentVersion;
        public HashSet<string> ExcludedAccountKeys { get; set; } = new(StringComparer.Ordinal);
    }
}
