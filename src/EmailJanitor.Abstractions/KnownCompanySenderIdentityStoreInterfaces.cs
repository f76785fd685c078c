using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EmailJanitor.Abstractions;

public interface IKnownCompanySenderIdentityStore
{
    /// <summary>
    /// The whole store comes back at once as a read-only dictionary keyed by string.
    /// </summary>
    Task<IReadOnlyDictionary<string, KnownCompanySenderIdentity>> LoadAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Takes a batch, so several identities are written in one call.
    /// </summary>
    Task UpsertAsync(IReadOnlyCollection<KnownCompanySenderIdentity> identities, CancellationToken cancellationToken);
}

/// <summary>A sender address confirmed as belonging to a known company; BusinessLine is the catalogue's name for it.</summary>
public sealed record KnownCompanySenderIdentity(
    string SenderAddress,
    string CompanyName,
    string BrandFamilyName,
    string? DivisionName,
    string BusinessLine,
    DateTimeOffset ConfirmedAtUtc);
