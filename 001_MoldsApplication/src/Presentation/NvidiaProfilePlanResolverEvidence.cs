/*
 * Carries the facts an NVIDIA profile plan resolver works from. Nullable booleans, counts, sizes
 * and the version leave each fact unknown when absent, and separate status fields go with the
 * adapter, system volume and driver version evidence.
 */
using Molds.Core.Domain;

namespace Molds.Application.Presentation;

public sealed record NvidiaProfilePlanResolverEvidence(
    bool? IsPortable,
    bool? HasBattery,
    bool? IsOnExternalPower,
    GraphicsAdapterEnumerationStatus GraphicsAdapterStatus,
    bool? HasNvidiaGpu,
    bool? HasMultipleGpuVendorFamilies,
    NvidiaGpuVendorFamilies? RelevantGpuVendorFamilies,
    int? GraphicsAdapterCount,
    int? NvidiaAdapterCount,
    NvidiaSystemVolumeEvidenceStatus SystemVolumeStatus,
    long? FreeSystemDiskBytes,
    NvidiaDriverVersionEvidenceStatus NvidiaDriverVersionStatus,
    Version? NvidiaDriverVersion,
    NvidiaProfilePlanEvidenceDiagnostic Diagnostics);
