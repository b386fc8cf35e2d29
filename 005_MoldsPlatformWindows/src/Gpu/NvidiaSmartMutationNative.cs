/*
 * Enumerations that name the outcomes, injected failpoints and test scenarios of the NvidiaSmart
 * preparation, claim, transaction and restore steps. They hold no behaviour, so each value means
 * only what the code that switches on it makes of it. Only the canary scenario enum fixes its
 * numbers explicitly. The rest number their members by position from 0. Because default(T) of an
 * enum is its zero member, an unset field reads as Complete, Absent, None, PreparedFresh,
 * Prepared, Claimed or NotAttempted, depending on the type.
 */
using Microsoft.Win32.SafeHandles;
using System.Collections.Frozen;
using System.Runtime.ConstrainedExecution;
using System.Text.Json;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Every member carries an explicit value from 0 to 14, so a scenario keeps its number even if
/// members are moved or inserted. Complete is 0 and is therefore also the default.
/// </summary>
internal enum NvidiaSmartMutationCanaryTestScenario
{
    Complete = 0,
    InvalidPermit = 1,
    NaturalSnapshotFailed = 2,
    PreconditionPreparationFailed = 3,
    PreconditionLaunchFailedBeforeResume = 4,
    PreconditionApplyFailed = 5,
    FailureAfterPrecondition = 6,
    SmartApplyFailed = 7,
    ProductRecoveryRequired = 8,
    ProductRestoreFailed = 9,
    NaturalSafetyRestoreFailed = 10,
    ProcessQuiescenceUnverifiedBeforeReceipt = 11,
    ProcessQuiescenceUnverified = 12,
    ExistingProductionOwnership = 13,
    ExistingCanaryEvidence = 14,
}

/// <summary>
/// Absent is the zero value, so a default-initialised status reads as no ownership found.
/// </summary>
internal enum NvidiaSmartOwnershipInspectionStatus
{
    Absent,
    Active,
    RecoveryRequired,
}

/// <summary>
/// None is the zero value, so a default failpoint injects nothing.
/// </summary>
internal enum NvidiaSmartPreImportPreparationFailpoint
{
    None,
    AfterPlanVerified,
    AfterStateRootProtected,
    AfterOriginalPersisted,
    AfterDesiredPersisted,
    AfterExpectedPersisted,
    BeforeStatePersisted,
    AfterStatePersisted,
    BeforeFinalVerification,
}

internal enum NvidiaSmartPreImportPreparationStatus
{
    PreparedFresh,
    MatchedExternallyNoOwnership,
    AlreadyOwnedCurrentDefinition,
    RequiresRestoreBeforeSwitch,
    RequiresRestoreBeforeDefinitionUpdate,
    RecoveryRequired,
    InvalidResolution,
    RuntimeUnavailable,
    WorkspaceCreationFailed,
    PlanPreparationFailed,
    LiveExportVerificationFailed,
    StateAuthorityUnavailable,
    StateArtifactCollision,
    BaselinePersistenceFailed,
    DesiredPersistenceFailed,
    ExpectedPersistenceFailed,
    StatePersistenceFailed,
    FinalVerificationFailed,
    ProcessQuiescenceUnverifiedRecoveryRequired,
    CleanupFailedProtectedResidue,
    WorkspaceDisposed,
    TestFailpointInjected,
}

/// <summary>
/// None is the zero value here too, so leaving the failpoint unset injects no failure.
/// </summary>
internal enum NvidiaSmartTransactionNipPreparationFailpoint
{
    None,
    AfterPlanDirectoryCreated,
    AfterFileCreated,
    AfterBytesWritten,
    AfterFileProtected,
    BeforeReadBack,
    AfterReadBack,
    BeforeReceipt,
}

internal enum NvidiaSmartTransactionNipPreparationStatus
{
    Prepared,
    InvalidResolution,
    MaximumCustomerTierNotReady,
    CompilationFailed,
    SerializationFailed,
    UnsafeWorkspace,
    PlanRootAlreadyExists,
    PlanDirectoryProtectionFailed,
    PlanWriteFailed,
    PlanFileProtectionFailed,
    PlanVerificationFailed,
    ParserRoundTripFailed,
    UnexpectedPlanArtifact,
    CleanupFailedProtectedResidue,
    WorkspaceDisposed,
    TestFailpointInjected,
}

/// <summary>
/// None is the zero value, so by default no test scenario is selected.
/// </summary>
internal enum NvidiaSmartPreImportTestScenario
{
    None,
    CurrentPreexisting,
    FilenameCollision,
    ExtraFile,
    UnexpectedSubdirectory,
    Reparse,
    StateWithoutSnapshot,
    SnapshotWithoutState,
    HashMismatch,
    DesiredTamper,
    ExpectedTamper,
    StateTamper,
    ApplyingLifecycle,
    ActiveLifecycle,
    RestoringLifecycle,
    RecoveryRequiredLifecycle,
    LiveExportChangedAfterDecision,
    Stage10PlanTamper,
    SameNameIdenticalBytesReplacement,
}

internal enum NvidiaSmartPreparedMutationClaimStatus
{
    Claimed,
    InvalidPreparation,
    ContextAlreadyConsumed,
    WorkspaceUnavailable,
    StateAuthorityUnavailable,
}

/// <summary>
/// NotAttempted is the zero value, so a result that is never assigned reads as not attempted rather
/// than as success or failure.
/// </summary>
internal enum NvidiaSmartSyntheticTransactionStatus
{
    NotAttempted,
    AppliedAndVerified,
    NoMutationNeeded,
    Failed,
    RecoveryRequired,
}

/// <summary>
/// As with the transaction status, NotAttempted is the zero value and the default.
/// </summary>
internal enum NvidiaSmartSyntheticRestoreStatus
{
    NotAttempted,
    Succeeded,
    Failed,
    RecoveryRequired,
}
