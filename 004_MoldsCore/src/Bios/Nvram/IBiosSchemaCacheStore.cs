/*
 * An asynchronous store for BIOS schema cache entries: LoadAsync looks one up by firmware
 * identity, and SaveAsync writes an entry.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Molds.Core.Bios.Nvram;

public interface IBiosSchemaCacheStore
{
    Task<BiosSchemaCacheEntry> LoadAsync(BiosFirmwareIdentity identity, CancellationToken cancellationToken);

    Task SaveAsync(BiosSchemaCacheEntry entry, CancellationToken cancellationToken);
}
