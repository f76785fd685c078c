/*
 * Holds one known company as immutable record data: its name, preferred folder, domains and sender
 * addresses, plus optional routing and classification details.
 */
using System.Collections.Generic;

namespace EmailJanitor.Imap;

/// <summary>
/// Only the first four values are required; the rest default to Direct routing, an Unknown business
/// line, and null brand family, division and alias list.
/// </summary>
internal sealed record KnownCompanyDefinition(
    string CompanyName,
    EmailJanitor.Abstractions.ProFolder PreferredFolder,
    IReadOnlyList<string> Domains,
    IReadOnlyList<string> SenderAddresses,
    KnownCompanyRoutingKind RoutingKind = KnownCompanyRoutingKind.Direct,
    string? BrandFamilyName = null,
    string? DivisionName = null,
    OrganizationBusinessLine BusinessLine = OrganizationBusinessLine.Unknown,
    IReadOnlyList<string>? DisplayNameAliases = null);
