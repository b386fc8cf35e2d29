/*
 * Handles recovery for a canary that changes the NVIDIA Base Profile. It checks that a persisted
 * canary state document is internally consistent, works out from the point of failure what
 * recovery is still possible, and can run a product Restore followed by a natural safety Restore
 * through the inspector. Progress is written with PersistSmartMutationCanaryState around the
 * restore steps, so the stored phase shows how far a run got; when that write fails, the reported
 * status becomes RecoveryStatePersistenceFailed. Live inspector work runs under
 * WindowsNvidiaProfileOperationGate and the InspectorOperationSync lock, inside a per-run
 * transaction workspace. Canary evidence is removed with TryCleanupSmartMutationCanaryReceipt, and
 * a failed removal is reported as EvidenceCleanupFailed.
 */
using System.Buffers;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Molds.Core.Gpu;
using Microsoft.Win32.SafeHandles;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    /// <summary>
    /// Returns true only when a loaded state document is well formed and its flags, phase and
    /// status agree with one another. The long condition rejects any contradiction, and the closing
    /// switch then ties each phase to the statuses it allows.
    /// </summary>
    private static bool IsCoherentSmartMutationCanaryState(NvidiaSmartMutationCanaryStateDocument state)
    {
        // Round-trip checks demand canonical text. Enum.TryParse also accepts a numeric string
        // such as "3", but ToString gives the member name, so the equality check rejects it. In
        // the same way, an upper-case receipt id parses as a Guid but fails against the lower-case
        // "N" form.
        if (state.SchemaVersion != 1 ||
            !Guid.TryParseExact(state.ReceiptId, "N", out var receiptId) ||
            !state.ReceiptId.Equals(receiptId.ToString("N", CultureInfo.InvariantCulture), StringComparison.Ordinal) ||
            !IsSha256(state.NaturalSnapshotSha256) ||
            !IsSha256(state.PreconditionDesiredSha256) ||
            !IsSha256(state.PreconditionExpectedSha256) ||
            !Enum.TryParse<NvidiaSmartMutationCanaryPhase>(state.Phase, ignoreCase: false, out var phase) ||
            !Enum.IsDefined(phase) ||
            !phase.ToString().Equals(state.Phase, StringComparison.Ordinal) ||
            !Enum.TryParse<NvidiaSmartMutationCanaryStatus>(state.Status, ignoreCase: false, out var status) ||
            !Enum.IsDefined(status) ||
            !status.ToString().Equals(state.Status, StringComparison.Ordinal) ||
            (state.PreconditionVerified && !state.PreconditionAttempted) ||
            (state.SmartApplyAttempted && !state.PreconditionVerified) ||
            (state.SmartApplyVerified && (!state.SmartApplyAttempted || !state.PreconditionVerified)) ||
            (state.ProductRestoreAttempted && !state.SmartApplyVerified) ||
            (state.ProductRestoreVerified && (!state.ProductRestoreAttempted || !state.SmartApplyVerified)) ||
            (state.NaturalSafetyRestoreAttempted && !state.PreconditionAttempted) ||
            (state.NaturalSafetyRestoreVerified && !state.NaturalSafetyRestoreAttempted) ||
            (state.CompleteCycle &&
             (!state.PreconditionVerified || !state.SmartApplyVerified || !state.ProductRestoreVerified ||
              !state.NaturalSafetyRestoreVerified || state.ProductionCurrentPresent || state.RecoveryRequired ||
              phase != NvidiaSmartMutationCanaryPhase.Complete ||
              status != NvidiaSmartMutationCanaryStatus.Complete)) ||
            (phase == NvidiaSmartMutationCanaryPhase.RecoveryRequired &&
             (!state.RecoveryRequired || state.CompleteCycle)) ||
            (phase != NvidiaSmartMutationCanaryPhase.RecoveryRequired && state.RecoveryRequired) ||
            (phase == NvidiaSmartMutationCanaryPhase.PreconditionVerified && !state.PreconditionVerified) ||
            (phase == NvidiaSmartMutationCanaryPhase.SmartApplying && !state.PreconditionVerified) ||
            (phase == NvidiaSmartMutationCanaryPhase.SmartApplyVerified && !state.SmartApplyVerified) ||
            (phase == NvidiaSmartMutationCanaryPhase.ProductRestoring && !state.SmartApplyVerified) ||
            (phase == NvidiaSmartMutationCanaryPhase.ProductRestoreVerified && !state.ProductRestoreVerified) ||
            (phase == NvidiaSmartMutationCanaryPhase.NaturalSafetyRestoreVerified && !state.NaturalSafetyRestoreVerified) ||
            (phase == NvidiaSmartMutationCanaryPhase.RecoveryCleanupPending &&
             status != NvidiaSmartMutationCanaryStatus.RecoveryCleanupPending))
        {
            return false;
        }

        // Phases are paired with status values. A phase and the step that follows it share the
        // status of the last verified step, so phase SmartApplying with status Ready gives false.
        // Unknown phases fall to false.
        return phase switch
        {
            NvidiaSmartMutationCanaryPhase.NaturalSnapshotCaptured or
            NvidiaSmartMutationCanaryPhase.Preconditioning => status == NvidiaSmartMutationCanaryStatus.Ready,
            NvidiaSmartMutationCanaryPhase.PreconditionVerified or
            NvidiaSmartMutationCanaryPhase.SmartApplying => status == NvidiaSmartMutationCanaryStatus.PreconditionVerified,
            NvidiaSmartMutationCanaryPhase.SmartApplyVerified or
            NvidiaSmartMutationCanaryPhase.ProductRestoring => status == NvidiaSmartMutationCanaryStatus.SmartApplyVerified,
            NvidiaSmartMutationCanaryPhase.ProductRestoreVerified => status == NvidiaSmartMutationCanaryStatus.ProductRestoreVerified,
            NvidiaSmartMutationCanaryPhase.NaturalSafetyRestoring => status != NvidiaSmartMutationCanaryStatus.Complete,
            NvidiaSmartMutationCanaryPhase.NaturalSafetyRestoreVerified => status != NvidiaSmartMutationCanaryStatus.Complete,
            NvidiaSmartMutationCanaryPhase.RecoveryCleanupPending => status == NvidiaSmartMutationCanaryStatus.RecoveryCleanupPending,
            NvidiaSmartMutationCanaryPhase.Complete => status == NvidiaSmartMutationCanaryStatus.Complete && state.CompleteCycle,
            NvidiaSmartMutationCanaryPhase.RecoveryRequired => status is not NvidiaSmartMutationCanaryStatus.Ready and
                not NvidiaSmartMutationCanaryStatus.Complete,
            _ => false,
        };
    }

    /// <summary>
    /// Rebuilds a canary result from a persisted receipt. The three hashes come from the receipt
    /// itself, and the stage flags are copied from its state document. Enum.Parse throws on a
    /// status string that is not a member name, so this expects a state that has already passed the
    /// coherence check.
    /// </summary>
    private static NvidiaSmartMutationCanaryResult
        CreateSmartMutationCanaryResultFromState(NvidiaSmartMutationCanaryRuntimeReceipt receipt)
    {
        return new NvidiaSmartMutationCanaryResult(
            Enum.Parse<NvidiaSmartMutationCanaryStatus>(receipt.StateDocument.Status, ignoreCase: false),
            null,
            default,
            receipt.Receipt.NaturalSnapshotSha256,
            receipt.Receipt.PreconditionDesiredSha256,
            receipt.Receipt.PreconditionExpectedSha256,
            receipt.StateDocument.PreconditionAttempted,
            receipt.StateDocument.PreconditionVerified,
            receipt.StateDocument.SmartApplyAttempted,
            receipt.StateDocument.SmartApplyVerified,
            receipt.StateDocument.ProductRestoreAttempted,
            receipt.StateDocument.ProductRestoreVerified,
            receipt.StateDocument.NaturalSafetyRestoreAttempted,
            receipt.StateDocument.NaturalSafetyRestoreVerified,
            receipt.StateDocument.ProductionCurrentPresent,
            true,
            receipt.StateDocument.RecoveryRequired,
            receipt.StateDocument.CompleteCycle);
    }

    /// <summary>
    /// Succeeds only when the live profile still holds exactly the SMART state that the canary
    /// applied, so a product Restore of it can be attempted. The profile state document goes to the
    /// out parameter only on success and stays null otherwise.
    /// </summary>
    private static bool IsExactRecoverableSmartProductOwnership(
        NvidiaSmartMutationCanaryRuntimeReceipt receipt,
        IReadOnlyDictionary<uint, ProfileSettingSnapshot> current,
        out ProfileStateDocument? state)
    {
        state = null;
        try
        {
            // An active transaction for a SMART profile id is required, and the canary must sit in
            // a phase where the product mutation may be live.
            var profileState = LoadStateIncludingSmartPreparing();
            if (profileState is null ||
                profileState.Lifecycle != NvidiaProfileTransactionLifecycle.Active ||
                !IsSmartStateProfileId(profileState.ProfileId) ||
                !CanaryStatePermitsActiveProductRecovery(receipt.StateDocument))
            {
                return false;
            }

            var smartPaths = CreateProductionSmartStatePaths();
            // The stored original, expected and applied snapshots are read in Snapshot validation
            // mode and converted to core snapshots for exact comparison.
            var naturalBase = ToCoreSnapshot(ReadBaseProfileSettings(
                smartPaths.OriginalPath,
                NvidiaNipProfileValidationMode.Snapshot));
            var expected = ToCoreSnapshot(ReadBaseProfileSettings(
                smartPaths.ExpectedPath,
                NvidiaNipProfileValidationMode.Snapshot));
            var applied = ToCoreSnapshot(ReadBaseProfileSettings(
                smartPaths.AppliedPath,
                NvidiaNipProfileValidationMode.Snapshot));
            var currentSnapshot = ToCoreSnapshot(current);
            // The recorded original must equal the precondition the canary set up. The expected
            // and applied files must match each other, and the live settings must match the
            // applied state and carry the canary value "1". Finally, the adjudicator must allow a
            // restore from the active lifecycle.
            if (!NvidiaProfileOwnershipAdjudicator.ExactStateEquals(naturalBase, receipt.PreconditionExpected) ||
                !NvidiaProfileOwnershipAdjudicator.ExactStateEquals(expected, applied) ||
                !NvidiaProfileOwnershipAdjudicator.ExactStateEquals(currentSnapshot, applied) ||
                !HasExactSmartMutationCanaryValue(current, "1") ||
                !NvidiaProfileOwnershipAdjudicator.CanRestore(profileState.Lifecycle, currentSnapshot, applied))
            {
                return false;
            }

            state = profileState;
            return true;
        }
        catch (Exception ex) when (IsSmartExpectedFailure(ex))
        {
            // Read or parse failures that IsSmartExpectedFailure accepts count as "not
            // recoverable" instead of propagating.
            return false;
        }
    }

    /// <summary>
    /// Allows active product recovery only after a verified precondition, before any product
    /// Restore attempt, and without recovery already required. The phase must be SmartApplying,
    /// SmartApplyVerified or ProductRestoring. The phase parse here is case-sensitive because no
    /// ignoreCase argument is given.
    /// </summary>
    private static bool CanaryStatePermitsActiveProductRecovery(
        NvidiaSmartMutationCanaryStateDocument state)
    {
        if (!state.PreconditionVerified || state.RecoveryRequired ||
            state.ProductRestoreAttempted ||
            !Enum.TryParse<NvidiaSmartMutationCanaryPhase>(state.Phase, out var phase))
        {
            return false;
        }

        return phase is NvidiaSmartMutationCanaryPhase.SmartApplying or
            NvidiaSmartMutationCanaryPhase.SmartApplyVerified or
            NvidiaSmartMutationCanaryPhase.ProductRestoring;
    }

    /// <summary>
    /// Records a recovery failure against the receipt. If that write succeeds, the given recovery
    /// status is kept and the result is marked as needing recovery. With no receipt, or when the
    /// write fails, the result becomes a persistence failure.
    /// </summary>
    private static NvidiaSmartMutationCanaryRecoveryResult PersistSmartMutationCanaryRecoveryFailure(
        ref NvidiaSmartMutationCanaryRuntimeReceipt? receipt,
        NvidiaSmartMutationCanaryRecoveryResult recoveryResult,
        NvidiaSmartMutationCanaryResult canaryResult,
        NvidiaSmartMutationCanaryStatus status)
    {
        return receipt is not null &&
               TryPersistSmartMutationCanaryRecoveryState(ref receipt, status, canaryResult)
            ? recoveryResult with
            {
                Status = recoveryResult.Status,
                ReceiptValidated = true,
                RecoveryRequired = true,
                Complete = false,
            }
            : CreateSmartMutationCanaryRecoveryPersistenceFailure(recoveryResult);
    }

    /// <summary>
    /// Always marks the result as having evidence present and needing recovery, with the cycle
    /// incomplete. The persisted status is the given status. Only when there is no receipt, or the
    /// write fails, is the returned status changed to RecoveryStatePersistenceFailed; all other
    /// fields are kept.
    /// </summary>
    private static NvidiaSmartMutationCanaryResult PersistSmartMutationCanaryTerminalFailure(
        ref NvidiaSmartMutationCanaryRuntimeReceipt? receipt,
        NvidiaSmartMutationCanaryStatus status,
        NvidiaSmartMutationCanaryResult result)
    {
        var failure = result with
        {
            Status = status,
            CanaryEvidencePresent = true,
            RecoveryRequired = true,
            CompleteCycle = false,
        };
        return receipt is not null &&
               TryPersistSmartMutationCanaryRecoveryState(ref receipt, status, failure)
            ? failure
            : failure with { Status = NvidiaSmartMutationCanaryStatus.RecoveryStatePersistenceFailed };
    }

    /// <summary>
    /// Shared result for every path where state could not be recorded. Evidence is reported as not
    /// cleaned and recovery as still required.
    /// </summary>
    private static NvidiaSmartMutationCanaryRecoveryResult CreateSmartMutationCanaryRecoveryPersistenceFailure(
        NvidiaSmartMutationCanaryRecoveryResult recoveryResult)
    {
        return recoveryResult with
        {
            Status = NvidiaSmartMutationCanaryRecoveryStatus.RecoveryStatePersistenceFailed,
            ReceiptValidated = true,
            EvidenceCleaned = false,
            RecoveryRequired = true,
            Complete = false,
        };
    }

    /// <summary>
    /// Finishes a recovery by first recording the RecoveryCleanupPending phase and then deleting
    /// the canary evidence. On success, the ref receipt is set to null so the caller can no longer
    /// use the deleted receipt.
    /// </summary>
    private static NvidiaSmartMutationCanaryRecoveryResult CompleteSmartMutationCanaryRecoveryCleanup(
        ref NvidiaSmartMutationCanaryRuntimeReceipt? receipt,
        NvidiaSmartMutationCanaryResult canaryResult,
        NvidiaSmartMutationCanaryRecoveryResult recoveryResult,
        NvidiaSmartMutationCanaryRecoveryStatus successStatus)
    {
        if (receipt is null)
        {
            return CreateSmartMutationCanaryRecoveryPersistenceFailure(recoveryResult);
        }

        // The pending state states that the production profile is gone and no recovery remains, so
        // an interrupted cleanup leaves a state that the coherence check accepts: phase
        // RecoveryCleanupPending needs the matching status.
        canaryResult = canaryResult with
        {
            Status = NvidiaSmartMutationCanaryStatus.RecoveryCleanupPending,
            ProductionCurrentPresent = false,
            CanaryEvidencePresent = true,
            RecoveryRequired = false,
            CompleteCycle = false,
        };
        try
        {
            // The returned receipt replaces the caller's copy, so any later persistence works from
            // the newest recorded state.
            receipt = PersistSmartMutationCanaryState(
                receipt,
                NvidiaSmartMutationCanaryPhase.RecoveryCleanupPending,
                NvidiaSmartMutationCanaryStatus.RecoveryCleanupPending,
                canaryResult);
        }
        catch (Exception ex) when (IsSmartExpectedFailure(ex))
        {
            return CreateSmartMutationCanaryRecoveryPersistenceFailure(recoveryResult);
        }

        if (!TryCleanupSmartMutationCanaryReceipt(receipt))
        {
            // If cleanup fails, the EvidenceCleanupFailed status is recorded against the
            // still-present receipt, so the leftover evidence is described by its own state.
            return PersistSmartMutationCanaryRecoveryFailure(
                ref receipt,
                recoveryResult with
                {
                    Status = NvidiaSmartMutationCanaryRecoveryStatus.EvidenceCleanupFailed,
                    RecoveryRequired = true,
                },
                canaryResult,
                NvidiaSmartMutationCanaryStatus.EvidenceCleanupFailed);
        }

        receipt = null;
        return recoveryResult with
        {
            Status = successStatus,
            ReceiptValidated = true,
            EvidenceCleaned = true,
            RecoveryRequired = false,
            Complete = true,
        };
    }

    /// <summary>
    /// Runs the natural safety Restore as the final recovery step and maps its canary result onto a
    /// recovery result.
    /// </summary>
    private NvidiaSmartMutationCanaryRecoveryResult
        ExecuteSmartMutationCanaryRecoveryNaturalSafetyRestore(
            NvidiaSmartMutationCanaryRuntimeReceipt receipt,
            NvidiaSmartMutationCanaryResult canaryResult,
            NvidiaSmartMutationCanaryRecoveryResult recoveryResult)
    {
        // Before the restore runs, the result is seeded to show that the precondition was
        // attempted and verified and that no production profile is present.
        canaryResult = canaryResult with
        {
            Status = NvidiaSmartMutationCanaryStatus.NaturalSafetyRestoreVerified,
            PreconditionAttempted = true,
            PreconditionVerified = true,
            ProductionCurrentPresent = false,
            CanaryEvidencePresent = true,
            RecoveryRequired = false,
            CompleteCycle = false,
        };
        // The cycle is not marked complete, and NaturalSafetyRestoreVerified is the status
        // reported after a successful restore and cleanup.
        var safetyResult = ExecuteSmartMutationCanaryNaturalSafetyRestore(
            receipt,
            canaryResult,
            completeCycle: false,
            NvidiaSmartMutationCanaryStatus.NaturalSafetyRestoreVerified);
        // Success needs three things: a verified restore, evidence already removed, and no
        // remaining recovery. A verified restore whose evidence cleanup failed still falls through
        // to the failure mapping.
        if (safetyResult.NaturalSafetyRestoreVerified &&
            !safetyResult.CanaryEvidencePresent &&
            !safetyResult.RecoveryRequired)
        {
            return recoveryResult with
            {
                Status = NvidiaSmartMutationCanaryRecoveryStatus.Complete,
                ReceiptValidated = true,
                NaturalSafetyRestoreAttempted = safetyResult.NaturalSafetyRestoreAttempted,
                NaturalSafetyRestoreVerified = true,
                EvidenceCleaned = true,
                RecoveryRequired = false,
                Complete = true,
            };
        }

        // Failure statuses with a direct recovery equivalent are carried over. Any other status,
        // such as RecoveryRequired, is reported as NaturalSafetyRestoreRequired.
        var failureStatus = safetyResult.Status switch
        {
            NvidiaSmartMutationCanaryStatus.ProcessQuiescenceUnverified =>
                NvidiaSmartMutationCanaryRecoveryStatus.ProcessQuiescenceUnverified,
            NvidiaSmartMutationCanaryStatus.RecoveryStatePersistenceFailed =>
                NvidiaSmartMutationCanaryRecoveryStatus.RecoveryStatePersistenceFailed,
            NvidiaSmartMutationCanaryStatus.EvidenceCleanupFailed =>
                NvidiaSmartMutationCanaryRecoveryStatus.EvidenceCleanupFailed,
            _ => NvidiaSmartMutationCanaryRecoveryStatus.NaturalSafetyRestoreRequired,
        };
        return recoveryResult with
        {
            Status = failureStatus,
            ReceiptValidated = true,
            NaturalSafetyRestoreAttempted = safetyResult.NaturalSafetyRestoreAttempted,
            NaturalSafetyRestoreVerified = safetyResult.NaturalSafetyRestoreVerified,
            EvidenceCleaned = false,
            RecoveryRequired = true,
            Complete = false,
        };
    }

    /// <summary>
    /// Decides how to unwind a failed canary run, from the least to the most invasive action. If no
    /// further inspector use is safe, the failure is only recorded. Without a receipt, the result
    /// only reports whether evidence exists. If the precondition cannot have run, the evidence is
    /// removed. Otherwise, a product Restore may be attempted once, and then the natural safety
    /// Restore runs.
    /// </summary>
    private NvidiaSmartMutationCanaryResult RecoverSmartMutationCanaryFailure(
        NvidiaSmartMutationCanaryRuntimeReceipt? receipt,
        NvidiaSmartMutationCanaryResult result,
        NvidiaSmartInternalActivationResult? activation,
        bool preconditionMayHaveExecuted,
        bool followUpNpiOperationSafe,
        bool productRestoreAttempted,
        NvidiaSmartMutationCanaryStatus failureStatus)
    {
        // When a follow-up inspector operation is not safe, no restore is tried, and the result is
        // always ProcessQuiescenceUnverified with recovery required.
        if (!followUpNpiOperationSafe)
        {
            if (receipt is null)
            {
                return result with
                {
                    Status = NvidiaSmartMutationCanaryStatus.ProcessQuiescenceUnverified,
                    CanaryEvidencePresent = SmartMutationCanaryEvidenceExists(),
                    RecoveryRequired = true,
                };
            }

            return PersistSmartMutationCanaryTerminalFailure(
                ref receipt,
                NvidiaSmartMutationCanaryStatus.ProcessQuiescenceUnverified,
                result);
        }

        // With no receipt there is nothing to persist against. Recovery is required exactly when
        // canary evidence is found on disk.
        if (receipt is null)
        {
            var hasEvidence = SmartMutationCanaryEvidenceExists();
            return result with
            {
                Status = failureStatus,
                CanaryEvidencePresent = hasEvidence,
                RecoveryRequired = hasEvidence,
            };
        }

        // When the precondition cannot have executed, the profile is unchanged. Cleanup is
        // recorded as pending before the evidence is deleted, and a successful delete reports the
        // original failure with no recovery needed.
        if (!preconditionMayHaveExecuted)
        {
            try
            {
                receipt = PersistSmartMutationCanaryState(
                    receipt,
                    NvidiaSmartMutationCanaryPhase.RecoveryCleanupPending,
                    NvidiaSmartMutationCanaryStatus.RecoveryCleanupPending,
                    result with
                    {
                        Status = NvidiaSmartMutationCanaryStatus.RecoveryCleanupPending,
                        CanaryEvidencePresent = true,
                        RecoveryRequired = false,
                        CompleteCycle = false,
                    });
            }
            catch (Exception ex) when (IsSmartExpectedFailure(ex))
            {
                return result with
                {
                    Status = NvidiaSmartMutationCanaryStatus.RecoveryStatePersistenceFailed,
                    CanaryEvidencePresent = true,
                    RecoveryRequired = true,
                    CompleteCycle = false,
                };
            }

            return TryCleanupSmartMutationCanaryReceipt(receipt)
                ? result with
                {
                    Status = failureStatus,
                    CanaryEvidencePresent = false,
                    RecoveryRequired = false,
                }
                : PersistSmartMutationCanaryTerminalFailure(
                    ref receipt,
                    NvidiaSmartMutationCanaryStatus.EvidenceCleanupFailed,
                    result);
        }

        // A result that already needs recovery is persisted as RecoveryRequired. A production
        // profile is counted as present when either the result or the activation says a restore is
        // needed.
        if (result.RecoveryRequired)
        {
            return PersistSmartMutationCanaryTerminalFailure(
                ref receipt,
                NvidiaSmartMutationCanaryStatus.RecoveryRequired,
                result with
                {
                    ProductionCurrentPresent = result.ProductionCurrentPresent ||
                                               activation?.RestoreRequired == true,
                });
        }

        var ownershipStatus = InspectSmartLiveAcceptanceOwnership(CancellationToken.None);
        // A product Restore is attempted only when none has been tried yet, the activation says a
        // restore is needed, and the live ownership confirms an existing SMART ownership to
        // restore.
        if (!productRestoreAttempted &&
            activation?.RestoreRequired == true &&
            ownershipStatus == NvidiaSmartInternalActivationStatus.ExistingOwnershipRequiresRestore)
        {
            // The attempt flag is set before the restore call, so every later persisted result
            // records that a restore was tried, even a failed one.
            result = result with { ProductRestoreAttempted = true };
            var restore = RestoreSmartMutationCanaryProduct(activation, ref productRestoreAttempted);
            var exactRestore = restore.Status == NvidiaSmartInternalActivationStatus.ExactRestoreVerified &&
                              restore.ExactRestoreVerified &&
                              !restore.RestoreRequired &&
                              !restore.RecoveryRequired;
            var productRestoreVerified = false;
            if (exactRestore)
            {
                try
                {
                    // Verification runs only after an exact restore. It reads the live Base
                    // Profile again to confirm that the precondition state came back.
                    productRestoreVerified = VerifySmartMutationCanaryProductRestore(receipt);
                }
                catch (NvidiaProfileInspectorProcessLifetimeException lifetime)
                {
                    // Only a lifetime failure classified as needing recovery with no further
                    // inspector use stops the run here. Other lifetime failures leave
                    // productRestoreVerified false, and ownership is then inspected again.
                    if (ClassifyLifetimeFailureRecoveryDisposition(lifetime.Result) ==
                        NvidiaProfileLifetimeFailureRecoveryDisposition.RecoveryRequiredWithoutFurtherNpi)
                    {
                        return PersistSmartMutationCanaryTerminalFailure(
                            ref receipt,
                            NvidiaSmartMutationCanaryStatus.ProcessQuiescenceUnverified,
                            result with { ProductionCurrentPresent = false });
                    }
                }
            }

            if (exactRestore && productRestoreVerified)
            {
                result = result with
                {
                    ProductRestoreVerified = true,
                    ProductionCurrentPresent = false,
                };
                // A verified restore sets ownership to Ready directly, without inspecting it
                // again, which leads on to the natural safety Restore.
                ownershipStatus = NvidiaSmartInternalActivationStatus.Ready;
            }
            else
            {
                ownershipStatus = InspectSmartLiveAcceptanceOwnership(CancellationToken.None);
            }
        }

        if (ownershipStatus == NvidiaSmartInternalActivationStatus.Ready)
        {
            // The cycle is not marked complete and failureStatus is the terminal status, so even a
            // successful safety Restore reports the original failure status with no evidence and
            // no recovery needed.
            return ExecuteSmartMutationCanaryNaturalSafetyRestore(
                receipt,
                result,
                completeCycle: false,
                failureStatus);
        }

        // Ownership outcomes that point to a broken or unknown live state escalate to
        // RecoveryRequired. Other non-Ready outcomes keep the caller's failure status.
        var terminalStatus = ownershipStatus is NvidiaSmartInternalActivationStatus.DetectionFailed or
            NvidiaSmartInternalActivationStatus.RecoveryRequired or
            NvidiaSmartInternalActivationStatus.ApplyFailed
            ? NvidiaSmartMutationCanaryStatus.RecoveryRequired
            : failureStatus;
        return PersistSmartMutationCanaryTerminalFailure(
            ref receipt,
            terminalStatus,
            result with
            {
                ProductionCurrentPresent = ownershipStatus != NvidiaSmartInternalActivationStatus.Ready,
            });
    }

    /// <summary>
    /// Re-imports the saved natural Base Profile through the inspector, then verifies it and
    /// records each stage. The receipt is copied to mutableReceipt so that every persist, including
    /// those in the catch block, works on the latest recorded receipt. When completeCycle is false,
    /// success reports terminalFailureStatus; when it is true, success reports Complete.
    /// </summary>
    private NvidiaSmartMutationCanaryResult ExecuteSmartMutationCanaryNaturalSafetyRestore(
        NvidiaSmartMutationCanaryRuntimeReceipt receipt,
        NvidiaSmartMutationCanaryResult result,
        bool completeCycle,
        NvidiaSmartMutationCanaryStatus terminalFailureStatus)
    {
        NvidiaProfileTransactionWorkspace? workspace = null;
        var naturalSafetyRestoreAttempted = false;
        var mutableReceipt = receipt;
        try
        {
            // The process-wide gate is taken first and the inspector lock second. Both are held
            // through every live read, mutation and state write below.
            using var operationLease = WindowsNvidiaProfileOperationGate.Acquire(CancellationToken.None);
            lock (InspectorOperationSync)
            {
                // An invalid receipt returns without persisting anything. Nothing is written
                // against a receipt that cannot be trusted.
                if (!ValidateSmartMutationCanaryReceipt(receipt))
                {
                    return result with
                    {
                        Status = NvidiaSmartMutationCanaryStatus.NaturalSafetyRestoreRequired,
                        CanaryEvidencePresent = true,
                        RecoveryRequired = true,
                    };
                }

                var currentStatus = ClassifyCurrentOwnership();
                // A running inspector process, or any ownership other than Ready, blocks the
                // restore. This prevents a competing writer or a live SMART profile from being
                // overwritten.
                if (IsCanonicalInspectorProcessRunning() ||
                    currentStatus != NvidiaSmartInternalActivationStatus.Ready)
                {
                    return PersistSmartMutationCanaryTerminalFailure(
                        ref mutableReceipt,
                        NvidiaSmartMutationCanaryStatus.NaturalSafetyRestoreRequired,
                        result with
                        {
                            ProductionCurrentPresent = currentStatus != NvidiaSmartInternalActivationStatus.Ready,
                        });
                }

                var inspectorPath = EnsureManagedInspector();
                if (inspectorPath is null)
                {
                    return PersistSmartMutationCanaryTerminalFailure(
                        ref mutableReceipt,
                        NvidiaSmartMutationCanaryStatus.NaturalSafetyRestoreRequired,
                        result);
                }

                workspace = CreateTransactionWorkspace(
                    inspectorPath,
                    $"smart-canary-safety-{Guid.NewGuid():N}");
                var baseSettings = ReadBaseProfileSettings(
                    ExportCustomizedProfiles(workspace.InspectorPath),
                    NvidiaNipProfileValidationMode.LiveExport);
                // The live Base Profile must still be exactly the precondition state, with the
                // canary value "0". Anything else means the profile moved since the canary and
                // must not be replaced.
                if (!SettingsEqual(baseSettings, ToProfileSettingSnapshots(mutableReceipt.PreconditionExpected)) ||
                    !HasExactSmartMutationCanaryValue(baseSettings, "0"))
                {
                    return PersistSmartMutationCanaryTerminalFailure(
                        ref mutableReceipt,
                        NvidiaSmartMutationCanaryStatus.NaturalSafetyRestoreRequired,
                        result);
                }

                // The ReplaceImportSilent command is prepared from the natural snapshot file,
                // together with its recorded hash and byte length.
                using var preparedMutation = PrepareInspectorMutation(
                    workspace.InspectorPath,
                    NvidiaProfileInspectorAutomatedCommandKind.ReplaceImportSilent,
                    mutableReceipt.NaturalBaseProfilePath,
                    mutableReceipt.Receipt.NaturalSnapshotSha256,
                    mutableReceipt.Receipt.NaturalSnapshotByteLength);
                // The NaturalSafetyRestoring phase is recorded before the import runs, so an
                // interruption leaves state showing that a replacement may be in progress.
                mutableReceipt = PersistSmartMutationCanaryState(
                    mutableReceipt,
                    NvidiaSmartMutationCanaryPhase.NaturalSafetyRestoring,
                    terminalFailureStatus,
                    result);
                NvidiaProfileInspectorProcessLifetimeResult processLifetime;
                try
                {
                    // The live state is checked again just before execution against the settings
                    // read above. This narrows the window for a change between the check and the
                    // mutation.
                    RequireFreshPreMutationState(
                        workspace.InspectorPath,
                        baseSettings,
                        "SMART mutation-canary natural safety Restore");
                    processLifetime = ExecutePreparedInspectorMutation(preparedMutation);
                }
                catch (NvidiaProfileInspectorProcessLifetimeException lifetimeFailure)
                {
                    // A failed process launch still records whether the import may have run before
                    // the exception is rethrown to the outer catch.
                    naturalSafetyRestoreAttempted = lifetimeFailure.Result.ProcessMayHaveExecuted;
                    result = result with { NaturalSafetyRestoreAttempted = naturalSafetyRestoreAttempted };
                    throw;
                }
                naturalSafetyRestoreAttempted = processLifetime.ProcessMayHaveExecuted;
                result = result with { NaturalSafetyRestoreAttempted = naturalSafetyRestoreAttempted };
                // If the inspector process tree was not confirmed quiet, follow-up use is unsafe,
                // or rollback is not permitted, the workspace is kept and the case is handled as
                // an unverified process lifetime.
                if (!processLifetime.ProcessTreeQuiescenceVerified ||
                    !processLifetime.FollowUpNpiOperationSafe ||
                    !processLifetime.RollbackPermitted)
                {
                    workspace.RetainForUnverifiedProcessLifetime();
                    throw new NvidiaProfileInspectorProcessLifetimeException(processLifetime);
                }

                // WaitForProfile polls until the live profile equals the natural snapshot. The
                // result is then compared again, and ownership must be Ready, before the restore
                // counts as verified.
                var restored = WaitForProfile(
                    workspace.InspectorPath,
                    currentState => SettingsEqual(
                        currentState,
                        ToProfileSettingSnapshots(mutableReceipt.NaturalSnapshot)),
                    "the exact natural NVIDIA Base Profile");
                if (!SettingsEqual(restored.Settings, ToProfileSettingSnapshots(mutableReceipt.NaturalSnapshot)) ||
                    ClassifyCurrentOwnership() != NvidiaSmartInternalActivationStatus.Ready)
                {
                    throw new InvalidDataException(
                        "The natural safety Restore did not reproduce the complete natural Base Profile.");
                }

                result = result with
                {
                    NaturalSafetyRestoreVerified = true,
                    ProductionCurrentPresent = false,
                };
                // Two writes follow. The first records the verified restore; the second records
                // the final phase and status, which are Complete only for a full cycle.
                mutableReceipt = PersistSmartMutationCanaryState(
                    mutableReceipt,
                    NvidiaSmartMutationCanaryPhase.NaturalSafetyRestoreVerified,
                    terminalFailureStatus,
                    result);

                result = result with
                {
                    Status = completeCycle
                        ? NvidiaSmartMutationCanaryStatus.Complete
                        : NvidiaSmartMutationCanaryStatus.NaturalSafetyRestoreVerified,
                    CanaryEvidencePresent = true,
                    RecoveryRequired = false,
                    CompleteCycle = completeCycle,
                };
                mutableReceipt = PersistSmartMutationCanaryState(
                    mutableReceipt,
                    completeCycle
                        ? NvidiaSmartMutationCanaryPhase.Complete
                        : NvidiaSmartMutationCanaryPhase.NaturalSafetyRestoreVerified,
                    completeCycle
                        ? NvidiaSmartMutationCanaryStatus.Complete
                        : NvidiaSmartMutationCanaryStatus.NaturalSafetyRestoreVerified,
                    result);
            }

            // The workspace is disposed and set to null after the lock is released, so the finally
            // block does not dispose it twice.
            workspace.Dispose();
            workspace = null;
            // Evidence is deleted last. If the deletion fails, the run is recorded as
            // EvidenceCleanupFailed even though the restore was verified.
            if (!TryCleanupSmartMutationCanaryReceipt(mutableReceipt))
            {
                return PersistSmartMutationCanaryTerminalFailure(
                    ref mutableReceipt,
                    NvidiaSmartMutationCanaryStatus.EvidenceCleanupFailed,
                    result);
            }

            return result with
            {
                Status = completeCycle
                    ? NvidiaSmartMutationCanaryStatus.Complete
                    : terminalFailureStatus,
                CanaryEvidencePresent = false,
                RecoveryRequired = false,
                CompleteCycle = completeCycle,
            };
        }
        catch (Exception ex) when (IsSmartExpectedFailure(ex))
        {
            // The workspace is kept only for unverified process lifetimes. The failure is
            // persisted as ProcessQuiescenceUnverified in that case and as
            // NaturalSafetyRestoreRequired otherwise.
            if (workspace is not null && IsUnverifiedProcessLifetime(ex))
            {
                workspace.RetainForUnverifiedProcessLifetime();
            }
            return PersistSmartMutationCanaryTerminalFailure(
                ref mutableReceipt,
                IsUnverifiedProcessLifetime(ex)
                    ? NvidiaSmartMutationCanaryStatus.ProcessQuiescenceUnverified
                    : NvidiaSmartMutationCanaryStatus.NaturalSafetyRestoreRequired,
                result with
                {
                    NaturalSafetyRestoreAttempted = naturalSafetyRestoreAttempted,
                    CompleteCycle = false,
                });
        }
        finally
        {
            workspace?.Dispose();
        }
    }

    /// <summary>
    /// Read-only check that a product Restore brought the live Base Profile back to the
    /// precondition state with the canary value "0". Ownership must be Ready both before the export
    /// and after the comparison.
    /// </summary>
    private static bool VerifySmartMutationCanaryProductRestore(
        NvidiaSmartMutationCanaryRuntimeReceipt receipt)
    {
        NvidiaProfileTransactionWorkspace? workspace = null;
        try
        {
            using var operationLease = WindowsNvidiaProfileOperationGate.Acquire(CancellationToken.None);
            lock (InspectorOperationSync)
            {
                if (IsCanonicalInspectorProcessRunning() ||
                    ClassifyCurrentOwnership() != NvidiaSmartInternalActivationStatus.Ready ||
                    !ValidateSmartMutationCanaryReceipt(receipt))
                {
                    return false;
                }

                var inspectorPath = EnsureManagedInspector();
                if (inspectorPath is null)
                {
                    return false;
                }

                workspace = CreateTransactionWorkspace(
                    inspectorPath,
                    $"smart-canary-product-restore-{Guid.NewGuid():N}");
                var settings = ReadBaseProfileSettings(
                    ExportCustomizedProfiles(workspace.InspectorPath),
                    NvidiaNipProfileValidationMode.LiveExport);
                return SettingsEqual(
                        settings,
                        ToProfileSettingSnapshots(receipt.PreconditionExpected)) &&
                       HasExactSmartMutationCanaryValue(settings, "0") &&
                       ClassifyCurrentOwnership() == NvidiaSmartInternalActivationStatus.Ready;
            }
        }
        catch (NvidiaProfileInspectorProcessLifetimeException lifetimeFailure)
        {
            if (workspace is not null && IsUnverifiedProcessLifetime(lifetimeFailure))
            {
                workspace.RetainForUnverifiedProcessLifetime();
            }
            throw;
        }
        catch (Exception ex) when (IsSmartExpectedFailure(ex))
        {
            if (workspace is not null && IsUnverifiedProcessLifetime(ex))
            {
                workspace.RetainForUnverifiedProcessLifetime();
            }
            return false;
        }
        finally
        {
            workspace?.Dispose();
        }
    }

    /// <summary>
    /// Runs the product Restore at most once per recovery. Because the ref flag is set before
    /// Restore is called, an exception still leaves it marked as attempted, and a second call
    /// throws.
    /// </summary>
    private NvidiaSmartInternalActivationResult RestoreSmartMutationCanaryProduct(
        NvidiaSmartInternalActivationResult activation,
        ref bool productRestoreAttempted)
    {
        if (productRestoreAttempted)
        {
            throw new InvalidOperationException(
                "The SMART mutation-canary product Restore has already been attempted.");
        }

        productRestoreAttempted = true;
        var restore = Restore();
        // The raw Restore outcome is checked against the original activation before it is
        // returned.
        return VerifySmartLiveAcceptanceRestore(
            activation,
            restore,
            CancellationToken.None);
    }

    /// <summary>
    /// Copies the activation outcome onto the canary result. A missing evidence object gives a null
    /// plan id and the default device class. A production profile is reported as present whenever
    /// the activation says a restore is required.
    /// </summary>
    private static NvidiaSmartMutationCanaryResult ProjectSmartMutationCanaryActivation(
        NvidiaSmartMutationCanaryResult result,
        NvidiaSmartInternalActivationResult activation)
    {
        ArgumentNullException.ThrowIfNull(activation);
        return result with
        {
            SelectedPlanId = activation.Evidence?.SelectedPlanId,
            DeviceClass = activation.Evidence?.DeviceClass ?? default,
            SmartApplyAttempted = activation.ApplyAttempted,
            ProductionCurrentPresent = activation.RestoreRequired,
            RecoveryRequired = activation.RecoveryRequired,
        };
    }
}
