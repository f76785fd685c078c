using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EmailJanitor.Abstractions;

public interface IKnownCompanySenderIdentityStore
{
    Task<IReadOnlyDictionary<string, KnownCompanySenderIdentity>> LoadAsync(CancellationToken cancellationToken);
    Task UpsertAsync(IReadOnlyCollection<KnownCompanySenderIdentity> identities, CancellationToken cancellationToken);
}
