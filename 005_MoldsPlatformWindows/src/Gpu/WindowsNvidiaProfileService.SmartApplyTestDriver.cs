/*
 * Runs one SMART apply-transaction scenario against throwaway protected directories under the
 * machine trust root and reports what the transaction state machine did. It first checks the
 * scenario and builds a plan authority from the resolution. It then prepares a real plan, a
 * synthetic live export and a verified Preparing state document. The chosen scenario then drives
 * that document through Applying, Active, Restoring or RecoveryRequired transitions, injected
 * persistence failures and reconciliation. Each path returns an observation, and the finally block
 * removes everything the run created and records on that observation whether cleanup succeeded.
 */
using System.Formats.Asn1;
using System.Net.Http;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    /// <summary>
    /// Each scenario branch assigns the shared observation local before it returns, so the finally
    /// block can set TestRootsCleaned on the same object the caller receives. Expected failures
    /// become a CleanupFailedProtectedResidue observation. Any other exception leaves the
    /// observation null and propagates after cleanup. Setup runs in a fixed order: plan, live
    /// export, authority root, Preparing state, then the scenario's transitions.
    /// </summary>
    internal static NvidiaSmartApplyTestObservation ExecutePreparedSmartTransactionImportForTests(
        NvidiaProfilePlanResolution resolution,
        NvidiaProfileStateSnapshot syntheticOriginal,
        NvidiaSmartApplyTestScenario scenario)
    {
        ArgumentNullException.ThrowIfNull(resolution);
        ArgumentNullException.ThrowIfNull(syntheticOriginal);

        NvidiaSmartPlanAuthority? authority = null;
        NvidiaSmartPreImportPreparationResult? invalidPlan = null;
        // The || short-circuits, so an undefined scenario never reaches
        // TryCreateSmartPlanAuthority and invalidPlan stays null. When the plan authority cannot
        // be built, the preparation result it supplies is used, and the synthesized
        // InvalidResolution result is used only when none was supplied. This return happens before
        // the try block, so no directory exists yet and the finally cleanup does not run.
        if (!Enum.IsDefined(scenario) ||
            !TryCreateSmartPlanAuthority(resolution, out authority, out invalidPlan))
            return EmptySmartApplyTestObservation(CreateApplyResult(
                NvidiaSmartApplyTransactionStatus.InvalidPreparation,
                invalidPlan ?? NvidiaSmartPreImportPreparationResult.Create(
                    NvidiaSmartPreImportPreparationStatus.InvalidResolution,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    detail: "The private SMART apply test scenario is undefined."),
                null,
                false,
                false,
                false,
                false,
                false,
                false,
                detail: "The enum-driven private SMART test seam rejected invalid input."), scenario, true);

        // A successful TryCreateSmartPlanAuthority call leaves authority set, so it is copied into
        // a non-nullable local. The rest of the method uses that local, including the catch block,
        // which reads its ids and desired fingerprint.
        NvidiaSmartPlanAuthority requiredAuthority = authority;
        // The trust root is normalised to a full path once, so every per-run path below is
        // absolute and built from the same base.
        string testFixtureParent = Path.GetFullPath(WindowsNvidiaProfileInspectorTrust.GetMachineTrustRoot());
        // The "N" format gives 32 hex digits with no hyphens. Using it as the last path segment of
        // both trees keeps concurrent or repeated runs in separate directories.
        string testFixtureRun = Guid.NewGuid().ToString("N");
        // For a run id r, this resolves to <trustRoot>\Gpu\Tests\NvidiaSmartTransactionNip\r. Plan
        // preparation writes its "plan" subfolder here, and the synthetic live export goes in
        // "npi".
        string testRoot = Path.Combine(
            testFixtureParent,
            "Gpu",
            "Tests",
            "NvidiaSmartTransactionNip",
            testFixtureRun);
        string liveExportParent = Path.Combine(testRoot, "npi");
        // The apply tree is a sibling of the plan tree, not a child, so the plan files
        // and the transaction state are kept in separate protected roots.
        string applyParent = Path.Combine(
            testFixtureParent,
            "Gpu",
            "Tests",
            "NvidiaSmartPrivateApply",
            testFixtureRun);
        // The authority root is not created with the other directories. EnsureAuthorityRoot
        // creates or checks it later, and only a Ready result lets the run continue.
        string authorityRoot = Path.Combine(applyParent, "authority");
        // isProduction: false builds the state file paths for a test authority rather than a
        // production one. Every later load, persist and reconcile call uses these same paths, so
        // they all act on one state document.
        NvidiaSmartStatePaths statePaths = CreateSmartStatePaths(
            authorityRoot,
            isProduction: false);
        // These purpose parents are the NvidiaSmartTransactionNip and NvidiaSmartPrivateApply
        // folders that runs share. They are deleted in the finally block only when this run
        // created them.
        string? testPurposeParent = Path.GetDirectoryName(testRoot);
        string? applyPurposeParent = Path.GetDirectoryName(applyParent);
        // The flags and identities record what EnsureProtectedTestPurposeRoot reports for each
        // purpose root. The finally block passes them back so it deletes only a root this run
        // made, and only once it is empty.
        bool planPurposeCreated = false;
        bool applyPurposeCreated = false;
        NvidiaSmartFileSystemIdentity? createdPlanPurposeIdentity = null;
        NvidiaSmartFileSystemIdentity? createdApplyPurposeIdentity = null;
        // The receipt collects each directory and exact file this run creates. TryCleanup in the
        // finally block then removes that tree and reports whether it succeeded.
        NvidiaSmartTestFixtureReceipt fixture = new(testRoot, applyParent);
        NvidiaSmartApplyTestObservation? observation = null;
        try
        {
            // Each callback sets its own flag, and that flag is the only thing that allows the
            // finally block to remove the shared purpose root.
            createdPlanPurposeIdentity = EnsureProtectedTestPurposeRoot(testPurposeParent, () => planPurposeCreated = true);
            createdApplyPurposeIdentity = EnsureProtectedTestPurposeRoot(applyPurposeParent, () => applyPurposeCreated = true);
            // testRoot must exist before liveExportParent, its child. applyParent gets only its
            // own directory here, and its authority subfolder is left to EnsureAuthorityRoot.
            CreateTestOwnedProtectedDirectory(testRoot, fixture);
            CreateTestOwnedProtectedDirectory(liveExportParent, fixture);
            CreateTestOwnedProtectedDirectory(applyParent, fixture);

            // Plan preparation runs for real with no failpoint, so every scenario starts from a genuinely
            // prepared and verified plan.
            NvidiaSmartTransactionNipPreparationResult planReceipt = NvidiaSmartProfileTransactionNipPreparer.PrepareForTests(
                resolution,
                testRoot,
                NvidiaSmartTransactionNipPreparationFailpoint.None);
            // This is the fixed file name plan preparation writes under "plan"; the receipt check below
            // compares it byte for byte.
            string transactionNipPath = Path.Combine(testRoot, "plan", "molds-smart-shared-base.nip");
            // The plan receipt must match the authority and the file at transactionNipPath
            // exactly, or the run throws an InvalidDataException. The catch block turns that into
            // a fail-closed observation when IsSmartExpectedFailure accepts it.
            if (!VerifySmartPlanReceipt(planReceipt, requiredAuthority, transactionNipPath))
                throw new InvalidDataException("The isolated Stage 10 plan failed exact verification.");
            // The plan folder and the plan file are registered with the fixture, and the file is
            // registered with the authority's serialized bytes as its expected contents.
            fixture.CaptureDirectoryIfPresent(Path.GetDirectoryName(transactionNipPath));
            fixture.CaptureExactFile(
                transactionNipPath,
                requiredAuthority.Serialized.GetBytes());

            string syntheticLivePath = Path.Combine(liveExportParent, "CustomProfiles_Test.nip");
            // The synthetic original snapshot is written out as a live export file. Reading it
            // back in LiveExport validation mode yields the per-setting snapshots, keyed by uint,
            // that transaction preparation compares against.
            WriteSyntheticLiveExport(syntheticLivePath, syntheticOriginal, fixture);
            Dictionary<uint, ProfileSettingSnapshot> syntheticSnapshots = ReadBaseProfileSettings(
                syntheticLivePath,
                NvidiaNipProfileValidationMode.LiveExport);

            // Any outcome other than Ready, including one needing quarantine, stops the run; the
            // state machine must never write into an authority root it could not establish.
            if (WindowsNvidiaProfileProtectedStorage.EnsureAuthorityRoot(authorityRoot) !=
                NvidiaProfileStorageBootstrapDisposition.Ready)
                throw new InvalidDataException("The isolated SMART apply authority required quarantine.");
            // The authority root and its marker file are registered with the receipt. The marker
            // is registered with its strict UTF-8 bytes, so cleanup knows the exact contents it
            // should find there.
            fixture.CaptureDirectoryIfPresent(authorityRoot);
            string authorityMarkerPath = Path.Combine(authorityRoot, SmartTestAuthorityMarkerFileName);
            fixture.CaptureExactFile(
                authorityMarkerPath,
                SmartStrictUtf8.GetBytes(SmartTestAuthorityMarkerContents));

            // The attempt id is "smart-" followed by 32 hex digits, fresh for each run.
            string attemptId = $"smart-{Guid.NewGuid():N}";
            // .Result blocks until the preparation task completes. Every failpoint and test
            // scenario is None here, so only the apply stage below differs between scenarios. Any
            // status other than PreparedFresh stops the run.
            NvidiaSmartPreImportPreparationResult prepared = PrepareSmartTransactionFromVerifiedEvidence(
                requiredAuthority,
                attemptId,
                planReceipt,
                transactionNipPath,
                syntheticLivePath,
                syntheticSnapshots,
                null,
                statePaths,
                NvidiaSmartPreImportPreparationFailpoint.None,
                fixture,
                NvidiaSmartPreImportTestScenario.None).Result;
            if (prepared.Status != NvidiaSmartPreImportPreparationStatus.PreparedFresh)
                throw new InvalidDataException("The isolated SMART apply seam did not reach verified Preparing evidence.");

            // The Preparing document's hashes and creation time are read once, before any
            // transition. Every observation is then checked against these Preparing values, even
            // after later writes replace the document.
            ProfileStateDocument preparingState = LoadState(statePaths) ??
                throw new InvalidDataException("The isolated SMART Preparing state is missing.");
            string originalStateHash = preparingState.OriginalProfileSha256;
            string desiredStateHash = preparingState.DesiredProfileSha256;
            string expectedStateHash = preparingState.ExpectedProfileSha256;
            DateTimeOffset stateCreatedUtc = preparingState.CreatedUtc;
            // Both snapshots are read back from the state files preparation wrote. Scenarios then
            // pick original, expected or externallyChanged as the "current" machine state given to
            // reconciliation.
            NvidiaProfileStateSnapshot expected = ReadSnapshot(statePaths.ExpectedPath);
            NvidiaProfileStateSnapshot original = ReadSnapshot(statePaths.OriginalPath);
            // externallyChanged is built from original and expected. Unknown-style scenarios use
            // it as the current state.
            NvidiaProfileStateSnapshot externallyChanged = CreateUnknownSmartTestState(original, expected);
            // These flags are the observation's record of how far the transaction got. They start
            // at the Preparing defaults, where no import may run, Applying is not yet active and
            // verification is allowed, and branches raise or lower them as they proceed.
            bool importMayRun = false;
            bool beforeActive = false;
            bool verificationAllowed = true;
            bool beforeAppliedSnapshot = false;
            bool afterActive = false;
            NvidiaProfileRecoveryDecision? fixtureRecoveryDecision = null;
            // Preparing-stage reconciliation runs before any Applying transition. For example,
            // ReconcilePreparingOriginal passes the exact original state, while
            // ReconcilePreparingUnknown passes externallyChanged.
            if (scenario is NvidiaSmartApplyTestScenario.ReconcilePreparingOriginal
                or NvidiaSmartApplyTestScenario.ReconcilePreparingUnknown)
            {
                ProfileStateDocument? fixtureReconciliation = ReconcileSmartStateAtPaths(
                    ToProfileSettingSnapshots(scenario == NvidiaSmartApplyTestScenario.ReconcilePreparingOriginal
                        ? original
                        : externallyChanged),
                    statePaths,
                    fixture,
                    false,
                    out NvidiaProfileRecoveryDecision reconciliationDecision,
                    false);
                fixtureRecoveryDecision = reconciliationDecision;
                // A null reconciliation result is reported through the archived-observation
                // builder. A returned document is reported as it stands, with its RecoveryRequired
                // lifecycle passed as a flag.
                observation = fixtureReconciliation is null
                    ? BuildArchivedSmartApplyTestObservation(
                        prepared,
                        preparingState,
                        scenario,
                        NvidiaSmartApplyTransactionStatus.InterruptedStateReconciled,
                        importMayRun,
                        beforeActive,
                        verificationAllowed,
                        beforeAppliedSnapshot,
                        false,
                        false,
                        false,
                        statePaths,
                        originalStateHash,
                        desiredStateHash,
                        expectedStateHash,
                        stateCreatedUtc,
                        fixtureRecoveryDecision,
                        fixture)
                    : BuildSmartApplyTestObservation(
                        prepared,
                        fixtureReconciliation,
                        scenario,
                        NvidiaSmartApplyTransactionStatus.InterruptedStateReconciled,
                        importMayRun,
                        beforeActive,
                        verificationAllowed,
                        beforeAppliedSnapshot,
                        afterActive,
                        false,
                        false,
                        false,
                        fixtureReconciliation.Lifecycle == NvidiaProfileTransactionLifecycle.RecoveryRequired,
                        false,
                        statePaths,
                        originalStateHash,
                        desiredStateHash,
                        expectedStateHash,
                        stateCreatedUtc,
                        fixtureRecoveryDecision);
                return observation;
            }

            // The with-expression copies the Preparing record, changing only Lifecycle and a
            // timestamp derived from the previous UpdatedUtc by NextSmartUpdatedUtc.
            ProfileStateDocument applyingState = preparingState with
            {
                Lifecycle = NvidiaProfileTransactionLifecycle.Applying,
                UpdatedUtc = NextSmartUpdatedUtc(preparingState.UpdatedUtc)
            };
            try
            {
                // The failpoint is armed only for ApplyingStatePostWriteReadBackFailure. It fires
                // after the state write but before the read-back, so the Applying document can be
                // on disk even though the persist call throws.
                preparingState = PersistSmartStateTransition(
                    preparingState,
                    applyingState,
                    statePaths,
                    fixture,
                    scenario == NvidiaSmartApplyTestScenario.ApplyingStatePostWriteReadBackFailure
                        ? NvidiaSmartApplyTestPersistenceFailpoint.AfterStateWriteBeforeReadBack
                        : NvidiaSmartApplyTestPersistenceFailpoint.None);
            }
            catch (NvidiaSmartApplyTestPersistenceException) when
                (scenario == NvidiaSmartApplyTestScenario.ApplyingStatePostWriteReadBackFailure)
            {
                // The failure result is built from the in-memory Preparing and Applying documents
                // before the state is reloaded from disk.
                NvidiaSmartApplyTransactionResult persistenceFailure = CreateApplyingStatePersistenceFailureResult(
                    prepared,
                    preparingState,
                    applyingState,
                    statePaths);
                // The reload shows what the interrupted write actually left. beforeActive is true
                // only when the on-disk lifecycle already reads Applying.
                preparingState = LoadState(statePaths) ??
                    throw new InvalidDataException("The test-owned post-write SMART state could not be re-established.");
                beforeActive = preparingState.Lifecycle == NvidiaProfileTransactionLifecycle.Applying;
                observation = BuildSmartApplyTestObservation(
                    prepared,
                    preparingState,
                    scenario,
                    NvidiaSmartApplyTransactionStatus.ApplyingStatePersistenceFailed,
                    false,
                    beforeActive,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    statePaths,
                    originalStateHash,
                    desiredStateHash,
                    expectedStateHash,
                    stateCreatedUtc,
                    fixtureRecoveryDecision,
                    persistenceFailure);
                return observation;
            }
            // Reaching this line means the Applying transition was persisted and read back, so
            // every later branch reports Applying as having been active.
            beforeActive = true;

            if (scenario is NvidiaSmartApplyTestScenario.PreResumeVerifiedOriginal
                or NvidiaSmartApplyTestScenario.PreResumeVerifiedUnknown)
            {
                // The synthetic lifetime result must classify as ReconcileWithoutRollback, or the
                // fixture counts as broken and the run throws.
                NvidiaProfileInspectorProcessLifetimeResult lifetime = CreateSmartApplyLifetimeTestResult(scenario);
                if (ClassifyLifetimeFailureRecoveryDisposition(lifetime) !=
                    NvidiaProfileLifetimeFailureRecoveryDisposition.ReconcileWithoutRollback)
                    throw new InvalidDataException("The verified pre-resume fixture did not select read-only reconciliation.");
                NvidiaProfileStateSnapshot currentState = scenario == NvidiaSmartApplyTestScenario.PreResumeVerifiedOriginal
                    ? original
                    : externallyChanged;
                // Any current state that is not exactly the original counts as drift. The run
                // records BlockForRecovery, persists RecoveryRequired and returns without
                // reconciling. The InterruptedStateReconciled result names ImportFailed as its
                // secondary status.
                if (!NvidiaProfileOwnershipAdjudicator.ExactStateEquals(currentState, original))
                {
                    fixtureRecoveryDecision = NvidiaProfileRecoveryDecision.BlockForRecovery;
                    preparingState = PersistSmartStateTransition(
                        preparingState,
                        preparingState with
                        {
                            Lifecycle = NvidiaProfileTransactionLifecycle.RecoveryRequired,
                            UpdatedUtc = NextSmartUpdatedUtc(preparingState.UpdatedUtc)
                        },
                        statePaths,
                        fixture,
                        NvidiaSmartApplyTestPersistenceFailpoint.None);
                    NvidiaSmartApplyTransactionResult interruptionResult = CreateApplyResult(
                        NvidiaSmartApplyTransactionStatus.InterruptedStateReconciled,
                        prepared,
                        preparingState,
                        false,
                        false,
                        false,
                        false,
                        true,
                        false,
                        "PreResumeFailureObservedUnownedDrift: the test-owned current state was not the exact original.",
                        NvidiaSmartApplyTransactionStatus.ImportFailed,
                        true,
                        false,
                        lifetime.ProcessTreeQuiescenceVerified,
                        false);
                    observation = BuildSmartApplyTestObservation(
                        prepared,
                        preparingState,
                        scenario,
                        NvidiaSmartApplyTransactionStatus.InterruptedStateReconciled,
                        false,
                        beforeActive,
                        verificationAllowed,
                        beforeAppliedSnapshot,
                        afterActive,
                        false,
                        false,
                        false,
                        true,
                        false,
                        statePaths,
                        originalStateHash,
                        desiredStateHash,
                        expectedStateHash,
                        stateCreatedUtc,
                        fixtureRecoveryDecision,
                        interruptionResult);
                    return observation;
                }

                // The last argument asks for archive-only reconciliation: it must archive (return
                // null) with the ArchivePreparingWithoutMutation decision, or the fixture is treated as broken.
                ProfileStateDocument? archiveReconciliation = ReconcileSmartStateAtPaths(
                    ToProfileSettingSnapshots(currentState),
                    statePaths,
                    fixture,
                    false,
                    out NvidiaProfileRecoveryDecision archiveDecision,
                    true);
                fixtureRecoveryDecision = archiveDecision;
                if (archiveReconciliation is not null || archiveDecision != NvidiaProfileRecoveryDecision.ArchivePreparingWithoutMutation)
                    throw new InvalidDataException("The verified pre-resume fixture did not archive exact original ownership.");
                NvidiaSmartApplyTransactionResult resultSnapshot = CreateApplyResult(
                    NvidiaSmartApplyTransactionStatus.InterruptedStateReconciled,
                    prepared,
                    preparingState,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    "PreResumeFailureReconciledWithoutMutation: the test-owned exact original state was archived without NPI.",
                    NvidiaSmartApplyTransactionStatus.ImportFailed,
                    true,
                    false,
                    lifetime.ProcessTreeQuiescenceVerified,
                    false);
                observation = BuildArchivedSmartApplyTestObservation(
                    prepared,
                    preparingState,
                    scenario,
                    NvidiaSmartApplyTransactionStatus.InterruptedStateReconciled,
                    false,
                    beforeActive,
                    verificationAllowed,
                    beforeAppliedSnapshot,
                    false,
                    false,
                    false,
                    statePaths,
                    originalStateHash,
                    desiredStateHash,
                    expectedStateHash,
                    stateCreatedUtc,
                    fixtureRecoveryDecision,
                    fixture,
                    resultSnapshot);
                return observation;
            }

            // Unverified or contradictory process quiescence must classify as
            // RecoveryRequiredWithoutFurtherNpi. importMayRun then copies ProcessResumed from the
            // lifetime result, the state is moved to RecoveryRequired, and no reconciliation is
            // attempted.
            if (scenario is NvidiaSmartApplyTestScenario.ProcessQuiescenceUnverified
                or NvidiaSmartApplyTestScenario.ResumedQuiescenceUnverified
                or NvidiaSmartApplyTestScenario.ContradictoryQuiescence)
            {
                NvidiaProfileInspectorProcessLifetimeResult lifetime = CreateSmartApplyLifetimeTestResult(scenario);
                if (ClassifyLifetimeFailureRecoveryDisposition(lifetime) !=
                    NvidiaProfileLifetimeFailureRecoveryDisposition.RecoveryRequiredWithoutFurtherNpi)
                    throw new InvalidDataException("The unsafe or contradictory lifetime fixture did not fail closed.");
                importMayRun = lifetime.ProcessResumed;
                preparingState = PersistSmartStateTransition(
                    preparingState,
                    preparingState with
                    {
                        Lifecycle = NvidiaProfileTransactionLifecycle.RecoveryRequired,
                        UpdatedUtc = NextSmartUpdatedUtc(preparingState.UpdatedUtc)
                    },
                    statePaths,
                    fixture,
                    NvidiaSmartApplyTestPersistenceFailpoint.None);
                NvidiaSmartApplyTransactionResult interruptionResult = CreateApplyResult(
                    NvidiaSmartApplyTransactionStatus.ProcessQuiescenceUnverifiedRecoveryRequired,
                    prepared,
                    preparingState,
                    lifetime.ProcessResumed,
                    false,
                    false,
                    false,
                    true,
                    false,
                    "The test projection retained RecoveryRequired without any follow-up NPI operation.",
                    NvidiaSmartApplyTransactionStatus.ImportFailed,
                    true,
                    lifetime.ProcessResumed,
                    lifetime.ProcessTreeQuiescenceVerified,
                    false);
                observation = BuildSmartApplyTestObservation(
                    prepared,
                    preparingState,
                    scenario,
                    NvidiaSmartApplyTransactionStatus.ProcessQuiescenceUnverifiedRecoveryRequired,
                    importMayRun,
                    beforeActive,
                    verificationAllowed,
                    beforeAppliedSnapshot,
                    afterActive,
                    false,
                    false,
                    false,
                    true,
                    false,
                    statePaths,
                    originalStateHash,
                    desiredStateHash,
                    expectedStateHash,
                    stateCreatedUtc,
                    fixtureRecoveryDecision,
                    interruptionResult);
                return observation;
            }

            // Drift seen before any mutation clears verificationAllowed and leaves importMayRun
            // false. It persists RecoveryRequired and reports PreMutationStateChanged.
            if (scenario == NvidiaSmartApplyTestScenario.PreMutationDrift)
            {
                verificationAllowed = false;
                preparingState = PersistSmartStateTransition(
                    preparingState,
                    preparingState with
                    {
                        Lifecycle = NvidiaProfileTransactionLifecycle.RecoveryRequired,
                        UpdatedUtc = NextSmartUpdatedUtc(preparingState.UpdatedUtc)
                    },
                    statePaths,
                    fixture,
                    NvidiaSmartApplyTestPersistenceFailpoint.None);
                observation = BuildSmartApplyTestObservation(
                    prepared,
                    preparingState,
                    scenario,
                    NvidiaSmartApplyTransactionStatus.PreMutationStateChanged,
                    false,
                    beforeActive,
                    verificationAllowed,
                    beforeAppliedSnapshot,
                    afterActive,
                    false,
                    false,
                    false,
                    true,
                    false,
                    statePaths,
                    originalStateHash,
                    desiredStateHash,
                    expectedStateHash,
                    stateCreatedUtc,
                    fixtureRecoveryDecision);
                return observation;
            }

            // Every scenario from here on counts as having let the import run, except
            // CrashAfterApplyingState, which models a stop right after Applying was persisted.
            importMayRun = scenario != NvidiaSmartApplyTestScenario.CrashAfterApplyingState;
            // Both crash points write applied-snapshot evidence before reconciliation. The first
            // only creates the applied snapshot file from expected. The second also completes the
            // snapshot authority in the state document, so preparingState is replaced.
            if (scenario == NvidiaSmartApplyTestScenario.CrashAfterAppliedSnapshotBeforeStateHash)
            {
                CreateSmartAppliedSnapshotCreateOnly(
                    null,
                    expected,
                    statePaths,
                    fixture,
                    NvidiaSmartApplyTestPersistenceFailpoint.None);
                beforeAppliedSnapshot = true;
            }
            else if (scenario == NvidiaSmartApplyTestScenario.CrashAfterAppliedHashBeforeActive)
            {
                preparingState = CompleteSmartApplyingSnapshotAuthority(
                    preparingState,
                    null,
                    statePaths,
                    fixture,
                    NvidiaSmartApplyTestPersistenceFailpoint.None);
                beforeAppliedSnapshot = true;
            }

            if (scenario is NvidiaSmartApplyTestScenario.CrashAfterApplyingState
                or NvidiaSmartApplyTestScenario.CrashAfterImportBeforeAppliedSnapshot
                or NvidiaSmartApplyTestScenario.CrashAfterAppliedSnapshotBeforeStateHash
                or NvidiaSmartApplyTestScenario.CrashAfterAppliedHashBeforeActive
                or NvidiaSmartApplyTestScenario.ReconcileApplyingOriginal
                or NvidiaSmartApplyTestScenario.ReconcileApplyingExpected
                or NvidiaSmartApplyTestScenario.ReconcileApplyingUnknown)
            {
                // The current state picked for reconciliation is original for
                // CrashAfterApplyingState and ReconcileApplyingOriginal, and externallyChanged for
                // ReconcileApplyingUnknown. The remaining four scenarios in this branch get
                // expected.
                ProfileStateDocument? reconciliation = ReconcileSmartStateAtPaths(
                    ToProfileSettingSnapshots(scenario == NvidiaSmartApplyTestScenario.CrashAfterApplyingState ||
                                              scenario == NvidiaSmartApplyTestScenario.ReconcileApplyingOriginal
                        ? original
                        : scenario == NvidiaSmartApplyTestScenario.ReconcileApplyingUnknown
                            ? externallyChanged
                            : expected),
                    statePaths,
                    fixture,
                    false,
                    out NvidiaProfileRecoveryDecision reconciliationDecision,
                    false);
                fixtureRecoveryDecision = reconciliationDecision;
                // beforeAppliedSnapshot is taken again from disk after reconciliation, replacing
                // any value set above, because reconciliation may have added or removed the
                // applied snapshot.
                beforeAppliedSnapshot = GetSmartPathPresence(statePaths.AppliedPath) == SmartPathPresence.Present;
                // afterActive holds only when reconciliation returned a document whose lifecycle
                // is Active. The same Active test feeds two of the observation's flags below.
                afterActive = reconciliation?.Lifecycle == NvidiaProfileTransactionLifecycle.Active;
                observation = reconciliation is null
                    ? BuildArchivedSmartApplyTestObservation(
                        prepared,
                        preparingState,
                        scenario,
                        NvidiaSmartApplyTransactionStatus.InterruptedStateReconciled,
                        importMayRun,
                        beforeActive,
                        verificationAllowed,
                        beforeAppliedSnapshot,
                        false,
                        false,
                        false,
                        statePaths,
                        originalStateHash,
                        desiredStateHash,
                        expectedStateHash,
                        stateCreatedUtc,
                        fixtureRecoveryDecision,
                        fixture)
                    : BuildSmartApplyTestObservation(
                        prepared,
                        reconciliation,
                        scenario,
                        NvidiaSmartApplyTransactionStatus.InterruptedStateReconciled,
                        importMayRun,
                        beforeActive,
                        verificationAllowed,
                        beforeAppliedSnapshot,
                        afterActive,
                        false,
                        false,
                        reconciliation.Lifecycle == NvidiaProfileTransactionLifecycle.Active,
                        reconciliation.Lifecycle == NvidiaProfileTransactionLifecycle.RecoveryRequired,
                        reconciliation.Lifecycle == NvidiaProfileTransactionLifecycle.Active,
                        statePaths,
                        originalStateHash,
                        desiredStateHash,
                        expectedStateHash,
                        stateCreatedUtc,
                        fixtureRecoveryDecision);
                return observation;
            }

            // These scenarios first reach Active. Restoring scenarios then move to Restoring, so
            // reconciliation starts from either an Active or a Restoring document.
            if (scenario is NvidiaSmartApplyTestScenario.ImportReturnsExpectedAfterSnapshotWriteFailure
                or NvidiaSmartApplyTestScenario.ReconcileRestoringOriginal
                or NvidiaSmartApplyTestScenario.ReconcileRestoringApplied
                or NvidiaSmartApplyTestScenario.ReconcileActiveOriginal
                or NvidiaSmartApplyTestScenario.ReconcileActiveApplied)
            {
                // These scenarios first reach Active through the shared finalization with no
                // failpoint. All scenarios here except the two ReconcileActive ones then move on
                // to Restoring, so reconciliation starts from an Active or a Restoring document.
                preparingState = CompleteSmartApplyingAsActive(
                    preparingState,
                    null,
                    statePaths,
                    fixture,
                    NvidiaSmartApplyTestPersistenceFailpoint.None);
                beforeAppliedSnapshot = true;
                afterActive = true;
                if (scenario is not NvidiaSmartApplyTestScenario.ReconcileActiveOriginal
                    and not NvidiaSmartApplyTestScenario.ReconcileActiveApplied)
                {
                    preparingState = PersistSmartStateTransition(
                        preparingState,
                        preparingState with
                        {
                            Lifecycle = NvidiaProfileTransactionLifecycle.Restoring,
                            UpdatedUtc = NextSmartUpdatedUtc(preparingState.UpdatedUtc)
                        },
                        statePaths,
                        fixture,
                        NvidiaSmartApplyTestPersistenceFailpoint.None);
                }

                // Restoring-original gets the original state and both "Applied" variants get
                // expected. The discard arm supplies externallyChanged for the remaining scenarios
                // of this branch.
                NvidiaProfileStateSnapshot reconciliationCurrent = scenario switch
                {
                    NvidiaSmartApplyTestScenario.ReconcileRestoringOriginal => original,
                    NvidiaSmartApplyTestScenario.ReconcileRestoringApplied => expected,
                    NvidiaSmartApplyTestScenario.ReconcileActiveApplied => expected,
                    _ => externallyChanged
                };
                ProfileStateDocument? reconciliation = ReconcileSmartStateAtPaths(
                    ToProfileSettingSnapshots(reconciliationCurrent),
                    statePaths,
                    fixture,
                    false,
                    out NvidiaProfileRecoveryDecision reconciliationDecision,
                    false);
                fixtureRecoveryDecision = reconciliationDecision;
                observation = reconciliation is null
                    ? BuildArchivedSmartApplyTestObservation(
                        prepared,
                        preparingState,
                        scenario,
                        NvidiaSmartApplyTransactionStatus.InterruptedStateReconciled,
                        importMayRun,
                        beforeActive,
                        verificationAllowed,
                        beforeAppliedSnapshot,
                        false,
                        false,
                        false,
                        statePaths,
                        originalStateHash,
                        desiredStateHash,
                        expectedStateHash,
                        stateCreatedUtc,
                        fixtureRecoveryDecision,
                        fixture)
                    : BuildSmartApplyTestObservation(
                        prepared,
                        reconciliation,
                        scenario,
                        NvidiaSmartApplyTransactionStatus.InterruptedStateReconciled,
                        importMayRun,
                        beforeActive,
                        verificationAllowed,
                        beforeAppliedSnapshot,
                        afterActive,
                        false,
                        false,
                        reconciliation.Lifecycle == NvidiaProfileTransactionLifecycle.Active,
                        reconciliation.Lifecycle == NvidiaProfileTransactionLifecycle.RecoveryRequired,
                        reconciliation.Lifecycle == NvidiaProfileTransactionLifecycle.Active,
                        statePaths,
                        originalStateHash,
                        desiredStateHash,
                        expectedStateHash,
                        stateCreatedUtc,
                        fixtureRecoveryDecision);
                return observation;
            }

            if (scenario == NvidiaSmartApplyTestScenario.ReconcileRecoveryRequired)
            {
                // The state is moved to RecoveryRequired before reconciling with
                // externallyChanged. When reconciliation returns null, the persisted
                // RecoveryRequired document is reported instead.
                preparingState = PersistSmartStateTransition(
                    preparingState,
                    preparingState with
                    {
                        Lifecycle = NvidiaProfileTransactionLifecycle.RecoveryRequired,
                        UpdatedUtc = NextSmartUpdatedUtc(preparingState.UpdatedUtc)
                    },
                    statePaths,
                    fixture,
                    NvidiaSmartApplyTestPersistenceFailpoint.None);
                ProfileStateDocument? recoveryReconciliation = ReconcileSmartStateAtPaths(
                    ToProfileSettingSnapshots(externallyChanged),
                    statePaths,
                    fixture,
                    false,
                    out NvidiaProfileRecoveryDecision recoveryReconciliationDecision,
                    false);
                fixtureRecoveryDecision = recoveryReconciliationDecision;
                preparingState = recoveryReconciliation ?? preparingState;
                observation = BuildSmartApplyTestObservation(
                    prepared,
                    preparingState,
                    scenario,
                    NvidiaSmartApplyTransactionStatus.InterruptedStateReconciled,
                    importMayRun,
                    beforeActive,
                    verificationAllowed,
                    beforeAppliedSnapshot,
                    afterActive,
                    false,
                    false,
                    false,
                    true,
                    false,
                    statePaths,
                    originalStateHash,
                    desiredStateHash,
                    expectedStateHash,
                    stateCreatedUtc,
                    fixtureRecoveryDecision);
                return observation;
            }

            if (scenario is NvidiaSmartApplyTestScenario.ImportReturnsOriginalWithoutCrash
                or NvidiaSmartApplyTestScenario.ImportProducesExpected)
            {
                // Both scenarios finish through CompleteSmartApplyingAsActive with no failpoint
                // and report AppliedAndVerified, with the applied snapshot and Active both marked
                // as reached.
                preparingState = CompleteSmartApplyingAsActive(
                    preparingState,
                    null,
                    statePaths,
                    fixture,
                    NvidiaSmartApplyTestPersistenceFailpoint.None);
                beforeAppliedSnapshot = true;
                afterActive = true;
                observation = BuildSmartApplyTestObservation(
                    prepared,
                    preparingState,
                    scenario,
                    NvidiaSmartApplyTransactionStatus.AppliedAndVerified,
                    importMayRun,
                    beforeActive,
                    verificationAllowed,
                    beforeAppliedSnapshot,
                    afterActive,
                    false,
                    false,
                    true,
                    false,
                    true,
                    statePaths,
                    originalStateHash,
                    desiredStateHash,
                    expectedStateHash,
                    stateCreatedUtc,
                    fixtureRecoveryDecision);
                return observation;
            }

            if (scenario is NvidiaSmartApplyTestScenario.AppliedSnapshotPersistenceFailure
                or NvidiaSmartApplyTestScenario.AppliedHashPersistenceFailure)
            {
                // The failpoint must throw. If the finalization completes normally, the injection
                // did not happen and the run throws instead of reporting a false result.
                bool persistenceFailureInjected = false;
                try
                {
                    preparingState = CompleteSmartApplyingAsActive(
                        preparingState,
                        null,
                        statePaths,
                        fixture,
                        scenario == NvidiaSmartApplyTestScenario.AppliedSnapshotPersistenceFailure
                            ? NvidiaSmartApplyTestPersistenceFailpoint.AfterAppliedSnapshotCreated
                            : NvidiaSmartApplyTestPersistenceFailpoint.BeforeActiveState);
                }
                catch (NvidiaSmartApplyTestPersistenceException)
                {
                    persistenceFailureInjected = true;
                    // After the injected failure, the state is reloaded and the previous document
                    // is kept if none can be loaded. beforeAppliedSnapshot reflects whether the
                    // applied snapshot file survived on disk. Neither of these two scenarios
                    // matches a later branch, so both go on to the final RecoveryRequired
                    // transition and report RollbackFailedRecoveryRequired.
                    preparingState = LoadState(statePaths) ?? preparingState;
                    beforeAppliedSnapshot = GetSmartPathPresence(statePaths.AppliedPath) == SmartPathPresence.Present;
                }
                if (!persistenceFailureInjected)
                    throw new InvalidDataException("The requested SMART persistence failure was not injected through the shared finalization core.");
            }

            // A verified rollback must archive with ArchivePreparingWithoutMutation, so no current SMART ownership
            // remains afterwards.
            if (scenario is NvidiaSmartApplyTestScenario.ImportReturnsOriginal
                or NvidiaSmartApplyTestScenario.ImportReturnsUnknown
                or NvidiaSmartApplyTestScenario.ImportExitsNonZero
                or NvidiaSmartApplyTestScenario.RollbackReturnsOriginal)
            {
                // Reconciliation is given the exact original state and must archive with no
                // document returned. The observation then marks the rollback as both attempted and
                // verified.
                ProfileStateDocument? rollbackVerified = ReconcileSmartStateAtPaths(
                    ToProfileSettingSnapshots(original),
                    statePaths,
                    fixture,
                    false,
                    out NvidiaProfileRecoveryDecision rollbackVerifiedDecision,
                    false);
                fixtureRecoveryDecision = rollbackVerifiedDecision;
                if (rollbackVerified is not null || rollbackVerifiedDecision != NvidiaProfileRecoveryDecision.ArchivePreparingWithoutMutation)
                    throw new InvalidDataException("The synthetic verified rollback did not clear current SMART ownership.");
                observation = BuildArchivedSmartApplyTestObservation(
                    prepared,
                    preparingState,
                    scenario,
                    NvidiaSmartApplyTransactionStatus.RollbackVerified,
                    importMayRun,
                    beforeActive,
                    verificationAllowed,
                    beforeAppliedSnapshot,
                    true,
                    true,
                    false,
                    statePaths,
                    originalStateHash,
                    desiredStateHash,
                    expectedStateHash,
                    stateCreatedUtc,
                    fixtureRecoveryDecision,
                    fixture);
                return observation;
            }

            if (scenario == NvidiaSmartApplyTestScenario.RecoveryRequiredPersistenceFailure)
            {
                bool recoveryPersistenceFailureInjected = false;
                try
                {
                    // The failpoint fires before the RecoveryRequired state is written, so the
                    // call is expected to throw and its return value is not kept. The reloaded
                    // document, or the previous one, is reported with
                    // CleanupFailedProtectedResidue.
                    PersistSmartStateTransition(
                        preparingState,
                        preparingState with
                        {
                            Lifecycle = NvidiaProfileTransactionLifecycle.RecoveryRequired,
                            UpdatedUtc = NextSmartUpdatedUtc(preparingState.UpdatedUtc)
                        },
                        statePaths,
                        fixture,
                        NvidiaSmartApplyTestPersistenceFailpoint.BeforeRecoveryRequiredState);
                }
                catch (NvidiaSmartApplyTestPersistenceException)
                {
                    recoveryPersistenceFailureInjected = true;
                    preparingState = LoadState(statePaths) ?? preparingState;
                }

                if (!recoveryPersistenceFailureInjected)
                    throw new InvalidDataException("The requested RecoveryRequired persistence failure was not injected.");
                observation = BuildSmartApplyTestObservation(
                    prepared,
                    preparingState,
                    scenario,
                    NvidiaSmartApplyTransactionStatus.CleanupFailedProtectedResidue,
                    importMayRun,
                    beforeActive,
                    verificationAllowed,
                    beforeAppliedSnapshot,
                    afterActive,
                    true,
                    false,
                    false,
                    false,
                    false,
                    statePaths,
                    originalStateHash,
                    desiredStateHash,
                    expectedStateHash,
                    stateCreatedUtc,
                    fixtureRecoveryDecision);
                return observation;
            }

            // Any scenario that no earlier branch returned for ends here. The state is persisted
            // as RecoveryRequired and the run reports RollbackFailedRecoveryRequired with rollback
            // marked as attempted.
            preparingState = PersistSmartStateTransition(
                preparingState,
                preparingState with
                {
                    Lifecycle = NvidiaProfileTransactionLifecycle.RecoveryRequired,
                    UpdatedUtc = NextSmartUpdatedUtc(preparingState.UpdatedUtc)
                },
                statePaths,
                fixture,
                NvidiaSmartApplyTestPersistenceFailpoint.None);
            observation = BuildSmartApplyTestObservation(
                prepared,
                preparingState,
                scenario,
                NvidiaSmartApplyTransactionStatus.RollbackFailedRecoveryRequired,
                importMayRun,
                beforeActive,
                verificationAllowed,
                beforeAppliedSnapshot,
                afterActive,
                true,
                false,
                false,
                true,
                false,
                statePaths,
                originalStateHash,
                desiredStateHash,
                expectedStateHash,
                stateCreatedUtc,
                fixtureRecoveryDecision);
            return observation;
        }
        catch (Exception ex) when (IsSmartExpectedFailure(ex))
        {
            // The setup failure result carries the authority's profile id, plan id and desired
            // fingerprint, together with the fixed hash value passed here. Its other evidence
            // fields are null or false.
            NvidiaSmartPreImportPreparationResult setupFailure = NvidiaSmartPreImportPreparationResult.Create(
                NvidiaSmartPreImportPreparationStatus.CleanupFailedProtectedResidue,
                requiredAuthority.ProfileId,
                requiredAuthority.PlanId,
                null,
                "C0D4BDA2B95793E4D2A06995FFCDE7EB137BA206E1CD49A3DF9EB303571A7CAD",
                null,
                null,
                null,
                requiredAuthority.Desired.Fingerprint,
                null,
                false,
                false,
                false,
                false,
                false,
                false,
                detail: "The isolated private SMART apply seam failed closed.");
            // The failure observation is stored in the shared local so the finally block can still
            // record on it whether cleanup succeeded.
            observation = EmptySmartApplyTestObservation(CreateApplyResult(
                NvidiaSmartApplyTransactionStatus.CleanupFailedProtectedResidue,
                setupFailure,
                null,
                false,
                false,
                false,
                false,
                false,
                false,
                "The isolated private SMART apply seam failed closed."), scenario, false);
            return observation;
        }
        finally
        {
            // Purpose roots are removed only after the per-run fixtures are fully gone, and only
            // when this run created them.
            bool fixtureCleaned = fixture.TryCleanup();
            if (fixtureCleaned && planPurposeCreated)
                DeleteEmptyProtectedTestPurposeRoot(testPurposeParent, created: true, createdPlanPurposeIdentity);
            if (fixtureCleaned && applyPurposeCreated)
                DeleteEmptyProtectedTestPurposeRoot(applyPurposeParent, created: true, createdApplyPurposeIdentity);
            // Cleanup counts as complete only if TryCleanup succeeded and both per-run roots are
            // confirmed absent on disk.
            bool testRootsCleaned = fixtureCleaned &&
                                    GetSmartPathPresence(testRoot) == SmartPathPresence.Absent &&
                                    GetSmartPathPresence(applyParent) == SmartPathPresence.Absent;
            // The observation is null only when an unexpected exception is propagating. Otherwise
            // this updates the object the return statement already passed back, because the
            // finally block runs after the returned reference is taken.
            if (observation is not null)
                observation.TestRootsCleaned = testRootsCleaned;
        }
    }
}
