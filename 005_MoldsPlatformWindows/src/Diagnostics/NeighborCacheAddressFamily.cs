/*
 * Distinguishes IPv4 from IPv6 for neighbor cache diagnostics.
 */
namespace Molds.Platform.Windows.Diagnostics;

public enum NeighborCacheAddressFamily
{
    IPv4,
    IPv6
}
