/*
 * Declares the test scenarios and transaction statuses for applying an NVIDIA smart profile. The
 * scenario names trace the apply path: a pre-mutation drift check, the import, a post-import
 * export, persisting the applied snapshot, its hash and the active state, rollback, and
 * reconciliation after a crash in a given state. The status names report where a transaction
 * ended, from applied and verified to recovery required.
 */
namespace Molds.Platform.Windows.Gpu;

internal enum NvidiaSmartApplyTestScenario
{
    SuccessExpectedState,
    PreMutationDrift,
    ImportReturnsOriginal,
    ImportProducesExpected,
    ImportProducesPartialUnknownState,
    ImportProducesUnrelatedChange,
    ImportThrowsBeforeObservableResult,
    ImportTimeout,
    PostImportExportFailure,
    AppliedSnapshotPersistenceFailure,
    ActiveStatePersistenceFailure,
    ApplyingStatePostWriteReadBackFailure,
    RollbackReturnsOriginal,
    RollbackCannotBeVerified,
    RecoveryRequiredPersistenceFailure,
    /// <summary>
    /// Crash scenarios are named by the step reached before the crash: applying state, import,
    /// applied snapshot, applied hash.
    /// </summary>
    CrashAfterApplyingState,
    CrashAfterImportBeforeAppliedSnapshot,
    CrashAfterAppliedSnapshotBeforeStateHash,
    CrashAfterAppliedHashBeforeActive,
    /// <summary>
    /// Reconcile scenarios pair a recorded phase (preparing, applying, restoring or active) with
    /// what is found: original, expected, applied, drift or unknown.
    /// </summary>
    ReconcilePreparingOriginal,
    ReconcilePreparingUnknown,
    ReconcileApplyingExpected,
    ReconcileApplyingOriginal,
    ReconcileApplyingUnknown,
    ReconcileRestoringOriginal,
    ReconcileRestoringApplied,
    ReconcileRestoringUnknown,
    ReconcileActiveApplied,
    ReconcileActiveDrift,
    ReconcileRecoveryRequired,
    ProcessQuiescenceUnverified,
    PreResumeVerifiedOriginal,
    PreResumeVerifiedUnknown,
    PreResumeCleanupUnverified,
    ContradictoryProcessLifetime,
    AppliedHashPersistenceFailure,
    ContradictoryQuiescence,
    /// <summary>
    /// From here to the end the members run alphabetically, so their order does not follow the
    /// apply sequence.
    /// </summary>
    ImportChangesDifferentTupleOnly,
    ImportConflictsWithOwnedOrExternalValue,
    ImportExitsNonZero,
    ImportProducesUnknownState,
    ImportReturnsExpectedAfterSnapshotWriteFailure,
    ImportReturnsOriginalWithoutCrash,
    ImportReturnsUnknown,
    ImportVerificationIsRetryableOrIndeterminate,
    ReconcileActiveOriginal,
    ResumedQuiescenceUnverified,
    StatusOnlyOutcomeIsUnknown
}

internal enum NvidiaSmartApplyTransactionStatus
{
    AppliedAndVerified,
    NoMutationNeeded,
    RequiresRestoreBeforeSwitch,
    RequiresRestoreBeforeDefinitionUpdate,
    InvalidPreparation,
    ContextAlreadyConsumed,
    WorkspaceUnavailable,
    StateAuthorityUnavailable,
    PreMutationStateChanged,
    ApplyingStatePersistenceFailed,
    ImportFailed,
    PostImportVerificationFailed,
    AppliedSnapshotPersistenceFailed,
    ActiveStatePersistenceFailed,
    RollbackVerified,
    RollbackFailedRecoveryRequired,
    ProcessQuiescenceUnverifiedRecoveryRequired,
    InterruptedStateReconciled,
    CleanupFailedProtectedResidue,
    FailedBeforeImport,
    PreResumeRecoveryRequired,
    RecoveryEvidenceUnconfirmed
}
