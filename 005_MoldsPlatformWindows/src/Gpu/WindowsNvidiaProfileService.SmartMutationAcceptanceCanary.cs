/*
 * Runs a live acceptance canary for the SMART route on the Base Profile, and a separate entry that
 * recovers from an interrupted run. The canary captures the natural Base Profile, imports a
 * precondition state and proves it by read-back, lets the normal SMART route apply and then
 * Restore, and ends with a natural safety restore. It persists the receipt at each phase boundary,
 * and the recovery entry reloads that receipt. Recovery then compares the receipt with the live
 * profile and product ownership, and either only cleans up, resumes at the natural safety restore,
 * or first runs product Restore. Both entries take the profile operation gate and then
 * InspectorOperationSync, in that order.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Win32;
using Molds.Core.Execution;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    /// <summary>
    /// Drives one full canary cycle and reports it as a result record. The permit, platform and
    /// elevation gates return an empty result without touching anything. Every later exit either
    /// returns a result built up step by step in `result`, or routes a failure to
    /// RecoverSmartMutationCanaryFailure together with the phase status that was active when it
    /// failed.
    /// </summary>
    internal NvidiaSmartMutationCanaryResult ExecuteSmartMutationAcceptanceCanary(
        NvidiaSmartMutationCanaryPermit permit,
        CancellationToken cancellationToken)
    {
        // The property pattern rejects both a null permit and one whose IsValid is false, so a
        // missing permit is reported as InvalidPermit rather than throwing.
        if (permit is not { IsValid: true })
        {
            return NvidiaSmartMutationCanaryResult.Empty(
                NvidiaSmartMutationCanaryStatus.InvalidPermit);
        }
        // Below version 10.0.19041 the canary stops here with PlatformUnsupported, before any
        // lock, file or profile is touched.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
        {
            return NvidiaSmartMutationCanaryResult.Empty(
                NvidiaSmartMutationCanaryStatus.PlatformUnsupported);
        }
        // Elevation is checked before the gate is taken, so an unelevated caller never waits on
        // the lock.
        if (!IsAdministrator())
        {
            return NvidiaSmartMutationCanaryResult.Empty(
                NvidiaSmartMutationCanaryStatus.NotElevated);
        }

        // The receipt stays null until the natural snapshot is captured, so a failure before that
        // point reaches recovery with no receipt to update.
        NvidiaSmartMutationCanaryRuntimeReceipt? receipt = null;
        NvidiaSmartMutationCanaryResult result = NvidiaSmartMutationCanaryResult.Empty(
            NvidiaSmartMutationCanaryStatus.Ready);
        // The SMART activation result is only set once the product route has run, and is passed to
        // recovery so it can tell whether product state may exist.
        NvidiaSmartInternalActivationResult? smart = null;
        // These three flags carry process-lifetime knowledge out of the try block into
        // RecoverSmartMutationCanaryFailure. They record whether the inspector may have run,
        // whether an intermediate rollback is still permitted, and whether the product restore
        // kept a pre-process failure result.
        var processMayHaveExecuted = false;
        var allowIntermediateRollback = true;
        var directPreProcessFailureResultRetained = false;
        // `status` names the phase that is in progress and is reassigned just before each risky
        // step. A throw is then reported under that phase; for example, if WaitForProfile fails,
        // recovery receives PreconditionApplyFailed.
        var status = NvidiaSmartMutationCanaryStatus.NaturalSnapshotFailed;
        try
        {
            // The operation gate is acquired first and InspectorOperationSync second. The recovery
            // entry takes them in the same order. Acquire can observe the token, so cancellation
            // while waiting lands in the outer cancellation handler.
            using (IDisposable machineLock = WindowsNvidiaProfileOperationGate.Acquire(
                cancellationToken))
            {
                lock (InspectorOperationSync)
                {
                    // A running inspector process means the profile could change underneath the
                    // canary. The run stops and marks recovery required rather than waiting for
                    // the process to exit.
                    if (IsCanonicalInspectorProcessRunning())
                    {
                        result = result with
                        {
                            Status = NvidiaSmartMutationCanaryStatus.ProcessQuiescenceUnverified,
                            RecoveryRequired = true
                        };
                        return result;
                    }

                    // Ready means no product ownership is present.
                    // ExistingOwnershipRequiresRestore only blocks the canary without demanding
                    // recovery, while any other status also sets RecoveryRequired.
                    // ProductionCurrentPresent is set in both blocked cases.
                    var ownership = ClassifyCurrentOwnership();
                    if (ownership != NvidiaSmartInternalActivationStatus.Ready)
                    {
                        result = result with
                        {
                            Status = ownership == NvidiaSmartInternalActivationStatus.ExistingOwnershipRequiresRestore
                                ? NvidiaSmartMutationCanaryStatus.ExistingOwnershipBlocksCanary
                                : NvidiaSmartMutationCanaryStatus.RecoveryRequired,
                            ProductionCurrentPresent = true,
                            RecoveryRequired =
                                ownership != NvidiaSmartInternalActivationStatus.ExistingOwnershipRequiresRestore
                        };
                        return result;
                    }
                    // Leftover evidence from an earlier canary blocks a new run. A receipt that
                    // loads cleanly is stamped with a terminal
                    // ExistingCanaryEvidenceRequiresRecovery state through the ref argument.
                    // Evidence that cannot be loaded is only reported, because there is no receipt
                    // to write into.
                    if (SmartMutationCanaryEvidenceExists())
                    {
                        NvidiaSmartMutationCanaryReceiptLoadResult existing =
                            LoadSmartMutationCanaryReceiptForRecovery();
                        if (existing.Status == NvidiaSmartMutationCanaryReceiptLoadStatus.Loaded
                            && existing.Receipt is not null)
                        {
                            receipt = existing.Receipt;
                            result = PersistSmartMutationCanaryTerminalFailure(
                                ref receipt,
                                NvidiaSmartMutationCanaryStatus.ExistingCanaryEvidenceRequiresRecovery,
                                CreateSmartMutationCanaryResultFromState(receipt));
                        }
                        else
                        {
                            result = result with
                            {
                                Status = NvidiaSmartMutationCanaryStatus.ExistingCanaryEvidenceRequiresRecovery,
                                CanaryEvidencePresent = true,
                                RecoveryRequired = true
                            };
                        }
                        return result;
                    }
                    // The profiles root is only checked read-only here; a failed check returns
                    // RecoveryRequired instead of continuing onto an unproven store.
                    if (!WindowsNvidiaProfileProtectedStorage.VerifyAuthorityRootReadOnly(
                            GetProfilesRoot(), out _))
                    {
                        // A damaged or unproved root is never repaired by this diagnostic entry.
                        result = result with
                        {
                            Status = NvidiaSmartMutationCanaryStatus.RecoveryRequired,
                            RecoveryRequired = true
                        };
                        return result;
                    }
                    // A null inspector path means the managed inspector could not be provided,
                    // which is reported as RuntimeUnavailable before any workspace exists.
                    var inspectorPath = EnsureManagedInspector();
                    if (inspectorPath is null)
                    {
                        result = result with { Status = NvidiaSmartMutationCanaryStatus.RuntimeUnavailable };
                        return result;
                    }

                    using NvidiaProfileTransactionWorkspace workspace =
                        CreateTransactionWorkspace(
                            inspectorPath, $"smart-canary-natural-{Guid.NewGuid():N}");
                    // Everything that runs the inspector against the live profile sits inside this
                    // try, so the catch below can retain the workspace when a process lifetime
                    // could not be verified, before the using disposes it.
                    try
                    {
                        status = NvidiaSmartMutationCanaryStatus.NaturalSnapshotFailed;
                        // The natural snapshot is read from a live export of customized profiles,
                        // and its raw dictionary is kept for the freshness check just before the
                        // import.
                        Dictionary<uint, ProfileSettingSnapshot> natural = ReadBaseProfileSettings(
                            ExportCustomizedProfiles(workspace.InspectorPath),
                            NvidiaNipProfileValidationMode.LiveExport);
                        NvidiaProfileStateSnapshot naturalState = ToCoreSnapshot(natural);
                        NvidiaProfileStateSnapshot desiredState =
                            CreateSmartMutationCanaryDesiredSnapshot();
                        // The expected precondition state is the natural state with the desired
                        // canary settings merged over it, so unrelated Base Profile settings are
                        // expected to survive the import unchanged.
                        NvidiaProfileStateSnapshot preconditionExpected =
                            NvidiaProfileOwnershipAdjudicator.BuildExpectedFullPostState(
                                naturalState, desiredState);
                        status = NvidiaSmartMutationCanaryStatus.PreconditionPreparationFailed;
                        // If the natural state already equals the expected precondition, the
                        // import would change nothing and a successful read-back would prove no
                        // mutation. The run throws while status is PreconditionPreparationFailed.
                        if (NvidiaProfileOwnershipAdjudicator.ExactStateEquals(
                                naturalState, preconditionExpected))
                        {
                            throw new InvalidOperationException(
                                "The natural Base Profile already satisfies the test-only OFF "
                                + "precondition; a real precondition mutation cannot be proven.");
                        }

                        // Creating the receipt also fixes the three snapshot hashes. They are
                        // copied into `result` right away, so even a later failure reports which
                        // states were involved.
                        receipt = CreateSmartMutationCanaryReceipt(
                            naturalState,
                            desiredState,
                            preconditionExpected);
                        result = result with
                        {
                            NaturalSnapshotSha256 = receipt.Receipt.NaturalSnapshotSha256,
                            PreconditionDesiredSha256 = receipt.Receipt.PreconditionDesiredSha256,
                            PreconditionExpectedSha256 = receipt.Receipt.PreconditionExpectedSha256,
                            CanaryEvidencePresent = true
                        };
                        // The first persisted phase is NaturalSnapshotCaptured. The receipt is
                        // reassigned because the persist call returns the updated receipt, and the
                        // read-back validation right after rejects a state that did not persist
                        // exactly.
                        receipt = PersistSmartMutationCanaryState(
                            receipt,
                            NvidiaSmartMutationCanaryPhase.NaturalSnapshotCaptured,
                            NvidiaSmartMutationCanaryStatus.Ready,
                            result);
                        if (!ValidateSmartMutationCanaryReceipt(receipt))
                        {
                            throw new InvalidDataException(
                                "The SMART mutation-canary natural snapshot state failed exact read-back.");
                        }
                        // The precondition is checked against the persisted receipt before any
                        // import is prepared.
                        ValidateSmartMutationCanaryPrecondition(receipt);

                        using NvidiaProfileInspectorPreparedMutationExecution preparation =
                            PrepareInspectorMutation(
                                workspace.InspectorPath,
                                NvidiaProfileInspectorAutomatedCommandKind.MergeImportSilent,
                                receipt.PreconditionDesiredPath,
                                receipt.Receipt.PreconditionDesiredSha256,
                                receipt.Receipt.PreconditionDesiredByteLength);
                        // The Preconditioning phase is recorded only after the import is prepared
                        // and before the inspector runs. An interruption during the import
                        // therefore leaves a receipt whose phase admits that the profile may have
                        // changed.
                        receipt = PersistSmartMutationCanaryState(
                            receipt,
                            NvidiaSmartMutationCanaryPhase.Preconditioning,
                            NvidiaSmartMutationCanaryStatus.Ready,
                            result);
                        if (!ValidateSmartMutationCanaryReceipt(receipt))
                        {
                            throw new InvalidDataException(
                                "The SMART mutation-canary preconditioning state failed exact read-back.");
                        }
                        // From here, a failure is reported as PreconditionApplyFailed, since the
                        // inspector may have started.
                        status = NvidiaSmartMutationCanaryStatus.PreconditionApplyFailed;
                        NvidiaProfileInspectorProcessLifetimeResult preconditionResult;
                        try
                        {
                            // The live Base Profile is re-read and required to still match the
                            // natural snapshot immediately before the import, so a change made
                            // since the snapshot is not overwritten.
                            RequireFreshPreMutationState(
                                workspace.InspectorPath,
                                natural,
                                "SMART mutation-canary precondition import");
                            preconditionResult = ExecutePreparedInspectorMutation(preparation);
                        }
                        catch (NvidiaProfileInspectorProcessLifetimeException exception)
                        {
                            NvidiaProfileLifetimeFailureRecoveryDisposition lifetimeDisposition =
                                ClassifyLifetimeFailureRecoveryDisposition(exception.Result);
                            processMayHaveExecuted = exception.Result.ProcessMayHaveExecuted;
                            result = result with { PreconditionAttempted = processMayHaveExecuted };
                            allowIntermediateRollback =
                                lifetimeDisposition
                                is not NvidiaProfileLifetimeFailureRecoveryDisposition
                                    .RecoveryRequiredWithoutFurtherNpi;
                            if (!allowIntermediateRollback)
                            {
                                workspace.RetainForUnverifiedProcessLifetime();
                            }
                            throw;
                        }
                        // A returned lifetime result is handled more strictly than a thrown one.
                        // Only RollbackAllowed keeps intermediate rollback enabled, and every
                        // other disposition ends the precondition step.
                        NvidiaProfileLifetimeFailureRecoveryDisposition preconditionLifetimeDisposition =
                            ClassifyLifetimeFailureRecoveryDisposition(preconditionResult);
                        processMayHaveExecuted = preconditionResult.ProcessMayHaveExecuted;
                        result = result with { PreconditionAttempted = processMayHaveExecuted };
                        allowIntermediateRollback =
                            preconditionLifetimeDisposition
                            is NvidiaProfileLifetimeFailureRecoveryDisposition.RollbackAllowed;
                        // The workspace is retained only for RecoveryRequiredWithoutFurtherNpi.
                        // The result is then rethrown as a lifetime exception, so the catch below
                        // and the outer handler treat it like a thrown lifetime failure.
                        if (!allowIntermediateRollback)
                        {
                            if (preconditionLifetimeDisposition
                                is NvidiaProfileLifetimeFailureRecoveryDisposition
                                    .RecoveryRequiredWithoutFurtherNpi)
                            {
                                workspace.RetainForUnverifiedProcessLifetime();
                            }
                            throw new NvidiaProfileInspectorProcessLifetimeException(
                                preconditionResult);
                        }

                        // WaitForProfile polls until the export matches the expected full state.
                        // The returned settings are then compared once more, and the canary
                        // setting must read exactly "0"; both checks must pass before
                        // PreconditionVerified is set.
                        ProfileExportSnapshot preconditionReadback = WaitForProfile(
                            workspace.InspectorPath,
                            current => SettingsEqual(current, ToProfileSettingSnapshots(preconditionExpected)),
                            "the exact SMART mutation-canary precondition full state");
                        if (!SettingsEqual(
                                preconditionReadback.Settings,
                                ToProfileSettingSnapshots(preconditionExpected))
                            || !HasExactSmartMutationCanaryValue(
                                preconditionReadback.Settings, "0"))
                        {
                            throw new InvalidDataException(
                                "The SMART mutation-canary precondition full state was not exact.");
                        }
                        result = result with { PreconditionVerified = true };
                        // The precondition is recorded as verified before the SMART route runs, so
                        // recovery can later rely on the receipt showing a proven starting state.
                        receipt = PersistSmartMutationCanaryState(
                            receipt,
                            NvidiaSmartMutationCanaryPhase.PreconditionVerified,
                            NvidiaSmartMutationCanaryStatus.PreconditionVerified,
                            result);
                    }
                    catch (Exception exception)
                    {
                        // Any failure in the inspector phase passes through here. An unverifiable
                        // process lifetime disables intermediate rollback and keeps the workspace,
                        // and the exception is rethrown unchanged for the outer handlers.
                        if (IsUnverifiedProcessLifetime(exception))
                        {
                            allowIntermediateRollback = false;
                            workspace.RetainForUnverifiedProcessLifetime();
                        }
                        throw;
                    }
                }
            }

            // At this brace the operation gate and InspectorOperationSync are no longer held by
            // this method. The SMART apply, product Restore and natural safety restore below run
            // outside them.
            status = NvidiaSmartMutationCanaryStatus.SmartApplyFailed;
            // SmartApplying is persisted before the product route runs, with the last verified
            // status, so an interruption during apply shows in the receipt.
            receipt = PersistSmartMutationCanaryState(
                receipt,
                NvidiaSmartMutationCanaryPhase.SmartApplying,
                NvidiaSmartMutationCanaryStatus.PreconditionVerified,
                result);
            // The live-acceptance permit is built from a fixed confirmation string and passed to
            // the normal SMART route.
            var smartPermit = NvidiaSmartLiveAcceptancePermit.Create(
                "MOLDS-CONFIRM-SMART-APPLY-AND-EXACT-RESTORE");
            smart = ExecuteSmartForLiveAcceptance(
                smartPermit,
                cancellationToken);
            // The activation result is projected into the canary result before it is judged, so a
            // rejected apply still reports what the route attempted.
            result = ProjectSmartMutationCanaryActivation(result, smart);
            // The apply counts only if it was attempted and verified, and it left product state
            // that a Restore must undo. Recovery must not be required, and the selected plan must
            // match the device class exactly. Missing evidence maps to a null plan and Unknown
            // device class, which fails the pair check.
            if (smart.Status != NvidiaSmartInternalActivationStatus.AppliedAndVerified
                || !smart.ApplyAttempted
                || !smart.RestoreRequired
                || smart.RecoveryRequired
                || !IsExactSmartPlanDevicePair(
                    smart.Evidence?.SelectedPlanId,
                    smart.Evidence?.DeviceClass ?? NvidiaProfileDeviceClass.Unknown))
            {
                throw new InvalidOperationException(
                    "The normal SMART product route did not produce an exact restorable mutation.");
            }

            result = result with { SmartApplyVerified = true };
            // Two phases are persisted back to back: SmartApplyVerified records the proven apply,
            // and ProductRestoring marks that the Restore is about to start.
            receipt = PersistSmartMutationCanaryState(
                receipt,
                NvidiaSmartMutationCanaryPhase.SmartApplyVerified,
                NvidiaSmartMutationCanaryStatus.SmartApplyVerified,
                result);

            status = NvidiaSmartMutationCanaryStatus.ProductRestoreFailed;
            receipt = PersistSmartMutationCanaryState(
                receipt,
                NvidiaSmartMutationCanaryPhase.ProductRestoring,
                NvidiaSmartMutationCanaryStatus.SmartApplyVerified,
                result);
            // ProductRestoreAttempted is set before the call, so any failure inside the Restore is
            // reported as attempted.
            result = result with { ProductRestoreAttempted = true };
            // The flag passed by ref can be set by the product restore and is handed to recovery
            // if a later step fails.
            NvidiaSmartInternalActivationResult productRestore =
                RestoreSmartMutationCanaryProduct(smart, ref directPreProcessFailureResultRetained);
            // Only a result that is ExactRestoreVerified, with no restore or recovery still
            // required, is accepted. Otherwise the remaining product presence and recovery need
            // are copied into `result` before throwing, so recovery starts from them.
            if (productRestore.Status != NvidiaSmartInternalActivationStatus.ExactRestoreVerified
                || !productRestore.ExactRestoreVerified
                || productRestore.RestoreRequired
                || productRestore.RecoveryRequired)
            {
                result = result with
                {
                    ProductionCurrentPresent = productRestore.RestoreRequired,
                    RecoveryRequired = productRestore.RecoveryRequired
                };
                throw new InvalidOperationException(
                    "The normal SMART product Restore was not exact.");
            }
            // Besides the product's own verdict, the live state is checked against the receipt;
            // the exception text states the target as the exact precondition full state.
            if (!VerifySmartMutationCanaryProductRestore(receipt))
            {
                throw new InvalidDataException(
                    "The normal SMART product Restore did not return the exact precondition full state.");
            }

            // ProductionCurrentPresent is cleared only once both restore checks have passed.
            result = result with
            {
                ProductRestoreVerified = true,
                ProductionCurrentPresent = false
            };
            receipt = PersistSmartMutationCanaryState(
                receipt,
                NvidiaSmartMutationCanaryPhase.ProductRestoreVerified,
                NvidiaSmartMutationCanaryStatus.ProductRestoreVerified,
                result);

            // The final step returns the Base Profile to its natural snapshot. completeCycle marks
            // a full pass, and the same terminal status is used if this step fails.
            status = NvidiaSmartMutationCanaryStatus.NaturalSafetyRestoreFailed;
            return ExecuteSmartMutationCanaryNaturalSafetyRestore(
                receipt,
                result,
                completeCycle: true,
                terminalFailureStatus: status);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return RecoverSmartMutationCanaryFailure(
                receipt,
                result,
                smart,
                processMayHaveExecuted,
                allowIntermediateRollback,
                directPreProcessFailureResultRetained,
                status);
        }
        catch (Exception exception)
            when (IsSmartExpectedFailure(exception))
        {
            // A lifetime that could not be verified also forbids rollback during recovery, even if
            // an earlier step had allowed it.
            if (IsUnverifiedProcessLifetime(exception))
            {
                allowIntermediateRollback = false;
            }
            return RecoverSmartMutationCanaryFailure(
                receipt,
                result,
                smart,
                processMayHaveExecuted,
                allowIntermediateRollback,
                directPreProcessFailureResultRetained,
                status);
        }
    }

    /// <summary>
    /// Recovers the system after an interrupted canary, using the persisted receipt as the only
    /// evidence of what was done. With no product ownership, it cleans up if the live profile is
    /// exactly natural, or restores natural from the exact precondition. With exact product
    /// ownership it runs product Restore first. Any other combination is persisted as a failure
    /// that needs further recovery.
    /// </summary>
    internal NvidiaSmartMutationCanaryRecoveryResult RecoverSmartMutationAcceptanceCanary(
        NvidiaSmartMutationCanaryRecoveryPermit permit,
        CancellationToken cancellationToken)
    {
        // The same permit, platform and elevation gates as the canary, returning empty recovery
        // results before any lock is taken.
        if (permit is not { IsValid: true })
        {
            return NvidiaSmartMutationCanaryRecoveryResult.Empty(
                NvidiaSmartMutationCanaryRecoveryStatus.InvalidPermit);
        }
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
        {
            return NvidiaSmartMutationCanaryRecoveryResult.Empty(
                NvidiaSmartMutationCanaryRecoveryStatus.PlatformUnsupported);
        }
        if (!IsAdministrator())
        {
            return NvidiaSmartMutationCanaryRecoveryResult.Empty(
                NvidiaSmartMutationCanaryRecoveryStatus.NotElevated);
        }
        try
        {
            using IDisposable machineLock = WindowsNvidiaProfileOperationGate.Acquire(
                cancellationToken);
            lock (InspectorOperationSync)
            {
                // These locals are declared outside the try so the catch handlers can tell how far
                // loading got and the finally block can dispose a workspace that is still open.
                NvidiaProfileTransactionWorkspace? workspace = null;
                NvidiaSmartMutationCanaryRuntimeReceipt? receipt = null;
                NvidiaSmartMutationCanaryResult? result = null;
                NvidiaSmartMutationCanaryRecoveryResult current = NvidiaSmartMutationCanaryRecoveryResult.Empty(
                    NvidiaSmartMutationCanaryRecoveryStatus.CurrentStateUnknown);
                try
                {
                    NvidiaSmartMutationCanaryReceiptLoadResult load =
                        LoadSmartMutationCanaryReceiptForRecovery();
                    // NoEvidence is the only load outcome that returns without RecoveryRequired,
                    // since there is nothing to recover.
                    if (load.Status == NvidiaSmartMutationCanaryReceiptLoadStatus.NoEvidence)
                    {
                        return NvidiaSmartMutationCanaryRecoveryResult.Empty(
                            NvidiaSmartMutationCanaryRecoveryStatus.NoEvidence);
                    }
                    if (load.Status ==
                        NvidiaSmartMutationCanaryReceiptLoadStatus.MultipleEvidenceRoots)
                    {
                        return NvidiaSmartMutationCanaryRecoveryResult.Empty(
                            NvidiaSmartMutationCanaryRecoveryStatus.MultipleEvidenceRoots)
                            with
                            { RecoveryRequired = true };
                    }
                    // A receipt must load and also pass read-back validation; anything else is
                    // reported as EvidenceInvalid and nothing is written back.
                    if (load.Status != NvidiaSmartMutationCanaryReceiptLoadStatus.Loaded
                        || load.Receipt is null
                        || !ValidateSmartMutationCanaryReceipt(load.Receipt))
                    {
                        return NvidiaSmartMutationCanaryRecoveryResult.Empty(
                            NvidiaSmartMutationCanaryRecoveryStatus.EvidenceInvalid)
                            with
                            { RecoveryRequired = true };
                    }

                    receipt = load.Receipt;
                    result = CreateSmartMutationCanaryResultFromState(receipt);
                    current = current with { ReceiptValidated = true };
                    // The persisted status is stored as text, so it is compared with the enum name
                    // using ordinal comparison. A receipt already marked
                    // ProcessQuiescenceUnverified is returned as is, without touching the profile
                    // or rewriting the receipt.
                    if (receipt.StateDocument.Status.Equals(
                        NvidiaSmartMutationCanaryStatus.ProcessQuiescenceUnverified.ToString(),
                        StringComparison.Ordinal))
                    {
                        return current with
                        {
                            Status = NvidiaSmartMutationCanaryRecoveryStatus.ProcessQuiescenceUnverified,
                            RecoveryRequired = true
                        };
                    }
                    // A running inspector is persisted as ProcessQuiescenceUnverified on the
                    // receipt, so a later recovery attempt stops at the check above.
                    if (IsCanonicalInspectorProcessRunning())
                    {
                        return PersistSmartMutationCanaryRecoveryFailure(
                            ref receipt,
                            current with
                            {
                                Status = NvidiaSmartMutationCanaryRecoveryStatus.ProcessQuiescenceUnverified,
                                RecoveryRequired = true
                            },
                            result,
                            NvidiaSmartMutationCanaryStatus.ProcessQuiescenceUnverified);
                    }

                    // Unlike the canary, recovery accepts existing product ownership, because a
                    // canary interrupted after the SMART apply leaves exactly that state behind.
                    NvidiaSmartInternalActivationStatus ownership = ClassifyCurrentOwnership();
                    if (ownership is not (
                        NvidiaSmartInternalActivationStatus.Ready
                        or NvidiaSmartInternalActivationStatus.ExistingOwnershipRequiresRestore))
                    {
                        return PersistSmartMutationCanaryRecoveryFailure(
                            ref receipt,
                            current with
                            {
                                Status = NvidiaSmartMutationCanaryRecoveryStatus.ProductOwnershipRequiresRecovery,
                                ProductionOwnershipPresent = true,
                                RecoveryRequired = true
                            },
                            result,
                            NvidiaSmartMutationCanaryStatus.RecoveryRequired);
                    }

                    var inspectorPath = EnsureManagedInspector();
                    if (inspectorPath is null)
                    {
                        // When the inspector is unavailable, the failure still records whether
                        // product ownership was present, so the receipt shows what remains to be
                        // undone.
                        return PersistSmartMutationCanaryRecoveryFailure(
                            ref receipt,
                            current with
                            {
                                Status = NvidiaSmartMutationCanaryRecoveryStatus.RuntimeUnavailable,
                                ProductionOwnershipPresent =
                                    ownership == NvidiaSmartInternalActivationStatus
                                        .ExistingOwnershipRequiresRestore,
                                RecoveryRequired = true
                            },
                            result with
                            {
                                ProductionCurrentPresent =
                                    ownership == NvidiaSmartInternalActivationStatus
                                        .ExistingOwnershipRequiresRestore
                            },
                            NvidiaSmartMutationCanaryStatus.RecoveryRequired);
                    }
                    workspace = CreateTransactionWorkspace(
                        inspectorPath, $"smart-canary-recovery-{Guid.NewGuid():N}");
                    // The live Base Profile is exported once and used both for the state
                    // comparisons and for the exact canary-value check.
                    Dictionary<uint, ProfileSettingSnapshot> currentSettings =
                        ReadBaseProfileSettings(
                            ExportCustomizedProfiles(workspace.InspectorPath),
                            NvidiaNipProfileValidationMode.LiveExport);
                    NvidiaProfileStateSnapshot currentState = ToCoreSnapshot(currentSettings);

                    // Without product ownership, only the exact natural or the
                    // exact precondition state can be recovered.
                    if (ownership == NvidiaSmartInternalActivationStatus.Ready)
                    {
                        // A live state that already equals the natural snapshot needs no profile
                        // change; only the canary evidence is cleaned up.
                        if (NvidiaProfileOwnershipAdjudicator.ExactStateEquals(
                                currentState, receipt.NaturalSnapshot))
                        {
                            // The workspace is disposed and nulled before each hand-off, so the
                            // finally block has nothing left to dispose.
                            workspace.Dispose();
                            workspace = null;
                            return CompleteSmartMutationCanaryRecoveryCleanup(
                                ref receipt,
                                result,
                                current with { CurrentMatchedNatural = true },
                                NvidiaSmartMutationCanaryRecoveryStatus.AlreadyNaturalAndCleaned);
                        }
                        // The precondition match also requires the canary value "0", mirroring the
                        // check the canary made before it recorded PreconditionVerified.
                        if (NvidiaProfileOwnershipAdjudicator.ExactStateEquals(
                                currentState, receipt.PreconditionExpected)
                            && HasExactSmartMutationCanaryValue(currentSettings, "0"))
                        {
                            workspace.Dispose();
                            workspace = null;
                            return ExecuteSmartMutationCanaryRecoveryNaturalSafetyRestore(
                                receipt,
                                result,
                                current with { CurrentMatchedPrecondition = true });
                        }
                        // Any other live state without product ownership cannot be tied to a known
                        // phase, so it is persisted as CurrentStateUnknown and left untouched.
                        return PersistSmartMutationCanaryRecoveryFailure(
                            ref receipt,
                            current with
                            {
                                Status = NvidiaSmartMutationCanaryRecoveryStatus.CurrentStateUnknown,
                                RecoveryRequired = true
                            },
                            result,
                            NvidiaSmartMutationCanaryStatus.RecoveryRequired);
                    }
                    // Product ownership is only undone when it matches what the receipt's canary
                    // would have produced; otherwise it is left in place and reported.
                    if (!IsExactRecoverableSmartProductOwnership(
                            receipt, currentSettings, out _))
                    {
                        return PersistSmartMutationCanaryRecoveryFailure(
                            ref receipt,
                            current with
                            {
                                Status = NvidiaSmartMutationCanaryRecoveryStatus.ProductOwnershipRequiresRecovery,
                                ProductionOwnershipPresent = true,
                                RecoveryRequired = true
                            },
                            result with { ProductionCurrentPresent = true },
                            NvidiaSmartMutationCanaryStatus.RecoveryRequired);
                    }

                    workspace.Dispose();
                    workspace = null;
                    // The result is rebuilt to say that the cycle reached a verified SMART apply
                    // with product state still present. CompleteCycle stays false because the run
                    // did not finish on its own.
                    result = result with
                    {
                        PreconditionAttempted = true,
                        PreconditionVerified = true,
                        SmartApplyAttempted = true,
                        SmartApplyVerified = true,
                        ProductRestoreAttempted = true,
                        ProductionCurrentPresent = true,
                        RecoveryRequired = false,
                        CompleteCycle = false
                    };
                    // If ProductRestoring cannot be persisted, recovery stops before calling
                    // Restore and reports ProductRestoreAttempted as false.
                    try
                    {
                        receipt = PersistSmartMutationCanaryState(
                            receipt,
                            NvidiaSmartMutationCanaryPhase.ProductRestoring,
                            NvidiaSmartMutationCanaryStatus.SmartApplyVerified,
                            result);
                    }
                    catch (Exception exception) when (IsSmartExpectedFailure(exception))
                    {
                        return CreateSmartMutationCanaryRecoveryPersistenceFailure(
                            current with
                            {
                                ProductionOwnershipPresent = true,
                                ProductRestoreAttempted = false
                            });
                    }
                    // The attempt is recorded before Restore runs, so any failure reported from
                    // here on shows that Restore may have changed the profile.
                    current = current with
                    {
                        ProductionOwnershipPresent = true,
                        ProductRestoreAttempted = true
                    };
                    // After a successful Restore, CanRestore must be false, meaning nothing
                    // remains to restore. The live state must also pass the same receipt check the
                    // canary used after its own product restore.
                    NvidiaProfileOperationResult restore = Restore();
                    if (!restore.Succeeded
                        || restore.CanRestore
                        || !VerifySmartMutationCanaryProductRestore(receipt))
                    {
                        return PersistSmartMutationCanaryRecoveryFailure(
                            ref receipt,
                            current with
                            {
                                Status = NvidiaSmartMutationCanaryRecoveryStatus.ProductOwnershipRequiresRecovery,
                                RecoveryRequired = true
                            },
                            result with
                            {
                                ProductRestoreAttempted = true,
                                ProductionCurrentPresent = true,
                                RecoveryRequired = true
                            },
                            NvidiaSmartMutationCanaryStatus.ProductRestoreFailed);
                    }

                    // Product restore is recorded as verified only after all three Restore checks
                    // have passed.
                    result = result with
                    {
                        ProductRestoreAttempted = true,
                        ProductRestoreVerified = true,
                        ProductionCurrentPresent = false
                    };
                    // A persistence failure here is reported with the live state known to be at
                    // the precondition, since Restore was already verified.
                    try
                    {
                        receipt = PersistSmartMutationCanaryState(
                            receipt,
                            NvidiaSmartMutationCanaryPhase.ProductRestoreVerified,
                            NvidiaSmartMutationCanaryStatus.ProductRestoreVerified,
                            result);
                    }
                    catch (Exception exception) when (IsSmartExpectedFailure(exception))
                    {
                        return CreateSmartMutationCanaryRecoveryPersistenceFailure(
                            current with
                            {
                                ProductRestoreAttempted = true,
                                ProductRestoreVerified = true,
                                CurrentMatchedPrecondition = true
                            });
                    }
                    // Recovery finishes the same way as the canary, by restoring the natural
                    // snapshot from the verified precondition state.
                    return ExecuteSmartMutationCanaryRecoveryNaturalSafetyRestore(
                        receipt,
                        result,
                        current with
                        {
                            ProductRestoreAttempted = true,
                            ProductRestoreVerified = true,
                            CurrentMatchedPrecondition = true
                        });
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Without a loaded receipt and result there is nothing to write back, so
                    // cancellation only reports CurrentStateUnknown. Otherwise the cancellation is
                    // persisted onto the receipt.
                    return receipt is null || result is null
                        ? NvidiaSmartMutationCanaryRecoveryResult.Empty(
                            NvidiaSmartMutationCanaryRecoveryStatus.CurrentStateUnknown)
                            with
                            { RecoveryRequired = true }
                        : PersistSmartMutationCanaryRecoveryFailure(
                            ref receipt,
                            current with
                            {
                                Status = NvidiaSmartMutationCanaryRecoveryStatus.CurrentStateUnknown,
                                RecoveryRequired = true
                            },
                            result,
                            NvidiaSmartMutationCanaryStatus.RecoveryRequired);
                }
                catch (Exception exception) when (IsSmartExpectedFailure(exception))
                {
                    // An unverifiable process lifetime asks the workspace to be retained before
                    // the finally block disposes it, and is persisted as
                    // ProcessQuiescenceUnverified. Other expected failures become
                    // ProductOwnershipRequiresRecovery.
                    bool unverified = IsUnverifiedProcessLifetime(exception);
                    if (unverified)
                    {
                        workspace?.RetainForUnverifiedProcessLifetime();
                    }
                    return receipt is null || result is null
                        ? NvidiaSmartMutationCanaryRecoveryResult.Empty(
                            NvidiaSmartMutationCanaryRecoveryStatus.EvidenceInvalid)
                            with
                            { RecoveryRequired = true }
                        : PersistSmartMutationCanaryRecoveryFailure(
                            ref receipt,
                            current with
                            {
                                Status = unverified
                                    ? NvidiaSmartMutationCanaryRecoveryStatus.ProcessQuiescenceUnverified
                                    : NvidiaSmartMutationCanaryRecoveryStatus.ProductOwnershipRequiresRecovery,
                                RecoveryRequired = true
                            },
                            result,
                            unverified
                                ? NvidiaSmartMutationCanaryStatus.ProcessQuiescenceUnverified
                                : NvidiaSmartMutationCanaryStatus.RecoveryRequired);
                }
                finally
                {
                    // Runs for every exit from the try, including the returns that already
                    // disposed and nulled the workspace.
                    workspace?.Dispose();
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached when cancellation arrives while the gate is being acquired, or escapes the
            // inner handlers. Nothing is persisted here.
            return NvidiaSmartMutationCanaryRecoveryResult.Empty(
                NvidiaSmartMutationCanaryRecoveryStatus.CurrentStateUnknown) with
            {
                RecoveryRequired = true
            };
        }
        catch (Exception exception) when (IsSmartExpectedFailure(exception))
        {
            // Expected failures from acquiring the gate, or thrown from within the inner handlers,
            // are reported as EvidenceInvalid with recovery required.
            return NvidiaSmartMutationCanaryRecoveryResult.Empty(
                NvidiaSmartMutationCanaryRecoveryStatus.EvidenceInvalid) with
            {
                RecoveryRequired = true
            };
        }
    }
}
