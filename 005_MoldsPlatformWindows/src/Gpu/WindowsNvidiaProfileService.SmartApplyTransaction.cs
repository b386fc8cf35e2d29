/*
 * Runs a private SMART apply of a prepared NVIDIA profile plan while holding an operation
 * authority and the inspector lock. It claims the prepared context and re-checks the retained plan
 * and state receipts. It then persists an Applying state, runs a silent merge import through the
 * inspector and verifies the exported full post-state. After verification it persists Applied
 * snapshot authority and then the Active lifecycle. Failures are routed by where they happened:
 * before-import failures return without mutation, and process-lifetime failures lead to
 * recovery-only, read-only reconciliation or rollback. A rollback that is not verified ends in
 * durable RecoveryRequired evidence, and the workspace is retained whenever that evidence or
 * process quiescence cannot be confirmed.
 */
using Molds.Application.Gpu;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    /// <summary>
    /// Entry point for one SMART apply. The operation authority is acquired before the inspector
    /// lock and released after it, because the lock sits inside the using scope. The preparation
    /// context is always disposed before the workspace-cleanup outcome is applied. Expected
    /// failures thrown anywhere inside, including by acquisition or preparation, collapse into an
    /// InvalidPreparation result with every flag false. Unexpected exceptions propagate to the
    /// caller.
    /// </summary>
    private NvidiaSmartApplyTransactionResult ExecuteSmartApplyTransactionPrivate(NvidiaProfilePlanResolution resolution)
    {
        ArgumentNullException.ThrowIfNull(resolution);
        try
        {
            // Acquisition is not cancellable here because CancellationToken.None is passed. The
            // authority lives until the try block ends, so it also covers the whole locked
            // section.
            using var operationAuthority = NvidiaSmartPreImportOperationAuthority.Acquire(CancellationToken.None);
            // InspectorOperationSync serializes this transaction with other inspector work in the
            // process that locks on the same object, so preparation and import cannot interleave
            // with it.
            lock (InspectorOperationSync)
            {
                var context = PrepareSmartTransactionBeforeImport(resolution, operationAuthority);
                NvidiaSmartApplyTransactionResult result;
                try
                {
                    var preparation = context.Result;
                    // Only a PreparedFresh preparation reaches the import. Any other status is
                    // translated into an apply result without touching the live profile.
                    result = preparation.Status == NvidiaSmartPreImportPreparationStatus.PreparedFresh
                        ? ExecutePreparedSmartTransactionImport(context, operationAuthority)
                        : MapPreparationToPrivateApplyResult(preparation);
                }
                finally
                {
                    // Disposal runs even when the import throws, so the prepared context never
                    // outlives this call.
                    context.Dispose();
                }

                // The cleanup outcome is applied to both the import result and the mapped
                // preparation result, keyed on the preparation status.
                return ApplySmartWorkspaceCleanupOutcome(result, context.Result.Status);
            }
        }
        catch (Exception ex) when (IsSmartExpectedFailure(ex))
        {
            // No resumed, applied, rolled-back or recovery flags are set and all optional evidence
            // is null, because failure here happens before mutation authority exists.
            return NvidiaSmartApplyTransactionResult.Create(
                NvidiaSmartApplyTransactionStatus.InvalidPreparation,
                false,
                false,
                false,
                false,
                false,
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
                "The private SMART orchestration failed closed before it could establish exact mutation authority.",
                null,
                null,
                null,
                null,
                null);
        }
    }

    /// <summary>
    /// Performs the import for a fresh preparation. failureStatus is advanced as each stage passes,
    /// so a later exception reports the furthest stage reached. importLaunchRequested and lifetime
    /// tell the catch blocks whether an inspector process may have run. The lifetime catch routes
    /// by disposition, and the general catch routes by whether the import process resumed.
    /// </summary>
    private NvidiaSmartApplyTransactionResult ExecutePreparedSmartTransactionImport(NvidiaSmartPreparedTransactionContext context, NvidiaSmartPreImportOperationAuthority operationAuthority)
    {
        // A true return with a null claim is treated the same as a refused claim, so the code
        // below can rely on a non-null claim.
        if (!context.TryBeginMutation(operationAuthority, out var claim, out var claimStatus) || claim is null)
        {
            return CreateClaimFailureResult(context.Result, claimStatus);
        }

        // The claim is disposed on every return path, including the rollback and recovery
        // completions, which run while it is still held.
        using (claim)
        {
            var preparation = claim.Preparation;
            ProfileStateDocument? state = null;
            var importProcessResumed = false;
            var importLaunchRequested = false;
            NvidiaProfileInspectorProcessLifetimeResult? lifetime = null;
            // ImportFailed is the status for any failure before the import lifetime is known.
            var failureStatus = NvidiaSmartApplyTransactionStatus.ImportFailed;
            try
            {
                // The plan receipt must still match its authority and the prepared .nip path. The
                // workspace must still hold that plan, and the state receipt must still own
                // exactly the current state set. Any change returns InvalidPreparation before
                // state is even loaded.
                if (!VerifySmartPlanReceipt(claim.PlanReceipt, claim.PlanAuthority, claim.PreparedNipPath)
                    || !claim.Workspace.TryValidateRetainedSmartPlan(claim.PreparedNipPath)
                    || !ReceiptOwnsExactCurrentSet(claim.StateReceipt, claim.Paths))
                {
                    return CreateApplyResult(NvidiaSmartApplyTransactionStatus.InvalidPreparation, preparation, null, false, false, false, false, false, false, "The retained Stage 10 or Stage 11 authority changed before the private import.", null, null, null, null, null);
                }

                // If validation throws, the general catch sees importLaunchRequested false and
                // importProcessResumed false and reports FailedBeforeImport.
                ValidatePreparedSmartNipForImport(claim.PreparedNipPath, claim.PlanAuthority);
                state = LoadState(claim.Paths);
                if (!IsExactPreparedState(state, preparation, claim.PlanAuthority, claim.Paths))
                {
                    return CreateApplyResult(NvidiaSmartApplyTransactionStatus.InvalidPreparation, preparation, state, false, false, false, false, false, false, "The durable SMART Preparing state no longer matches its retained preparation authority.", null, null, null, null, null);
                }

                // This null guard only narrows the type after IsExactPreparedState has accepted
                // the state.
                state = state ?? throw new System.IO.InvalidDataException("The validated SMART Preparing state was unexpectedly unavailable.");
                var original = ReadSnapshot(claim.Paths.OriginalPath);
                var desired = ReadSnapshot(claim.Paths.DesiredPath);
                var expected = ReadSnapshot(claim.Paths.ExpectedPath);
                // The stored expected snapshot must equal the post-state recomputed from original
                // plus desired. A mismatch means the file that verification will later compare
                // against cannot be trusted.
                if (!NvidiaProfileOwnershipAdjudicator.ExactStateEquals(expected, NvidiaProfileOwnershipAdjudicator.BuildExpectedFullPostState(original, desired)))
                {
                    return CreateApplyResult(NvidiaSmartApplyTransactionStatus.InvalidPreparation, preparation, state, false, false, false, false, false, false, "The expected full post-state is not the exact original-plus-desired state.", null, null, null, null, null);
                }

                // The mutation is bound to the plan's recorded SHA-256 and byte length. A missing
                // hash throws before launch and ends as FailedBeforeImport.
                using var mutation = PrepareInspectorMutation(
                    claim.Workspace.InspectorPath,
                    NvidiaProfileInspectorAutomatedCommandKind.MergeImportSilent,
                    claim.PreparedNipPath,
                    claim.PlanReceipt.NipSha256 ?? throw new System.IO.InvalidDataException("The prepared SMART plan has no authoritative SHA-256."),
                    (long)claim.PlanReceipt.NipByteLength);

                // Applying is persisted before any process launches, so an interrupted import
                // leaves durable evidence that mutation may have begun. The new UpdatedUtc is
                // derived from the previous value.
                var applying = state with { Lifecycle = NvidiaProfileTransactionLifecycle.Applying, UpdatedUtc = NextSmartUpdatedUtc(state.UpdatedUtc) };
                try
                {
                    state = PersistSmartStateTransition(state, applying, claim.Paths, null, NvidiaSmartApplyTestPersistenceFailpoint.None);
                }
                catch (Exception ex) when (IsSmartExpectedFailure(ex))
                {
                    // importLaunchRequested is still false here, so a failed Applying write is
                    // reported without any recovery or rollback attempt.
                    return CreateApplyingStatePersistenceFailureResult(preparation, state, applying, claim.Paths);
                }

                // This is set before the freshness check, so every later failure is handled as
                // possibly following a launch.
                importLaunchRequested = true;
                try
                {
                    // The live profile is compared with the original snapshot immediately before
                    // the import. A difference throws NvidiaProfilePreMutationMismatchException
                    // and no process is started.
                    RequireFreshPreMutationState(claim.Workspace.InspectorPath, ToProfileSettingSnapshots(original), "SMART Apply import");
                    lifetime = ExecutePreparedInspectorMutation(mutation);
                }
                catch (NvidiaProfilePreMutationMismatchException)
                {
                    // The mismatch is reported as PreMutationStateChanged only when
                    // RecoveryRequired was durably written. Otherwise the result is
                    // RecoveryEvidenceUnconfirmed and carries the Applying state.
                    var recoveryState = TryPersistSmartRecoveryRequired(state, claim.Paths);
                    return CreateApplyResult(
                        recoveryState is null ? NvidiaSmartApplyTransactionStatus.RecoveryEvidenceUnconfirmed : NvidiaSmartApplyTransactionStatus.PreMutationStateChanged,
                        preparation,
                        recoveryState ?? state,
                        false,
                        false,
                        false,
                        false,
                        recoveryState is not null,
                        false,
                        recoveryState is null
                            ? "The freshness mismatch was detected, but durable RecoveryRequired evidence could not be confirmed."
                            : "The live NVIDIA state changed at the immediate pre-mutation comparison; no import was attempted.",
                        null,
                        null,
                        null,
                        null,
                        null);
                }

                // From here the import has returned a lifetime, so failures are attributed to
                // verification rather than to the import.
                importProcessResumed = lifetime.ProcessResumed;
                failureStatus = NvidiaSmartApplyTransactionStatus.PostImportVerificationFailed;
                var expectedSettings = ToProfileSettingSnapshots(expected);
                // The export is compared again after the wait. An export that does not match
                // throws InvalidDataException, which reaches the general catch with
                // PostImportVerificationFailed and the resumed flag taken from the lifetime.
                var export = WaitForProfile(claim.Workspace.InspectorPath, current => SettingsEqual(current, expectedSettings), "the exact SMART expected full post-state");
                if (!SettingsEqual(export.Settings, expectedSettings))
                {
                    throw new System.IO.InvalidDataException("The SMART post-import export was not the exact expected full state.");
                }

                // Each persistence step sets its own failure status first, so a throw names
                // whichever of the Applied snapshot or the Active write failed.
                failureStatus = NvidiaSmartApplyTransactionStatus.AppliedSnapshotPersistenceFailed;
                state = CompleteSmartApplyingSnapshotAuthority(state, export.Path, claim.Paths, null, NvidiaSmartApplyTestPersistenceFailpoint.None);
                failureStatus = NvidiaSmartApplyTransactionStatus.ActiveStatePersistenceFailed;
                state = CompleteSmartAppliedAuthorityAsActive(state, claim.Paths, null, NvidiaSmartApplyTestPersistenceFailpoint.None);
                // Success carries the import lifetime's quiescence and rollback-permission
                // evidence alongside the Active state.
                return CreateApplyResult(
                    NvidiaSmartApplyTransactionStatus.AppliedAndVerified,
                    preparation,
                    state,
                    importProcessResumed,
                    true,
                    false,
                    false,
                    false,
                    true,
                    "The private SMART import reached exact Active ownership after full-state verification.",
                    null,
                    importLaunchRequested,
                    importProcessResumed,
                    lifetime.ProcessTreeQuiescenceVerified,
                    lifetime.RollbackPermitted);
            }
            catch (NvidiaProfileInspectorProcessLifetimeException ex)
            {
                // The failing lifetime may belong to a later command, such as an export during
                // verification. The resumed flag is only overwritten when the failure is from the
                // merge import launched here.
                var failedLifetime = ex.Result;
                if (importLaunchRequested && failedLifetime.CommandKind == NvidiaProfileInspectorAutomatedCommandKind.MergeImportSilent)
                {
                    importProcessResumed = failedLifetime.ProcessResumed;
                }

                // A disposition of RecoveryRequiredWithoutFurtherNpi blocks any further inspector
                // work, so no rollback or reconciliation is attempted.
                var disposition = ClassifyLifetimeFailureRecoveryDisposition(failedLifetime);
                if (disposition == NvidiaProfileLifetimeFailureRecoveryDisposition.RecoveryRequiredWithoutFurtherNpi)
                {
                    return CompleteUnverifiedSmartProcessLifetime(claim, preparation, state, failureStatus, importLaunchRequested, importProcessResumed, false);
                }

                // Read-only reconciliation is only tried when the import process never resumed,
                // since an unresumed import cannot have changed the profile through this run.
                if (!importProcessResumed && disposition == NvidiaProfileLifetimeFailureRecoveryDisposition.ReconcileWithoutRollback)
                {
                    return CompletePreResumeSmartFailureWithoutRollback(claim, preparation, state, failureStatus, importLaunchRequested, failedLifetime);
                }

                // The import's own lifetime is preferred when it allows rollback. For example, if
                // the import completed with RollbackAllowed but a verification export then failed,
                // rollback uses the import's quiescence and permission flags. Otherwise the
                // failing lifetime is used only if it allows rollback.
                var rollbackLifetime = lifetime is not null && ClassifyLifetimeFailureRecoveryDisposition(lifetime) == NvidiaProfileLifetimeFailureRecoveryDisposition.RollbackAllowed
                    ? lifetime
                    : disposition == NvidiaProfileLifetimeFailureRecoveryDisposition.RollbackAllowed ? failedLifetime : null;
                if (rollbackLifetime is null)
                {
                    return CompleteUnverifiedSmartProcessLifetime(claim, preparation, state, failureStatus, importLaunchRequested, importProcessResumed, false);
                }

                return CompleteFailedSmartImportWithRollback(claim, preparation, state, failureStatus, importLaunchRequested, importProcessResumed, rollbackLifetime.ProcessTreeQuiescenceVerified, rollbackLifetime.RollbackPermitted);
            }
            catch (Exception)
            {
                // A launch was requested but no lifetime came back, for example when the import
                // call threw a non-lifetime exception. Process state is therefore unknown and is
                // treated as unverified.
                if (importLaunchRequested && lifetime is null)
                {
                    return CompleteUnverifiedSmartProcessLifetime(claim, preparation, state, failureStatus, importLaunchRequested, false, false);
                }

                // No resumed import means the live profile was not changed by this run, so no
                // rollback is needed.
                if (!importProcessResumed)
                {
                    return CreateApplyResult(NvidiaSmartApplyTransactionStatus.FailedBeforeImport, preparation, state, false, false, false, false, false, false, "The private SMART route failed closed before an import could be attempted.", null, null, null, null, null);
                }

                // Missing lifetime evidence defaults to false, which sends
                // CompleteFailedSmartImportWithRollback straight to the unverified path.
                return CompleteFailedSmartImportWithRollback(claim, preparation, state, failureStatus, importLaunchRequested, importProcessResumed, lifetime?.ProcessTreeQuiescenceVerified ?? false, lifetime?.RollbackPermitted ?? false);
            }
        }
    }

    /// <summary>
    /// Rolls back only when the import resumed, its process tree was proved quiescent and the
    /// lifetime permitted rollback. If any of these is false, it reports the unverified lifetime
    /// path instead. A rollback counts as verified only if a fresh live export equals the original
    /// snapshot exactly. Only then is the state archived.
    /// </summary>
    private static NvidiaSmartApplyTransactionResult CompleteFailedSmartImportWithRollback(
        NvidiaSmartPreparedMutationClaim claim,
        NvidiaSmartPreImportPreparationResult preparation,
        ProfileStateDocument? state,
        NvidiaSmartApplyTransactionStatus failureStatus,
        bool importLaunchRequested,
        bool importProcessResumed,
        bool processTreeQuiescenceVerified,
        bool rollbackPermittedByProcessLifetime)
    {
        if (!importProcessResumed || !processTreeQuiescenceVerified || !rollbackPermittedByProcessLifetime)
        {
            return CompleteUnverifiedSmartProcessLifetime(claim, preparation, state, failureStatus, importLaunchRequested, importProcessResumed, false);
        }

        var current = state;
        var rollbackAttempted = false;
        try
        {
            // The durable state is reloaded because it may have advanced past the state held by
            // the caller. The caller's state is used when nothing loads.
            current = LoadState(claim.Paths) ?? state;
            if (current is not null)
            {
                // This may advance an Applying state to Applied snapshot authority when the live
                // profile already equals the expected post-state.
                current = TryPrepareSmartRollbackAuthority(claim.Workspace.InspectorPath, current, claim.Paths);
            }
        }
        catch (NvidiaProfileInspectorProcessLifetimeException)
        {
            return CompleteUnverifiedSmartProcessLifetime(claim, preparation, current, failureStatus, importLaunchRequested, importProcessResumed, rollbackAttempted);
        }
        catch (Exception)
        {
            // The rollback proceeds from the last state that could be loaded.
        }

        var rollbackSucceeded = false;
        try
        {
            // A null state means there is nothing to roll back from, so the rollback is neither
            // attempted nor successful.
            rollbackAttempted = current is not null;
            rollbackSucceeded = current is not null && TryRollback(claim.Workspace.InspectorPath, current);
        }
        catch (NvidiaProfileInspectorProcessLifetimeException)
        {
            return CompleteUnverifiedSmartProcessLifetime(claim, preparation, current, failureStatus, importLaunchRequested, importProcessResumed, rollbackAttempted);
        }

        if (rollbackSucceeded && current is not null)
        {
            try
            {
                var original = ReadSnapshot(claim.Paths.OriginalPath);
                // A read-only live export is taken after rollback so that success is judged by
                // observed state, not by TryRollback's return value alone.
                var live = ToCoreSnapshot(ReadBaseProfileSettings(ExportCustomizedProfiles(claim.Workspace.InspectorPath), NvidiaNipProfileValidationMode.LiveExport));
                if (NvidiaProfileOwnershipAdjudicator.ExactStateEquals(live, original))
                {
                    // The archive happens only after exact equality with the original, and the
                    // result is marked as archived ownership.
                    ArchiveCurrentState("smart-apply-rollback-verified");
                    return CreateApplyResult(
                        NvidiaSmartApplyTransactionStatus.RollbackVerified,
                        preparation,
                        current,
                        importProcessResumed,
                        false,
                        true,
                        true,
                        false,
                        false,
                        "The private SMART import failed and the exact original state was restored, verified, and archived.",
                        failureStatus,
                        importLaunchRequested,
                        importProcessResumed,
                        processTreeQuiescenceVerified,
                        rollbackPermittedByProcessLifetime).WithArchivedOwnership();
                }
            }
            catch (NvidiaProfileInspectorProcessLifetimeException)
            {
                return CompleteUnverifiedSmartProcessLifetime(claim, preparation, current, failureStatus, importLaunchRequested, importProcessResumed, rollbackAttempted);
            }
            catch (Exception)
            {
                // An unverifiable rollback falls through to durable RecoveryRequired evidence.
            }
        }

        // Reached when rollback failed, was not attempted or could not be verified. The workspace
        // is kept only when RecoveryRequired could not be durably written.
        var recoveryState = current is null ? null : TryPersistSmartRecoveryRequired(current, claim.Paths);
        if (recoveryState is null)
        {
            claim.RetainWorkspaceForRecovery();
        }

        // RollbackFailedRecoveryRequired requires durable evidence. Its detail text embeds the
        // failure stage, for example PostImportVerificationFailed.
        return CreateApplyResult(
            recoveryState is null ? NvidiaSmartApplyTransactionStatus.RecoveryEvidenceUnconfirmed : NvidiaSmartApplyTransactionStatus.RollbackFailedRecoveryRequired,
            preparation,
            recoveryState ?? current,
            importProcessResumed,
            false,
            true,
            false,
            recoveryState is not null,
            false,
            recoveryState is null
                ? "The failed import retained protected residue because durable RecoveryRequired evidence could not be confirmed."
                : $"The private SMART import did not complete ({failureStatus}); rollback was not verified and RecoveryRequired remains durable.",
            failureStatus,
            importLaunchRequested,
            importProcessResumed,
            processTreeQuiescenceVerified,
            rollbackPermittedByProcessLifetime);
    }

    /// <summary>
    /// Handles a lifetime failure before the import resumed. Without rollback, the live profile is
    /// compared read-only with the original snapshot. Applying ownership is archived only when
    /// reconciliation proves it. Drift, ambiguity or an unavailable export all end in
    /// RecoveryRequired with a detail prefix naming the case.
    /// </summary>
    private static NvidiaSmartApplyTransactionResult CompletePreResumeSmartFailureWithoutRollback(
        NvidiaSmartPreparedMutationClaim claim,
        NvidiaSmartPreImportPreparationResult preparation,
        ProfileStateDocument? state,
        NvidiaSmartApplyTransactionStatus failureStatus,
        bool importLaunchRequested,
        NvidiaProfileInspectorProcessLifetimeResult lifetime)
    {
        // The disposition is re-checked here, and a null state cannot be reconciled, so either
        // case falls back to the unverified path.
        if (ClassifyLifetimeFailureRecoveryDisposition(lifetime) != NvidiaProfileLifetimeFailureRecoveryDisposition.ReconcileWithoutRollback || state is null)
        {
            return CompleteUnverifiedSmartProcessLifetime(claim, preparation, state, failureStatus, importLaunchRequested, false, false);
        }

        try
        {
            // Any difference from the original means something changed the profile outside this
            // transaction, and it is reported as unowned drift.
            var liveSettings = ReadBaseProfileSettings(ExportCustomizedProfiles(claim.Workspace.InspectorPath), NvidiaNipProfileValidationMode.LiveExport);
            var original = ReadSnapshot(claim.Paths.OriginalPath);
            if (!NvidiaProfileOwnershipAdjudicator.ExactStateEquals(ToCoreSnapshot(liveSettings), original))
            {
                return CompletePreResumeSmartRecoveryRequired(claim, preparation, state, failureStatus, importLaunchRequested, lifetime, "PreResumeFailureObservedUnownedDrift: the read-only reconciliation did not observe the exact original state.");
            }

            var reconciled = ReconcileSmartStateAtPaths(liveSettings, claim.Paths, null, true, out var decision, true);
            // Only a null reconciled state together with ArchivePreparingWithoutMutation proves the Applying
            // ownership was archived; any other result is treated as ambiguous.
            if (reconciled is null && decision == NvidiaProfileRecoveryDecision.ArchivePreparingWithoutMutation)
            {
                return CreateApplyResult(
                    NvidiaSmartApplyTransactionStatus.InterruptedStateReconciled,
                    preparation,
                    state,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    "PreResumeFailureReconciledWithoutMutation: the exact original state was observed read-only and Applying ownership was archived.",
                    failureStatus,
                    importLaunchRequested,
                    false,
                    lifetime.ProcessTreeQuiescenceVerified,
                    false).WithArchivedOwnership();
            }

            // Any reconciled state is preferred over the caller's state as the base for
            // RecoveryRequired.
            return CompletePreResumeSmartRecoveryRequired(claim, preparation, reconciled ?? state, failureStatus, importLaunchRequested, lifetime, "PreResumeFailureReconciliationAmbiguous: read-only reconciliation did not prove an archived original state.");
        }
        catch (NvidiaProfileInspectorProcessLifetimeException ex)
        {
            // The reconciliation export has its own lifetime. The workspace is retained only if
            // that lifetime forbids further inspector work, and that lifetime is the one reported.
            var reconciliationLifetime = ex.Result;
            if (ClassifyLifetimeFailureRecoveryDisposition(reconciliationLifetime) == NvidiaProfileLifetimeFailureRecoveryDisposition.RecoveryRequiredWithoutFurtherNpi)
            {
                claim.RetainWorkspaceForRecovery();
            }

            return CompletePreResumeSmartRecoveryRequired(claim, preparation, state, failureStatus, importLaunchRequested, reconciliationLifetime, "PreResumeFailureReconciliationUnavailable: the read-only reconciliation process did not complete safely.");
        }
        catch (Exception ex) when (IsSmartExpectedFailure(ex))
        {
            // Expected failures always retain the workspace. Other exceptions are not caught here.
            claim.RetainWorkspaceForRecovery();
            return CompletePreResumeSmartRecoveryRequired(claim, preparation, state, failureStatus, importLaunchRequested, lifetime, "PreResumeFailureReconciliationUnavailable: the exact read-only reconciliation could not be completed.");
        }
    }

    /// <summary>
    /// Persists RecoveryRequired and picks the status. RecoveryEvidenceUnconfirmed is used if the
    /// write fails. ProcessQuiescenceUnverifiedRecoveryRequired is used if the given lifetime
    /// forbids further inspector work. PreResumeRecoveryRequired is used otherwise. The resumed and
    /// rollback-permission flags are always false on this path.
    /// </summary>
    private static NvidiaSmartApplyTransactionResult CompletePreResumeSmartRecoveryRequired(
        NvidiaSmartPreparedMutationClaim claim,
        NvidiaSmartPreImportPreparationResult preparation,
        ProfileStateDocument state,
        NvidiaSmartApplyTransactionStatus failureStatus,
        bool importLaunchRequested,
        NvidiaProfileInspectorProcessLifetimeResult lifetime,
        string detail)
    {
        var recoveryState = TryPersistSmartRecoveryRequired(state, claim.Paths);
        if (recoveryState is null)
        {
            claim.RetainWorkspaceForRecovery();
        }

        var disposition = ClassifyLifetimeFailureRecoveryDisposition(lifetime);
        var status = recoveryState is null
            ? NvidiaSmartApplyTransactionStatus.RecoveryEvidenceUnconfirmed
            : disposition == NvidiaProfileLifetimeFailureRecoveryDisposition.RecoveryRequiredWithoutFurtherNpi
                ? NvidiaSmartApplyTransactionStatus.ProcessQuiescenceUnverifiedRecoveryRequired
                : NvidiaSmartApplyTransactionStatus.PreResumeRecoveryRequired;
        return CreateApplyResult(
            status,
            preparation,
            recoveryState ?? state,
            false,
            false,
            false,
            false,
            recoveryState is not null,
            false,
            detail,
            failureStatus,
            importLaunchRequested,
            false,
            lifetime.ProcessTreeQuiescenceVerified,
            false);
    }

    /// <summary>
    /// Used whenever process quiescence cannot be proved. The workspace is always retained,
    /// RecoveryRequired is written when a state exists, and quiescence and rollback permission are
    /// always reported false, whatever the lifetime said.
    /// </summary>
    private static NvidiaSmartApplyTransactionResult CompleteUnverifiedSmartProcessLifetime(
        NvidiaSmartPreparedMutationClaim claim,
        NvidiaSmartPreImportPreparationResult preparation,
        ProfileStateDocument? state,
        NvidiaSmartApplyTransactionStatus failureStatus,
        bool importLaunchRequested,
        bool importProcessResumed,
        bool rollbackAttempted)
    {
        claim.RetainWorkspaceForRecovery();
        var recoveryState = state is null ? null : TryPersistSmartRecoveryRequired(state, claim.Paths);
        return CreateApplyResult(
            recoveryState is null ? NvidiaSmartApplyTransactionStatus.RecoveryEvidenceUnconfirmed : NvidiaSmartApplyTransactionStatus.ProcessQuiescenceUnverifiedRecoveryRequired,
            preparation,
            recoveryState ?? state,
            importProcessResumed,
            false,
            rollbackAttempted,
            false,
            recoveryState is not null,
            false,
            recoveryState is null
                ? "The protected SMART transaction was retained because process quiescence and durable recovery evidence could not both be confirmed."
                : "Whole-job process quiescence was not proved; rollback and all follow-up NPI work are blocked by durable RecoveryRequired evidence.",
            failureStatus,
            importLaunchRequested,
            importProcessResumed,
            false,
            false);
    }

    /// <summary>
    /// Returns the state unchanged unless it is a SMART Applying state whose live export equals the
    /// expected snapshot and differs from the original. In that one case, the export is recorded as
    /// Applied snapshot authority before rollback. When original equals expected, the first
    /// comparison matches and nothing changes.
    /// </summary>
    private static ProfileStateDocument TryPrepareSmartRollbackAuthority(string inspectorPath, ProfileStateDocument state, NvidiaSmartStatePaths paths)
    {
        if (!IsSmartStateProfileId(state.ProfileId) || state.Lifecycle != NvidiaProfileTransactionLifecycle.Applying)
        {
            return state;
        }

        var original = ReadSnapshot(paths.OriginalPath);
        var expected = ReadSnapshot(paths.ExpectedPath);
        var exportPath = ExportCustomizedProfiles(inspectorPath);
        var live = ToCoreSnapshot(ReadBaseProfileSettings(exportPath, NvidiaNipProfileValidationMode.LiveExport));
        if (NvidiaProfileOwnershipAdjudicator.ExactStateEquals(live, original) || !NvidiaProfileOwnershipAdjudicator.ExactStateEquals(live, expected))
        {
            return state;
        }

        return CompleteSmartApplyingSnapshotAuthority(state, exportPath, paths, null, NvidiaSmartApplyTestPersistenceFailpoint.None);
    }

    /// <summary>
    /// Performs both completion steps in sequence: records the verified export as Applied snapshot
    /// authority, then persists Active from that result.
    /// </summary>
    private static ProfileStateDocument CompleteSmartApplyingAsActive(
        ProfileStateDocument applyingState,
        string verifiedExportPath,
        NvidiaSmartStatePaths paths,
        NvidiaSmartTestFixtureReceipt? testFixture,
        NvidiaSmartApplyTestPersistenceFailpoint testFailpoint = NvidiaSmartApplyTestPersistenceFailpoint.None)
        => CompleteSmartAppliedAuthorityAsActive(
            CompleteSmartApplyingSnapshotAuthority(applyingState, verifiedExportPath, paths, testFixture, testFailpoint),
            paths,
            testFixture,
            testFailpoint);

    /// <summary>
    /// Persists the Active transition and then checks that the exact current set exists and that
    /// expected and applied snapshots grant Restore authority. The check runs after the transition
    /// has already been persisted, so a throw here follows the Active write.
    /// </summary>
    private static ProfileStateDocument CompleteSmartAppliedAuthorityAsActive(
        ProfileStateDocument withApplied,
        NvidiaSmartStatePaths paths,
        NvidiaSmartTestFixtureReceipt? testFixture,
        NvidiaSmartApplyTestPersistenceFailpoint testFailpoint = NvidiaSmartApplyTestPersistenceFailpoint.None)
    {
        // UpdatedUtc is derived from the Applied state's value, keeping the lifecycle timestamps
        // ordered.
        var active = PersistSmartStateTransition(
            withApplied,
            withApplied with { Lifecycle = NvidiaProfileTransactionLifecycle.Active, UpdatedUtc = NextSmartUpdatedUtc(withApplied.UpdatedUtc) },
            paths,
            testFixture,
            testFailpoint);
        var expected = ReadSnapshot(paths.ExpectedPath);
        var applied = ReadSnapshot(paths.AppliedPath);
        if (!HasExactSmartCurrentSet(paths, true) || !NvidiaProfileOwnershipAdjudicator.CanRestore(active.Lifecycle, expected, applied))
        {
            throw new System.IO.InvalidDataException("The final SMART Active state did not establish exact Restore authority.");
        }

        return active;
    }
}
