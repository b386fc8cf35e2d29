using Molds.Core.Gaming;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// A Windows-owned preview of the exact CPU Set IDs and process policy that an
/// apply pass would request.  The policy layer remains testable on non-Windows
/// test hosts while native code preserves exact identifiers.
/// </summary>
public sealed record WindowsCpuSetPolicyPlan
{
    public required GameModeCpuSetTopologySummary Topology { get; init; }
    public required IReadOnlyList<WindowsCpuSetDescriptor> CpuSets { get; init; }
    public required IReadOnlyList<uint> OriginalDefaultCpuSetIds { get; init; }
    public required IReadOnlyList<uint> TargetDefaultCpuSetIds { get; init; }
    /// <summary>
    /// Applying requires both topology support for preferring performance cores and at least one
    /// target ID; an empty target list never applies.
    /// </summary>
    public bool CanApply => Topology.CanPreferPerformanceCores && TargetDefaultCpuSetIds.Count > 0;
}
