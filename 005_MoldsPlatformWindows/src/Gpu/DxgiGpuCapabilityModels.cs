/*
 * Records that carry a GPU adapter's identity, memory sizes, flags and raw preemption values, plus
 * the HResult-tagged outcomes of adapter reads, enumeration and factory creation. The descriptor
 * is kept out of JSON output, so serialized reads show only the HResult and stage.
 */
using System.Text.Json.Serialization;

namespace Molds.Platform.Windows.Gpu;

internal readonly record struct GpuCapabilityDescriptor(
    uint Vendor,
    uint Device,
    uint SubSystem,
    uint Revision,
    ulong Luid,
    ulong DedicatedVideoBytes,
    ulong DedicatedSystemBytes,
    ulong SharedSystemLimitBytes,
    uint Flags,
    uint GraphicsRaw,
    uint ComputeRaw)
{
    /// <summary>
    /// A zero LUID counts as no identity.
    /// </summary>
    internal bool IdentityAvailable => Luid is not 0;

    internal bool IsSoftware => (Flags & 0x2u) is not 0;

    /// <summary>
    /// Raw values above 4 give null instead of an undefined enum value, so 5 yields null.
    /// </summary>
    internal GraphicsPreemptionBoundary? Graphics =>
        GraphicsRaw <= 4 ? (GraphicsPreemptionBoundary)GraphicsRaw : null;

    internal ComputePreemptionBoundary? Compute =>
        ComputeRaw <= 4 ? (ComputePreemptionBoundary)ComputeRaw : null;

    /// <summary>
    /// A Flags value of 0x4 makes this false even when both boundaries are in range.
    /// </summary>
    internal bool DomainsUnderstood =>
        Graphics is not null
        && Compute is not null
        && (Flags & ~0x3u) is 0;
}

internal readonly record struct GpuDescriptorRead(
    int HResult,
    string Stage,
    [property: JsonIgnore] GpuCapabilityDescriptor? Descriptor);

internal readonly record struct GpuAdapterEnumeration(
    int HResult,
    IGpuCapabilityAdapter? Adapter,
    bool UnexpectedNativeOutput = false);

internal readonly record struct GpuFactoryCreation(
    int HResult,
    IGpuCapabilityFactory? Factory,
    bool UnexpectedNativeOutput = false);
