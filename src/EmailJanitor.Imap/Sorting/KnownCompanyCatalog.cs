/*
 * Describes a catalog match result and exposes one embedded business catalog, loaded once, through
 * read-only views of its definitions, packs and entries.
 */
using System.Collections.Generic;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Imap;

internal readonly record struct KnownCompanyMatch(
    string CompanyName,
    string BrandFamilyName,
    string DivisionName,
    ProFolder PreferredFolder,
    string MatchedIdentity,
    KnownCompanyRoutingKind RoutingKind,
    OrganizationBusinessLine BusinessLine);

internal static class KnownCompanyCatalogData
{
    /// <summary>
    /// Built by the static initializer on first use of the class, so every property below reads
    /// this single shared load.
    /// </summary>
    private static readonly BusinessCatalogLoadResult Loaded = BusinessCatalogPackLoader.LoadEmbedded();

    public static IReadOnlyList<KnownCompanyDefinition> Definitions => Loaded.Definitions;

    internal static IReadOnlyList<BusinessCatalogPackInfo> Packs => Loaded.Packs;

    internal static IReadOnlyList<BusinessCatalogEntryInfo> Entries => Loaded.Entries;

    /// <summary>
    /// Counts definitions, not raw entries.
    /// </summary>
    internal static int ActiveEntryCount => Loaded.Definitions.Count;
}
