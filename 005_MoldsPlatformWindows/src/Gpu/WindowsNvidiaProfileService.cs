/*
 * Decides whether the Smart NVIDIA profile may be activated on this machine, and turns each
 * internal outcome into a customer-facing result. The live path checks the Windows build,
 * administrator rights and the permit. It then holds the operation gate and the inspector lock
 * while it reads the current ownership and, only if none exists, runs a fresh activation.
 * EvaluateSmartProfile builds a plan preview, hashes its evidence and requires every Smart
 * eligibility condition to hold. EvaluateSmartForTests runs the same evaluation and projections on
 * synthetic inputs. VerifySmartLiveAcceptanceRestore re-reads ownership after a restore to decide
 * whether the original state came back exactly.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Molds.Application.Presentation;
using Molds.Core.Domain;
using Molds.Core.Gpu;
using Molds.Platform.Windows.Detection;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    /// <summary>
    /// Each internal status maps to one customer status, and the guards require the result's flags
    /// to agree with that status. When they disagree, the result falls through to the ApplyFailed
    /// default. For example, AppliedAndVerified with RecoveryRequired set fails its own guard and
    /// is not RecoveryRequired, so it becomes ApplyFailed and keeps RecoveryRequired true. The
    /// default arm fills the four boolean positions with ApplyAttempted, whether evidence exists,
    /// RestoreRequired and RecoveryRequired, and the other arms use the same positions. NotElevated
    /// is shown to customers as DetectionFailed.
    /// </summary>
    private static NvidiaSmartCustomerActivationResult ProjectCustomerActivation(
        NvidiaSmartInternalActivationResult activation) => activation.Status switch
    {
        NvidiaSmartInternalActivationStatus.Ready => new(
            NvidiaSmartCustomerActivationStatus.Ready,
            activation.Evidence,
            false,
            false,
            false,
            false),
        NvidiaSmartInternalActivationStatus.AppliedAndVerified
            when activation.ApplyAttempted &&
                 activation.RestoreRequired &&
                 !activation.RecoveryRequired =>
            new(
                NvidiaSmartCustomerActivationStatus.AppliedAndVerified,
                activation.Evidence,
                true,
                true,
                true,
                false),
        NvidiaSmartInternalActivationStatus.NoMutationNeeded
            when !activation.ApplyAttempted &&
                 activation.RestoreRequired &&
                 !activation.RecoveryRequired =>
            new(
                NvidiaSmartCustomerActivationStatus.AlreadyActiveAndRestorable,
                activation.Evidence,
                false,
                true,
                true,
                false),
        NvidiaSmartInternalActivationStatus.NoMutationNeeded
            when !activation.ApplyAttempted &&
                 !activation.RestoreRequired &&
                 !activation.RecoveryRequired =>
            new(
                NvidiaSmartCustomerActivationStatus.NoMutationNeeded,
                activation.Evidence,
                false,
                true,
                false,
                false),
        NvidiaSmartInternalActivationStatus.ExistingOwnershipRequiresRestore
            when activation.RestoreRequired && !activation.RecoveryRequired =>
            new(
                NvidiaSmartCustomerActivationStatus.RequiresRestore,
                activation.Evidence,
                activation.ApplyAttempted,
                true,
                true,
                false),
        NvidiaSmartInternalActivationStatus.RecoveryRequired
            when activation.RecoveryRequired =>
            new(NvidiaSmartCustomerActivationStatus.RecoveryRequired,
                activation.Evidence,
                activation.ApplyAttempted,
                true,
                activation.RestoreRequired,
                true),
        NvidiaSmartInternalActivationStatus.NotElevated or
            NvidiaSmartInternalActivationStatus.DetectionFailed => new(
            NvidiaSmartCustomerActivationStatus.DetectionFailed,
            activation.Evidence,
            false,
            false,
            false,
            false),
        NvidiaSmartInternalActivationStatus.GraphicsEvidenceUnavailable or
            NvidiaSmartInternalActivationStatus.NvidiaGpuNotPresent or
            NvidiaSmartInternalActivationStatus.TopologyUnknown or
            NvidiaSmartInternalActivationStatus.TopologyContradictory or
            NvidiaSmartInternalActivationStatus.SmartIneligible => new(
            NvidiaSmartCustomerActivationStatus.Ineligible,
            activation.Evidence,
            false,
            false,
            false,
            false),
        _ => new(
            NvidiaSmartCustomerActivationStatus.ApplyFailed,
            activation.Evidence,
            activation.ApplyAttempted,
            activation.Evidence is not null,
            activation.RestoreRequired,
            activation.RecoveryRequired),
    };

    /// <summary>
    /// Builds a result with null evidence and every flag cleared, except that the last flag is set
    /// only when the status is RecoveryRequired.
    /// </summary>
    private static NvidiaSmartCustomerActivationResult WithoutCustomerEvidence(
        NvidiaSmartCustomerActivationStatus status) => new(
            status,
            null,
            false,
            false,
            false,
            status == NvidiaSmartCustomerActivationStatus.RecoveryRequired);

    /// <summary>
    /// A read-only ownership check that never applies anything. An old Windows build or missing
    /// elevation returns at once, before the gate is taken. Otherwise the result is the ownership
    /// classification made under the gate and lock.
    /// </summary>
    internal NvidiaSmartInternalActivationStatus
        InspectSmartLiveAcceptanceOwnership(
            CancellationToken cancellationToken)
    {
        // Builds earlier than 10.0.19041 are reported as DetectionFailed, not as a separate
        // status.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
        {
            return NvidiaSmartInternalActivationStatus.DetectionFailed;
        }

        if (!IsAdministrator())
        {
            return NvidiaSmartInternalActivationStatus.NotElevated;
        }

        try
        {
            // Both live entry points take the process-wide gate before the instance lock. Taking
            // them in the other order anywhere could deadlock against these callers. The lease is
            // released when the using scope ends, after the lock has been left.
            using var lease = WindowsNvidiaProfileOperationGate.Acquire(
                cancellationToken);
            lock (InspectorOperationSync)
            {
                // While the inspector process is running, ownership is not classified at all and
                // ApplyFailed is returned instead.
                return IsCanonicalInspectorProcessRunning()
                    ? NvidiaSmartInternalActivationStatus.ApplyFailed
                    : ClassifyCurrentOwnership();
            }
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            // Expected failures from the gate or from classification become RecoveryRequired.
            // VerifySmartLiveAcceptanceRestore then counts that as needing recovery.
            return NvidiaSmartInternalActivationStatus.RecoveryRequired;
        }
    }

    /// <summary>
    /// Checks run in a fixed order: Windows build, elevation, permit, then a running inspector and
    /// ownership under the gate and lock. Each early exit carries no evidence. Only Ready ownership
    /// reaches the fresh activation.
    /// </summary>
    internal NvidiaSmartInternalActivationResult ExecuteSmartForLiveAcceptance(
        NvidiaSmartLiveAcceptancePermit permit,
        CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
        {
            return NvidiaSmartInternalActivationResult.WithoutEvidence(
                NvidiaSmartInternalActivationStatus.DetectionFailed,
                false);
        }

        if (!IsAdministrator())
        {
            return NvidiaSmartInternalActivationResult.WithoutEvidence(
                NvidiaSmartInternalActivationStatus.NotElevated,
                false);
        }

        // A null permit is rejected the same way as one whose IsValid is false.
        if (permit is null || !permit.IsValid)
        {
            return NvidiaSmartInternalActivationResult.WithoutEvidence(
                NvidiaSmartInternalActivationStatus.InvalidAcceptancePermit,
                false);
        }

        try
        {
            using var lease = WindowsNvidiaProfileOperationGate.Acquire(
                cancellationToken);
            lock (InspectorOperationSync)
            {
                if (IsCanonicalInspectorProcessRunning())
                {
                    return NvidiaSmartInternalActivationResult
                        .WithoutEvidence(
                            NvidiaSmartInternalActivationStatus.ApplyFailed,
                            false);
                }

                var ownership = ClassifyCurrentOwnership();
                // Any ownership other than Ready is passed through unchanged. The recovery flag is
                // set only for RecoveryRequired, so ExistingOwnershipRequiresRestore comes back
                // with the flag false.
                if (ownership != NvidiaSmartInternalActivationStatus.Ready)
                {
                    return NvidiaSmartInternalActivationResult
                        .WithoutEvidence(
                            ownership,
                            ownership ==
                            NvidiaSmartInternalActivationStatus
                                .RecoveryRequired);
                }

                // Activation runs while the gate and lock are still held. Callers that use the
                // same gate and lock therefore cannot change ownership between this classification
                // and the activation.
                return ExecuteFreshSmartActivation(cancellationToken);
            }
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            // A cancellation requested through the caller's token is rethrown to the caller. An
            // OperationCanceledException raised while the token is not cancelled falls to the next
            // filter.
            throw;
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            // Other expected failures become ApplyFailed with no evidence and no recovery flag.
            return NvidiaSmartInternalActivationResult.WithoutEvidence(
                NvidiaSmartInternalActivationStatus.ApplyFailed,
                false);
        }
    }

    /// <summary>
    /// Runs fast detection first and feeds its result into detailed detection. Then the detected
    /// profile, not the process token, is checked for elevation before the Smart evaluation.
    /// </summary>
    private static SmartProfileEvaluation EvaluateFreshSmartProfile(
        CancellationToken cancellationToken)
    {
        SystemProfile profile;
        try
        {
            var detector = new WindowsSystemDetector();
            var fast = detector.DetectFast(cancellationToken);
            // Converting the ValueTask to a Task before blocking lets GetResult wait for it to
            // finish. A ValueTask backed by a source does not allow that directly.
            profile = detector.DetectDetailedAsync(fast, cancellationToken)
                .AsTask().GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            // An expected detection failure is reported as DetectionFailed with no evidence. A
            // cancellation of the caller's token is rethrown instead.
            return SmartProfileEvaluation.WithoutEvidence(
                NvidiaSmartInternalActivationStatus.DetectionFailed);
        }

        if (!profile.IsElevated)
        {
            return SmartProfileEvaluation.WithoutEvidence(
                NvidiaSmartInternalActivationStatus.NotElevated);
        }

        return EvaluateSmartProfile(profile);
    }

    /// <summary>
    /// Re-inspects ownership after a restore, then picks one of three outcomes. The restore counts
    /// as exact only if it succeeded, no restore authority is left, ownership is Ready again, and
    /// the activation it undid was AppliedAndVerified.
    /// </summary>
    internal NvidiaSmartInternalActivationResult
        VerifySmartLiveAcceptanceRestore(
            NvidiaSmartInternalActivationResult activation,
            NvidiaProfileOperationResult restore,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(activation);
        ArgumentNullException.ThrowIfNull(restore);

        var ownership =
            InspectSmartLiveAcceptanceOwnership(cancellationToken);
        // Recovery is needed if the activation already needed it, or if the fresh inspection could
        // not give a clean answer.
        var recoveryRequired = activation.RecoveryRequired ||
            ownership is
                NvidiaSmartInternalActivationStatus.NotElevated or
                NvidiaSmartInternalActivationStatus.DetectionFailed or
                NvidiaSmartInternalActivationStatus.RecoveryRequired or
                NvidiaSmartInternalActivationStatus.ApplyFailed;
        // A restore that reports CanRestore afterwards still holds restore authority, so it is
        // treated as unfinished. For example: the restore succeeded, ownership is
        // ExistingOwnershipRequiresRestore and the activation did not need recovery. The result is
        // RestoreFailed with RestoreRequired true.
        if (!restore.Succeeded || restore.CanRestore ||
            ownership != NvidiaSmartInternalActivationStatus.Ready)
        {
            return activation with
            {
                Status = recoveryRequired
                    ? NvidiaSmartInternalActivationStatus.RecoveryRequired
                    : NvidiaSmartInternalActivationStatus.RestoreFailed,
                RestoreRequired = ownership != NvidiaSmartInternalActivationStatus.Ready,
                RecoveryRequired = recoveryRequired,
                ExactRestoreVerified = false,
            };
        }

        // A clean restore of an activation that was never AppliedAndVerified is still
        // RestoreFailed. This branch leaves RecoveryRequired as the activation had it.
        if (activation.Status !=
            NvidiaSmartInternalActivationStatus.AppliedAndVerified)
        {
            return activation with
            {
                Status = NvidiaSmartInternalActivationStatus.RestoreFailed,
                RestoreRequired = false,
                ExactRestoreVerified = false,
            };
        }

        return activation with
        {
            Status = NvidiaSmartInternalActivationStatus.ExactRestoreVerified,
            RestoreRequired = false,
            RecoveryRequired = false,
            ExactRestoreVerified = true,
        };
    }

    /// <summary>
    /// Scenario checks run in a fixed order. The DetectionFailed and SmartIneligible scenarios win
    /// even over a non-elevated profile, and elevation is checked before the two ownership
    /// scenarios. Only after those does the synthetic profile go through the real
    /// EvaluateSmartProfile.
    /// </summary>
    internal static NvidiaSmartInternalActivationResult EvaluateSmartForTests(
        SystemProfile syntheticProfile,
        NvidiaSmartSyntheticTransactionResult syntheticTransaction,
        NvidiaSmartSyntheticRestoreResult syntheticRestore,
        NvidiaSmartInternalActivationTestScenario scenario)
    {
        ArgumentNullException.ThrowIfNull(syntheticProfile);
        ArgumentNullException.ThrowIfNull(syntheticTransaction);
        ArgumentNullException.ThrowIfNull(syntheticRestore);
        if (scenario == NvidiaSmartInternalActivationTestScenario.DetectionFailed)
        {
            return NvidiaSmartInternalActivationResult.WithoutEvidence(
                NvidiaSmartInternalActivationStatus.DetectionFailed,
                false);
        }

        if (scenario == NvidiaSmartInternalActivationTestScenario.SmartIneligible)
        {
            return NvidiaSmartInternalActivationResult.WithoutEvidence(
                NvidiaSmartInternalActivationStatus.SmartIneligible,
                false);
        }

        if (!syntheticProfile.IsElevated)
        {
            return NvidiaSmartInternalActivationResult.WithoutEvidence(
                NvidiaSmartInternalActivationStatus.NotElevated,
                false);
        }

        if (scenario == NvidiaSmartInternalActivationTestScenario
            .ExistingOwnership)
        {
            return NvidiaSmartInternalActivationResult.WithoutEvidence(
                NvidiaSmartInternalActivationStatus
                    .ExistingOwnershipRequiresRestore,
                false);
        }

        if (scenario == NvidiaSmartInternalActivationTestScenario
            .RecoveryRequiredOwnership)
        {
            return NvidiaSmartInternalActivationResult.WithoutEvidence(
                NvidiaSmartInternalActivationStatus.RecoveryRequired,
                true);
        }

        var evaluation = EvaluateSmartProfile(syntheticProfile);
        // EvaluateOnly stops after evaluation, so a Ready result comes back without applying
        // anything.
        if (evaluation.Result.Status != NvidiaSmartInternalActivationStatus.Ready ||
            scenario == NvidiaSmartInternalActivationTestScenario.EvaluateOnly)
        {
            return evaluation.Result;
        }

        // The Ready evaluation is projected through the synthetic transaction, so the result keeps
        // the evaluation's evidence.
        var applied = ProjectSyntheticTransaction(
            evaluation.Result,
            syntheticTransaction);
        // Only the ApplyAndRestore scenario continues to a restore, and only after a verified
        // apply. A failed apply is never restored.
        if (scenario !=
                NvidiaSmartInternalActivationTestScenario.ApplyAndRestore ||
            applied.Status !=
                NvidiaSmartInternalActivationStatus.AppliedAndVerified)
        {
            return applied;
        }

        return ProjectSyntheticRestore(applied, syntheticRestore);
    }

    /// <summary>
    /// Absent ownership means Ready and Active means a restore is required first. Every other
    /// inspection result, and any expected exception, means recovery is required.
    /// </summary>
    private static NvidiaSmartInternalActivationStatus
        ClassifyCurrentOwnership()
    {
        try
        {
            return InspectCurrentSmartOwnership() switch
            {
                NvidiaSmartOwnershipInspectionStatus.Absent =>
                    NvidiaSmartInternalActivationStatus.Ready,
                NvidiaSmartOwnershipInspectionStatus.Active =>
                    NvidiaSmartInternalActivationStatus
                        .ExistingOwnershipRequiresRestore,
                _ => NvidiaSmartInternalActivationStatus.RecoveryRequired,
            };
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return NvidiaSmartInternalActivationStatus.RecoveryRequired;
        }
    }

    /// <summary>
    /// No loadable state counts as Absent only when the state root itself is absent. A root that
    /// exists without a loadable state, or any other presence value, needs recovery.
    /// </summary>
    private static NvidiaSmartOwnershipInspectionStatus
        InspectCurrentSmartOwnership()
    {
        var paths = CreateProductionSmartStatePaths();
        // This loader also returns states that are still preparing, so a half-written activation
        // is seen here.
        var state = LoadStateIncludingSmartPreparing();
        if (state is null)
        {
            var rootPresence = GetSmartPathPresence(paths.StateRoot);
            return rootPresence == SmartPathPresence.Absent
                ? NvidiaSmartOwnershipInspectionStatus.Absent
                : NvidiaSmartOwnershipInspectionStatus.RecoveryRequired;
        }

        // A loaded state in any lifecycle other than Active, such as one that is still
        // preparing, is treated as needing recovery.
        return state.Lifecycle == NvidiaProfileTransactionLifecycle.Active
            ? NvidiaSmartOwnershipInspectionStatus.Active
            : NvidiaSmartOwnershipInspectionStatus.RecoveryRequired;
    }

    /// <summary>
    /// Evidence is built before any check, so every blocked result carries it. The blocks are
    /// checked in order: detection error, incomplete adapter enumeration, no NVIDIA GPU, unknown
    /// topology, contradictory topology, then the full eligibility test.
    /// </summary>
    private static SmartProfileEvaluation EvaluateSmartProfile(
        SystemProfile systemProfile)
    {
        var preview = new NvidiaProfilePlanPreviewFactory()
            .CreatePreview(systemProfile);
        var resolution = preview.SmartResolution;
        var evidence = CreateEvidence(preview, resolution);

        if (preview.ResolverEvidence.GraphicsAdapterStatus ==
            GraphicsAdapterEnumerationStatus.DetectionError)
        {
            return SmartProfileEvaluation.Blocked(
                NvidiaSmartInternalActivationStatus.DetectionFailed,
                evidence);
        }

        if (preview.ResolverEvidence.GraphicsAdapterStatus !=
            GraphicsAdapterEnumerationStatus.Complete)
        {
            return SmartProfileEvaluation.Blocked(
                NvidiaSmartInternalActivationStatus
                    .GraphicsEvidenceUnavailable,
                evidence);
        }

        // HasNvidiaGpu is nullable, and both null and false block here.
        if (preview.ResolverEvidence.HasNvidiaGpu != true)
        {
            return SmartProfileEvaluation.Blocked(
                NvidiaSmartInternalActivationStatus.NvidiaGpuNotPresent,
                evidence);
        }

        // A null resolution passes both topology checks, because its BlockingReason compares as
        // null. It then fails the eligibility test at its first term.
        if (resolution?.BlockingReason ==
            NvidiaProfilePlanBlockingReason.DeviceTopologyUnknown)
        {
            return SmartProfileEvaluation.Blocked(
                NvidiaSmartInternalActivationStatus.TopologyUnknown,
                evidence);
        }

        if (resolution?.BlockingReason ==
            NvidiaProfilePlanBlockingReason.DeviceTopologyContradictory)
        {
            return SmartProfileEvaluation.Blocked(
                NvidiaSmartInternalActivationStatus.TopologyContradictory,
                evidence);
        }

        // Every term must hold. The preview must be resolved, eligible and preview-only with no
        // apply authority. Preferred, recommended and requested tiers must all be Smart, the
        // resolution must be unblocked with no detail, and its plan must be the recommended one
        // and match the device class. For example, SmartLaptop selected on a Desktop device class
        // gives SmartIneligible.
        var smartEligible = resolution is not null &&
            preview.PreviewStatus ==
                NvidiaProfilePlanPreviewStatus.Resolved &&
            preview.RecommendationStatus ==
                NvidiaProfilePlanRecommendationStatus.Eligible &&
            preview.Authority ==
                NvidiaProfilePlanPreviewAuthority.PreviewOnly &&
            preview.HasApplyAuthority == false &&
            preview.PreferredTier == NvidiaProfileRequestedTier.Smart &&
            preview.RecommendedTier == NvidiaProfileRequestedTier.Smart &&
            resolution.RequestedTier == NvidiaProfileRequestedTier.Smart &&
            resolution.IsEligible &&
            !resolution.IsBlocked &&
            resolution.BlockingReason ==
                NvidiaProfilePlanBlockingReason.None &&
            string.IsNullOrEmpty(resolution.BlockingDetail) &&
            resolution.SelectedPlanId == preview.RecommendedPlanId &&
            IsExactSmartPlanDevicePair(
                resolution.SelectedPlanId,
                resolution.DeviceClass);

        // Only the Ready evaluation carries the resolution. All its activation flags start false,
        // and the later projections set them.
        return smartEligible
            ? new SmartProfileEvaluation(
                new NvidiaSmartInternalActivationResult(
                    NvidiaSmartInternalActivationStatus.Ready,
                    evidence,
                    false,
                    false,
                    false,
                    false),
                resolution)
            : SmartProfileEvaluation.Blocked(
                NvidiaSmartInternalActivationStatus.SmartIneligible,
                evidence);
    }

    /// <summary>
    /// Maps a real apply transaction to an internal result, testing the branches in order. Because
    /// of that order, a RequiresRestoreBeforeSwitch transaction with RecoveryRequired set maps to
    /// ExistingOwnershipRequiresRestore, not RecoveryRequired. A NoMutationNeeded transaction with
    /// RecoveryRequired set skips its own branch and lands in the recovery branch.
    /// </summary>
    private static NvidiaSmartInternalActivationResult ProjectTransaction(
        NvidiaSmartInternalActivationResult ready,
        NvidiaSmartApplyTransactionResult transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        var expectedPlanId = ready.Evidence?.SelectedPlanId;
        // Success must be shown by every step together. The import must have been launched,
        // resumed, quiesced and attempted. The post-state must be verified with no rollback, the
        // final state must be Active with restore authority, and the plan id must equal
        // the one in the evidence. A null expected plan id never matches a real one.
        if (transaction.Status == NvidiaSmartApplyTransactionStatus.AppliedAndVerified &&
            transaction.FailureStatus is null &&
            transaction.ImportLaunchRequested &&
            transaction.ImportProcessResumed &&
            transaction.ProcessTreeQuiescenceVerified &&
            transaction.ImportAttempted &&
            transaction.PostStateVerified &&
            !transaction.RollbackAttempted &&
            !transaction.RollbackVerified &&
            transaction.FinalLifecycle ==
                NvidiaProfileTransactionLifecycle.Active &&
            transaction.RestoreAuthorityAvailable &&
            !transaction.RecoveryRequired &&
            transaction.PlanId == expectedPlanId)
        {
            // ImportAttempted has already been required true here, so ApplyAttempted is true.
            // Restore is required because the applied profile now owns the state.
            return ready with
            {
                Status = NvidiaSmartInternalActivationStatus.AppliedAndVerified,
                ApplyAttempted = transaction.ImportAttempted,
                RestoreRequired = true,
            };
        }

        if (
            transaction.Status ==
                NvidiaSmartApplyTransactionStatus.NoMutationNeeded &&
            !transaction.ImportAttempted &&
            !transaction.RecoveryRequired)
        {
            // RestoreRequired follows the transaction's restore authority. An existing restorable
            // profile therefore keeps RestoreRequired true, and ProjectCustomerActivation shows it
            // as AlreadyActiveAndRestorable.
            return ready with
            {
                Status = NvidiaSmartInternalActivationStatus.NoMutationNeeded,
                ApplyAttempted = false,
                RestoreRequired = transaction.RestoreAuthorityAvailable,
            };
        }

        if (transaction.Status is
            NvidiaSmartApplyTransactionStatus.RequiresRestoreBeforeSwitch or
            NvidiaSmartApplyTransactionStatus.RequiresRestoreBeforeDefinitionUpdate)
        {
            return ready with
            {
                Status = NvidiaSmartInternalActivationStatus
                    .ExistingOwnershipRequiresRestore,
                ApplyAttempted = transaction.ImportAttempted,
                RestoreRequired = transaction.RestoreAuthorityAvailable,
            };
        }

        if ((transaction.RecoveryRequired ||
                transaction.FinalLifecycle ==
                    NvidiaProfileTransactionLifecycle.RecoveryRequired) ||
            transaction.Status is
                NvidiaSmartApplyTransactionStatus.StateAuthorityUnavailable or
                NvidiaSmartApplyTransactionStatus.RollbackFailedRecoveryRequired or
                NvidiaSmartApplyTransactionStatus.ProcessQuiescenceUnverifiedRecoveryRequired)
        {
            // Any recovery signal, whether the flag, the final lifecycle or one of the three
            // statuses, sets RecoveryRequired on the result.
            return ready with
            {
                Status = NvidiaSmartInternalActivationStatus.RecoveryRequired,
                ApplyAttempted = transaction.ImportAttempted,
                RestoreRequired = transaction.RestoreAuthorityAvailable,
                RecoveryRequired = true,
            };
        }

        // Any remaining transaction is ApplyFailed, and RecoveryRequired keeps the value it had in
        // the Ready result.
        return ready with
        {
            Status = NvidiaSmartInternalActivationStatus.ApplyFailed,
            ApplyAttempted = transaction.ImportAttempted,
            RestoreRequired = transaction.RestoreAuthorityAvailable,
        };
    }

    /// <summary>
    /// The synthetic projection checks fewer facts than ProjectTransaction: there is no plan-id
    /// match, no post-state check and no rollback check. NoMutationNeeded is accepted only without
    /// restore authority and keeps the other flags from the Ready result. An AppliedAndVerified or
    /// NoMutationNeeded input that fails its guard falls to the default, where ApplyAttempted stays
    /// as it was in the Ready result.
    /// </summary>
    private static NvidiaSmartInternalActivationResult
        ProjectSyntheticTransaction(
            NvidiaSmartInternalActivationResult ready,
            NvidiaSmartSyntheticTransactionResult transaction) =>
        transaction.Status switch
        {
            NvidiaSmartSyntheticTransactionStatus.AppliedAndVerified
                when transaction.RestoreAuthorityAvailable &&
                     transaction.ImportLaunchRequested &&
                     transaction.ImportProcessResumed &&
                     transaction.ProcessTreeQuiescenceVerified &&
                     transaction.ImportAttempted => ready with
                    {
                        Status = NvidiaSmartInternalActivationStatus
                            .AppliedAndVerified,
                        ApplyAttempted = transaction.ImportAttempted,
                        RestoreRequired = true,
                    },
            NvidiaSmartSyntheticTransactionStatus.NoMutationNeeded
                when !transaction.RestoreAuthorityAvailable =>
                ready with
                {
                    Status = NvidiaSmartInternalActivationStatus
                        .NoMutationNeeded,
                },
            NvidiaSmartSyntheticTransactionStatus.RecoveryRequired => ready with
            {
                Status = NvidiaSmartInternalActivationStatus.RecoveryRequired,
                ApplyAttempted = transaction.ImportAttempted,
                RestoreRequired = transaction.RestoreAuthorityAvailable,
                RecoveryRequired = true,
            },
            NvidiaSmartSyntheticTransactionStatus.Failed => ready with
            {
                Status = NvidiaSmartInternalActivationStatus.ApplyFailed,
                ApplyAttempted = transaction.ImportAttempted,
                RestoreRequired = transaction.RestoreAuthorityAvailable,
            },
            _ => ready with
            {
                Status = NvidiaSmartInternalActivationStatus.ApplyFailed,
                RestoreRequired = transaction.RestoreAuthorityAvailable,
            },
        };

    /// <summary>
    /// RecoveryRequired is checked first. Success needs Succeeded, no ownership left and an exactly
    /// verified original state. For example, Succeeded with ExactOriginalStateVerified false gives
    /// RestoreFailed, and RestoreRequired then shows whether ownership is still present.
    /// </summary>
    private static NvidiaSmartInternalActivationResult ProjectSyntheticRestore(
        NvidiaSmartInternalActivationResult applied,
        NvidiaSmartSyntheticRestoreResult restore) =>
        restore.Status == NvidiaSmartSyntheticRestoreStatus.RecoveryRequired
            ? applied with
            {
                Status = NvidiaSmartInternalActivationStatus.RecoveryRequired,
                RestoreRequired = true,
                RecoveryRequired = true,
                ExactRestoreVerified = false,
            }
            : restore is
                {
                    Status: NvidiaSmartSyntheticRestoreStatus.Succeeded,
                    CurrentOwnershipPresent: false,
                    ExactOriginalStateVerified: true,
                }
                ? applied with
                {
                    Status = NvidiaSmartInternalActivationStatus
                        .ExactRestoreVerified,
                    RestoreRequired = false,
                    ExactRestoreVerified = true,
                }
                : applied with
                {
                    Status = NvidiaSmartInternalActivationStatus.RestoreFailed,
                    RestoreRequired = restore.CurrentOwnershipPresent,
                    ExactRestoreVerified = false,
                };

    /// <summary>
    /// Records the preview facts, plus a SHA-256 hash of a fixed text form of them written as
    /// upper-case hex. Equal facts always give the same hash. Changing any line, its order or the
    /// separator changes the hash for the same machine.
    /// </summary>
    private static NvidiaSmartInternalActivationEvidence CreateEvidence(
        NvidiaProfilePlanPreview preview,
        NvidiaProfilePlanResolution? resolution)
    {
        var raw = preview.ResolverEvidence;
        // With no resolution, the plan id is null and is written as "None". The device class falls
        // back to Unknown and the warnings to None.
        var planId = resolution?.SelectedPlanId;
        var deviceClass = resolution?.DeviceClass ??
            NvidiaProfileDeviceClass.Unknown;
        var warnings = resolution?.Warnings ??
            NvidiaProfilePlanWarning.None;
        // A fixed newline rather than the platform line ending keeps the hashed text identical on
        // every platform.
        const string separator = "\n";
        // Nullable booleans and counts are written as "Unknown" when absent. The warnings value is
        // written as its integer in the invariant culture, so the text does not depend on the
        // current locale.
        var evidenceLines = new[]
        {
            "schema=molds.nvidia.smart-internal-activation-evidence",
            "schemaVersion=1",
            "selectedPlanId=" + ToCanonicalPlanId(planId),
            "deviceClass=" + deviceClass.ToString(),
            "isPortable=" + ToTriState(raw.IsPortable),
            "hasBattery=" + ToTriState(raw.HasBattery),
            "isOnExternalPower=" + ToTriState(raw.IsOnExternalPower),
            "graphicsEnumerationStatus=" + raw.GraphicsAdapterStatus.ToString(),
            "nvidiaAdapterCount=" + ToNullableInteger(raw.NvidiaAdapterCount),
            "hasMultipleGpuVendorFamilies=" +
                ToTriState(raw.HasMultipleGpuVendorFamilies),
            "driverEvidenceStatus=" + raw.NvidiaDriverVersionStatus.ToString(),
            "storageEvidenceStatus=" + raw.SystemVolumeStatus.ToString(),
            "warnings=" + ((int)warnings).ToString(
                CultureInfo.InvariantCulture),
        };
        var canonical = string.Join(separator, evidenceLines);
        // The canonical text is encoded as UTF-8 before hashing. Only the hex digest is stored,
        // not the text itself.
        var hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        return new NvidiaSmartInternalActivationEvidence(
            planId,
            deviceClass,
            raw.IsPortable,
            raw.HasBattery,
            raw.IsOnExternalPower,
            raw.GraphicsAdapterStatus,
            raw.NvidiaAdapterCount,
            raw.HasMultipleGpuVendorFamilies,
            raw.NvidiaDriverVersionStatus,
            raw.SystemVolumeStatus,
            warnings,
            hash);
    }

    /// <summary>
    /// Exactly two pairs match: SmartDesktop with Desktop and SmartLaptop with Laptop. A null plan
    /// id, or a Smart plan on the other device class, returns false.
    /// </summary>
    private static bool IsExactSmartPlanDevicePair(
        NvidiaProfilePlanId? planId,
        NvidiaProfileDeviceClass deviceClass) => (planId, deviceClass) is
        (NvidiaProfilePlanId.SmartDesktop,
            NvidiaProfileDeviceClass.Desktop) or
        (NvidiaProfilePlanId.SmartLaptop,
            NvidiaProfileDeviceClass.Laptop);

    /// <summary>
    /// A null plan id becomes "None"; otherwise the plan's canonical id is written.
    /// </summary>
    private static string ToCanonicalPlanId(NvidiaProfilePlanId? planId) =>
        planId?.ToCanonicalId() ?? "None";

    /// <summary>
    /// Maps null, true and false to "Unknown", "True" and "False", independent of culture.
    /// </summary>
    private static string ToTriState(bool? value) =>
        value is null ? "Unknown" : value.Value ? "True" : "False";
    /// <summary>
    /// Writes the count in the invariant culture, so 2 becomes "2", and null becomes "Unknown".
    /// </summary>
    private static string ToNullableInteger(int? value) =>
        value?.ToString(CultureInfo.InvariantCulture) ?? "Unknown";
}
