/*
 * Holds one resource mutation checkpoint: LoadAsync reads it, and CompareExchangeAsync swaps in a
 * replacement only against an expected current value, in the usual compare-and-swap way.
 */
using System.Threading;
using System.Threading.Tasks;
using Molds.Core.Domain;

namespace Molds.Core.Contracts;

public interface IResourceMutationCheckpointStore
{
    ValueTask<ResourceMutationCheckpoint> LoadAsync(CancellationToken cancellationToken);

    ValueTask CompareExchangeAsync(
        ResourceMutationCheckpoint expected,
        ResourceMutationCheckpoint replacement,
        CancellationToken cancellationToken);
}
