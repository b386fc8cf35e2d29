/*
 * Holds what a smart internal activation observed and how it ended. The evidence record gathers
 * plan, device, power, adapter, driver and storage readings, plus warnings and a SHA-256
 * fingerprint. The result pairs a status with optional evidence and with apply and restore flags.
 */
using Molds.Application.Presentation;
using Molds.Core.Domain;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

internal sealed record NvidiaSmartInternalActivationEvidence(
    NvidiaProfilePlanId? SelectedPlanId,
    NvidiaProfileDeviceClass DeviceClass,
    bool? IsPortable,
    bool? HasBattery,
    bool? IsOnExternalPower,
    GraphicsAdapterEnumerationStatus GraphicsEnumerationStatus,
    int? NvidiaAdapterCount,
    bool? HasMultipleGpuVendorFamilies,
    NvidiaDriverVersionEvidenceStatus DriverEvidenceStatus,
    NvidiaSystemVolumeEvidenceStatus StorageEvidenceStatus,
    NvidiaProfilePlanWarning Warnings,
    string EvidenceFingerprintSha256);

internal sealed record NvidiaSmartInternalActivationResult(
    NvidiaSmartInternalActivationStatus Status,
    NvidiaSmartInternalActivationEvidence? Evidence,
    bool ApplyAttempted,
    bool RestoreRequired,
    bool RecoveryRequired,
    bool ExactRestoreVerified)
{
    /// <summary>
    /// Use this when no evidence exists. The apply, restore and exact-restore flags are all false,
    /// and only the recovery flag can be set.
    /// </summary>
    internal static NvidiaSmartInternalActivationResult WithoutEvidence(NvidiaSmartInternalActivationStatus status, bool recoveryRequired = false)
        => new(status, null, false, false, recoveryRequired, false);
}
