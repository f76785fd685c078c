/*
 * Stores one Daily cutoff time per account as a whole number of minutes since midnight, keyed by a
 * hash of the trimmed, upper-cased account id. LoadAsync and SaveAsync each hold the semaphore
 * across a full read of the JSON file, and SaveAsync also writes the entire document back.
 * Missing, out-of-range or unreadable data falls back to DefaultCutoff instead of failing. A
 * version mismatch or malformed JSON yields an empty document, and malformed files are first
 * renamed aside. Writes go to a temporary sibling file that then replaces the store.
 */
using EmailJanitor.Abstractions;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Stores one minute-resolution Daily boundary per local mailbox without exposing mailbox contents.
/// </summary>
public sealed class LocalOrganizationDailyCutoffStore : IOrganizationDailyCutoffStore
{
    private const int CurrentVersion = 1;
    private readonly string _storePath;
    /// <summary>
    /// Keeps one caller at a time inside a read-modify-write cycle on this instance, so concurrent
    /// saves for different accounts cannot overwrite each other's entries. Separate instances
    /// pointing at the same path are not coordinated.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Creates a cutoff store at an optional deterministic path, mainly for tests.</summary>
    public LocalOrganizationDailyCutoffStore(string? storePath = null)
    {
        // An explicit path lets tests isolate the file. Otherwise it lives in the user's local
        // application data folder.
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "organization-daily-cutoff.json");
    }

    /// <summary>Canonical Daily sweep default.</summary>
    public TimeOnly DefaultCutoff => OrganizationScanOptions.DefaultDailyCutoff;

    /// <summary>Loads a mailbox-specific cutoff or falls back to the canonical Daily default.</summary>
    public async Task<TimeOnly> LoadAsync(string accountId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            var key = CreateAccountKey(accountId);
            // 1439 is 23 × 60 + 59, the last minute of a day. A missing key or a hand-edited value
            // outside 0..1439 yields the default rather than an exception from TimeOnly.
            if (!document.Accounts.TryGetValue(key, out var minutes) || minutes is < 0 or > 1439)
            {
                return DefaultCutoff;
            }

            // For example, 825 stored minutes becomes 13:45.
            return TimeOnly.FromTimeSpan(TimeSpan.FromMinutes(minutes));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Persists one account's boundary at minute precision.</summary>
    public async Task SaveAsync(string accountId, TimeOnly cutoff, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // Seconds and smaller parts are dropped. 13:45:30 is stored as 13 × 60 + 45 = 825 and
            // loads back as 13:45. Saving replaces any earlier value for the same key.
            document.Accounts[CreateAccountKey(accountId)] = (cutoff.Hour * 60) + cutoff.Minute;
            await WriteAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<CutoffDocument> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_storePath))
        {
            return new CutoffDocument();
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
            var document = await JsonSerializer.DeserializeAsync<CutoffDocument>(
                stream,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // Another Version number is treated as no data. The next SaveAsync then writes a
            // version 1 file with only that account, and earlier entries are lost.
            if (document is null || document.Version != CurrentVersion)
            {
                return new CutoffDocument();
            }

            // Replaces an explicit JSON null with an empty dictionary and enforces ordinal key
            // comparison for the hex keys.
            document.Accounts = new Dictionary<string, int>(
                document.Accounts ?? new Dictionary<string, int>(),
                StringComparer.Ordinal);
            return document;
        }
        catch (JsonException)
        {
            // Only malformed JSON is recovered from. File access errors and cancellation still
            // reach the caller.
            PreserveCorruptStore();
            return new CutoffDocument();
        }
    }

    private async Task WriteAsync(CutoffDocument document, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)
            ?? throw new InvalidOperationException("The Daily cutoff storage path is invalid."));
        // A unique temporary name per write means two writers never share a side file, and
        // CreateNew fails instead of appending to a stale one.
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

            // The overwriting move swaps the complete new content in at once, so a reader never
            // sees a half-written store.
            File.Move(temporaryPath, _storePath, true);
        }
        finally
        {
            // Deletes the side file only when the move did not happen, and ignores cleanup
            // failures so the original exception surfaces.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch { }
        }
    }

    private void PreserveCorruptStore()
    {
        try
        {
            if (File.Exists(_storePath))
            {
                // The suffix is the UTC time to the second. With overwrite false, a clash with an
                // existing backup leaves the file in place, and the catch hides that failure.
                File.Move(
                    _storePath,
                    _storePath + ".corrupt-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"),
                    overwrite: false);
            }
        }
        catch
        {
        }
    }

    private static string CreateAccountKey(string accountId)
    {
        var normalized = accountId.Trim().ToUpperInvariant();
        // Produces 64 uppercase hex characters, so differently cased or padded ids share one
        // entry.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    private sealed class CutoffDocument
    {
        public int Version { get; set; } = CurrentVersion;
        public Dictionary<string, int> Accounts { get; set; } = new(StringComparer.Ordinal);
    }
}
