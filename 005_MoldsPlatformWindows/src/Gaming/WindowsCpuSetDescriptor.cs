namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// Immutable observed state from <c>GetSystemCpuSetInformation</c>.  The
/// untrusted-user flags are native readback, not an attempted security claim.
/// </summary>
public sealed record WindowsCpuSetDescriptor
{
    public required uint Id { get; init; }
    public required ushort Group { get; init; }
    public required byte LogicalProcessorIndex { get; init; }
    public required byte CoreIndex { get; init; }
    public required byte EfficiencyClass { get; init; }
    public required byte SchedulingClass { get; init; }
    public required bool Parked { get; init; }
    public required bool Allocated { get; init; }
    public required bool AllocatedToTargetProcess { get; init; }
    public required bool RealTime { get; init; }
    /// <summary>
    /// Nullable, unlike the other fields, so a missing native flag byte stays distinct from zero.
    /// </summary>
    public byte? NativeFlags { get; init; }
}
