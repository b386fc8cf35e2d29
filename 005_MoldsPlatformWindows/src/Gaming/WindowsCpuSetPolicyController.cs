using System.Diagnostics;
using System.Runtime.Versioning;
using Molds.Core.Gaming;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// Plans, assigns and restores the "Prefer Performance Cores" default CPU Sets of one game process:
/// the target is every CPU Set of the highest efficiency class that no other process holds.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsCpuSetPolicyController
{
    private readonly IWindowsGameProcessPolicyPort _port;

    public WindowsCpuSetPolicyController()
        : this(new WindowsGameProcessPolicyNativePort())
    {
    }

    internal WindowsCpuSetPolicyController(IWindowsGameProcessPolicyPort port)
    {
        _port = port ?? throw new ArgumentNullException(nameof(port));
    }

    /// <summary>Reads the topology, the process's current default CPU Sets and its affinity.</summary>
    internal WindowsCpuSetPolicyPlan CreatePreferPerformanceCoresPlan(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        using var handle = _port.OpenDispatch(process.Id, GameProcessPolicyResource.CpuSets);
        return CreatePlan(
            _port.ReadTopology(handle),
            _port.ReadValue(handle, GameProcessPolicyResource.CpuSets).CpuSets,
            _port.HasRestrictiveAffinity(handle));
    }

    /// <summary>
    /// Summarizes the topology and selects the highest-efficiency-class CPU Sets; a homogeneous
    /// processor, several processor groups or a hard affinity leave the plan unavailable.
    /// </summary>
    internal static WindowsCpuSetPolicyPlan CreatePlan(
        IReadOnlyList<WindowsCpuSetDescriptor> cpuSets,
        IReadOnlyList<uint> originalDefaultCpuSetIds,
        bool hardAffinityRestriction)
    {
        ArgumentNullException.ThrowIfNull(cpuSets);
        ArgumentNullException.ThrowIfNull(originalDefaultCpuSetIds);
        if (cpuSets.Count == 0) throw new InvalidDataException("Windows exposed no CPU Sets.");
        var classes = cpuSets.Select(static set => set.EfficiencyClass).Distinct().Order().ToArray();
        var highest = classes[^1];
        var singleGroup = cpuSets.Select(static set => set.Group).Distinct().Count() == 1;
        var target = cpuSets
            .Where(set => set.EfficiencyClass == highest && !(set.Allocated && !set.AllocatedToTargetProcess))
            .Select(static set => set.Id)
            .Order()
            .ToArray();
        string? reason = classes.Length < 2
            ? "Every logical processor has the same efficiency class, so there are no performance cores to prefer."
            : !singleGroup
                ? "The processors span more than one processor group."
                : hardAffinityRestriction
                    ? "The game already runs under a restrictive hard affinity."
                    : target.Length == 0
                        ? "Every performance-class CPU Set is allocated to another process."
                        : null;
        var topology = new GameModeCpuSetTopologySummary
        {
            LogicalProcessorCount = cpuSets.Count,
            EfficiencyClassCount = classes.Length,
            LowestEfficiencyClass = classes[0],
            HighestEfficiencyClass = highest,
            PerformanceClassLogicalProcessorCount = cpuSets.Count(set => set.EfficiencyClass == highest),
            SingleProcessorGroup = singleGroup,
            ExistingHardAffinityRestriction = hardAffinityRestriction,
            UnavailableReason = reason,
        };
        topology.Validate();
        return new WindowsCpuSetPolicyPlan
        {
            Topology = topology,
            CpuSets = cpuSets.ToArray(),
            OriginalDefaultCpuSetIds = SnapshotCpuSetIds(originalDefaultCpuSetIds),
            TargetDefaultCpuSetIds = reason is null ? target : Array.Empty<uint>(),
        };
    }

    /// <summary>A distinct, ascending copy, so two lists that differ only in order compare equal.</summary>
    internal static uint[] SnapshotCpuSetIds(IReadOnlyList<uint>? ids)
        => ids is null ? [] : ids.Distinct().Order().ToArray();

    /// <summary>
    /// Forward assignment of prepared default CPU Sets. Every check before the write (no hard
    /// affinity, a heterogeneous single-group topology, target ids of its highest class, the current
    /// value still the prepared original) fails as not attempted; the write itself is not wrapped.
    /// </summary>
    internal static void ApplyPreparedAssignment(
        IReadOnlyList<uint> current,
        IReadOnlyList<uint> next,
        Func<IReadOnlyList<uint>> readCurrent,
        Func<bool> affinityExclusive,
        Func<IReadOnlyList<WindowsCpuSetDescriptor>> topology,
        Action<IReadOnlyList<uint>> write)
    {
        uint[] target;
        try
        {
            ArgumentNullException.ThrowIfNull(current);
            ArgumentNullException.ThrowIfNull(next);
            ArgumentNullException.ThrowIfNull(readCurrent);
            ArgumentNullException.ThrowIfNull(affinityExclusive);
            ArgumentNullException.ThrowIfNull(topology);
            ArgumentNullException.ThrowIfNull(write);
            target = SnapshotCpuSetIds(next);
            if (target.Length == 0) throw new InvalidDataException("The performance CPU Set target is empty.");
            if (affinityExclusive()) throw new InvalidOperationException("The process acquired a restrictive hard affinity.");
            var sets = topology() ?? throw new InvalidDataException("The CPU Set topology was not acquired.");
            if (sets.Count == 0 || sets.Select(static set => set.Group).Distinct().Count() != 1)
                throw new InvalidDataException("The CPU Set topology is not a single processor group.");
            var classes = sets.Select(static set => set.EfficiencyClass).Distinct().ToArray();
            if (classes.Length < 2) throw new InvalidDataException("The CPU Set topology is no longer heterogeneous.");
            var highest = classes.Max();
            if (target.Any(id => !sets.Any(set => set.Id == id && set.EfficiencyClass == highest)))
                throw new InvalidDataException("The CPU Set target is outside the current performance class.");
            if (!SnapshotCpuSetIds(readCurrent()).SequenceEqual(SnapshotCpuSetIds(current)))
                throw new InvalidDataException("The process default CPU Sets changed after preparation.");
        }
        catch (Exception exception) when (exception is not CpuSetAssignmentNotAttemptedException)
        {
            throw new CpuSetAssignmentNotAttemptedException(exception);
        }

        write(target);
    }

    /// <summary>
    /// Legacy restore of a checkpoint without a Core backup: an original already present, or a value
    /// changed elsewhere, retires the live assignment without writing; only the applied target is
    /// written back, and only while the live assignment owns it. The original is verified at the end.
    /// </summary>
    internal void RestoreAndVerify(
        Process process,
        IReadOnlyList<uint> original,
        IReadOnlyList<uint> applied,
        GameModeProcessSession session,
        GameProcessAssignmentScope? liveAssignments)
    {
        ArgumentNullException.ThrowIfNull(process);
        ArgumentNullException.ThrowIfNull(session);
        var expectedOriginal = SnapshotCpuSetIds(original);
        var expectedApplied = SnapshotCpuSetIds(applied);
        using var handle = _port.OpenDispatch(process.Id, GameProcessPolicyResource.CpuSets);
        uint[] Read() => SnapshotCpuSetIds(_port.ReadValue(handle, GameProcessPolicyResource.CpuSets).CpuSets);
        var observed = Read();
        if (!observed.SequenceEqual(expectedOriginal))
        {
            if (!observed.SequenceEqual(expectedApplied))
            {
                liveAssignments?.Retire(session, GameProcessPolicyResource.CpuSets);
                throw new InvalidOperationException("External CPU Set state was preserved; the old assignment owner was retired.");
            }

            if (liveAssignments?.Owns(session, GameProcessPolicyResource.CpuSets) != true)
                throw new InvalidOperationException(
                    "Saved CPU Set values do not prove an entered assignment; recovery remains pending without a qualified writer.");
            _port.WriteValue(handle, GameProcessPolicyResource.CpuSets, new(null, expectedOriginal), static () => { });
        }

        if (!Read().SequenceEqual(expectedOriginal))
            throw new InvalidOperationException("The original default CPU Sets were not independently verified.");
        liveAssignments?.Retire(session, GameProcessPolicyResource.CpuSets);
    }
}
