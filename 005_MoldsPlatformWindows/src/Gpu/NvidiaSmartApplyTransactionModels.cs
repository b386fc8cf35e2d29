/*
 * Immutable result models for a SMART NVIDIA profile apply transaction, for a test run of it, and
 * for the pre-import preparation step. The result types are built only through static Create
 * factories over private constructors. Later stages derive copies through With methods that carry
 * every field across and replace only a few, so a built result is not changed afterwards. The
 * transaction factory fills in omitted process-lifetime flags and throws on combinations that
 * contradict each other. Several properties are constants that read the same on every instance,
 * whatever values were passed in.
 */
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Outcome of one apply transaction: the stage flags reached (import, post-state check, rollback),
/// the profile and plan identity, the SHA-256 strings for original, desired, expected and applied
/// profiles, and the final ownership lifecycle.
/// </summary>
internal sealed class NvidiaSmartApplyTransactionResult
{
    /// <summary>
    /// Private, so new instances come only from Create, where the lifetime flags are checked, or
    /// from the With methods, which reuse values an earlier instance already holds.
    /// </summary>
    private NvidiaSmartApplyTransactionResult(
        NvidiaSmartApplyTransactionStatus status,
        NvidiaSmartApplyTransactionStatus? failureStatus,
        bool importLaunchRequested,
        bool importProcessResumed,
        bool processTreeQuiescenceVerified,
        bool rollbackPermittedByProcessLifetime,
        bool importAttempted,
        bool postStateVerified,
        bool rollbackAttempted,
        bool rollbackVerified,
        bool recoveryRequired,
        string profileId,
        NvidiaProfilePlanId? planId,
        string transactionId,
        string originalProfileSha256,
        string desiredProfileSha256,
        string expectedProfileSha256,
        string appliedProfileSha256,
        string planFingerprint,
        NvidiaProfileTransactionLifecycle? finalLifecycle,
        bool restoreAuthorityAvailable,
        string detail)
    {
        Status = status;
        FailureStatus = failureStatus;
        ImportLaunchRequested = importLaunchRequested;
        ImportProcessResumed = importProcessResumed;
        ProcessTreeQuiescenceVerified = processTreeQuiescenceVerified;
        RollbackPermittedByProcessLifetime = rollbackPermittedByProcessLifetime;
        ImportAttempted = importAttempted;
        PostStateVerified = postStateVerified;
        RollbackAttempted = rollbackAttempted;
        RollbackVerified = rollbackVerified;
        RecoveryRequired = recoveryRequired;
        ProfileId = profileId;
        PlanId = planId;
        TransactionId = transactionId;
        OriginalProfileSha256 = originalProfileSha256;
        DesiredProfileSha256 = desiredProfileSha256;
        ExpectedProfileSha256 = expectedProfileSha256;
        AppliedProfileSha256 = appliedProfileSha256;
        PlanFingerprint = planFingerprint;
        FinalLifecycle = finalLifecycle;
        RestoreAuthorityAvailable = restoreAuthorityAvailable;
        Detail = detail;
    }

    public NvidiaSmartApplyTransactionStatus Status { get; }
    /// <summary>
    /// Kept apart from Status: WithTerminalStatus replaces Status but copies FailureStatus, so an
    /// earlier failure status survives a later terminal status.
    /// </summary>
    public NvidiaSmartApplyTransactionStatus? FailureStatus { get; }
    /// <summary>
    /// True only for AppliedAndVerified; any other status, including one set through
    /// WithTerminalStatus, reads as not succeeded.
    /// </summary>
    public bool Succeeded => Status == NvidiaSmartApplyTransactionStatus.AppliedAndVerified;
    public bool ImportLaunchRequested { get; }
    public bool ImportProcessResumed { get; }
    public bool ProcessTreeQuiescenceVerified { get; }
    public bool RollbackPermittedByProcessLifetime { get; }
    public bool ImportAttempted { get; }
    public bool PostStateVerified { get; }
    public bool RollbackAttempted { get; }
    public bool RollbackVerified { get; }
    public bool RecoveryRequired { get; }
    public string ProfileId { get; }
    public NvidiaProfilePlanId? PlanId { get; }
    public string TransactionId { get; }
    public string OriginalProfileSha256 { get; }
    public string DesiredProfileSha256 { get; }
    public string ExpectedProfileSha256 { get; }
    public string AppliedProfileSha256 { get; }
    public string PlanFingerprint { get; }
    public NvidiaProfileTransactionLifecycle? FinalLifecycle { get; }
    public bool RestoreAuthorityAvailable { get; }

    /// <summary>
    /// These six are fixed values that ignore constructor input: only InternalConsequentialRoute is
    /// true, and every instance reports false for the other five.
    /// </summary>
    public bool InternalConsequentialRoute => true;
    public bool PubliclyReachable => false;
    public bool CustomerApplyAuthorized => false;
    public bool PublicRouteEnabled => false;
    public bool WorkerRouteEnabled => false;
    public bool MaximumAccepted => false;
    public string Detail { get; }

    /// <summary>
    /// The four trailing nullable flags are optional; null means "derive or default", and the
    /// derived set must pass the consistency check before any instance is built.
    /// </summary>
    internal static NvidiaSmartApplyTransactionResult Create(
        NvidiaSmartApplyTransactionStatus status,
        bool importAttempted,
        bool postStateVerified,
        bool rollbackAttempted,
        bool rollbackVerified,
        bool recoveryRequired,
        string profileId,
        NvidiaProfilePlanId? planId,
        string transactionId,
        string originalProfileSha256,
        string desiredProfileSha256,
        string expectedProfileSha256,
        string appliedProfileSha256,
        string planFingerprint,
        NvidiaProfileTransactionLifecycle? finalLifecycle,
        bool restoreAuthorityAvailable,
        string detail,
        NvidiaSmartApplyTransactionStatus? failureStatus = null,
        bool? importLaunchRequested = null,
        bool? importProcessResumed = null,
        bool? processTreeQuiescenceVerified = null,
        bool? rollbackPermittedByProcessLifetime = null)
    {
        // The defaults chain: resumed falls back to importAttempted, and launch-requested falls
        // back to resumed. With importAttempted true and all four left null, resumed and
        // launch-requested become true while quiescence and rollback-permitted become false; that
        // set passes the check.
        var processResumed = importProcessResumed ?? importAttempted;
        var launchRequested = importLaunchRequested ?? processResumed;
        var quiescenceVerified = processTreeQuiescenceVerified ?? false;
        var rollbackPermitted = rollbackPermittedByProcessLifetime ?? false;
        // Three rules: importAttempted must equal resumed, a resumed process must have had its
        // launch requested, and rollback may be permitted only after the process resumed and
        // quiescence was verified. Passing importAttempted true with importProcessResumed false
        // throws. Passing rollback-permitted true without a quiescence value throws, because
        // quiescence defaults to false. Launch requested without resume is allowed.
        if (importAttempted != processResumed
            || (processResumed && !launchRequested)
            || (rollbackPermitted && (!processResumed || !quiescenceVerified)))
        {
            throw new InvalidOperationException("SMART import and rollback lifetime state is internally inconsistent.");
        }

        return new NvidiaSmartApplyTransactionResult(
            status,
            failureStatus,
            launchRequested,
            processResumed,
            quiescenceVerified,
            rollbackPermitted,
            importAttempted,
            postStateVerified,
            rollbackAttempted,
            rollbackVerified,
            recoveryRequired,
            profileId,
            planId,
            transactionId,
            originalProfileSha256,
            desiredProfileSha256,
            expectedProfileSha256,
            appliedProfileSha256,
            planFingerprint,
            finalLifecycle,
            restoreAuthorityAvailable,
            detail);
    }

    /// <summary>
    /// Replaces only Status and Detail; flags, hashes, FailureStatus, FinalLifecycle and
    /// RestoreAuthorityAvailable are copied unchanged.
    /// </summary>
    internal NvidiaSmartApplyTransactionResult WithTerminalStatus(
        NvidiaSmartApplyTransactionStatus status,
        string detail)
    {
        return new NvidiaSmartApplyTransactionResult(
            status, FailureStatus, ImportLaunchRequested, ImportProcessResumed, ProcessTreeQuiescenceVerified, RollbackPermittedByProcessLifetime, ImportAttempted, PostStateVerified,
            RollbackAttempted, RollbackVerified, RecoveryRequired, ProfileId, PlanId,
            TransactionId, OriginalProfileSha256, DesiredProfileSha256, ExpectedProfileSha256,
            AppliedProfileSha256, PlanFingerprint, FinalLifecycle, RestoreAuthorityAvailable, detail);
    }

    /// <summary>
    /// Keeps Status and Detail but sets FinalLifecycle to null and RestoreAuthorityAvailable to
    /// false, so the copy no longer reports an owned lifecycle or restore authority.
    /// </summary>
    internal NvidiaSmartApplyTransactionResult WithArchivedOwnership()
    {
        return new NvidiaSmartApplyTransactionResult(
            Status, FailureStatus, ImportLaunchRequested, ImportProcessResumed, ProcessTreeQuiescenceVerified, RollbackPermittedByProcessLifetime, ImportAttempted, PostStateVerified,
            RollbackAttempted, RollbackVerified, RecoveryRequired, ProfileId, PlanId,
            TransactionId, OriginalProfileSha256, DesiredProfileSha256, ExpectedProfileSha256,
            AppliedProfileSha256, PlanFingerprint, null, false, Detail);
    }

    /// <summary>
    /// Yields the same field values as WithArchivedOwnership: a null lifecycle and no restore
    /// authority, with everything else copied.
    /// </summary>
    internal NvidiaSmartApplyTransactionResult WithUnconfirmedOwnershipLifecycle()
    {
        // This field is presentation state.  Once ownership has been archived,
        // replacing it cannot make the result an authority to mutate anything.
        return new NvidiaSmartApplyTransactionResult(
            Status, FailureStatus, ImportLaunchRequested, ImportProcessResumed, ProcessTreeQuiescenceVerified, RollbackPermittedByProcessLifetime, ImportAttempted, PostStateVerified,
            RollbackAttempted, RollbackVerified, RecoveryRequired, ProfileId, PlanId,
            TransactionId, OriginalProfileSha256, DesiredProfileSha256, ExpectedProfileSha256,
            AppliedProfileSha256, PlanFingerprint, null, false, Detail);
    }
}

/// <summary>
/// Records a test run: the transaction result, the scenario, and flags for each checkpoint
/// observed. The constructor checks nothing and stores each value as given.
/// </summary>
internal sealed class NvidiaSmartApplyTestObservation
{
    public NvidiaSmartApplyTestObservation(
        NvidiaSmartApplyTransactionResult result,
        NvidiaSmartApplyTestScenario scenario,
        bool simulatedImportOutcome,
        bool npiImportExecuted,
        bool applyingPersistedBeforeSimulatedImport,
        bool immediateComparisonPassed,
        bool appliedSnapshotCreated,
        bool activeWrittenLast,
        bool exactCurrentSetVerified,
        bool originalPreserved,
        bool desiredPreserved,
        bool expectedPreserved,
        bool currentOwnershipPresent,
        bool createdUtcPreserved,
        bool updatedUtcAdvanced,
        bool appliedEqualsExpected,
        bool appliedHashVerified,
        bool testRootsCleaned,
        NvidiaProfileRecoveryDecision? recoveryDecision)
    {
        Result = result;
        Scenario = scenario;
        SimulatedImportOutcome = simulatedImportOutcome;
        NpiImportExecuted = npiImportExecuted;
        ApplyingPersistedBeforeSimulatedImport = applyingPersistedBeforeSimulatedImport;
        ImmediateComparisonPassed = immediateComparisonPassed;
        AppliedSnapshotCreated = appliedSnapshotCreated;
        ActiveWrittenLast = activeWrittenLast;
        ExactCurrentSetVerified = exactCurrentSetVerified;
        OriginalPreserved = originalPreserved;
        DesiredPreserved = desiredPreserved;
        ExpectedPreserved = expectedPreserved;
        CurrentOwnershipPresent = currentOwnershipPresent;
        CreatedUtcPreserved = createdUtcPreserved;
        UpdatedUtcAdvanced = updatedUtcAdvanced;
        AppliedEqualsExpected = appliedEqualsExpected;
        AppliedHashVerified = appliedHashVerified;
        TestRootsCleaned = testRootsCleaned;
        RecoveryDecision = recoveryDecision;
    }

    public NvidiaSmartApplyTransactionResult Result { get; }
    public NvidiaSmartApplyTestScenario Scenario { get; }
    public bool SimulatedImportOutcome { get; }
    public bool NpiImportExecuted { get; }
    public bool ApplyingPersistedBeforeSimulatedImport { get; }
    public bool ImmediateComparisonPassed { get; }
    public bool AppliedSnapshotCreated { get; }
    public bool ActiveWrittenLast { get; }
    public bool ExactCurrentSetVerified { get; }
    public bool OriginalPreserved { get; }
    public bool DesiredPreserved { get; }
    public bool ExpectedPreserved { get; }
    public bool CurrentOwnershipPresent { get; }
    public bool CreatedUtcPreserved { get; }
    public bool UpdatedUtcAdvanced { get; }
    public bool AppliedEqualsExpected { get; }
    public bool AppliedHashVerified { get; }
    /// <summary>
    /// The only settable member in this file; its internal setter lets cleanup be recorded on an
    /// observation that already exists.
    /// </summary>
    public bool TestRootsCleaned { get; internal set; }
    public NvidiaProfileRecoveryDecision? RecoveryDecision { get; }
}

/// <summary>
/// Outcome of preparing for an import: which persistence steps finished, the hashes involved, and
/// whether the workspace was kept. The status alone decides the derived flags below.
/// </summary>
internal sealed class NvidiaSmartPreImportPreparationResult
{
    private NvidiaSmartPreImportPreparationResult(
        NvidiaSmartPreImportPreparationStatus status,
        string profileId,
        NvidiaProfilePlanId? planId,
        string transactionId,
        string profileSha256,
        string originalProfileSha256,
        string desiredProfileSha256,
        string expectedProfileSha256,
        string planFingerprint,
        NvidiaProfileTransactionLifecycle? stateLifecycle,
        bool baselinePersisted,
        bool desiredPersisted,
        bool expectedPersisted,
        bool statePersisted,
        bool exactProtectedStateVerified,
        bool workspaceRetained,
        string detail)
    {
        Status = status;
        ProfileId = profileId;
        PlanId = planId;
        TransactionId = transactionId;
        ProfileSha256 = profileSha256;
        OriginalProfileSha256 = originalProfileSha256;
        DesiredProfileSha256 = desiredProfileSha256;
        ExpectedProfileSha256 = expectedProfileSha256;
        PlanFingerprint = planFingerprint;
        StateLifecycle = stateLifecycle;
        BaselinePersisted = baselinePersisted;
        DesiredPersisted = desiredPersisted;
        ExpectedPersisted = expectedPersisted;
        StatePersisted = statePersisted;
        ExactProtectedStateVerified = exactProtectedStateVerified;
        WorkspaceRetained = workspaceRetained;
        Detail = detail;
    }

    public NvidiaSmartPreImportPreparationStatus Status { get; }
    /// <summary>
    /// Only PreparedFresh counts as success.
    /// </summary>
    public bool Succeeded => Status == NvidiaSmartPreImportPreparationStatus.PreparedFresh;
    /// <summary>
    /// Two statuses where no mutation is needed: the profile is already owned at the current
    /// definition, or it matches without being owned.
    /// </summary>
    public bool NoMutationNeeded => Status is
        NvidiaSmartPreImportPreparationStatus.AlreadyOwnedCurrentDefinition
        or NvidiaSmartPreImportPreparationStatus.MatchedExternallyNoOwnership;
    /// <summary>
    /// These two statuses are neither Succeeded nor NoMutationNeeded, so for them IsBlocked is also
    /// true.
    /// </summary>
    public bool RequiresOwnedRestore => Status is
        NvidiaSmartPreImportPreparationStatus.RequiresRestoreBeforeSwitch
        or NvidiaSmartPreImportPreparationStatus.RequiresRestoreBeforeDefinitionUpdate;
    /// <summary>
    /// True for every status other than PreparedFresh and the two no-mutation statuses;
    /// RequiresRestoreBeforeSwitch, for example, gives IsBlocked true together with
    /// RequiresOwnedRestore true.
    /// </summary>
    public bool IsBlocked => !Succeeded && !NoMutationNeeded;
    /// <summary>
    /// Needs success and all four persisted flags: a PreparedFresh result with StatePersisted false
    /// reports false here.
    /// </summary>
    public bool PreparingEvidencePersisted => Succeeded
        && BaselinePersisted && DesiredPersisted && ExpectedPersisted && StatePersisted;
    public bool BaselinePersisted { get; }
    public bool DesiredPersisted { get; }
    public bool ExpectedPersisted { get; }
    public bool StatePersisted { get; }
    public NvidiaProfileTransactionLifecycle? StateLifecycle { get; }
    public string ProfileId { get; }
    public NvidiaProfilePlanId? PlanId { get; }
    public string TransactionId { get; }
    public string ProfileSha256 { get; }
    public string OriginalProfileSha256 { get; }
    public string DesiredProfileSha256 { get; }
    public string ExpectedProfileSha256 { get; }
    public string PlanFingerprint { get; }
    public bool ExactProtectedStateVerified { get; }
    public bool WorkspaceRetained { get; }
    /// <summary>
    /// Fixed values: every preparation result reports false for these eight authorizations and
    /// outcomes, whatever its status or persisted flags.
    /// </summary>
    public bool ImmediatePreMutationCheckPassed => false;
    public bool NpiImportAuthorized => false;
    public bool DrsMutationAuthorized => false;
    public bool AppliedSnapshotCreated => false;
    public bool ActiveOwnershipCreated => false;
    public bool RestoreAuthorityGranted => false;
    public bool ProductionReady => false;
    public bool CustomerApplyAuthorized => false;
    public string Detail { get; }

    /// <summary>
    /// Unlike the transaction factory, this one validates nothing and passes each argument straight
    /// through.
    /// </summary>
    internal static NvidiaSmartPreImportPreparationResult Create(
        NvidiaSmartPreImportPreparationStatus status,
        string profileId,
        NvidiaProfilePlanId? planId,
        string transactionId,
        string profileSha256,
        string originalProfileSha256,
        string desiredProfileSha256,
        string expectedProfileSha256,
        string planFingerprint,
        NvidiaProfileTransactionLifecycle? stateLifecycle,
        bool baselinePersisted,
        bool desiredPersisted,
        bool expectedPersisted,
        bool statePersisted,
        bool exactProtectedStateVerified,
        bool workspaceRetained,
        string detail)
    {
        return new NvidiaSmartPreImportPreparationResult(
            status, profileId, planId, transactionId, profileSha256,
            originalProfileSha256, desiredProfileSha256, expectedProfileSha256,
            planFingerprint, stateLifecycle, baselinePersisted, desiredPersisted,
            expectedPersisted, statePersisted, exactProtectedStateVerified, workspaceRetained, detail);
    }

    /// <summary>
    /// Replaces status, workspaceRetained and detail. Moving away from PreparedFresh turns
    /// Succeeded and PreparingEvidencePersisted false even when all persisted flags stay true.
    /// </summary>
    internal NvidiaSmartPreImportPreparationResult WithTerminalStatus(
        NvidiaSmartPreImportPreparationStatus status,
        bool workspaceRetained,
        string detail)
    {
        return new NvidiaSmartPreImportPreparationResult(
            status, ProfileId, PlanId, TransactionId, ProfileSha256,
            OriginalProfileSha256, DesiredProfileSha256, ExpectedProfileSha256,
            PlanFingerprint, StateLifecycle, BaselinePersisted, DesiredPersisted,
            ExpectedPersisted, StatePersisted, ExactProtectedStateVerified, workspaceRetained, detail);
    }
}
