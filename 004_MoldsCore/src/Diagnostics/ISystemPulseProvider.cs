/*
 * Produces system pulse snapshots through Capture, and Reset restarts the provider; both calls are
 * synchronous.
 */
namespace Molds.Core.Diagnostics;

public interface ISystemPulseProvider
{
    void Reset();

    SystemPulseSnapshot Capture();
}
