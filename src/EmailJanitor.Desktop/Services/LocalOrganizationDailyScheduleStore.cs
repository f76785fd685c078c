/*
 * Keeps each account's Daily schedule: whether it is enabled, its time of day in minutes, whether
 * it may run while closed, and the local date of the last attempt. Entries are keyed by a hash of
 * the trimmed, upper-cased account id. LoadAsync and SaveAsync serialize on one semaphore, read
 * the whole JSON file, and SaveAsync rewrites it through a temporary file and a replacing move.
 * Bad values degrade piece by piece rather than failing. A missing entry yields DefaultSettings, a
 * bad time yields the default time, and an unparsable date yields no attempt. Malformed JSON is
 * renamed aside and read as empty.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Stores a local-only opt-in schedule and its catch-up marker without account or mailbox data.
/// </summary>
public sealed class LocalOrganizationDailyScheduleStore : IOrganizationDailyScheduleStore
{
    private const int CurrentVersion = 1;
    private readonly string _storePath;
    /// <summary>
    /// Guards the read-modify-write cycle of this instance, so concurrent saves for different
    /// accounts cannot drop each other's entries.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Creates a Daily schedule store at an optional deterministic path, mainly for tests.</summary>
    public LocalOrganizationDailyScheduleStore(string? storePath = null)
    {
        // Tests can supply a path. Otherwise the file sits in the user's local application data
        // folder.
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "organization-daily-schedule.json");
    }

    /// <summary>Canonical unattended-schedule default.</summary>
    public OrganizationDailyScheduleSettings DefaultSettings => OrganizationDailyScheduleSettings.Default;

    /// <summary>Loads the mailbox-specific opt-in schedule and attempt marker.</summary>
    public async Task<OrganizationDailyScheduleSettings> LoadAsync(string accountId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // A JSON null value under a present key is treated the same as a missing key.
            if (!document.Accounts.TryGetValue(CreateAccountKey(accountId), out var entry) || entry is null)
            {
                return DefaultSettings;
            }
            // Out-of-range minutes fall back to the default time, not to the whole default
            // settings. The stored Enabled, AllowWhileClosed and date values are still used.
            var minutes = entry.Minutes is >= 0 and <= 1439
                ? entry.Minutes
                : (DefaultSettings.Time.Hour * 60) + DefaultSettings.Time.Minute;
            DateOnly? attempt = null;
            // The date must match year-month-day exactly under the invariant culture. A missing,
            // blank or malformed value leaves attempt null instead of throwing, which reads as no
            // attempt yet recorded.
            if (!string.IsNullOrWhiteSpace(entry.LastAttemptLocalDate) && DateOnly.TryParseExact(
                entry.LastAttemptLocalDate,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsedAttempt))
            {
                attempt = parsedAttempt;
            }
            // The date is returned exactly as stored, so any comparison with today's local date
            // happens in the caller.
            return new OrganizationDailyScheduleSettings(
                entry.Enabled,
                TimeOnly.FromTimeSpan(TimeSpan.FromMinutes(minutes)),
                entry.AllowWhileClosed,
                attempt);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Persists one mailbox's vacation-safe schedule and storage-safe attempt date.</summary>
    public async Task SaveAsync(string accountId, OrganizationDailyScheduleSettings settings, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // A null settings object would otherwise fail inside the object initializer after the gate
        // was taken.
        ArgumentNullException.ThrowIfNull(settings);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // The entry is replaced whole, so every field comes from settings. A null
            // LastAttemptLocalDate clears any stored date.
            document.Accounts[CreateAccountKey(accountId)] = new ScheduleEntry
            {
                Enabled = settings.Enabled,
                Minutes = (settings.Time.Hour * 60) + settings.Time.Minute,
                AllowWhileClosed = settings.AllowWhileClosed,
                LastAttemptLocalDate = settings.LastAttemptLocalDate?.ToString(
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture)
            };
            await WriteAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<ScheduleDocument> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_storePath)) return new ScheduleDocument();
        try
        {
            await using var stream = new FileStream(
                _storePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                useAsync: true);
            var document = await JsonSerializer.DeserializeAsync<ScheduleDocument>(
                stream,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // A different Version discards all stored entries, and the next save starts a version
            // 1 file from only that account.
            if (document is null || document.Version != CurrentVersion) return new ScheduleDocument();
            // Turns an explicit JSON null into an empty dictionary and fixes ordinal key
            // comparison.
            document.Accounts = new Dictionary<string, ScheduleEntry>(
                document.Accounts ?? new Dictionary<string, ScheduleEntry>(),
                StringComparer.Ordinal);
            return document;
        }
        catch (JsonException)
        {
            // Only malformed JSON is handled. I/O failures and cancellation propagate to the
            // caller.
            PreserveCorruptStore();
            return new ScheduleDocument();
        }
    }

    private async Task WriteAsync(ScheduleDocument document, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)
            ?? throw new InvalidOperationException("The Daily schedule storage path is invalid."));
        // A fresh GUID per write keeps temporary names unique, and CreateNew will not reuse a
        // leftover file.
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
                await JsonSerializer.SerializeAsync(stream, document, cancellationToken: cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            // Replacing the store in one move means a crash during serialization leaves the
            // previous file intact.
            File.Move(temporaryPath, _storePath, true);
        }
        finally
        {
            // The side file only survives when something before or during the move failed. Its
            // removal is best effort and never masks that failure.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
        }
    }

    private void PreserveCorruptStore()
    {
        try
        {
            if (File.Exists(_storePath))
            {
                // The backup name ends in a UTC timestamp to the second. With overwrite false, a
                // clash fails silently and the file stays until the next write replaces it.
                File.Move(_storePath, _storePath + ".corrupt-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"), false);
            }
        }
        catch { }
    }

    private static string CreateAccountKey(string accountId)
    {
        var normalized = accountId.Trim().ToUpperInvariant();
        // Yields 64 uppercase hex characters, so the file never holds the account id in readable
        // form.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    private sealed class ScheduleDocument
    {
        public int Version { get; set; } = CurrentVersion;
        public Dictionary<string, ScheduleEntry> Accounts { get; set; } = new(StringComparer.Ordinal);
    }

    private sealed class ScheduleEntry
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// Used when the JSON entry omits Minutes. 540 minutes past midnight is 09:00, which passes
        /// the range check in LoadAsync.
        /// </summary>
        public int Minutes { get; set; } = 540;
        public bool AllowWhileClosed { get; set; }
        public string? LastAttemptLocalDate { get; set; }
    }
}
