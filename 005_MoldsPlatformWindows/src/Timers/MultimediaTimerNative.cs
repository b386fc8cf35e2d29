/*
 * Multimedia timer calls that query capabilities and begin or end a period, each returning a uint
 * status. Also names how a timer-resolution process session ended.
 */
using Molds.Core.Performance;

namespace Molds.Platform.Windows.Timers;

internal interface IMultimediaTimerApi
{
    TimerResolutionCapabilities QueryCapabilities();
    /// <summary>
    /// Each BeginPeriod call must be matched by an EndPeriod with the same value.
    /// </summary>
    uint BeginPeriod(uint periodMilliseconds);
    uint EndPeriod(uint periodMilliseconds);
}

public enum TimerResolutionProcessSessionStatus
{
    Completed,
    Cancelled,
    TimedOut,
    Failed,
}
