/*
 * Computes display-only CPU and memory readings from raw counter values and turns each into a
 * sample with a status, an optional percentage and a diagnostic. Neither calculation reads the
 * system itself: callers pass in the counters, and for CPU they must keep the previous snapshot
 * and pass it back with the next one. Every rejected input becomes an Unavailable sample with a
 * specific diagnostic instead of an exception.
 */
namespace Molds.Core.Diagnostics;

/// <summary>Cumulative CPU time in FILETIME 100-nanosecond ticks.</summary>
public readonly record struct SystemPulseCpuCounters(
    ulong IdleTicks,
    ulong KernelTicks,
    ulong UserTicks);

/// <summary>Pure rules for display-only system telemetry.</summary>
public static class SystemPulseCalculator
{
    /// <summary>
    /// Checks run in a fixed order and the first failure wins. Processor-group count is checked
    /// first, then the current snapshot, then the previous one, so a first call with a valid
    /// current snapshot reports Collecting rather than a percentage. Example: previous (idle 100,
    /// kernel 300, user 100) and current (idle 160, kernel 420, user 180) give deltas 60, 120 and
    /// 80, an elapsed time of 200, busy time of 140, and 70% utilization.
    /// </summary>
    public static SystemPulseCpuSample CalculateCpu(
        SystemPulseCpuCounters? previous,
        SystemPulseCpuCounters? current,
        int? activeProcessorGroupCount)
    {
        if (activeProcessorGroupCount is null or <= 0)
        {
            return UnavailableCpu(SystemPulseDiagnostic.ProcessorGroupUnavailable);
        }

        if (activeProcessorGroupCount != 1)
        {
            return UnavailableCpu(SystemPulseDiagnostic.MultipleProcessorGroups);
        }

        if (current is not { } currentSample)
        {
            return UnavailableCpu(SystemPulseDiagnostic.ApiFailure);
        }

        if (!IsValidCounterSample(currentSample))
        {
            return UnavailableCpu(SystemPulseDiagnostic.InvalidCounters);
        }

        if (previous is not { } previousSample)
        {
            return new SystemPulseCpuSample(
                SystemPulseMetricStatus.Collecting,
                null,
                SystemPulseDiagnostic.InitialSample);
        }

        if (!IsValidCounterSample(previousSample))
        {
            return UnavailableCpu(SystemPulseDiagnostic.InvalidCounters);
        }

        // Cumulative counters must not go backwards; a drop in any of the three means the pair
        // cannot be compared, and subtracting would wrap the unsigned values.
        if (currentSample.IdleTicks < previousSample.IdleTicks
            || currentSample.KernelTicks < previousSample.KernelTicks
            || currentSample.UserTicks < previousSample.UserTicks)
        {
            return UnavailableCpu(SystemPulseDiagnostic.CounterRegression);
        }

        var idleDelta = currentSample.IdleTicks - previousSample.IdleTicks;
        var kernelDelta = currentSample.KernelTicks - previousSample.KernelTicks;
        var userDelta = currentSample.UserTicks - previousSample.UserTicks;
        // Idle time is treated as part of kernel time, so over an interval the idle delta cannot
        // exceed the kernel delta. This also guarantees that busy time below is never negative.
        if (idleDelta > kernelDelta)
        {
            return UnavailableCpu(SystemPulseDiagnostic.InvalidCounters);
        }

        // Rejects the pair if kernelDelta plus userDelta would wrap past ulong.MaxValue, rather
        // than letting the sum wrap to a small number.
        if (kernelDelta > ulong.MaxValue - userDelta)
        {
            return UnavailableCpu(SystemPulseDiagnostic.CounterOverflow);
        }

        var elapsed = kernelDelta + userDelta;
        // Guards the division below; identical snapshots would otherwise divide by zero.
        if (elapsed == 0)
        {
            return UnavailableCpu(SystemPulseDiagnostic.NoElapsedCounterTime);
        }

        var busy = elapsed - idleDelta;
        var utilization = 100d * busy / elapsed;
        return new SystemPulseCpuSample(
            SystemPulseMetricStatus.Available,
            utilization,
            SystemPulseDiagnostic.None);
    }

    /// <summary>
    /// Either value missing is treated as a failed query. Zero total memory, or available memory
    /// above total, is rejected as inconsistent. Example: total 16 GiB and available 4 GiB give 12
    /// GiB used and 75%.
    /// </summary>
    public static SystemPulseMemorySample CalculateMemory(
        ulong? totalPhysicalBytes,
        ulong? availablePhysicalBytes)
    {
        if (totalPhysicalBytes is not { } total
            || availablePhysicalBytes is not { } available)
        {
            return UnavailableMemory(SystemPulseDiagnostic.ApiFailure);
        }

        if (total == 0 || available > total)
        {
            return UnavailableMemory(SystemPulseDiagnostic.InvalidMemoryCounters);
        }

        var used = total - available;
        return new SystemPulseMemorySample(
            SystemPulseMetricStatus.Available,
            total,
            available,
            used,
            100d * used / total,
            SystemPulseDiagnostic.None);
    }

    /// <summary>
    /// Single-snapshot check using the same rule as the delta check: cumulative idle time may not
    /// exceed cumulative kernel time.
    /// </summary>
    public static bool IsValidCounterSample(SystemPulseCpuCounters sample) =>
        sample.IdleTicks <= sample.KernelTicks;

    private static SystemPulseCpuSample UnavailableCpu(SystemPulseDiagnostic diagnostic) =>
        new(SystemPulseMetricStatus.Unavailable, null, diagnostic);

    private static SystemPulseMemorySample UnavailableMemory(SystemPulseDiagnostic diagnostic) =>
        new(
            SystemPulseMetricStatus.Unavailable,
            null,
            null,
            null,
            null,
            diagnostic);
}
