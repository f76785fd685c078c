/*
 * Keeps a confirmed company identity for each sender address in an indented JSON file, keyed by
 * the normalized address. LoadAsync and UpsertAsync share a single-slot semaphore. UpsertAsync
 * reads the current file, merges the incoming identities over it, and writes the whole list back,
 * sorted by address, through a temporary file. Addresses are normalized the same way on read and
 * on write, so lookups ignore case, surrounding spaces and a display name around an
 * angle-bracketed address.
 */
using EmailJanitor.Abstractions;
using System.IO;
using System.Text.Json;

namespace EmailJanitor.Desktop.Services;

public sealed class LocalKnownCompanySenderIdentityStore : IKnownCompanySenderIdentityStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _storePath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalKnownCompanySenderIdentityStore(string? storePath = null)
    {
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Example Software",
            "E-Mail Janitor", "Data", "known-company-senders.json");
    }

    public async Task<IReadOnlyDictionary<string, KnownCompanySenderIdentity>> LoadAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await ReadCoreAsync(cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async Task UpsertAsync(IReadOnlyCollection<KnownCompanySenderIdentity> identities, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identities);
        // An empty batch returns before taking the semaphore, so the file is not rewritten.
        if (identities.Count == 0) return;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Reads with forUpdate set, so an IOException propagates instead of reading as an
            // empty store that this write would then save over the existing senders.
            var identitiesByAddress = new Dictionary<string, KnownCompanySenderIdentity>(
                await ReadCoreAsync(cancellationToken, forUpdate: true).ConfigureAwait(false), StringComparer.OrdinalIgnoreCase);
            foreach (var identity in identities)
            {
                var normalized = NormalizeAddress(identity.SenderAddress);
                // Skips an entry with no usable address or with a blank company, brand family or
                // business line. Only DivisionName may be blank, and it is stored as null.
                if (normalized.Length == 0 || string.IsNullOrWhiteSpace(identity.CompanyName) ||
                    string.IsNullOrWhiteSpace(identity.BrandFamilyName) || string.IsNullOrWhiteSpace(identity.BusinessLine))
                    continue;
                // A later entry in the batch for the same address replaces any earlier or stored
                // one, whatever its ConfirmedAtUtc.
                identitiesByAddress[normalized] = identity with
                {
                    SenderAddress = normalized,
                    CompanyName = identity.CompanyName.Trim(),
                    BrandFamilyName = identity.BrandFamilyName.Trim(),
                    DivisionName = string.IsNullOrWhiteSpace(identity.DivisionName) ? null : identity.DivisionName.Trim(),
                    BusinessLine = identity.BusinessLine.Trim()
                };
            }
            var directory = Path.GetDirectoryName(_storePath);
            if (string.IsNullOrWhiteSpace(directory))
                throw new InvalidOperationException("Known-company sender store path has no parent directory.");
            Directory.CreateDirectory(directory);
            var document = new SenderIdentityStoreDocument
            {
                SchemaVersion = 1,
                Senders = identitiesByAddress.Values.OrderBy(identity => identity.SenderAddress, StringComparer.OrdinalIgnoreCase).ToList()
            };
            // FileMode.Create overwrites any temp file left from an earlier write. The store
            // itself is replaced only after this file is written and flushed.
            var temporaryPath = _storePath + ".tmp";
            await using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true))
            {
                await JsonSerializer.SerializeAsync(stream, document, JsonOptions, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            File.Move(temporaryPath, _storePath, true);
        }
        finally { _gate.Release(); }
    }

    private async Task<IReadOnlyDictionary<string, KnownCompanySenderIdentity>> ReadCoreAsync(CancellationToken cancellationToken, bool forUpdate = false)
    {
        if (!File.Exists(_storePath)) return new Dictionary<string, KnownCompanySenderIdentity>(StringComparer.OrdinalIgnoreCase);
        try
        {
            await using var stream = new FileStream(_storePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);
            var document = await JsonSerializer.DeserializeAsync<SenderIdentityStoreDocument>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            // A wrong schema version, a missing list or malformed JSON reads as an empty store,
            // even for an update, so the next upsert overwrites that file.
            if (document?.SchemaVersion != 1 || document.Senders is null)
                return new Dictionary<string, KnownCompanySenderIdentity>(StringComparer.OrdinalIgnoreCase);
            return document.Senders.Where(identity => identity is not null)
                .Select(identity => identity with { SenderAddress = NormalizeAddress(identity.SenderAddress) })
                .Where(identity => identity.SenderAddress.Length > 0)
                .GroupBy(identity => identity.SenderAddress, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.ConfirmedAtUtc).First(), StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException) { return new Dictionary<string, KnownCompanySenderIdentity>(StringComparer.OrdinalIgnoreCase); }
        catch (IOException) when (!forUpdate) { return new Dictionary<string, KnownCompanySenderIdentity>(StringComparer.OrdinalIgnoreCase); }
    }

    private static string NormalizeAddress(string value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        var start = trimmed.LastIndexOf('<');
        var end = trimmed.LastIndexOf('>');
        if (start >= 0 && end > start) trimmed = trimmed[(start + 1)..end];
        return trimmed.Trim().ToLowerInvariant();
    }

    private sealed class SenderIdentityStoreDocument
    {
        /// <summary>
        /// ReadCoreAsync accepts only 1; a file without this property deserializes as 0 and is
        /// ignored.
        /// </summary>
        public int SchemaVersion { get; init; }
        public List<KnownCompanySenderIdentity> Senders { get; init; } = new();
    }
}
