namespace Molds.Core.Gpu;

/// <summary>
/// Explicit inputs to the plan resolver. Unknown portable, battery and
/// external-power states remain <see langword="null"/>.
/// </summary>
public sealed record NvidiaProfilePlanResolverInput(
    bool? IsPortable,
    bool? HasBattery,
    bool? IsOnExternalPower,
    bool HasMultipleGpuVendorFamilies,
    bool HasNvidiaGpu,
    long? FreeSystemDiskBytes,
    Version? NvidiaDriverVersion,
    NvidiaProfileRequestedTier RequestedTier);
