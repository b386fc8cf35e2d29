/*
 * Reads the BIOS machine context on demand, with cancellation.
 */
using Molds.Core.Bios;

namespace Molds.Application.Bios;

/// <summary>Supplies the machine context.</summary>
public interface IBiosMachineContextSource
{
    Task<BiosMachineContext> ReadAsync(CancellationToken cancellationToken);
}
