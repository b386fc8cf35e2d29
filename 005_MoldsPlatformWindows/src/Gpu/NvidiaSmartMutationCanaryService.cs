/*
 * Defines immutable records for the outcome of a smart-mutation canary run. The result record
 * holds the chosen plan, device class, snapshot hashes and an attempted/verified flag pair for
 * each phase. The observation record pairs a recovery result with per-step call counts, the final
 * profile state and a transition trace.
 */
namespace Molds.Platform.Windows.Gpu;

using Molds.Core.Gpu;

/// <summary>
/// Each phase has separate Attempted and Verified flags, so a step that ran but failed verification
/// shows as true then false.
/// </summary>
internal sealed record NvidiaSmartMutationCanaryResult(
    NvidiaSmartMutationCanaryStatus Status,
    NvidiaProfilePlanId? SelectedPlanId,
    NvidiaProfileDeviceClass DeviceClass,
    string? NaturalSnapshotSha256,
    string? PreconditionDesiredSha256,
    string? PreconditionExpectedSha256,
    bool PreconditionAttempted,
    bool PreconditionVerified,
    bool SmartApplyAttempted,
    bool SmartApplyVerified,
    bool ProductRestoreAttempted,
    bool ProductRestoreVerified,
    bool NaturalSafetyRestoreAttempted,
    bool NaturalSafetyRestoreVerified,
    bool ProductionCurrentPresent,
    bool CanaryEvidencePresent,
    bool RecoveryRequired,
    bool CompleteCycle)
{
    /// <summary>
    /// Only the status is set: every flag is false, plan and hashes are null and device class is
    /// Unknown, so no phase appears attempted.
    /// </summary>
    internal static NvidiaSmartMutationCanaryResult Empty(
        NvidiaSmartMutationCanaryStatus status) => new(
            status,
            SelectedPlanId: null,
            DeviceClass: NvidiaProfileDeviceClass.Unknown,
            NaturalSnapshotSha256: null,
            PreconditionDesiredSha256: null,
            PreconditionExpectedSha256: null,
            PreconditionAttempted: false,
            PreconditionVerified: false,
            SmartApplyAttempted: false,
            SmartApplyVerified: false,
            ProductRestoreAttempted: false,
            ProductRestoreVerified: false,
            NaturalSafetyRestoreAttempted: false,
            NaturalSafetyRestoreVerified: false,
            ProductionCurrentPresent: false,
            CanaryEvidencePresent: false,
            RecoveryRequired: false,
            CompleteCycle: false);
}

/// <summary>
/// Record equality compares every member, including the counts and trace text.
/// </summary>
internal sealed record NvidiaSmartMutationCanaryRecoveryTestObservation(
    NvidiaSmartMutationCanaryRecoveryResult Result,
    int ReceiptCreationCount,
    int PreconditionImportCount,
    int SmartApplyCount,
    int ProductRestoreCount,
    int NaturalSafetyRestoreCount,
    int EvidenceCleanupCount,
    NvidiaProfileStateSnapshot FinalState,
    string TransitionTrace,
    bool NpiExecuted);
