/*
 * Declares the phases, purposes, statuses and recovery test scenarios of an NVIDIA smart mutation
 * canary. The phase order traces the run: capture a natural snapshot, apply and verify a
 * precondition, apply smart and verify, restore through the product and verify, then restore the
 * natural safety state and verify. The run ends in Complete or RecoveryRequired. Separate recovery
 * enums cover canary evidence left on disk, including tampered, unexpected or multiple evidence
 * roots.
 */
namespace Molds.Platform.Windows.Gpu;

internal enum NvidiaSmartMutationCanaryPhase
{
    Ready,
    CapturingNaturalSnapshot,
    NaturalSnapshotCaptured,
    Preconditioning,
    PreconditionVerified,
    SmartApplying,
    SmartApplyVerified,
    ProductRestoring,
    ProductRestoreVerified,
    NaturalSafetyRestoring,
    NaturalSafetyRestoreVerified,
    RecoveryCleanupPending,
    Complete,
    RecoveryRequired
}

/// <summary>
/// Both purpose enums hold a single member, so they act as typed tags rather than choices.
/// </summary>
internal enum NvidiaSmartMutationCanaryPurpose
{
    SmartMutationAcceptanceCanary
}

internal enum NvidiaSmartMutationCanaryRecoveryPurpose
{
    SmartMutationCanaryRecovery
}

internal enum NvidiaSmartMutationCanaryRecoveryStatus
{
    NoEvidence,
    InvalidPermit,
    PlatformUnsupported,
    NotElevated,
    RuntimeUnavailable,
    EvidenceInvalid,
    MultipleEvidenceRoots,
    ProcessQuiescenceUnverified,
    ProductOwnershipRequiresRecovery,
    CurrentStateUnknown,
    AlreadyNaturalAndCleaned,
    ProductRestoreVerified,
    NaturalSafetyRestoreVerified,
    NaturalSafetyRestoreRequired,
    RecoveryStatePersistenceFailed,
    EvidenceCleanupFailed,
    Complete
}

internal enum NvidiaSmartMutationCanaryRecoveryTestScenario
{
    NoEvidence,
    MultipleEvidenceRoots,
    RootReparse,
    UnexpectedFileSet,
    HashTampered,
    StateTampered,
    DesiredNotDwordZero,
    ExpectedNotRecomputable,
    CurrentNatural,
    CurrentPrecondition,
    ValidProductActive,
    ProductRecoveryRequired,
    ProductExternalDrift,
    ProductRestoreAlreadyAttempted,
    CurrentUnknown,
    ProcessQuiescenceUnverified,
    RuntimeUnavailable,
    RecoveryStatePersistenceFailed,
    NaturalSafetyRestoreFailed,
    EvidenceCleanupFailed
}

/// <summary>
/// Adds failure outcomes for each phase, and cases where existing ownership or earlier canary
/// evidence blocks a new run.
/// </summary>
internal enum NvidiaSmartMutationCanaryStatus
{
    Ready,
    InvalidPermit,
    PlatformUnsupported,
    NotElevated,
    RuntimeUnavailable,
    NaturalSnapshotFailed,
    PreconditionPreparationFailed,
    PreconditionApplyFailed,
    PreconditionVerified,
    SmartApplyFailed,
    SmartApplyVerified,
    ProductRestoreFailed,
    ProductRestoreVerified,
    NaturalSafetyRestoreFailed,
    NaturalSafetyRestoreRequired,
    NaturalSafetyRestoreVerified,
    RecoveryCleanupPending,
    RecoveryStatePersistenceFailed,
    EvidenceCleanupFailed,
    Complete,
    RecoveryRequired,
    ProcessQuiescenceUnverified,
    ExistingOwnershipBlocksCanary,
    ExistingCanaryEvidenceRequiresRecovery
}
