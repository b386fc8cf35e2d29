/*
 * Immutable record holding a process ID, UTC creation time in ticks and image name; two instances
 * are equal only when all three values match.
 */
using Molds.Platform.Windows;

namespace Molds.Platform.Windows.Gaming
{
    public sealed record PlayBoostProcessInfo(
        int ProcessId,
        long CreationTimeUtcTicks,
        string ImageName);
}
