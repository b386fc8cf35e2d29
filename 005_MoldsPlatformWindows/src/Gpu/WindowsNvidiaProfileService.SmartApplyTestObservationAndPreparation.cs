using System.Buffers.Binary;
using System.Security;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    /// <summary>
    /// Gathers disk evidence after a simulated apply whose ownership stays current.
    /// npiImportExecuted and testRootsCleaned are always false here. The hashes passed in were
    /// captured before the run, so each "preserved" flag is true only when the file's ordinal
    /// SHA-256 string is unchanged.
    /// </summary>
    private static NvidiaSmartApplyTestObservation BuildSmartApplyTestObservation(
        NvidiaSmartPreImportPreparationResult preparation,
        ProfileStateDocument state,
        NvidiaSmartApplyTestScenario scenario,
        NvidiaSmartApplyTransactionStatus status,
        bool simulatedImport,
        bool applyingPersisted,
        bool immediateComparisonPassed,
        bool appliedCreated,
        bool activeWrittenLast,
        bool rollbackAttempted,
        bool rollbackVerified,
        bool postStateVerified,
        bool recoveryRequired,
        bool restoreAuthorityAvailable,
        NvidiaSmartStatePaths paths,
        string originalHash,
        string desiredHash,
        string expectedHash,
        DateTimeOffset initialCreatedUtc,
        NvidiaProfileRecoveryDecision? recoveryDecision,
        NvidiaSmartApplyTransactionResult? resultOverride = null)
    {
        // When resultOverride is supplied it replaces the built result entirely, and the message
        // and failure status below go unused. The simulated import flag is also passed to the four
        // trailing arguments.
        var result = resultOverride ?? CreateApplyResult(
            status,
            preparation,
            state,
            simulatedImport,
            postStateVerified,
            rollbackAttempted,
            rollbackVerified,
            recoveryRequired,
            restoreAuthorityAvailable,
            "The enum-driven SMART test seam completed without executing NPI or DRS.",
            GetSmartApplyTestFailureStatus(scenario),
            simulatedImport,
            simulatedImport,
            simulatedImport,
            simulatedImport);
        // Both comparisons that read the applied snapshot run only when that file exists. When it
        // is absent, appliedEqualsExpected and appliedHashVerified stay false.
        var appliedPresent = GetSmartPathPresence(paths.AppliedPath) == SmartPathPresence.Present;
        var activeCompleteUsingOwnSet = false;
        var activeMatchesApplied = false;
        if (appliedPresent)
        {
            // Compares the parsed snapshots, not the file bytes. The applied file can match
            // expected in content even when its hash differs from the one recorded in state.
            activeCompleteUsingOwnSet = NvidiaProfileOwnershipAdjudicator.ExactStateEquals(
                ReadSnapshot(paths.AppliedPath),
                ReadSnapshot(paths.ExpectedPath));
            // A blank AppliedProfileSha256 in state counts as unverified rather than being
            // compared, so a missing recorded hash can never match.
            activeMatchesApplied = !string.IsNullOrWhiteSpace(state.AppliedProfileSha256) &&
                                   ComputeSha256(paths.AppliedPath).Equals(state.AppliedProfileSha256, StringComparison.Ordinal);
        }

        // updatedUtcAdvanced requires UpdatedUtc to be strictly later than the initial creation
        // time. An UpdatedUtc equal to it yields false.
        return new NvidiaSmartApplyTestObservation(
            result,
            scenario,
            simulatedImportOutcome: simulatedImport,
            npiImportExecuted: false,
            applyingPersistedBeforeSimulatedImport: applyingPersisted,
            immediateComparisonPassed: immediateComparisonPassed,
            appliedSnapshotCreated: appliedCreated,
            activeWrittenLast: activeWrittenLast,
            exactCurrentSetVerified: HasExactSmartCurrentSet(paths, includeApplied: appliedPresent),
            originalPreserved: ComputeSha256(paths.OriginalPath).Equals(originalHash, StringComparison.Ordinal),
            desiredPreserved: ComputeSha256(paths.DesiredPath).Equals(desiredHash, StringComparison.Ordinal),
            expectedPreserved: ComputeSha256(paths.ExpectedPath).Equals(expectedHash, StringComparison.Ordinal),
            currentOwnershipPresent: GetSmartPathPresence(paths.StateRoot) == SmartPathPresence.Present,
            createdUtcPreserved: state.CreatedUtc == initialCreatedUtc,
            updatedUtcAdvanced: state.UpdatedUtc > initialCreatedUtc,
            appliedEqualsExpected: activeCompleteUsingOwnSet,
            appliedHashVerified: activeMatchesApplied,
            testRootsCleaned: false,
            recoveryDecision: recoveryDecision);
    }

    /// <summary>
    /// Variant for a simulated outcome that archives current ownership. The fixture's cleanup
    /// removes the state root, so every hash and snapshot comparison must happen before TryCleanup,
    /// while the files still exist.
    /// </summary>
    private static NvidiaSmartApplyTestObservation BuildArchivedSmartApplyTestObservation(
        NvidiaSmartPreImportPreparationResult preparation,
        ProfileStateDocument state,
        NvidiaSmartApplyTestScenario scenario,
        NvidiaSmartApplyTransactionStatus status,
        bool simulatedImport,
        bool applyingPersisted,
        bool immediateComparisonPassed,
        bool appliedCreated,
        bool rollbackAttempted,
        bool rollbackVerified,
        bool postStateVerified,
        NvidiaSmartStatePaths paths,
        string originalHash,
        string desiredHash,
        string expectedHash,
        DateTimeOffset initialCreatedUtc,
        NvidiaProfileRecoveryDecision? recoveryDecision,
        NvidiaSmartTestFixtureReceipt fixture,
        NvidiaSmartApplyTransactionResult? resultOverride = null)
    {
        // These values are computed up front and not inline in the constructor call below, because
        // the files they read are gone once cleanup has run.
        var appliedPresent = GetSmartPathPresence(paths.AppliedPath) == SmartPathPresence.Present;
        var activeIntentCurrent = HasExactSmartCurrentSet(paths, includeApplied: appliedPresent);
        var originalHashMatches = ComputeSha256(paths.OriginalPath).Equals(originalHash, StringComparison.Ordinal);
        var desiredHashMatches = ComputeSha256(paths.DesiredPath).Equals(desiredHash, StringComparison.Ordinal);
        var expectedHashMatches = ComputeSha256(paths.ExpectedPath).Equals(expectedHash, StringComparison.Ordinal);
        // The && short-circuit skips reading the applied snapshot when the file is absent, which
        // has the same effect as the if block in the non-archived builder.
        var activeCompleteUsingOwnSet = appliedPresent &&
                                         NvidiaProfileOwnershipAdjudicator.ExactStateEquals(
                                             ReadSnapshot(paths.AppliedPath),
                                             ReadSnapshot(paths.ExpectedPath));
        var activeMatchesApplied =
            appliedPresent &&
            !string.IsNullOrWhiteSpace(state.AppliedProfileSha256) &&
            ComputeSha256(paths.AppliedPath).Equals(state.AppliedProfileSha256, StringComparison.Ordinal);
        // Throws when cleanup reports failure, and also when the state root is in any presence
        // state other than Absent. A result that cannot be confirmed as cleared never becomes an
        // observation.
        if (!fixture.TryCleanup() || GetSmartPathPresence(paths.StateRoot) != SmartPathPresence.Absent)
        {
            throw new InvalidDataException("The synthetic archived SMART outcome did not clear current ownership exactly.");
        }

        // WithArchivedOwnership is applied to resultOverride as well, so an override is always
        // marked archived. recoveryRequired and restoreAuthorityAvailable are fixed to false for
        // this outcome.
        var result = (resultOverride ?? CreateApplyResult(
            status,
            preparation,
            state,
            simulatedImport,
            postStateVerified,
            rollbackAttempted,
            rollbackVerified,
            recoveryRequired: false,
            restoreAuthorityAvailable: false,
            "The enum-driven SMART test seam archived exact current ownership without executing NPI or DRS.",
            GetSmartApplyTestFailureStatus(scenario),
            simulatedImport,
            simulatedImport,
            simulatedImport,
            simulatedImport)).WithArchivedOwnership();
        // activeWrittenLast and currentOwnershipPresent are hard-coded false, matching the
        // confirmed absence of the state root above.
        return new NvidiaSmartApplyTestObservation(
            result,
            scenario,
            simulatedImportOutcome: simulatedImport,
            npiImportExecuted: false,
            applyingPersistedBeforeSimulatedImport: applyingPersisted,
            immediateComparisonPassed: immediateComparisonPassed,
            appliedSnapshotCreated: appliedCreated,
            activeWrittenLast: false,
            exactCurrentSetVerified: activeIntentCurrent,
            originalPreserved: originalHashMatches,
            desiredPreserved: desiredHashMatches,
            expectedPreserved: expectedHashMatches,
            currentOwnershipPresent: false,
            createdUtcPreserved: state.CreatedUtc == initialCreatedUtc,
            updatedUtcAdvanced: state.UpdatedUtc > initialCreatedUtc,
            appliedEqualsExpected: activeCompleteUsingOwnSet,
            appliedHashVerified: activeMatchesApplied,
            testRootsCleaned: false,
            recoveryDecision: recoveryDecision);
    }

    /// <summary>
    /// Maps failure scenarios to the transaction status a real failure would report. Seven
    /// scenarios map to ImportFailed, one to each persistence failure, and seven to
    /// PostImportVerificationFailed. Any other scenario, including success cases, gives null.
    /// </summary>
    private static NvidiaSmartApplyTransactionStatus? GetSmartApplyTestFailureStatus(NvidiaSmartApplyTestScenario scenario) =>
        scenario switch
        {
            NvidiaSmartApplyTestScenario.ImportThrowsBeforeObservableResult or
            NvidiaSmartApplyTestScenario.ImportTimeout or
            NvidiaSmartApplyTestScenario.ImportProducesUnknownState or
            NvidiaSmartApplyTestScenario.ImportChangesDifferentTupleOnly or
            NvidiaSmartApplyTestScenario.ImportConflictsWithOwnedOrExternalValue or
            NvidiaSmartApplyTestScenario.ImportVerificationIsRetryableOrIndeterminate or
            NvidiaSmartApplyTestScenario.StatusOnlyOutcomeIsUnknown => NvidiaSmartApplyTransactionStatus.ImportFailed,
            NvidiaSmartApplyTestScenario.AppliedSnapshotPersistenceFailure => NvidiaSmartApplyTransactionStatus.AppliedSnapshotPersistenceFailed,
            NvidiaSmartApplyTestScenario.ActiveStatePersistenceFailure => NvidiaSmartApplyTransactionStatus.ActiveStatePersistenceFailed,
            NvidiaSmartApplyTestScenario.ImportReturnsOriginal or
            NvidiaSmartApplyTestScenario.ImportProducesPartialUnknownState or
            NvidiaSmartApplyTestScenario.ImportProducesUnrelatedChange or
            NvidiaSmartApplyTestScenario.PostImportExportFailure or
            NvidiaSmartApplyTestScenario.RollbackReturnsOriginal or
            NvidiaSmartApplyTestScenario.RollbackCannotBeVerified or
            NvidiaSmartApplyTestScenario.RecoveryRequiredPersistenceFailure => NvidiaSmartApplyTransactionStatus.PostImportVerificationFailed,
            _ => null
        };

    /// <summary>
    /// Builds synthetic process-lifetime results for five allowlisted scenarios. Every other
    /// scenario throws, so a caller cannot get a fabricated lifetime for an unlisted case.
    /// </summary>
    private static NvidiaProfileInspectorProcessLifetimeResult CreateSmartApplyLifetimeTestResult(NvidiaSmartApplyTestScenario scenario) =>
        scenario switch
        {
            NvidiaSmartApplyTestScenario.PreResumeVerifiedOriginal or
            NvidiaSmartApplyTestScenario.PreResumeVerifiedUnknown => new NvidiaProfileInspectorProcessLifetimeResult
            {
                Status = NvidiaProfileInspectorProcessLifetimeStatus.ResumeFailed,
                CommandKind = NvidiaProfileInspectorAutomatedCommandKind.MergeImportSilent,
                ProcessCreated = true,
                ProcessAssignedToJob = true,
                ProcessResumed = false,
                ProcessMayHaveExecuted = false,
                PreResumeCleanupVerified = true,
                ProcessTreeQuiescenceVerified = true,
                FollowUpNpiOperationSafe = true,
                RollbackPermitted = false,
                Detail = "Synthetic verified pre-resume failure."
            },
            NvidiaSmartApplyTestScenario.PreResumeCleanupUnverified => new NvidiaProfileInspectorProcessLifetimeResult
            {
                Status = NvidiaProfileInspectorProcessLifetimeStatus.QuiescenceUnverified,
                CommandKind = NvidiaProfileInspectorAutomatedCommandKind.MergeImportSilent,
                ProcessCreated = true,
                ProcessAssignedToJob = true,
                ProcessResumed = false,
                ProcessMayHaveExecuted = false,
                PreResumeCleanupVerified = false,
                ProcessTreeQuiescenceVerified = false,
                FollowUpNpiOperationSafe = false,
                RollbackPermitted = false,
                Detail = "Synthetic unverified pre-resume failure."
            },
            NvidiaSmartApplyTestScenario.ContradictoryProcessLifetime => new NvidiaProfileInspectorProcessLifetimeResult
            {
                Status = NvidiaProfileInspectorProcessLifetimeStatus.QuiescenceUnverified,
                CommandKind = NvidiaProfileInspectorAutomatedCommandKind.MergeImportSilent,
                ProcessCreated = true,
                ProcessAssignedToJob = true,
                ProcessResumed = false,
                ProcessMayHaveExecuted = true,
                PreResumeCleanupVerified = false,
                ProcessTreeQuiescenceVerified = false,
                FollowUpNpiOperationSafe = true,
                RollbackPermitted = true,
                Detail = "Synthetic contradictory process lifetime."
            },
            NvidiaSmartApplyTestScenario.ProcessQuiescenceUnverified => new NvidiaProfileInspectorProcessLifetimeResult
            {
                Status = NvidiaProfileInspectorProcessLifetimeStatus.QuiescenceUnverified,
                CommandKind = NvidiaProfileInspectorAutomatedCommandKind.MergeImportSilent,
                ProcessCreated = true,
                ProcessAssignedToJob = true,
                ProcessResumed = true,
                ProcessMayHaveExecuted = true,
                PreResumeCleanupVerified = false,
                ProcessTreeQuiescenceVerified = false,
                FollowUpNpiOperationSafe = false,
                RollbackPermitted = false,
                Detail = "Synthetic unverified resumed process lifetime."
            },
            _ => throw new InvalidOperationException("The SMART process-lifetime test scenario is not allowlisted.")
        };

    /// <summary>
    /// Observation for a run that produced no evidence. Every check is false and recoveryDecision
    /// is null, and only the cleanup flag passed in is carried through.
    /// </summary>
    private static NvidiaSmartApplyTestObservation EmptySmartApplyTestObservation(
        NvidiaSmartApplyTransactionResult result,
        NvidiaSmartApplyTestScenario scenario,
        bool testRootsCleaned) =>
            new(
                result,
                scenario,
                simulatedImportOutcome: false,
                npiImportExecuted: false,
                applyingPersistedBeforeSimulatedImport: false,
                immediateComparisonPassed: false,
                appliedSnapshotCreated: false,
                activeWrittenLast: false,
                exactCurrentSetVerified: false,
                originalPreserved: false,
                desiredPreserved: false,
                expectedPreserved: false,
                currentOwnershipPresent: false,
                createdUtcPreserved: false,
                updatedUtcAdvanced: false,
                appliedEqualsExpected: false,
                appliedHashVerified: false,
                testRootsCleaned: testRootsCleaned,
                recoveryDecision: null);

    /// <summary>
    /// Produces a snapshot that differs from expected in exactly one setting, to stand for an
    /// unknown post-import state.
    /// </summary>
    private static NvidiaProfileStateSnapshot CreateUnknownSmartTestState(
        NvidiaProfileStateSnapshot original,
        NvidiaProfileStateSnapshot expected)
    {
        // ToDictionary builds a new dictionary, and the with expressions below create new setting
        // records, so the expected snapshot is left unchanged.
        var actual = expected.Settings.ToDictionary(pair => pair.Key, pair => pair.Value);
        // Picks the lowest key among expected settings that also exist in original, which makes
        // the choice deterministic. When none exists, FirstOrDefault returns a default pair whose
        // Value is null.
        var differenceCandidate = actual.OrderBy(pair => pair.Key).FirstOrDefault(pair => original.Settings.ContainsKey(pair.Key));
        if (differenceCandidate.Value is not null)
        {
            // The new value always differs from the old one. For example, "5" becomes "99" and
            // "99" becomes "98".
            actual[differenceCandidate.Key] = differenceCandidate.Value with
            {
                Value = differenceCandidate.Value.Value.Equals("99", StringComparison.Ordinal) ? "98" : "99"
            };
        }
        else
        {
            // Falls back to the lowest-keyed expected setting. First throws
            // InvalidOperationException when expected has no settings, so expected must not be
            // empty.
            var added = actual.OrderBy(pair => pair.Key).First();
            actual[added.Key] = added.Value with { Value = added.Value.Value.Equals("99", StringComparison.Ordinal) ? "98" : "99" };
        }

        return new NvidiaProfileStateSnapshot(actual);
    }

    /// <summary>
    /// Returns either a terminal Completed context or a Prepared context that owns the workspace.
    /// Every early return before the workspace exists leaves it null, so the finally block has
    /// nothing to clean up.
    /// </summary>
    private NvidiaSmartPreparedTransactionContext PrepareSmartTransactionBeforeImport(
        NvidiaProfilePlanResolution resolution,
        NvidiaSmartPreImportOperationAuthority? operationAuthority)
    {
        // Refusal is non-null whenever TryCreateSmartPlanAuthority fails. The null-forgiving
        // operators on refusal and planAuthority rely on that pairing.
        if (!TryCreateSmartPlanAuthority(resolution, out var planAuthority, out var refusal))
        {
            return NvidiaSmartPreparedTransactionContext.Completed(refusal!);
        }

        var authority = planAuthority!;
        // The active use is held until the method returns, which is after the finally block. A
        // null operationAuthority makes use null through the null-conditional call.
        using var use = operationAuthority?.TryAcquireActiveUse();
        // The method does not take these locks itself. Monitor.IsEntered only checks that the
        // current thread already holds InspectorOperationSync, and the lease must already be
        // bound.
        if (operationAuthority is null || use is null ||
            !operationAuthority.IsBoundToGlobalOperationLease ||
            !Monitor.IsEntered(InspectorOperationSync))
        {
            return NvidiaSmartPreparedTransactionContext.Completed(Failure(
                NvidiaSmartPreImportPreparationStatus.StateAuthorityUnavailable,
                authority,
                null,
                "The global NVIDIA operation gate and InspectorOperationSync must already be held."));
        }

        // Tracks the workspace this method still owns. Each helper that takes ownership sets it to
        // null through its ref parameter.
        NvidiaProfileTransactionWorkspace? workspace = null;
        try
        {
            EnsureProfileAuthorityStorage();
            var inspectorSource = EnsureManagedInspector();
            if (inspectorSource is null)
            {
                return NvidiaSmartPreparedTransactionContext.Completed(Failure(
                    NvidiaSmartPreImportPreparationStatus.RuntimeUnavailable,
                    authority,
                    null,
                    "The pinned NVIDIA Profile Inspector runtime is unavailable."));
            }

            // The N format writes the GUID as 32 hex digits without hyphens. The id is created
            // before the workspace so that the failure results below can still report it.
            var transactionId = $"smart-{Guid.NewGuid():N}";
            try
            {
                // The cleanup-exception clause must come before the filtered general clause, so
                // residue is reported as CleanupFailedProtectedResidue rather than
                // WorkspaceCreationFailed. In both cases the workspace variable stays null.
                workspace = CreateTransactionWorkspace(inspectorSource, transactionId);
            }
            catch (NvidiaTransactionWorkspaceCleanupException)
            {
                return NvidiaSmartPreparedTransactionContext.Completed(Failure(
                    NvidiaSmartPreImportPreparationStatus.CleanupFailedProtectedResidue,
                    authority,
                    transactionId,
                    "The incomplete SMART transaction workspace retained protected residue."));
            }
            catch (Exception ex) when (IsSmartExpectedFailure(ex))
            {
                return NvidiaSmartPreparedTransactionContext.Completed(Failure(
                    NvidiaSmartPreImportPreparationStatus.WorkspaceCreationFailed,
                    authority,
                    transactionId,
                    "The protected SMART transaction workspace could not be created."));
            }

            // Any exception thrown here or further down that no clause catches leaves the
            // workspace set, so the finally block disposes it.
            var nipPreparation = workspace.PrepareSmartPlanArtifact(resolution);
            var expectedSmartPlanPath = workspace.GetExpectedSmartPlanPath();
            // The receipt is checked against the workspace's own expected plan path and the
            // authority, so a plan artifact written elsewhere is rejected.
            if (!VerifySmartPlanReceipt(nipPreparation, authority, expectedSmartPlanPath))
            {
                return CompleteAfterVerifiedWorkspaceDisposal(Failure(
                    NvidiaSmartPreImportPreparationStatus.PlanPreparationFailed,
                    authority,
                    transactionId,
                    "The Stage 10 SMART plan receipt was incomplete or inconsistent."), ref workspace);
            }

            string exportedBaseProfiles;
            Dictionary<uint, ProfileSettingSnapshot> baseSettings;
            try
            {
                // The export is read-only. Its text is kept for the later delegation together with
                // the parsed settings.
                exportedBaseProfiles = ExportCustomizedProfiles(workspace.InspectorPath);
                baseSettings = ReadBaseProfileSettings(exportedBaseProfiles, NvidiaNipProfileValidationMode.LiveExport);
            }
            catch (NvidiaProfileInspectorProcessLifetimeException lifetime) when (!lifetime.Result.FollowUpNpiOperationSafe)
            {
                return CompleteAfterUnverifiedProcessLifetime(Failure(
                    NvidiaSmartPreImportPreparationStatus.LiveExportVerificationFailed,
                    authority,
                    transactionId,
                    "The read-only customized Base Profile export ended without whole-job quiescence."), ref workspace);
            }
            catch (Exception ex) when (IsSmartExpectedFailure(ex))
            {
                return CompleteAfterVerifiedWorkspaceDisposal(Failure(
                    NvidiaSmartPreImportPreparationStatus.LiveExportVerificationFailed,
                    authority,
                    transactionId,
                    "The read-only customized Base Profile export could not be verified."), ref workspace);
            }

            ProfileStateDocument state;
            try
            {
                // Reconciliation runs against the freshly exported live settings, so earlier
                // interrupted ownership is judged by the current driver state.
                state = ReconcileInterruptedState(workspace, baseSettings, true, false);
            }
            catch (Exception ex) when (IsSmartExpectedFailure(ex))
            {
                return CompleteAfterVerifiedWorkspaceDisposal(Failure(
                    NvidiaSmartPreImportPreparationStatus.StateAuthorityUnavailable,
                    authority,
                    transactionId,
                    "Existing NVIDIA profile ownership could not be reconciled safely."), ref workspace);
            }

            // The production run uses the real state paths with no failpoint, no injected value
            // and no test scenario.
            var paths = CreateProductionSmartStatePaths();
            var execution = PrepareSmartTransactionFromVerifiedEvidence(
                authority,
                transactionId,
                nipPreparation,
                expectedSmartPlanPath,
                exportedBaseProfiles,
                baseSettings,
                state,
                paths,
                NvidiaSmartPreImportPreparationFailpoint.None,
                null,
                NvidiaSmartPreImportTestScenario.None);
            // The workspace is passed on only when preparation reached PreparedFresh. Every
            // other result disposes it here.
            if (execution.Result.Status == NvidiaSmartPreImportPreparationStatus.PreparedFresh)
            {
                // The prepared context receives the workspace, the operation authority and the
                // state paths that the import step needs.
                var prepared = NvidiaSmartPreparedTransactionContext.Prepared(
                    execution.Result,
                    nipPreparation.PreparedNipPath,
                    workspace,
                    operationAuthority,
                    authority,
                    nipPreparation,
                    execution.Receipt!,
                    paths);
                // Clearing the local hands ownership to the prepared context, so the finally block
                // does not dispose a workspace that is still in use.
                workspace = null;
                return prepared;
            }

            return CompleteAfterVerifiedWorkspaceDisposal(execution.Result, ref workspace);
        }
        finally
        {
            // Reached with a workspace only when an exception escapes. A failed disposal throws a
            // cleanup exception, and the language then replaces any exception already in flight
            // with it.
            if (workspace is not null && !workspace.TryDisposeAndVerifyRemoved())
            {
                throw new NvidiaTransactionWorkspaceCleanupException(
                    "The SMART transaction workspace could not be removed during terminal cleanup.",
                    new IOException("The retained workspace failed exact disposal verification."));
            }
        }
    }

    /// <summary>
    /// Takes the workspace out of the caller's variable before disposing it, so the caller's
    /// finally block never disposes it a second time.
    /// </summary>
    private static NvidiaSmartPreparedTransactionContext CompleteAfterVerifiedWorkspaceDisposal(
        NvidiaSmartPreImportPreparationResult result,
        ref NvidiaProfileTransactionWorkspace? workspace)
    {
        var retained = workspace;
        workspace = null;
        // A null workspace counts as already cleaned. If disposal cannot be verified, the original
        // result is replaced by CleanupFailedProtectedResidue.
        return retained is null || retained.TryDisposeAndVerifyRemoved()
            ? NvidiaSmartPreparedTransactionContext.Completed(result)
            : NvidiaSmartPreparedTransactionContext.Completed(result.WithTerminalStatus(
                NvidiaSmartPreImportPreparationStatus.CleanupFailedProtectedResidue,
                false,
                "The terminal SMART transaction workspace retained protected residue."));
    }

    /// <summary>
    /// Keeps the workspace on disk instead of deleting it, because the NPI process tree was not
    /// proved quiescent. It must only be called after the workspace exists, and otherwise it
    /// throws.
    /// </summary>
    private static NvidiaSmartPreparedTransactionContext CompleteAfterUnverifiedProcessLifetime(
        NvidiaSmartPreImportPreparationResult result,
        ref NvidiaProfileTransactionWorkspace? workspace)
    {
        (workspace ?? throw new InvalidOperationException(
            "An unverified NPI process lifetime had no transaction workspace to retain."))
            .RetainForUnverifiedProcessLifetime();
        // Dropping the reference keeps the finally block from disposing the retained workspace.
        workspace = null;
        // Whatever status the incoming result had, the terminal status is always
        // ProcessQuiescenceUnverifiedRecoveryRequired.
        return NvidiaSmartPreparedTransactionContext.Completed(result.WithTerminalStatus(
            NvidiaSmartPreImportPreparationStatus.ProcessQuiescenceUnverifiedRecoveryRequired,
            true,
            "The protected SMART workspace was retained because whole-job quiescence was not proved."));
    }
}
