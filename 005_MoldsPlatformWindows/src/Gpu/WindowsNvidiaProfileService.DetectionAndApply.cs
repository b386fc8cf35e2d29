/*
 * Reports whether packaged NVIDIA global-profile plans are present in the live driver settings,
 * and runs profile transactions through an elevated worker. Detection first checks each requested
 * plan's packaged settings. It then tries a fast probe of the customized Base Profile and compares
 * the live values with any saved transaction state (original and applied snapshots) to decide
 * ownership and whether a restore is possible. If the probe gives nothing usable, the verified
 * plans are reported read-only. The worker entry points check an allowlist, take a process gate
 * and then an in-process lock before dispatching. ApplyCore saves its lifecycle state before each
 * mutation and chooses rollback, reconciliation or recovery on failure.
 */
using Molds.Core.Gpu;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    /// <summary>
    /// Builds fallback results for the case where detection could not enter the gate. Each
    /// distinct, non-blank id gets a result that is neither active nor restorable. The message
    /// includes only the exception's type name, not its message, plus the historical or no-apply
    /// text chosen by IsHistoricalProfileId.
    /// </summary>
    private static IReadOnlyDictionary<string, NvidiaProfileDetectionResult> CreateDeferredDetectionResults(
        IReadOnlyList<string> profileIds,
        Exception exception)
    {
        ArgumentNullException.ThrowIfNull(profileIds);
        // Keys compare case-insensitively, so "Laptop" and "laptop" collapse into one entry, and
        // Distinct keeps the first spelling seen.
        var results = new Dictionary<string, NvidiaProfileDetectionResult>(StringComparer.OrdinalIgnoreCase);
        foreach (var profileId in profileIds.Where(static id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            results[profileId] = IsHistoricalProfileId(profileId)
                ? new NvidiaProfileDetectionResult(
                    false,
                    false,
                    "Read-only · Apply retired",
                    "NVIDIA profile detection could not enter the global DRS profile gate (" + exception.GetType().Name + "). " + HistoricalApplyRetiredMessage)
                : new NvidiaProfileDetectionResult(
                    false,
                    false,
                    "Read-only · Apply retired",
                    "NVIDIA profile detection could not enter the global DRS profile gate (" + exception.GetType().Name + "). " + NoApplyAuthorizedMessage);
        }

        return results;
    }

    /// <summary>
    /// Builds one result per distinct, non-blank id in three stages. First, each packaged plan is
    /// checked. Then the fast probe and ResolveDetectionResults run. If the probe fails, every
    /// verified plan gets a read-only fallback. LastDetectionBackend records which stage produced
    /// the answer.
    /// </summary>
    private IReadOnlyDictionary<string, NvidiaProfileDetectionResult> DetectManyCore(
        IReadOnlyList<string> profileIds)
    {
        ArgumentNullException.ThrowIfNull(profileIds);
        var requestedIds = profileIds
            .Where(static id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // An empty or all-blank request returns an empty dictionary before LastDetectionBackend is
        // touched.
        if (requestedIds.Length == 0)
        {
            return new Dictionary<string, NvidiaProfileDetectionResult>(StringComparer.OrdinalIgnoreCase);
        }

        // Reset before any probing, so that if an unexpected exception escapes below, the property
        // does not still show the previous call's backend.
        LastDetectionBackend = "Unknown";
        var resultsById = new Dictionary<string, NvidiaProfileDetectionResult>(StringComparer.OrdinalIgnoreCase);
        var expectedById = new Dictionary<string, IReadOnlyDictionary<uint, ProfileSettingSnapshot>>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var profileId in requestedIds)
        {
            // A failed check marks only that id "Unavailable" and the loop continues. Only
            // failures accepted by IsExpectedFailure are caught here; any other exception leaves
            // the method.
            try
            {
                expectedById[profileId] = ReadVerifiedExpectedProfile(profileId);
            }
            catch (Exception error) when (IsExpectedFailure(error))
            {
                resultsById[profileId] = new NvidiaProfileDetectionResult(
                    false,
                    false,
                    "Unavailable",
                    "The packaged NVIDIA profile failed its local integrity check: " + error.Message);
            }
        }

        // When every id failed its check, there is nothing to compare, so the probe is skipped.
        if (expectedById.Count == 0)
        {
            return resultsById;
        }

        // Whether the transaction state file exists is passed to the probe and also decides the
        // backend label below.
        var ownedTransactionPresent = File.Exists(GetStatePath());

        // The probe receives the union of setting ids across all verified plans. For example,
        // plans with ids {1,2} and {2,3} produce {1,2,3}.
        if (WindowsNvidiaDrsFastProbe.TryReadCustomizedBaseProfile(
                expectedById.Values.SelectMany(static settings => settings.Keys).Distinct().ToArray(),
                ownedTransactionPresent,
                out var current,
                out _))
        {
            try
            {
                // Converts the probe's entries into ProfileSettingSnapshot values under the same
                // keys, so ResolveDetectionResults compares like with like.
                var fastSettings = current.ToDictionary(
                    static item => item.Key,
                    static item => new ProfileSettingSnapshot(item.Value.SettingId, item.Value.ValueType, item.Value.Value));
                // An expected failure thrown in here, for example by state validation, falls
                // through to the read-only fallback below instead of returning partial results.
                ResolveDetectionResults(expectedById, fastSettings, resultsById);
                LastDetectionBackend = ownedTransactionPresent
                    ? "NvapiDrsFastProbeCompleteOwnership"
                    : "NvapiDrsFastProbeTargeted";
                return resultsById;
            }
            catch (Exception error) when (IsExpectedFailure(error))
            {
                // Unknown DRS errors intentionally escape.
            }
        }

        // Overwrites the entry for every plan that passed its check, including any entries
        // ResolveDetectionResults wrote before failing. "Unavailable" entries for plans that
        // failed the check are kept.
        LastDetectionBackend = "NvapiDrsDeferredNoElevation";
        foreach (var (profileId, _) in expectedById)
        {
            resultsById[profileId] = new NvidiaProfileDetectionResult(
                false,
                false,
                "Read-only · Apply retired",
                $"The packaged {expectedById[profileId].Count}-entry historical profile remains available for read-only comparison. " +
                $"NVAPI could not provide sufficient live state. {HistoricalApplyRetiredMessage}");
        }

        return resultsById;
    }

    /// <summary>
    /// Classifies each plan against the live settings, using the saved transaction (if any) as the
    /// ownership record. With no state, a plan is either "Matched externally" or "Inactive" and
    /// never restorable. With state that is not owned and unchanged, every plan is "Changed
    /// externally". Only an Active, unchanged ownership is passed to
    /// NvidiaProfileOwnershipAdjudicator.
    /// </summary>
    private static void ResolveDetectionResults(
        IReadOnlyDictionary<string, IReadOnlyDictionary<uint, ProfileSettingSnapshot>> expectedById,
        IReadOnlyDictionary<uint, ProfileSettingSnapshot> current,
        IDictionary<string, NvidiaProfileDetectionResult> results)
    {
        // A null state means no transaction has been recorded, so MOLDS owns nothing.
        var current0 = LoadState();
        var ownUnchanged = false;
        IReadOnlyDictionary<uint, ProfileSettingSnapshot>? original = null;
        IReadOnlyDictionary<uint, ProfileSettingSnapshot>? applied = null;
        if (current0 != null)
        {
            // Checks the state's artifact files before their snapshots are read. A failure throws
            // to the caller.
            ValidateStateArtifacts(current0);
            original = ReadBaseProfileSettings(GetOriginalProfilePath(), NvidiaNipProfileValidationMode.Snapshot);
            var appliedPath = GetAppliedSnapshotPath();
            // If state exists but there is no applied snapshot, ownUnchanged stays false. Every
            // plan then reports "Changed externally", whatever the lifecycle.
            if (File.Exists(appliedPath))
            {
                applied = ReadBaseProfileSettings(appliedPath, NvidiaNipProfileValidationMode.Snapshot);
                // Ownership counts only in the Active lifecycle when live settings equal the
                // applied snapshot exactly. Any other lifecycle or a single differing value blocks
                // restore.
                ownUnchanged = current0.Lifecycle == NvidiaProfileTransactionLifecycle.Active && SettingsEqual(current, applied);
            }
        }

        foreach (var (profileId, expected) in expectedById)
        {
            var containsExpected = ContainsExpected(current, expected);
            if (current0 == null)
            {
                // Reported as not restorable because there is no MOLDS backup to restore from,
                // even when the values match.
                results[profileId] = containsExpected
                    ? new NvidiaProfileDetectionResult(true, false, "Matched externally", "The audited values already match, but MOLDS did not create the backup and cannot own their restoration.")
                    : new NvidiaProfileDetectionResult(false, false, "Inactive", "The audited profile is not active.");
            }
            else if (!ownUnchanged)
            {
                // The first flag still reflects whether the plan's values are present, but restore
                // is reported as unavailable.
                results[profileId] = new NvidiaProfileDetectionResult(
                    containsExpected,
                    false,
                    "Changed externally",
                    "The NVIDIA global profile changed after MOLDS applied it. Automatic restore is blocked to protect the newer state.");
            }
            else
            {
                // ownUnchanged is true only when both snapshots were read, so the null-forgiving
                // operators on original and applied cannot see null here.
                var decision = NvidiaProfileOwnershipAdjudicator.DecideApply(
                    current0.Lifecycle,
                    ToCoreSnapshot(current),
                    new NvidiaProfileOwnershipState(
                        current0.ProfileId,
                        ToCoreSnapshot(original!),
                        ToCoreSnapshot(applied!)),
                    profileId,
                    ToCoreSnapshot(expected));
                // Another recorded plan owns the global profile. This plan is shown as inactive,
                // but restorable is true, and the message names the owning profile id.
                if (decision.Kind == NvidiaProfileApplyDecisionKind.RestoreThenSwitchProfile)
                {
                    results[profileId] = new NvidiaProfileDetectionResult(false, true, "Inactive", "The MOLDS " + current0.ProfileId + " profile currently owns the NVIDIA global profile.");
                }
                else
                {
                    // Only NoOpCurrentDefinition counts as active. Every other decision kind
                    // reaching this branch is labelled as a previous plan that can still be
                    // restored.
                    var active = decision.Kind == NvidiaProfileApplyDecisionKind.NoOpCurrentDefinition;
                    // Preserve the exact full-state owner for either a current or earlier Maximum
                    // Performance plan definition.
                    results[profileId] = new NvidiaProfileDetectionResult(
                        active,
                        true,
                        active ? "Active · Restorable" : "Previous MOLDS plan · Restorable",
                        active
                            ? "The profile is active and its exact previous state can be restored."
                            : "MOLDS still owns and can restore this exact applied snapshot, but the packaged plan definition has since been updated.");
                }
            }
        }
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, unlike the detection dictionaries. For example,
    /// "Laptop" is not historical here, but "laptop" is.
    /// </summary>
    private static bool IsHistoricalProfileId(string profileId)
    {
        return profileId is "laptop" or "desktop" or "molds"
            || string.Equals(profileId, FormerNames.Parity, StringComparison.Ordinal);
    }

    /// <summary>
    /// Always returns a failed result without reading or writing any state. Only the message
    /// differs between historical and other ids.
    /// </summary>
    public NvidiaProfileOperationResult Apply(string profileId)
    {
        // Every profile-specific Apply is disabled.
        return new NvidiaProfileOperationResult(
            false,
            false,
            false,
            IsHistoricalProfileId(profileId) ? HistoricalApplyRetiredMessage : NoApplyAuthorizedMessage);
    }

    /// <summary>
    /// Non-allowlisted commands and non-administrator callers are refused before any gate is taken.
    /// After that, the process gate is acquired first and the in-process lock second, in the same
    /// order used by ExecuteElevatedWorkerAndWriteResult.
    /// </summary>
    public NvidiaProfileOperationResult ExecuteElevatedWorker(string operation, string? profileId)
    {
        if (!WindowsNvidiaProfileTransactionWorker.IsAllowlistedOperation(operation, profileId) || !IsAdministrator())
        {
            return new NvidiaProfileOperationResult(
                false,
                false,
                false,
                "The NVIDIA profile transaction worker rejected the request.");
        }

        try
        {
            // No cancellation token is offered, so the call waits on the gate for as long as
            // Acquire does.
            using var globalGate = WindowsNvidiaProfileOperationGate.Acquire(CancellationToken.None);
            lock (InspectorOperationSync)
            {
                return ExecuteElevatedWorkerCore(operation, profileId);
            }
        }
        catch (Exception error) when (IsExpectedFailure(error))
        {
            // Expected failures from the gate or the core are reduced to a fixed message, so no
            // error detail reaches the caller.
            return new NvidiaProfileOperationResult(
                false,
                false,
                false,
                "The elevated NVIDIA profile transaction failed before exact authority was acquired.");
        }
    }

    /// <summary>
    /// Same dispatch as ExecuteElevatedWorker, but the result is recorded under requestId. This
    /// method checks only the allowlist, not IsAdministrator.
    /// </summary>
    internal NvidiaProfileOperationResult ExecuteElevatedWorkerAndWriteResult(
        string operation,
        string? profileId,
        string requestId)
    {
        if (!WindowsNvidiaProfileTransactionWorker.IsAllowlistedOperation(operation, profileId))
        {
            return new NvidiaProfileOperationResult(
                false,
                false,
                false,
                "The NVIDIA profile transaction worker rejected the request.");
        }

        NvidiaProfileOperationResult result;
        try
        {
            using var globalGate = WindowsNvidiaProfileOperationGate.Acquire(CancellationToken.None);
            lock (InspectorOperationSync)
            {
                result = ExecuteElevatedWorkerCore(operation, profileId);
                // Written while still holding the lock and gate, so the recorded result belongs to
                // this run before another operation can start. The catch path does not call
                // WriteWorkerResult.
                WriteWorkerResult(requestId, operation, result);
            }
        }
        catch (Exception error) when (IsExpectedFailure(error))
        {
            result = new NvidiaProfileOperationResult(
                false,
                false,
                false,
                "The elevated NVIDIA worker failed without reporting an unverified success.");
        }

        return result;
    }

    private NvidiaProfileOperationResult ExecuteElevatedWorkerCore(string operation, string? profileId)
    {
        // "apply-smart" is accepted only when profileId is null; with any profile id it falls to
        // the rejection arm. "restore" and "smoke" ignore profileId. ApplyCore is not reachable
        // from this switch.
        return operation switch
        {
            "apply-smart" when profileId is null
                => ExecuteSmartCustomerActivationCore(),
            // Every profile-specific apply/verify transition, including the former validation
            // selector, is closed in code.
            "restore" => RestoreCore(),
            "smoke" => RunReadOnlyExportSmokeCore(),
            _ => new NvidiaProfileOperationResult(
                false,
                false,
                false,
                "The NVIDIA profile worker command is not allowlisted.")
        };
    }

    /// <summary>
    /// Applies one plan as a staged transaction. If a transaction is already recorded, the previous
    /// owner is restored to the original first. Otherwise the live export is saved as the original
    /// snapshot. Then the import is made, the exact full post-state is verified, and the state is
    /// marked Active. Every mutation is preceded by a SaveState and a fresh pre-mutation proof.
    /// </summary>
    private NvidiaProfileOperationResult ApplyCore(string profileId)
    {
        WindowsNvidiaProfileService.NvidiaProfileTransactionWorkspace? workspace = null;
        WindowsNvidiaProfileService.ProfileStateDocument? document = null;
        NvidiaProfileApplyDecision? decision = null;
        NvidiaProfileInspectorProcessLifetimeResult? importLifetime = null;
        try
        {
            EnsureProfileAuthorityStorage();
            var expected = ReadVerifiedExpectedProfile(profileId);
            var profilePath = GetVerifiedProfilePath(profileId);
            var inspectorPath = EnsureManagedInspector();
            // Returns before a workspace exists, so the finally block has nothing to dispose.
            if (inspectorPath == null)
            {
                return new NvidiaProfileOperationResult(
                    false,
                    false,
                    false,
                    "The official NVIDIA Profile Inspector could not be acquired or failed integrity verification.");
            }

            // A new 32-hex-digit id is created for each attempt; the "N" format has no hyphens.
            var transactionId = Guid.NewGuid().ToString("N");
            workspace = CreateTransactionWorkspace(inspectorPath, transactionId);
            var exportPath = ExportCustomizedProfiles(workspace.InspectorPath);
            var before = ReadBaseProfileSettings(exportPath, NvidiaNipProfileValidationMode.LiveExport);
            // Returns null when no transaction is recorded, or the document as reconciled against
            // the live export.
            document = ReconcileInterruptedState(workspace, before);
            if (document?.Lifecycle == NvidiaProfileTransactionLifecycle.RecoveryRequired)
            {
                return new NvidiaProfileOperationResult(
                    false,
                    true,
                    false,
                    "NVIDIA profile recovery is required; current DRS state is not an exact state MOLDS can safely overwrite.");
            }

            // Only when MOLDS holds no transaction is an existing match accepted as-is. No
            // snapshot or state is written, so no restore is available.
            if (document == null && ContainsExpected(before, expected))
            {
                return new NvidiaProfileOperationResult(
                    true,
                    true,
                    false,
                    "The audited values already match. MOLDS did not change them, so no restore point was claimed.");
            }

            if (document != null)
            {
                ValidateStateArtifacts(document);
                var appliedPath = GetAppliedSnapshotPath();
                var original = ReadBaseProfileSettings(GetOriginalProfilePath(), NvidiaNipProfileValidationMode.Snapshot);
                // Without an applied snapshot, the adjudicator gets no ownership record and
                // decides from the lifecycle alone.
                var owned = File.Exists(appliedPath)
                    ? ReadBaseProfileSettings(appliedPath, NvidiaNipProfileValidationMode.Snapshot)
                    : null;
                decision = NvidiaProfileOwnershipAdjudicator.DecideApply(
                    document.Lifecycle,
                    ToCoreSnapshot(before),
                    owned == null
                        ? null
                        : new NvidiaProfileOwnershipState(
                            document.ProfileId,
                            ToCoreSnapshot(original),
                            ToCoreSnapshot(owned)),
                    profileId,
                    ToCoreSnapshot(expected));
                if (decision.Kind is NvidiaProfileApplyDecisionKind.BlockExternalChange or
                    NvidiaProfileApplyDecisionKind.RecoveryRequired)
                {
                    // RecoveryRequired is saved before returning, so later detection and apply
                    // calls see the block.
                    SaveState(document with
                    {
                        Lifecycle = NvidiaProfileTransactionLifecycle.RecoveryRequired,
                        UpdatedUtc = DateTimeOffset.UtcNow
                    });
                    return new NvidiaProfileOperationResult(
                        false,
                        true,
                        false,
                        "Apply is blocked: " + decision.Reason);
                }

                if (decision.Kind == NvidiaProfileApplyDecisionKind.NoOpCurrentDefinition)
                {
                    return new NvidiaProfileOperationResult(true, true, true, "Active · Restorable");
                }

                // The restore import is tied to the SHA-256 recorded for the original snapshot.
                // The Restoring lifecycle is saved before the mutation, so an interruption leaves
                // it recorded.
                using (var restoreOriginalImport = PrepareOriginalProfileRestore(
                    workspace.InspectorPath,
                    document.OriginalProfileSha256))
                {
                    document = document with
                    {
                        Lifecycle = NvidiaProfileTransactionLifecycle.Restoring,
                        UpdatedUtc = DateTimeOffset.UtcNow
                    };
                    SaveState(document);
                    // Re-prove the exact current slot state immediately before the one bounded
                    // restore action.
                    RequireFreshPreMutationState(workspace.InspectorPath, owned, "switch/update restore");
                    ExecutePreparedOriginalProfileRestore(restoreOriginalImport);
                }

                // The new plan is not prepared until the live profile equals the saved original
                // exactly.
                WaitForProfile(
                    workspace.InspectorPath,
                    currentSettings => SettingsEqual(currentSettings, original),
                    "the exact original NVIDIA profile before switching plans");
                // `with` keeps OriginalProfileSha256 and CreatedUtc, so the first original stays
                // the restore target across plan switches. All later-stage hashes are cleared.
                document = document with
                {
                    TransactionId = transactionId,
                    ProfileId = profileId,
                    ProfileSha256 = ComputeSha256(profilePath),
                    Lifecycle = NvidiaProfileTransactionLifecycle.Preparing,
                    DesiredProfileSha256 = null,
                    ExpectedProfileSha256 = null,
                    AppliedProfileSha256 = null,
                    PlanFingerprint = null,
                    UpdatedUtc = DateTimeOffset.UtcNow
                };
                SaveState(document);
            }
            else
            {
                // The live export is saved as the original before any state exists, and its hash
                // is then stored in the new document.
                PersistStrictSnapshot(exportPath, GetOriginalProfilePath());
                decision = NvidiaProfileOwnershipAdjudicator.DecideApply(
                    null,
                    ToCoreSnapshot(before),
                    null,
                    profileId,
                    ToCoreSnapshot(expected));
                document = new()
                {
                    SchemaVersion = 3,
                    TransactionId = transactionId,
                    ProfileId = profileId,
                    ProfileSha256 = ComputeSha256(profilePath),
                    OriginalProfileSha256 = ComputeSha256(GetOriginalProfilePath()),
                    DesiredProfileSha256 = null,
                    ExpectedProfileSha256 = null,
                    AppliedProfileSha256 = null,
                    PlanFingerprint = null,
                    InspectorVersion = InspectorVersion,
                    Lifecycle = NvidiaProfileTransactionLifecycle.Preparing,
                    CreatedUtc = DateTimeOffset.UtcNow,
                    UpdatedUtc = DateTimeOffset.UtcNow
                };
                SaveState(document);
            }

            // The desired snapshot holds only this plan's values. The expected snapshot holds the
            // adjudicator's full post-state, which is what verification compares against.
            WriteStrictSnapshot(GetDesiredSnapshotPath(), expected);
            var original0 = ReadBaseProfileSettings(GetOriginalProfilePath(), NvidiaNipProfileValidationMode.Snapshot);
            var expectedFull = decision.ExpectedFullPostState.Settings.ToDictionary(
                static pair => pair.Key,
                static pair => new ProfileSettingSnapshot(pair.Value.SettingId, pair.Value.ValueType, pair.Value.Value));
            WriteStrictSnapshot(
                GetExpectedSnapshotPath(),
                expectedFull);
            var desiredPath = GetDesiredSnapshotPath();
            var desiredSha = ComputeSha256(desiredPath);
            var expectedSha = ComputeSha256(GetExpectedSnapshotPath());
            // The import is prepared against the desired file and its hash, so it is bound to
            // these bytes.
            using var importExecution = PrepareInspectorMutation(
                workspace.InspectorPath,
                NvidiaProfileInspectorAutomatedCommandKind.MergeImportSilent,
                desiredPath,
                desiredSha,
                expectedImportLength: null);
            // Applying, with the hashes and plan fingerprint, is saved before the live state is
            // re-proved against the original and the import runs.
            document = document with
            {
                DesiredProfileSha256 = desiredSha,
                ExpectedProfileSha256 = expectedSha,
                PlanFingerprint = ToCoreSnapshot(expected).Fingerprint,
                Lifecycle = NvidiaProfileTransactionLifecycle.Applying,
                UpdatedUtc = DateTimeOffset.UtcNow
            };
            SaveState(document);
            RequireFreshPreMutationState(workspace.InspectorPath, original0, "Apply import");
            // Kept for the catch block, which uses it to classify whether a rollback is allowed.
            importLifetime = ExecutePreparedInspectorMutation(importExecution);

            var finalOwnedProfile = WaitForProfile(
                workspace.InspectorPath,
                currentSettings => SettingsEqual(currentSettings, expectedFull),
                "the exact full " + profileId + " post-state");
            // The returned settings are compared again. Any difference saves RecoveryRequired and
            // throws into the catch below.
            if (!SettingsEqual(finalOwnedProfile.Settings, expectedFull))
            {
                SaveState(document with
                {
                    Lifecycle = NvidiaProfileTransactionLifecycle.RecoveryRequired,
                    UpdatedUtc = DateTimeOffset.UtcNow
                });
                throw new InvalidDataException("The NVIDIA import included an unrelated or incomplete DRS delta; MOLDS did not claim ownership.");
            }

            // The applied snapshot comes from the verified post-state export. Only then is the
            // lifecycle set to Active, so Active always has a matching snapshot file.
            PersistStrictSnapshot(finalOwnedProfile.Path, GetAppliedSnapshotPath());
            // The applied snapshot's hash is stored together with the Active lifecycle in a single
            // save.
            document = document with
            {
                AppliedProfileSha256 = ComputeSha256(GetAppliedSnapshotPath()),
                Lifecycle = NvidiaProfileTransactionLifecycle.Active,
                UpdatedUtc = DateTimeOffset.UtcNow
            };
            SaveState(document);
            return new NvidiaProfileOperationResult(
                true,
                true,
                true,
                $"MOLDS {profileId} Maximum Performance applied: {finalOwnedProfile.Settings.Count} exact full Base Profile values verified, {expected.Count} owned plan values, exact previous state ready to restore.");
        }
        catch (Exception error) when (IsExpectedFailure(error))
        {
            // Works out how to recover. A pre-mutation mismatch, or a failure classified as
            // RecoveryRequiredWithoutFurtherNpi, always forces that disposition. Otherwise
            // RollbackAllowed from the import lifetime wins, then the failure's own
            // classification. If neither exists, for example an error thrown before the import,
            // the result is RecoveryRequiredWithoutFurtherNpi.
            var invariantMismatch = error is NvidiaProfilePreMutationMismatchException;
            var lifetimeFailure = error as NvidiaProfileInspectorProcessLifetimeException;
            var preparationDisposition = importLifetime == null
                ? default(NvidiaProfileLifetimeFailureRecoveryDisposition?)
                : ClassifyLifetimeFailureRecoveryDisposition(importLifetime);
            var failureDisposition = lifetimeFailure == null
                ? default(NvidiaProfileLifetimeFailureRecoveryDisposition?)
                : ClassifyLifetimeFailureRecoveryDisposition(lifetimeFailure.Result);
            // A pre-mutation proof failure is a safe stop, while ordinary trace/disposal
            // cleanup failures are generically recovery-required.
            var recoveryDisposition = invariantMismatch
                || failureDisposition == NvidiaProfileLifetimeFailureRecoveryDisposition.RecoveryRequiredWithoutFurtherNpi
                ? NvidiaProfileLifetimeFailureRecoveryDisposition.RecoveryRequiredWithoutFurtherNpi
                : preparationDisposition == NvidiaProfileLifetimeFailureRecoveryDisposition.RollbackAllowed
                    ? NvidiaProfileLifetimeFailureRecoveryDisposition.RollbackAllowed
                    : failureDisposition ?? NvidiaProfileLifetimeFailureRecoveryDisposition.RecoveryRequiredWithoutFurtherNpi;
            // Chooses which process lifetime the rollback decision is based on: the completed
            // import first, then the failing process.
            var quiescedImportLifetime = preparationDisposition == NvidiaProfileLifetimeFailureRecoveryDisposition.RollbackAllowed
                ? importLifetime
                : failureDisposition == NvidiaProfileLifetimeFailureRecoveryDisposition.RollbackAllowed
                    ? lifetimeFailure?.Result
                    : null;
            // A rollback inside this process needs every flag: the process may have run, resumed
            // and quiesced, and both a follow-up operation and a rollback are allowed.
            var hostedRollbackPermitted = recoveryDisposition == NvidiaProfileLifetimeFailureRecoveryDisposition.RollbackAllowed
                && quiescedImportLifetime != null
                && quiescedImportLifetime.ProcessMayHaveExecuted
                && quiescedImportLifetime.ProcessResumed
                && quiescedImportLifetime.ProcessTreeQuiescenceVerified
                && quiescedImportLifetime.FollowUpNpiOperationSafe
                && quiescedImportLifetime.RollbackPermitted;
            // The workspace is kept when a process lifetime could not be verified.
            if (lifetimeFailure != null
                && recoveryDisposition == NvidiaProfileLifetimeFailureRecoveryDisposition.RecoveryRequiredWithoutFurtherNpi)
            {
                workspace?.RetainForUnverifiedProcessLifetime();
            }

            // A pre-resume failure is reconciled without a rollback NPI.
            var preResumeConverged = false;
            // A reconcile without rollback needs both a workspace and a document. If either is
            // missing, nothing is reconciled.
            if (recoveryDisposition == NvidiaProfileLifetimeFailureRecoveryDisposition.ReconcileWithoutRollback
                && workspace != null
                && document != null)
            {
                preResumeConverged = TryReconcilePreResumeFailureWithoutRollback(workspace, document);
            }
            else if (recoveryDisposition == NvidiaProfileLifetimeFailureRecoveryDisposition.RecoveryRequiredWithoutFurtherNpi
                && document != null
                && !TryPersistHistoricalRecoveryRequired(document))
            {
                workspace?.RetainForUnverifiedProcessLifetime();
            }

            var rolledBack = false;
            if (!invariantMismatch
                && hostedRollbackPermitted
                && workspace != null
                && document != null)
            {
                try
                {
                    // A failed rollback, or a rollback that throws a lifetime error, falls back to
                    // recording RecoveryRequired. The workspace is kept if that recording fails,
                    // or if the lifetime is unverified.
                    rolledBack = TryRollback(workspace.InspectorPath, document);
                    if (!rolledBack && !TryPersistHistoricalRecoveryRequired(document))
                    {
                        workspace.RetainForUnverifiedProcessLifetime();
                    }
                }
                catch (NvidiaProfileInspectorProcessLifetimeException rollbackError)
                {
                    if (IsUnverifiedProcessLifetime(rollbackError))
                    {
                        workspace.RetainForUnverifiedProcessLifetime();
                    }

                    if (!TryPersistHistoricalRecoveryRequired(document))
                    {
                        workspace.RetainForUnverifiedProcessLifetime();
                    }
                }
            }

            if (rolledBack)
            {
                // The state is archived only after a confirmed rollback, which clears ownership
                // for later detection.
                ArchiveCurrentState("operation-blocked-restored");
            }

            var diagnostic = WriteDiagnostic("apply", profileId, error, rolledBack);
            // The message prefix separates three outcomes: reconciled with no mutation, restored
            // by rollback, or plain failure. The diagnostic is appended in every case.
            var message = preResumeConverged
                ? "PreResumeFailureReconciledWithoutMutation: " + error.Message +
                    " The failed process did not execute a new mutation; exact original state was observed and no Restore authority was retained. Diagnostic: " + diagnostic
                : rolledBack
                ? "Apply failed: " + error.Message + " The exact previous profile was restored. Diagnostic: " + diagnostic
                : "Apply failed: " + error.Message + " Diagnostic: " + diagnostic;
            return new NvidiaProfileOperationResult(false, workspace != null, false, message);
        }
        finally
        {
            // Runs on every path, including after RetainForUnverifiedProcessLifetime was
            // requested.
            workspace?.Dispose();
        }
    }

    /// <summary>
    /// An administrator runs the worker in this process through the same gate and lock. Any other
    /// caller asks for an elevated launch. Only expected launch failures are converted into a
    /// result carrying the error message.
    /// </summary>
    public NvidiaProfileOperationResult Restore()
    {
        if (IsAdministrator())
        {
            return ExecuteElevatedWorker("restore", null);
        }

        try
        {
            return WindowsNvidiaProfileTransactionWorker.InvokeElevated("restore");
        }
        catch (Exception error) when (IsExpectedFailure(error))
        {
            return new NvidiaProfileOperationResult(
                false,
                false,
                false,
                "The elevated NVIDIA profile restore was not started: " + error.Message);
        }
    }
}
