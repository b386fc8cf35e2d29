/*
 * Holds the value sets for previewing an NVIDIA profile plan. These cover the preview authority,
 * the preview and recommendation outcomes, and combinable evidence diagnostics. They also give
 * per-item statuses for driver version and system volume evidence, plus two vendor enums: one
 * combinable set and one single value.
 */
namespace Molds.Application.Presentation;

/// <summary>
/// Has a single member, so every preview carries preview-only authority.
/// </summary>
public enum NvidiaProfilePlanPreviewAuthority
{
    PreviewOnly
}

public enum NvidiaProfilePlanPreviewStatus
{
    Resolved,
    EvidenceUnavailable,
    EvidenceIncomplete,
    EvidenceAmbiguous
}

public enum NvidiaProfilePlanRecommendationStatus
{
    Eligible,
    Ineligible,
    EvidenceUnavailable
}

/// <summary>
/// Each member is its own bit, so several diagnostics combine with bitwise OR; for example,
/// PowerSourceMissing plus SystemVolumeMissing is 4 | 1024 = 1028.
/// </summary>
[Flags]
public enum NvidiaProfilePlanEvidenceDiagnostic
{
    None = 0,
    ComputerIdentityMissing = 1 << 0,
    PortableStateUnknown = 1 << 1,
    PowerSourceMissing = 1 << 2,
    GraphicsAdaptersMissing = 1 << 3,
    GraphicsCompletionProofMissing = 1 << 4,
    GraphicsEnumerationDeferred = 1 << 5,
    GraphicsEnumerationDetectionError = 1 << 6,
    GraphicsEnumerationStatusMalformed = 1 << 7,
    GraphicsAdapterDataConflicting = 1 << 8,
    GraphicsAdapterVendorUnresolved = 1 << 9,
    SystemVolumeMissing = 1 << 10,
    SystemVolumeAmbiguous = 1 << 11,
    SystemVolumeFreeSpaceOutOfRange = 1 << 12,
    NvidiaDriverVersionMissing = 1 << 13,
    NvidiaDriverVersionMalformed = 1 << 14,
    NvidiaDriverVersionConflicting = 1 << 15,
    /// <summary>
    /// Bits 16 through 22 are the power evidence states and can be set next to the missing-data
    /// bits above.
    /// </summary>
    PowerComplete = 1 << 16,
    PowerPartial = 1 << 17,
    PowerUnknown = 1 << 18,
    PowerMissing = 1 << 19,
    PowerAmbiguous = 1 << 20,
    PowerDetectionError = 1 << 21,
    LegacyPowerConflict = 1 << 22
}

/// <summary>
/// Combinable vendor set; for example, Nvidia plus Amd is 1 | 4 = 5. GpuVendorFamily's
/// MicrosoftBasicDisplay and Other have no bit here.
/// </summary>
[Flags]
public enum NvidiaGpuVendorFamilies
{
    None = 0,
    Nvidia = 1 << 0,
    Intel = 1 << 1,
    Amd = 1 << 2
}

public enum NvidiaDriverVersionEvidenceStatus
{
    Known,
    Missing,
    Malformed,
    Conflicting,
    NotEvaluated
}

public enum NvidiaSystemVolumeEvidenceStatus
{
    Known,
    Missing,
    Ambiguous,
    OutOfRange
}

public enum GpuVendorFamily
{
    Nvidia,
    Intel,
    Amd,
    MicrosoftBasicDisplay,
    Other
}
