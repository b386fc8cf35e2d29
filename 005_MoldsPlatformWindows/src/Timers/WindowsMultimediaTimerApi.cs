/*
 * Wraps the Windows multimedia timer functions from winmm.dll behind IMultimediaTimerApi.
 * QueryCapabilities reads the supported period range and returns it as a
 * TimerResolutionCapabilities, throwing if the call fails or the range does not pass IsValid.
 * BeginPeriod and EndPeriod hand the raw result code back to the caller rather than throwing.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Molds.Core.Performance;

namespace Molds.Platform.Windows.Timers;

[SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsMultimediaTimerApi : IMultimediaTimerApi
{
    /// <summary>
    /// Zero is the multimedia success code; any other value from timeGetDevCaps is treated as
    /// failure.
    /// </summary>
    private const uint TimerNoError = 0;

    public TimerResolutionCapabilities QueryCapabilities()
    {
        // The size argument tells Windows how many bytes it may write into the struct, and the
        // checked cast throws instead of wrapping if that size ever exceeded uint.
        var result = TimeGetDevCaps(out var capabilities, checked((uint)Marshal.SizeOf<TimeCaps>()));
        if (result != TimerNoError)
        {
            throw new InvalidOperationException($"timeGetDevCaps failed with multimedia result code {result}.");
        }

        var capabilitySet = new TimerResolutionCapabilities(capabilities.PeriodMin, capabilities.PeriodMax);
        if (!capabilitySet.IsValid)
        {
            throw new InvalidDataException("Windows returned an invalid multimedia timer-resolution range.");
        }

        return capabilitySet;
    }

    /// <summary>
    /// A nonzero code means the request was refused, so callers must inspect it.
    /// </summary>
    public uint BeginPeriod(uint periodMilliseconds) =>
        TimeBeginPeriod(periodMilliseconds);

    /// <summary>
    /// Windows expects the same period value passed to the matching BeginPeriod call.
    /// </summary>
    public uint EndPeriod(uint periodMilliseconds) =>
        TimeEndPeriod(periodMilliseconds);

    [DllImport("winmm.dll", EntryPoint = "timeGetDevCaps", ExactSpelling = true)]
    private static extern uint TimeGetDevCaps(out TimeCaps capabilities, uint capabilitiesSize);

    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod", ExactSpelling = true)]
    private static extern uint TimeBeginPeriod(uint periodMilliseconds);

    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod", ExactSpelling = true)]
    private static extern uint TimeEndPeriod(uint periodMilliseconds);

    /// <summary>
    /// Field order and width must match the native two-field layout, because the struct is filled
    /// directly by timeGetDevCaps.
    /// </summary>
    private struct TimeCaps
    {
        public uint PeriodMin;
        public uint PeriodMax;
    }
}
