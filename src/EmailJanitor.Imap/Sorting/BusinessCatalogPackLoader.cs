/*
 * Reads the company catalogue packs embedded as JSON resources and turns them into known-company
 * definitions. Each pack is deserialized into the private document records, and entries without a
 * name or with an unknown folder are dropped. Domains and addresses are normalized, and every
 * remaining entry is recorded together with whether it is active. The result holds three lists:
 * definitions for the active entries only, one info per pack with its count of kept entries, and
 * one info per kept entry. Packs are read in ordinal order of resource name, so all three lists
 * come out in a repeatable order.
 */
using System.Text.Json;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Imap;

internal enum KnownCompanyRoutingKind
{
    Direct
}

internal enum OrganizationBusinessLine
{
    Unknown
}

internal sealed record BusinessCatalogPackInfo(string PackId, string ResourceName, int EntryCount);

internal sealed record BusinessCatalogEntryInfo(string PackId, string CompanyName, ProFolder PreferredFolder, bool IsActive);

internal sealed record BusinessCatalogLoadResult(
    IReadOnlyList<KnownCompanyDefinition> Definitions,
    IReadOnlyList<BusinessCatalogPackInfo> Packs,
    IReadOnlyList<BusinessCatalogEntryInfo> Entries);

/// <summary>
/// Reads the known-company catalogue packs embedded in this assembly (Catalog/*.json).
/// Every entry is listed in Entries; only the active ones become definitions.
/// </summary>
internal static class BusinessCatalogPackLoader
{
    /// <summary>
    /// Only resources whose names start with this prefix, case-sensitively, and end in ".json" are
    /// treated as packs.
    /// </summary>
    private const string ResourcePrefix = "EmailJanitor.Imap.Catalog.";

    /// <summary>
    /// Lets JSON keys such as "packId" or "companies" bind to the PascalCase record parameters.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public static BusinessCatalogLoadResult LoadEmbedded()
    {
        var assembly = typeof(BusinessCatalogPackLoader).Assembly;
        var definitions = new List<KnownCompanyDefinition>();
        var packs = new List<BusinessCatalogPackInfo>();
        var entries = new List<BusinessCatalogEntryInfo>();
        // Sorting by ordinal name makes the order of packs, and so of definitions, independent of
        // the order in which the assembly lists its resources.
        foreach (var resourceName in assembly.GetManifestResourceNames()
                     .Where(name => name.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                                    && name.EndsWith(".json", StringComparison.Ordinal))
                     .Order(StringComparer.Ordinal))
        {
            using var stream = assembly.GetManifestResourceStream(resourceName)!;
            // Malformed JSON makes the serializer throw, and nothing here catches it, so the whole
            // load fails rather than skipping that pack.
            var pack = JsonSerializer.Deserialize<CatalogPackDocument>(stream, SerializerOptions);
            // A pack that is JSON null or has no companies array is skipped and does not appear in
            // Packs.
            if (pack?.Companies is null)
            {
                continue;
            }

            // Without a usable pack id the full resource name stands in, e.g.
            // "EmailJanitor.Imap.Catalog.retail.json"; a given id is trimmed.
            var packId = string.IsNullOrWhiteSpace(pack.PackId) ? resourceName : pack.PackId.Trim();
            var count = 0;
            foreach (var company in pack.Companies)
            {
                // A null folder also fails the parse, so the entry is skipped; skipped entries are
                // not counted and not listed.
                if (string.IsNullOrWhiteSpace(company.Name)
                    || !Enum.TryParse<ProFolder>(company.Folder, ignoreCase: true, out var folder))
                {
                    continue;
                }

                var domains = Normalize(company.Domains);
                var addresses = Normalize(company.SenderAddresses);
                // A missing Active value counts as active, but an entry still needs at least one
                // domain or address after normalization; e.g. Domains [" "] with no addresses
                // lists the entry as inactive.
                var isActive = company.Active != false && (domains.Count > 0 || addresses.Count > 0);
                entries.Add(new BusinessCatalogEntryInfo(packId, company.Name.Trim(), folder, isActive));
                // The count covers listed entries, active or not.
                count++;
                if (isActive)
                {
                    definitions.Add(new KnownCompanyDefinition(
                        company.Name.Trim(),
                        folder,
                        domains,
                        addresses,
                        BrandFamilyName: company.BrandFamily,
                        DivisionName: company.Division,
                        DisplayNameAliases: company.DisplayNameAliases));
                }
            }

            packs.Add(new BusinessCatalogPackInfo(packId, resourceName, count));
        }

        return new BusinessCatalogLoadResult(definitions, packs, entries);
    }

    /// <summary>
    /// Drops blank values, trims and lowercases the rest, then removes duplicates, so ["
    /// Shop.Example ", "shop.example"] becomes ["shop.example"]; null gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> Normalize(IReadOnlyList<string>? values) =>
        values is null
            ? []
            : values.Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim().ToLowerInvariant())
                .Distinct(StringComparer.Ordinal)
                .ToArray();

    /// <summary>
    /// Every property is nullable, so a key missing from the JSON binds as null and is dealt with
    /// by the checks above instead of failing deserialization.
    /// </summary>
    private sealed record CatalogPackDocument(string? PackId, IReadOnlyList<CatalogCompanyDocument>? Companies);

    private sealed record CatalogCompanyDocument(
        string? Name,
        string? Folder,
        IReadOnlyList<string>? Domains,
        IReadOnlyList<string>? SenderAddresses,
        string? BrandFamily,
        string? Division,
        IReadOnlyList<string>? DisplayNameAliases,
        bool? Active);
}
