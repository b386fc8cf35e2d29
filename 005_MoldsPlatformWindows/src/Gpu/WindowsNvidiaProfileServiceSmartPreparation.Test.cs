/*
 * Test-only entry points that drive SMART pre-import preparation, operation-authority ownership
 * and apply adjudication against isolated or synthetic inputs.
 * PrepareSmartTransactionBeforeImportForTests builds per-run plan and state roots under the
 * machine trust root. It has the plan preparer write a plan and verifies it, writes and parses a
 * synthetic live export, and bootstraps an isolated authority. It then hands that evidence to
 * PrepareSmartTransactionFromVerifiedEvidence, which adjudicates and may persist fresh state;
 * adversarial scenarios then attack that state. Whenever the try block is left, the finally block
 * runs receipt-bound cleanup, then fixture cleanup, then purpose-root deletion.
 * ExerciseSmartOperationAuthorityForTests probes the authority's owner-thread rules from a second
 * thread, and AdjudicateSmartPreImportForTests runs only the adjudication.
 */
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Molds.Core.Gpu;
using static Molds.Platform.Windows.Gpu.WindowsNvidiaProfileNative;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    // Exact-internal seam. This method composes
    // the test-only SMART state/current seams with the existing fail-closed plan,
    // ownership, and apply/exit adjudicators in bounded same-volume test roots without
    // calling DRS APIs, creating shared `.nip` files, or launching apply/exit. It is not
    // registrable as a production capability or exported through the unprivileged broker.
    internal static NvidiaSmartPreImportTestObservation PrepareSmartTransactionBeforeImportForTests(
        NvidiaProfilePlanResolution resolution,
        NvidiaProfileStateSnapshot syntheticCurrent,
        NvidiaSmartPreImportPreparationFailpoint failpoint = NvidiaSmartPreImportPreparationFailpoint.None,
        NvidiaSmartPreImportTestScenario scenario = NvidiaSmartPreImportTestScenario.None)
    {
        // A null snapshot throws before any filesystem work. The resolution is not checked here;
        // TryCreateSmartPlanAuthority vets it and reports failure through failedResult.
        ArgumentNullException.ThrowIfNull(syntheticCurrent);
        // Enum.IsDefined catches integers cast into either enum that match no member. The true
        // argument fills the same slot that receives testRootsCleaned at the end, and no test root
        // exists yet.
        if (!Enum.IsDefined(failpoint) || !Enum.IsDefined(scenario))
            return EmptyTestObservation(NvidiaSmartPreImportPreparationResult.Create(
                NvidiaSmartPreImportPreparationStatus.InvalidResolution,
                null, null, null, null, null, null, null, null,
                null, false, false, false, false, false, false,
                "The SMART pre-import test failpoint or scenario is undefined."), true);
        // Returning here, before any path is computed or created, means the finally-block cleanup
        // below never runs for a resolution that produced no authority.
        if (!TryCreateSmartPlanAuthority(resolution, out var authority, out var failedResult))
            return EmptyTestObservation(failedResult, true);

        // Normalizing the trust root keeps every later Path.Combine and GetDirectoryName result
        // absolute and consistent.
        var trustRoot = Path.GetFullPath(WindowsNvidiaProfileInspectorTrust.GetMachineTrustRoot());
        // The "N" format gives 32 hex digits with no hyphens. The plan and state roots share this
        // id, so each call gets a fresh pair of directories that cannot collide with another
        // run's.
        var runId = Guid.NewGuid().ToString("N");
        // Layout: <trust>\Gpu\Tests\NvidiaSmartTransactionNip\<runId> for the plan, and
        // <trust>\Gpu\Tests\NvidiaSmartPreImport\<runId>\authority for the state.
        string planTestRoot = Path.Combine(trustRoot, "Gpu", "Tests", "NvidiaSmartTransactionNip", runId);
        string stateTestParent = Path.Combine(trustRoot, "Gpu", "Tests", "NvidiaSmartPreImport", runId);
        string stateTestRoot = Path.Combine(stateTestParent, "authority");
        // These test paths are only computed. The state root is not created here, which lets
        // the CurrentPreexisting scenario and the collision check observe its absence or presence.
        NvidiaSmartStatePaths paths = CreateSmartStatePaths(stateTestRoot, isProduction: false);
        // The transaction id uses its own GUID, independent of runId, and has the form "smart-"
        // plus 32 hex digits.
        string transactionId = $"smart-{Guid.NewGuid():N}";
        // Each purpose root is the parent shared by all runs of one kind:
        // ...\NvidiaSmartTransactionNip and ...\NvidiaSmartPreImport.
        string planPurposeRoot = Path.GetDirectoryName(planTestRoot)!;
        string statePurposeRoot = Path.GetDirectoryName(stateTestParent)!;
        // These flags are set only through the callbacks below, when this call created the purpose
        // root. Only then may the finally block delete it.
        bool planPurposeCreated = false;
        bool statePurposeCreated = false;
        NvidiaSmartFileSystemIdentity? planPurposeIdentity = null;
        NvidiaSmartFileSystemIdentity? statePurposeIdentity = null;
        // The fixture receipt records every directory and file the seam creates or expects, so
        // TryCleanup can later remove exactly those.
        NvidiaSmartTestFixtureReceipt testFixture = new(planTestRoot, stateTestParent);
        bool planVerified = false;
        bool liveExportParsed = false;
        // Both preservation flags start true, so scenarios without an adversarial step report
        // preserved. Only the adversarial branch can lower them.
        bool adversarialPreserved = true;
        bool targetPreserved = true;
        bool cleanupVerified = false;
        // execution stays null until production preparation returns, so the finally block's
        // receipt-bound cleanup runs only if that phase actually ran.
        NvidiaSmartPreparationExecution? execution = null;
        NvidiaSmartPreImportTestObservation? observation = null;
        try
        {
            // The returned identity is kept and passed back to the delete call in the finally
            // block together with the created flag.
            planPurposeIdentity = EnsureProtectedTestPurposeRoot(
                planPurposeRoot,
                () => planPurposeCreated = true);
            statePurposeIdentity = EnsureProtectedTestPurposeRoot(
                statePurposeRoot,
                () => statePurposeCreated = true);
            try
            {
                // Creation order matters: the plan root comes before its npi child. The state
                // parent is created, but its authority child is left for EnsureAuthorityRoot.
                CreateTestOwnedProtectedDirectory(planTestRoot, testFixture);
                CreateTestOwnedProtectedDirectory(Path.Combine(planTestRoot, "npi"), testFixture);
                CreateTestOwnedProtectedDirectory(stateTestParent, testFixture);
            }
            catch (Exception isolationWork) when (IsSmartExpectedFailure(isolationWork))
            {
                // Only failures accepted by IsSmartExpectedFailure become WorkspaceCreationFailed.
                // The stop exception carries this result to the outer catch, which turns it into
                // an observation.
                throw new NvidiaSmartTestSeamStopException(Failure(
                    NvidiaSmartPreImportPreparationStatus.WorkspaceCreationFailed,
                    authority,
                    transactionId,
                    "The isolated test roots could not be created with create-only ownership."));
            }

            // The plan builder is the sole generator of shared-plan bytes. The seam only
            // receives hostile future filesystem states AFTER builder output is verified; it
            // never changes the resolution, trust rules, or shared plan.
            NvidiaSmartTransactionNipPreparationResult planReceipt = NvidiaSmartProfileTransactionNipPreparer.PrepareForTests(
                resolution, planTestRoot, NvidiaSmartTransactionNipPreparationFailpoint.None);
            // The expected plan lives at <planTestRoot>\plan\molds-smart-shared-base.nip, and the
            // receipt must agree with both the authority and this exact path.
            string expectedPlanPath = Path.Combine(planTestRoot, "plan", "molds-smart-shared-base.nip");
            planVerified = VerifySmartPlanReceipt(planReceipt, authority, expectedPlanPath);
            if (!planVerified)
                throw new NvidiaSmartTestSeamStopException(Failure(
                    NvidiaSmartPreImportPreparationStatus.PlanPreparationFailed,
                    authority,
                    transactionId,
                    "The test Stage 10 plan receipt failed closed."));
            // The plan directory and the plan file are registered with the bytes the authority
            // serializes, so fixture cleanup can account for them.
            testFixture.CaptureDirectoryIfPresent(Path.GetDirectoryName(expectedPlanPath));
            testFixture.CaptureExactFile(expectedPlanPath, authority.Serialized.GetBytes(), null);
            // The tamper scenario overwrites the plan only after it was verified, so later stages
            // run against a file that no longer matches the verified bytes. The replacement goes
            // through the fixture so cleanup still knows it.
            if (scenario == NvidiaSmartPreImportTestScenario.Stage10PlanTamper)
                ReplaceTestOwnedProtectedText(expectedPlanPath, SmartStrictUtf8.GetBytes("tampered-stage10-plan"), testFixture);
            // Stopping here still reports PlanVerified true, because the outer catch copies
            // planVerified into the observation.
            if (failpoint == NvidiaSmartPreImportPreparationFailpoint.AfterPlanVerified)
                throw new NvidiaSmartTestSeamStopException(Failure(
                    NvidiaSmartPreImportPreparationStatus.TestFailpointInjected,
                    authority,
                    transactionId,
                    "The AfterPlanVerified test failpoint was injected."));

            // The test baseline is exported under this fully owned root and then SEALED before
            // creating the MOLDS authority. It is not a protected state export written into the
            // authority, and the absolute live profile selector is never used.
            string liveExportPath = Path.Combine(planTestRoot, "npi", "CustomProfiles_Test.nip");
            // The synthetic snapshot is written to disk and then parsed back in LiveExport mode
            // into settings keyed by setting id. liveExportParsed becomes true only after that
            // parse succeeds.
            WriteSyntheticLiveExport(liveExportPath, syntheticCurrent, testFixture);
            Dictionary<uint, ProfileSettingSnapshot> current = ReadBaseProfileSettings(liveExportPath, NvidiaNipProfileValidationMode.LiveExport);
            liveExportParsed = true;
            // current was parsed from the old export. Replacing the file afterwards leaves the
            // dictionary handed to preparation out of step with the export on disk.
            if (scenario == NvidiaSmartPreImportTestScenario.LiveExportChangedAfterDecision)
            {
                // Production adjudicates immediately without a sleep/delay. Change exactly one
                // exported setting after parsing and before adjudication; no hash or signature
                // logic may decide whether a changed CurrentProfile is valid.
                Dictionary<uint, NvidiaProfileSettingState> mutated = new NvidiaProfileStateSnapshot(
                        syntheticCurrent.Settings.ToDictionary(pair => pair.Key, pair => pair.Value))
                    .Settings.ToDictionary(pair => pair.Key, pair => pair.Value);
                // Taking the smallest setting id makes the choice deterministic. First throws
                // InvalidOperationException if the snapshot has no settings.
                var settingToMutate = mutated.OrderBy(pair => pair.Key).First();
                // The toggle always changes the value: "99" becomes "98" and anything else, such
                // as "1", becomes "99".
                mutated[settingToMutate.Key] = settingToMutate.Value with
                {
                    Value = settingToMutate.Value.Value.Equals("99", StringComparison.Ordinal) ? "98" : "99"
                };
                ReplaceSyntheticLiveExport(liveExportPath, new NvidiaProfileStateSnapshot(mutated), testFixture);
            }
            // Anything other than Ready means the authority root was untrusted and
            // quarantined. A fresh GUID path should always be created, so any other outcome stops
            // the seam.
            if (WindowsNvidiaProfileProtectedStorage.EnsureAuthorityRoot(stateTestRoot) != NvidiaProfileStorageBootstrapDisposition.Ready)
                throw new NvidiaSmartTestSeamStopException(Failure(
                    NvidiaSmartPreImportPreparationStatus.StateAuthorityUnavailable,
                    authority,
                    transactionId,
                    "The isolated test authority required quarantine."));
            // The authority directory and a marker file with SmartTestAuthorityMarkerContents are
            // registered, so fixture cleanup can match them exactly.
            testFixture.CaptureDirectoryIfPresent(stateTestRoot);
            testFixture.CaptureExactFile(
                Path.Combine(stateTestRoot, SmartTestAuthorityMarkerFileName),
                SmartStrictUtf8.GetBytes(SmartTestAuthorityMarkerContents),
                null);
            // Creating StateRoot ahead of time makes the fresh-state branch in
            // PrepareSmartTransactionFromVerifiedEvidence find it present and return
            // StateArtifactCollision.
            if (scenario == NvidiaSmartPreImportTestScenario.CurrentPreexisting)
                CreateTestOwnedProtectedDirectory(paths.StateRoot, testFixture);

            // state is passed as null, so preparation always takes the fresh path with no existing
            // ownership and goes through the collision check.
            execution = PrepareSmartTransactionFromVerifiedEvidence(
                authority,
                transactionId,
                planReceipt,
                expectedPlanPath,
                liveExportPath,
                current,
                null,
                paths,
                failpoint,
                testFixture,
                scenario);
            // This observation is built while cleanupVerified is still false. The return statement
            // later overwrites the cleanup and preservation fields.
            observation = ObserveTestExecution(execution, paths, planVerified, liveExportParsed, cleanupVerified);

            // The adversarial scenarios attack persisted test state directly. There is still no DRS API,
            // shared-plan writer, target/backup replacement, apply/exit, production claim, or
            // IPC state. An unexpected production promotion is contained by scenario cleanup.
            if (execution.Result.Status == NvidiaSmartPreImportPreparationStatus.PreparedFresh &&
                IsPostPersistenceAdversarialScenario(scenario))
            {
                // The attack runs only after a PreparedFresh result. The bounded state evidence
                // and the target file hash are captured before validation and cleanup so both can
                // be compared afterwards.
                string adversarialPath = ApplyPostPersistenceAdversarialScenario(scenario, paths, stateTestParent, testFixture);
                string stateBefore = CaptureBoundedTestEvidence(paths.StateRoot, adversarialPath);
                string fileBefore = ReadOptionalTestFileHash(adversarialPath);

                bool validationRejected = false;
                try
                {
                    // Exceptions outside IsSmartExpectedFailure are not counted as rejection and
                    // escape to the outer handlers.
                    ValidateSmartStateArtifacts(LoadRawStateForAdversarialValidation(paths), paths);
                }
                catch (Exception validationFailure) when (IsSmartExpectedFailure(validationFailure))
                {
                    validationRejected = true;
                }

                // ApplyingLifecycle, RecoveryRequiredLifecycle and
                // SameNameIdenticalBytesReplacement are expected to pass validation. Every other
                // post-persistence scenario is expected to be rejected.
                bool validationRejectionMatchesExpectation =
                    scenario is NvidiaSmartPreImportTestScenario.ApplyingLifecycle or
                        NvidiaSmartPreImportTestScenario.RecoveryRequiredLifecycle or
                        NvidiaSmartPreImportTestScenario.SameNameIdenticalBytesReplacement
                        ? !validationRejected
                        : validationRejected;
                // A wrong decision throws InvalidDataException. The outer catch maps it to
                // FinalVerificationFailed only if IsSmartExpectedFailure accepts it.
                if (!validationRejectionMatchesExpectation)
                    throw new InvalidDataException(
                        $"The adversarial SMART state scenario {scenario} produced the wrong validation decision.");

                // The evidence counts as preserved only when cleanup returned false and the
                // captured state evidence is identical before and after.
                bool cleanupProducedConcreteResult = CleanupReceiptBoundPreparation(execution.Receipt, paths);
                string stateAfter = CaptureBoundedTestEvidence(paths.StateRoot, adversarialPath);
                string fileAfter = ReadOptionalTestFileHash(adversarialPath);

                adversarialPreserved = !cleanupProducedConcreteResult && stateBefore.Equals(stateAfter, StringComparison.Ordinal);
                // A missing file and an unchanged file both give equal strings, because the hashes
                // are compared ordinally as read.
                targetPreserved = string.Equals(fileBefore, fileAfter, StringComparison.Ordinal);
                // Cleanup may prove a fixture is unsafe and preserve residue without a terminal
                // transition when recovery is required. That verdict is concrete, but it is not
                // expressible as a newly applied terminal transaction state, so the wrapper fails
                // closed without persisting the unsafe transaction.
                execution = new NvidiaSmartPreparationExecution(
                    execution.Result.WithTerminalStatus(
                        NvidiaSmartPreImportPreparationStatus.CleanupFailedProtectedResidue,
                        false,
                        "The adversarial test fixture was preserved because production cleanup could not prove ownership."),
                    execution.Receipt);
                observation = EmptyTestObservation(execution.Result, false) with
                {
                    PlanVerified = planVerified,
                    LiveExportParsed = liveExportParsed,
                    AdversarialEvidencePreserved = adversarialPreserved,
                    ReparseTargetPreserved = targetPreserved
                };
            }
        }
        catch (NvidiaSmartTestSeamStopException stopped)
        {
            // A stop exception keeps the specific status it carried rather than being folded into
            // a generic failure.
            observation = EmptyTestObservation(stopped.Result, false) with
            {
                PlanVerified = planVerified,
                LiveExportParsed = liveExportParsed
            };
        }
        catch (Exception failure) when (IsSmartExpectedFailure(failure))
        {
            // authority is non-null here, because reaching the try block required
            // TryCreateSmartPlanAuthority to succeed.
            observation = EmptyTestObservation(Failure(
                NvidiaSmartPreImportPreparationStatus.FinalVerificationFailed,
                authority,
                transactionId,
                "The isolated SMART pre-import test seam failed closed."), false) with
            {
                PlanVerified = planVerified,
                LiveExportParsed = liveExportParsed,
                AdversarialEvidencePreserved = adversarialPreserved,
                ReparseTargetPreserved = targetPreserved
            };
        }
        finally
        {
            // Only when production cleanup proves success is the fixture told which artifacts, and
            // which state root with which identity, that cleanup already removed.
            if (execution is not null && CleanupReceiptBoundPreparation(execution.Receipt, paths))
                testFixture.TryAcknowledgeVerifiedProductionCleanup(
                    execution.Receipt.Artifacts,
                    execution.Receipt.StateRootCreated ? paths.StateRoot : null,
                    execution.Receipt.StateRootIdentity);
            // The fixture cleanup verdict gates purpose-root deletion. If it fails, the shared
            // purpose roots stay in place even when this call created them.
            cleanupVerified = testFixture.TryCleanup();
            // Remove only the purpose roots this method created, and only after the fixture
            // cleanup was verified. No root-level cleanup.
            if (cleanupVerified && planPurposeCreated)
                DeleteEmptyProtectedTestPurposeRoot(planPurposeRoot, true, planPurposeIdentity);
            if (cleanupVerified && statePurposeCreated)
                DeleteEmptyProtectedTestPurposeRoot(statePurposeRoot, true, statePurposeIdentity);
        }

        // A run counts as cleaned only when fixture cleanup succeeded and both per-run roots are
        // verifiably absent.
        bool testRootsCleaned = cleanupVerified &&
            GetSmartPathPresence(planTestRoot) == SmartPathPresence.Absent &&
            GetSmartPathPresence(stateTestParent) == SmartPathPresence.Absent;
        // Fallback, so that a missing observation still reports FinalVerificationFailed instead of
        // returning null.
        NvidiaSmartPreImportTestObservation unwrapped = observation ?? EmptyTestObservation(Failure(
            NvidiaSmartPreImportPreparationStatus.FinalVerificationFailed,
            authority,
            transactionId,
            "The test seam produced no observation."), testRootsCleaned);
        // These fields are overwritten last because only the finally block knows their final
        // values.
        return unwrapped with
        {
            AdversarialEvidencePreserved = adversarialPreserved,
            ReparseTargetPreserved = targetPreserved,
            TestRootsCleaned = testRootsCleaned
        };
    }

    // Exact-internal operation-authority probe. It uses
    // the same acquisition and disposal code as the broker, but needs no DRS, filesystem,
    // request code, or Named Pipe seam. Active uses are returned RAII borrows with no retained
    // lease reference, and no cancellation token is attached (no timeout drain is modeled).
    internal static NvidiaSmartOperationAuthorityTestObservation ExerciseSmartOperationAuthorityForTests()
    {
        // These locals are written by the probe thread and read only after Join returns.
        int foreignThreadId;
        IDisposable? foreignThreadActiveUse;
        bool foreignUseRejected;
        bool foreignDisposeRejected;
        Exception? foreignProbeFailure;

        using NvidiaSmartPreImportOperationAuthority authority =
            NvidiaSmartPreImportOperationAuthority.Acquire(CancellationToken.None);
        // The owner thread takes an active use first, so the later disposal attempts happen while
        // a use is outstanding.
        NvidiaSmartPreImportOperationAuthority.NvidiaSmartPreImportActiveUse ownerThreadActive =
            authority.TryAcquireActiveUse() ??
            throw new InvalidOperationException(
                "The owner thread could not acquire the SMART operation-use guard.");
        int ownerThreadId = Environment.CurrentManagedThreadId;
        // Seeding with the owner's id makes the distinct-thread check below fail if the lambda
        // never records its own id.
        foreignThreadId = ownerThreadId;
        foreignThreadActiveUse = null;
        foreignUseRejected = false;
        foreignDisposeRejected = false;
        foreignProbeFailure = null;
        Thread foreignThread = new(() =>
        {
            // These observations intentionally execute on a physically distinct runtime
            // thread. They exercise owner-thread rejection only; this seam does not attempt
            // to impersonate the broker or to manufacture its client-exit/service triggers.
            try
            {
                foreignThreadId = Environment.CurrentManagedThreadId;
                // A null return from the non-owner thread counts as the rejection being observed.
                foreignThreadActiveUse = authority.TryAcquireActiveUse();
                foreignUseRejected = foreignThreadActiveUse is null;

                // A production disposal on a non-owner thread must fail before flushing,
                // faulting, signaling drain, or revoking the live generation.
                try
                {
                    // Only InvalidOperationException counts as a rejected disposal. Any other
                    // exception lands in foreignProbeFailure and fails the whole probe.
                    authority.Dispose();
                }
                catch (InvalidOperationException)
                {
                    foreignDisposeRejected = true;
                }
            }
            catch (Exception failure)
            {
                foreignProbeFailure = failure;
            }
        })
        {
            // A background thread cannot keep the process alive if the probe hangs past the
            // timeout below.
            IsBackground = true,
            Name = "MOLDS NVIDIA SMART authority foreign-thread probe"
        };
        foreignThread.Start();
        // The wait is bounded at 5 seconds. A timeout throws while the authority and owner use are
        // still held, and the using declaration disposes the authority on the way out.
        if (!foreignThread.Join(TimeSpan.FromSeconds(5)))
            throw new TimeoutException("The SMART operation-authority foreign-thread probe did not finish in time.");
        if (foreignProbeFailure is not null)
            throw new InvalidOperationException(
                "The SMART operation-authority foreign-thread probe failed.",
                foreignProbeFailure);
        if (foreignThreadId == ownerThreadId)
            throw new InvalidOperationException("The SMART operation-authority probe did not execute on a distinct thread.");

        // No timeout drain is launched. A worker that outlives this bounded return remains
        // live until disposal, so production disposal still requires drain/quiescence.
        foreignThreadActiveUse?.Dispose();
        // The owner disposes while its own active use is held. Refusal is recorded as data, not
        // asserted.
        bool ownerThreadDisposeRejected = false;
        try
        {
            authority.Dispose();
        }
        catch (InvalidOperationException)
        {
            ownerThreadDisposeRejected = true;
        }
        // Read after the refused disposals, this shows whether the authority is still bound to the
        // global lease.
        bool generationWasLive = authority.IsBoundToGlobalOperationLease;

        // The active use is released before the real disposal. The using declaration disposes the
        // authority again when the method returns.
        ownerThreadActive.Dispose();
        authority.Dispose();
        // A fresh acquisition after release shows whether a new authority can bind to the lease.
        // The observation is built before the replacement is disposed.
        using (NvidiaSmartPreImportOperationAuthority replacement =
            NvidiaSmartPreImportOperationAuthority.Acquire(CancellationToken.None))
        {
            bool replacementWasLive = replacement.IsBoundToGlobalOperationLease;
            return new NvidiaSmartOperationAuthorityTestObservation(
                foreignUseRejected,
                foreignDisposeRejected,
                ownerThreadDisposeRejected,
                generationWasLive,
                replacementWasLive);
        }
    }

    // Exact-internal adjudication seam with no state armoring, DRS, filesystem, process work,
    // or shared `.nip` generation. Lifecycle/current/ownership are explicit synthetic inputs.
    internal static NvidiaSmartPreImportPreparationResult AdjudicateSmartPreImportForTests(
        NvidiaProfilePlanResolution resolution,
        NvidiaProfileStateSnapshot current,
        NvidiaProfileTransactionLifecycle? lifecycle,
        NvidiaProfileOwnershipState? existingOwnership)
    {
        ArgumentNullException.ThrowIfNull(current);
        if (!TryCreateSmartPlanAuthority(resolution, out var authority, out var failedResult))
            return failedResult;

        // The decision is computed first, but the external-match check below overrides it whenever
        // no ownership is supplied.
        var decision = NvidiaProfileOwnershipAdjudicator.DecideApply(
            lifecycle,
            current,
            existingOwnership,
            authority.ProfileId,
            authority.Desired);
        // Example: if current already holds every desired setting and existingOwnership is null,
        // the result is MatchedExternallyNoOwnership with no transaction id.
        if (existingOwnership is null &&
            ContainsExpected(ToProfileSettingSnapshots(current), ToProfileSettingSnapshots(authority.Desired)))
        {
            return Failure(
                NvidiaSmartPreImportPreparationStatus.MatchedExternallyNoOwnership,
                authority,
                null,
                "The desired SMART delta already exists externally; MOLDS claimed no ownership.");
        }

        // There is no transaction in this seam, so the mapped decision also carries a null
        // transaction id.
        return MapApplyDecision(authority, null, decision);
    }

    // This private phase is deliberately reachable only from the internal state-dependent
    // seam in the next group. No source arguments or current bytes are inferred here.
    private static NvidiaSmartPreparationExecution PrepareSmartTransactionFromVerifiedEvidence(
        NvidiaSmartPlanAuthority authority,
        string transactionId,
        NvidiaSmartTransactionNipPreparationResult planReceipt,
        string expectedPlanPath,
        string liveExportPath,
        IReadOnlyDictionary<uint, ProfileSettingSnapshot> current,
        ProfileStateDocument? state,
        NvidiaSmartStatePaths paths,
        NvidiaSmartPreImportPreparationFailpoint failpoint,
        NvidiaSmartTestFixtureReceipt testFixture,
        NvidiaSmartPreImportTestScenario testScenario)
    {
        // The creation receipt travels with every returned execution, so callers can clean up only
        // what this phase recorded creating.
        NvidiaSmartCreationReceipt creationReceipt = new();
        // The re-check sits outside the try block, so a failure here returns with an empty receipt
        // before any state work.
        if (!VerifySmartPlanReceipt(planReceipt, authority, expectedPlanPath))
            return new NvidiaSmartPreparationExecution(Failure(
                NvidiaSmartPreImportPreparationStatus.PlanPreparationFailed,
                authority,
                transactionId,
                "The Stage 10 receipt changed before state preparation."), creationReceipt);

        try
        {
            // The authority root is checked read-only, and the callee's failure text is passed
            // through unchanged.
            if (!WindowsNvidiaProfileProtectedStorage.VerifyAuthorityRootReadOnly(
                paths.AuthorityRoot, out string authorityFailure))
                return new NvidiaSmartPreparationExecution(Failure(
                    NvidiaSmartPreImportPreparationStatus.StateAuthorityUnavailable,
                    authority,
                    transactionId,
                    authorityFailure), creationReceipt);

            NvidiaProfileOwnershipState? existingOwnership = null;
            NvidiaProfileStateSnapshot currentCore;
            NvidiaProfileApplyDecision earlyDecision;
            // With existing state, the artifacts are validated at these paths, the lifecycle must
            // be Active, and the original and applied snapshots become the ownership evidence.
            if (state is not null)
            {
                ValidateStateArtifactsAtPaths(state, paths);
                // Any non-Active lifecycle yields RecoveryRequired under the existing
                // transaction's id, not the new one.
                if (state.Lifecycle != NvidiaProfileTransactionLifecycle.Active)
                    return new NvidiaSmartPreparationExecution(Failure(
                        NvidiaSmartPreImportPreparationStatus.RecoveryRequired,
                        authority,
                        state.TransactionId,
                        "Existing NVIDIA profile ownership is not safely Active."), creationReceipt);
                NvidiaProfileStateSnapshot originalSnapshot = ReadSnapshot(paths.OriginalPath);
                NvidiaProfileStateSnapshot appliedSnapshot = ReadSnapshot(paths.AppliedPath);
                existingOwnership = new NvidiaProfileOwnershipState(
                    state.ProfileId,
                    originalSnapshot,
                    appliedSnapshot);
            }
            else if (GetSmartPathPresence(paths.StateRoot) != SmartPathPresence.Absent ||
                     paths.AllArtifactPaths.Any(path => GetSmartPathPresence(path) != SmartPathPresence.Absent))
            {
                return new NvidiaSmartPreparationExecution(Failure(
                    NvidiaSmartPreImportPreparationStatus.StateArtifactCollision,
                    authority,
                    transactionId,
                    "The SMART authority contains a pre-existing or ambiguous current artifact."), creationReceipt);
            }

            // The parsed settings are converted to the core snapshot type the adjudicator
            // consumes.
            currentCore = ToCoreSnapshot(current);
            earlyDecision = NvidiaProfileOwnershipAdjudicator.DecideApply(
                state?.Lifecycle,
                currentCore,
                existingOwnership,
                authority.ProfileId,
                authority.Desired);
            // The external-match check applies only without state, and it wins over the
            // adjudicator's decision.
            if (state is null && ContainsExpected(current, ToProfileSettingSnapshots(authority.Desired)))
                return new NvidiaSmartPreparationExecution(Failure(
                    NvidiaSmartPreImportPreparationStatus.MatchedExternallyNoOwnership,
                    authority,
                    transactionId,
                    "The desired SMART delta already exists externally; MOLDS claimed no ownership."), creationReceipt);
            // Any decision other than ApplyFresh is mapped to a result. The existing transaction
            // id is preferred when state exists.
            if (earlyDecision.Kind != NvidiaProfileApplyDecisionKind.ApplyFresh)
                return new NvidiaSmartPreparationExecution(MapApplyDecision(authority, state?.TransactionId ?? transactionId, earlyDecision), creationReceipt);

            // Only an ApplyFresh decision reaches persistence, which receives the receipt,
            // failpoint, fixture and scenario.
            return PersistFreshSmartPreparingState(
                authority,
                transactionId,
                liveExportPath,
                current,
                paths,
                creationReceipt,
                failpoint,
                testFixture,
                testScenario);
        }
        catch (Exception failure) when (IsSmartExpectedFailure(failure))
        {
            // Cleanup is bound to the receipt. If it cannot prove ownership of every residue, the
            // status becomes CleanupFailedProtectedResidue instead of StatePersistenceFailed.
            bool cleanupProved = CleanupReceiptBoundPreparation(creationReceipt, paths);
            NvidiaSmartPreImportPreparationResult result = Failure(
                cleanupProved
                    ? NvidiaSmartPreImportPreparationStatus.StatePersistenceFailed
                    : NvidiaSmartPreImportPreparationStatus.CleanupFailedProtectedResidue,
                authority,
                transactionId,
                cleanupProved
                    ? "The protected SMART state authority failed closed."
                    : "Cleanup could not prove that every protected residue belonged to this preparation.");
            return new NvidiaSmartPreparationExecution(result, creationReceipt);
        }
    }
}
