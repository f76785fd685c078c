/*
 * Keeps one JSON file holding a snapshot per account, keyed by a hash of the account id. Each load
 * or change goes through UpdateAsync, which holds a semaphore across reading the file, applying
 * the change and writing the file back. Apply either adds a new run to the lifetime totals or
 * swaps the last run for its corrected form. Writes go to a temporary file that then replaces the
 * store. An unreadable store is moved aside and replaced by an empty one.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Stores per-account lifetime Organization totals and the last completed run, without message content.
/// </summary>
public sealed class LocalOrganizationStatisticsStore : IOrganizationStatisticsStore
{
    private const int CurrentVersion = 1;
    private readonly string _storePath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Creates a statistics store at an optional deterministic path, mainly for tests.</summary>
    public LocalOrganizationStatisticsStore(string? storePath = null)
    {
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "organization-statistics.json");
    }

    /// <summary>
    /// A null update returns the stored snapshot, or an empty one, without writing the file.
    /// </summary>
    public Task<OrganizationStatisticsSnapshot> LoadAsync(string accountId, CancellationToken cancellationToken)
        => UpdateAsync(accountId, null, cancellationToken);

    /// <summary>Adds a completed run to the lifetime totals and keeps it as the last run.</summary>
    public Task<OrganizationStatisticsSnapshot> RecordCompletedRunAsync(
        string accountId,
        OrganizationRunStatistics run,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(run);
        return UpdateAsync(accountId, snapshot => Apply(snapshot, null, run), cancellationToken);
    }

    /// <summary>Replaces the last run after an Undo or refile and moves the lifetime totals by the difference.</summary>
    public Task<OrganizationStatisticsSnapshot> UpdateLastCompletedRunAsync(
        string accountId,
        OrganizationRunStatistics run,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(run);
        // The check runs inside the update, under the semaphore. A mismatching run id throws
        // before anything is written.
        return UpdateAsync(
            accountId,
            snapshot => snapshot.LastCompletedRun?.RunId == run.RunId
                ? Apply(snapshot, snapshot.LastCompletedRun, run)
                : throw new InvalidOperationException("Only the last completed Organization run can be corrected."),
            cancellationToken);
    }

    /// <summary>
    /// With no previous run, the run is added. With a previous run, it is replaced. For example,
    /// lifetime Organized 10, previous 4 and corrected 3 give 10 + 3 - 4 = 9, and CompletedRuns
    /// stays the same.
    /// </summary>
    private static OrganizationStatisticsSnapshot Apply(
        OrganizationStatisticsSnapshot snapshot,
        OrganizationRunStatistics? previous,
        OrganizationRunStatistics run)
    {
        var lifetime = snapshot.Lifetime;
        var destinations = new Dictionary<string, long>(lifetime.DestinationCounts, StringComparer.OrdinalIgnoreCase);
        foreach (var (destination, count) in run.DestinationCounts)
        {
            destinations[destination] = destinations.GetValueOrDefault(destination) + count;
        }

        // A destination whose count falls to zero or below is removed. For example, Receipts
        // lifetime 5 and previous 2 with no Receipts in the corrected run leaves 3.
        foreach (var (destination, count) in previous?.DestinationCounts ?? new Dictionary<string, int>())
        {
            var remaining = destinations.GetValueOrDefault(destination) - count;
            if (remaining > 0) destinations[destination] = remaining;
            else destinations.Remove(destination);
        }

        // The last completion time only moves forward for new runs. A correction keeps the time
        // that was already recorded.
        return new OrganizationStatisticsSnapshot(
            new OrganizationLifetimeStatistics(
                lifetime.CompletedRuns + (previous is null ? 1 : 0),
                Math.Max(0, lifetime.Organized + run.Organized - (previous?.Organized ?? 0)),
                Math.Max(0, lifetime.Trashed + run.Trashed - (previous?.Trashed ?? 0)),
                destinations,
                previous is null ? run.CompletedAtUtc : lifetime.LastCompletedAtUtc),
            run);
    }

    private async Task<OrganizationStatisticsSnapshot> UpdateAsync(
        string accountId,
        Func<OrganizationStatisticsSnapshot, OrganizationStatisticsSnapshot>? update,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            var accountKey = CreateAccountKey(accountId);
            // The stored dictionary is rebuilt with a case-insensitive comparer, since
            // deserialization does not restore it, and a missing dictionary becomes empty. An
            // entry without Lifetime counts as empty.
            var snapshot = document.Accounts.TryGetValue(accountKey, out var stored) && stored?.Lifetime is not null
                ? stored with
                {
                    Lifetime = stored.Lifetime with
                    {
                        DestinationCounts = new Dictionary<string, long>(
                            stored.Lifetime.DestinationCounts ?? new Dictionary<string, long>(),
                            StringComparer.OrdinalIgnoreCase)
                    }
                }
                : OrganizationStatisticsSnapshot.Empty;
            if (update is null) return snapshot;

            snapshot = update(snapshot);
            document.Accounts[accountKey] = snapshot;
            await WriteAsync(document, cancellationToken).ConfigureAwait(false);
            return snapshot;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<StatisticsDocument> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_storePath)) return new StatisticsDocument();
        try
        {
            await using var stream = new FileStream(_storePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            var document = await JsonSerializer.DeserializeAsync<StatisticsDocument>(stream, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            // A file of another version is treated as empty, and the next write replaces it. A
            // file with no Version property takes the initializer's value of 1.
            if (document is null || document.Version != CurrentVersion) return new StatisticsDocument();
            document.Accounts = new Dictionary<string, OrganizationStatisticsSnapshot>(
                document.Accounts ?? new Dictionary<string, OrganizationStatisticsSnapshot>(),
                StringComparer.Ordinal);
            return document;
        }
        catch (JsonException)
        {
            // Only malformed JSON is moved aside; other I/O errors reach the caller.
            PreserveCorruptStore();
            return new StatisticsDocument();
        }
    }

    private async Task WriteAsync(StatisticsDocument document, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)
            ?? throw new InvalidOperationException("The Organization statistics storage path is invalid."));
        // A unique temporary name means a leftover file from an earlier failed write cannot block
        // CreateNew.
        var temporaryPath = _storePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                await JsonSerializer.SerializeAsync(stream, document, cancellationToken: cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            // Replacing the file in one move means a reader sees either the whole old document or
            // the whole new one. The finally block then finds no temporary file.
            File.Move(temporaryPath, _storePath, true);
        }
        finally
        {
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
        }
    }

    private void PreserveCorruptStore()
    {
        try
        {
            if (File.Exists(_storePath))
            {
                // The name carries a UTC timestamp to the second. If a file with that name already
                // exists, the move fails, the error is ignored, and the file stays where it is.
                File.Move(_storePath, _storePath + ".corrupt-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"), false);
            }
        }
        catch { }
    }

    /// <summary>
    /// Same normalization as the other stores: " Work " and "WORK" share one key, and the raw id is
    /// not written to the file.
    /// </summary>
    private static string CreateAccountKey(string accountId)
    {
        var normalized = accountId.Trim().ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    private sealed class StatisticsDocument
    {
        /// <summary>
        /// New documents are written with the current version.
        /// </summary>
        public int Version { get; set; } = CurrentVersion;
        public Dictionary<string, OrganizationStatisticsSnapshot> Accounts { get; set; } = new(StringComparer.Ordinal);
    }
}
