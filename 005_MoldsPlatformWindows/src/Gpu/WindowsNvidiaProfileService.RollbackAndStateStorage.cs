using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Reflection;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    private static bool TryRollback(string inspectorPath, ProfileStateDocument state)
    {
        try
        {
            string original = GetOriginalProfilePath();
            // Rollback is only attempted when the frozen original snapshot still hashes to the
            // recorded value; otherwise it returns false without touching the live profile or the
            // state document.
            if (string.IsNullOrWhiteSpace(state.OriginalProfileSha256) || !System.IO.File.Exists(original) ||
                !ComputeSha256(original).Equals(state.OriginalProfileSha256, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The live state is read once here and reused below as the pre-mutation fence, so a
            // change made by another writer after this export is caught before the restore runs.
            NvidiaProfileStateSnapshot currentSnapshot = ToCoreSnapshot(ReadBaseProfileSettings(
                ExportCustomizedProfiles(inspectorPath), NvidiaNipProfileValidationMode.LiveExport));
            NvidiaProfileStateSnapshot originalSnapshot = ToCoreSnapshot(ReadBaseProfileSettings(
                original, NvidiaNipProfileValidationMode.Snapshot));
            // Checked before the produced-state adjudication so that a repeated rollback after a
            // crash succeeds without needing expected or applied evidence.
            if (NvidiaProfileOwnershipAdjudicator.ExactStateEquals(currentSnapshot, originalSnapshot))
            {
                // A previous rollback restored the exact authority. This read-only state is idempotent;
                // never require that NPI can export/import again through the transient full State.
                return true;
            }

            List<NvidiaProfileStateSnapshot> produced = [];
            // Process-produced evidence alone cannot be guaranteed by a same-writer SHA manifest;
            // re-prove its shape and its exact NPI identity against transaction-private authority.
            foreach (var candidate in new[]
                     {
                         (GetExpectedSnapshotPath(), state.ExpectedProfileSha256),
                         (GetAppliedSnapshotPath(), state.AppliedProfileSha256)
                     })
            {
                // An empty hash means that stage was never reached, so it contributes no produced
                // state; a non-empty hash must be fully provable.
                if (!string.IsNullOrWhiteSpace(candidate.Item2))
                {
                    // A candidate with a recorded hash must match that hash and the protected
                    // manifest; any mismatch throws and, through the expected-failure handler,
                    // leaves the transaction marked RecoveryRequired instead of rolling back onto
                    // unproven evidence.
                    if (!IsSha256(candidate.Item2!) || !System.IO.File.Exists(candidate.Item1) ||
                        !ComputeSha256(candidate.Item1).Equals(candidate.Item2, StringComparison.OrdinalIgnoreCase) ||
                        !WindowsNvidiaProfileProtectedStorage.VerifyAuthoritativeFiles(GetProfilesRoot(), [candidate.Item1], out string archiveError))
                    {
                        throw new CryptographicException("A rollback candidate is not exact transaction-owned evidence.");
                    }
                    produced.Add(ToCoreSnapshot(ReadBaseProfileSettings(candidate.Item1, NvidiaNipProfileValidationMode.Snapshot)));
                }
            }
            // The live profile must equal one of the states this transaction produced; anything
            // else means an outside change, which is left for review rather than overwritten.
            if (!NvidiaProfileOwnershipAdjudicator.CanRollbackKnownProducedState(currentSnapshot, produced))
            {
                SaveState(state with
                {
                    Lifecycle = NvidiaProfileTransactionLifecycle.RecoveryRequired,
                    UpdatedUtc = DateTimeOffset.UtcNow
                });
                return false;
            }
            // After this process fence is held, prove pre mutation was still exact, then validate and
            // write the frozen ORIGINAL snapshot authority exactly like any other process-owned state.
            using NvidiaProfileInspectorPreparedMutationExecution preparedRestore = PrepareOriginalProfileRestore(inspectorPath, state.OriginalProfileSha256);
            // Restoring is persisted only after the restore is prepared and before the live
            // check, so a crash from here on is recovered as an in-flight rollback.
            SaveState(state with { Lifecycle = NvidiaProfileTransactionLifecycle.Restoring, UpdatedUtc = DateTimeOffset.UtcNow });
            // Fails if the live profile moved away from the snapshot taken above, so the restore
            // never overwrites a change made in between.
            RequireFreshPreMutationState(
                inspectorPath,
                currentSnapshot.Settings.ToDictionary(
                    pair => pair.Key,
                    pair => new ProfileSettingSnapshot(pair.Value.SettingId, pair.Value.ValueType, pair.Value.Value)),
                "automatic rollback");
            ExecutePreparedOriginalProfileRestore(preparedRestore);
            // Prove the exact original Base Profile after the restore.
            Dictionary<uint, ProfileSettingSnapshot> originalSettings = ReadBaseProfileSettings(
                original, NvidiaNipProfileValidationMode.Snapshot);
            // Success requires the live export to settle on the exact original settings, not just
            // a completed restore call.
            WaitForProfile(inspectorPath, currentSettings =>
                SettingsEqual(currentSettings, originalSettings), "the exact rollback profile");
            return true;
        }
        catch (NvidiaProfileInspectorProcessLifetimeException ex) when (IsUnverifiedProcessLifetime(ex))
        {
            // A retained/unprovable worker may still own the mutation root. Promote this precise terminal
            // classification even on a busy path-specific lock; do not wait behind that ambiguous owner.
            try
            {
                SaveState(state with { Lifecycle = NvidiaProfileTransactionLifecycle.RecoveryRequired, UpdatedUtc = DateTimeOffset.UtcNow });
            }
            catch (Exception reviewEx) when (IsExpectedFailure(reviewEx))
            {
                // Never mask the original unprovable-lifetime classification with this secondary write.
            }
            // Rethrown rather than returned as false, so callers see the unverified-lifetime
            // classification and do not start another mutation.
            throw;
        }
        catch (Exception ex) when (IsExpectedFailure(ex))
        {
            // A path-specific state-file lock is a coordination outcome, not corruption. Never let the
            // best-effort review marker overwrite the already proven rollback/lock fault.
            try
            {
                SaveState(state with { Lifecycle = NvidiaProfileTransactionLifecycle.RecoveryRequired, UpdatedUtc = DateTimeOffset.UtcNow });
            }
            catch (Exception reviewEx) when (IsExpectedFailure(reviewEx))
            {
                // See above: preserve the first evidence fault.
            }
            // Any expected failure reports "not rolled back"; the RecoveryRequired marker is best
            // effort only.
            return false;
        }
    }

    private static void SaveState(ProfileStateDocument state)
    {
        // SMART profiles keep their own state files and transition rules, so they are routed to
        // the SMART persistence path instead of the classic state file.
        if (IsSmartStateProfileId(state.ProfileId))
        {
            NvidiaSmartStatePaths smartPaths = CreateProductionSmartStatePaths();
            // A SMART transition is defined relative to the stored previous document, so saving
            // without one is treated as corruption rather than a fresh write.
            ProfileStateDocument? previous = LoadState(smartPaths);
            if (previous is null)
            {
                throw new InvalidDataException("The durable SMART state disappeared before SaveState transition dispatch.");
            }

            PersistSmartStateTransition(previous, state, smartPaths, null, NvidiaSmartApplyTestPersistenceFailpoint.None);
            return;
        }

        // The root is verified before every write so state is never published into a directory
        // whose protection could not be proven.
        EnsureProtectedProfileStateRoot();
        // Publish an always-complete, high-durability authority.
        WindowsNvidiaProfileProtectedStorage.WriteDurableProtectedText(
            GetStatePath(), JsonSerializer.Serialize(state, StateJson));
    }

    private static ProfileStateDocument? LoadState()
    {
        return LoadStateIncludingSmartPreparing();
    }

    private static ProfileStateDocument? LoadStateIncludingSmartPreparing()
    {
        // Checked before the existence test so a legacy per-user state blocks loading even when no
        // machine-wide state exists yet.
        ThrowIfLegacyUserScopedOwnershipStateExists();
        string statePath = GetStatePath();
        if (!System.IO.File.Exists(statePath))
        {
            return null;
        }
        // Only a present state needs the fence; with no state file this returns null without
        // touching it.
        VerifyLegacyMigrationFenceReadOnly();
        if (!WindowsNvidiaProfileProtectedStorage.VerifyAuthoritativeFiles(
                GetProfilesRoot(), [statePath], out string provenanceError))
        {
            throw new InvalidDataException("NVIDIA profile ownership provenance is unavailable: " + provenanceError);
        }

        var document = JsonSerializer.Deserialize<ProfileStateDocument>(System.IO.File.ReadAllText(statePath), StateJson);
        // Only schema version 3 is accepted; an unknown lifecycle value or blank profile id
        // rejects the whole document.
        if (document is null
            || document.SchemaVersion != 3
            || string.IsNullOrWhiteSpace(document.ProfileId)
            || !Enum.IsDefined(document.Lifecycle))
        {
            throw new InvalidDataException("The NVIDIA profile ownership document is invalid.");
        }
        // The id is normalised before artifact validation so older profile names validate against
        // current rules.
        document = document with { ProfileId = FormerNames.CanonicalNvidiaProfileId(document.ProfileId) };
        ValidateStateArtifactsForCurrentState(document);

        return document;
    }

    private static void EnsureProtectedProfileStateRoot()
    {
        // The global ownership boundary must share the code-readiness ACL root.
        // Never recreate a weaker state-only root after trust validation fails.
        if (!WindowsNvidiaProfileProtectedStorage.VerifyAuthorityRootReadOnly(
                GetProfilesRoot(), out string rootError))
        {
            throw new UnauthorizedAccessException(rootError);
        }
        // The state root is created or tightened only after the shared authority root has passed
        // its read-only trust check.
        if (!WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedMachineDirectory(GetStateRoot(), out string stateError))
        {
            throw new UnauthorizedAccessException(stateError);
        }
    }

    private static void ThrowIfLegacyUserScopedOwnershipStateExists()
    {
        string legacyRoot = GetLegacyStateRoot();
        // Either the legacy directory or the legacy state file alone is enough to block.
        if (!System.IO.Directory.Exists(legacyRoot) && !System.IO.File.Exists(GetLegacyStatePath()))
        {
            return;
        }

        // This older private profile is editable by an arbitrary local user
        // and can be pivoted through redirected profile volumes/reparse paths.
        // Never make its SHA-only evidence authoritative for the machine-wide
        // DRS object; remediation must be an explicit, reviewed legacy restore.
        throw new InvalidDataException(
            "A legacy user-scoped NVIDIA global profile ownership state exists at '" + legacyRoot +
            "'. MOLDS cannot promote it into the machine-wide DRS ownership " +
            "domain automatically; restore/apply is blocked until the evidence is reviewed.");
    }

    private static void ValidateStateArtifacts(ProfileStateDocument state)
    {
        if (IsSmartStateProfileId(state.ProfileId))
        {
            ValidateSmartStateArtifacts(state, CreateProductionSmartStatePaths());
            return;
        }

        // Classic state is only valid for these three profile ids and the currently pinned
        // inspector version; a state written by another inspector version is rejected.
        if ((!state.ProfileId.Equals("laptop", StringComparison.Ordinal) &&
             !state.ProfileId.Equals("desktop", StringComparison.Ordinal) &&
             !state.ProfileId.Equals("molds", StringComparison.Ordinal)) ||
            !string.Equals(state.InspectorVersion, InspectorVersion, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(state.ProfileSha256) ||
            string.IsNullOrWhiteSpace(state.OriginalProfileSha256) ||
            string.IsNullOrWhiteSpace(state.TransactionId))
        {
            throw new InvalidDataException("The NVIDIA profile ownership metadata is invalid.");
        }

        string original = GetOriginalProfilePath();
        if (!IsSha256(state.ProfileSha256) || !IsSha256(state.OriginalProfileSha256))
        {
            throw new CryptographicException("The NVIDIA profile ownership evidence failed integrity verification.");
        }

        var artifacts = new List<(string Path, string? Sha256)> { (original, state.OriginalProfileSha256) };
        // A bounded transaction needs all three of desired hash, expected hash and plan
        // fingerprint; a partial set counts as unbounded, which is only allowed outside Applying,
        // Active and Restoring.
        bool hasBoundedTransaction = !string.IsNullOrWhiteSpace(state.DesiredProfileSha256) &&
                                     !string.IsNullOrWhiteSpace(state.ExpectedProfileSha256) &&
                                     !string.IsNullOrWhiteSpace(state.PlanFingerprint);
        if ((state.Lifecycle is NvidiaProfileTransactionLifecycle.Applying or
                NvidiaProfileTransactionLifecycle.Active or NvidiaProfileTransactionLifecycle.Restoring) &&
            !hasBoundedTransaction)
        {
            throw new InvalidDataException("The NVIDIA profile lifecycle is missing desired/expected authority.");
        }
        if (hasBoundedTransaction)
        {
            if (!IsSha256(state.PlanFingerprint!))
            {
                throw new CryptographicException("The NVIDIA profile plan fingerprint is invalid.");
            }
            artifacts.Add((GetDesiredSnapshotPath(), state.DesiredProfileSha256));
            artifacts.Add((GetExpectedSnapshotPath(), state.ExpectedProfileSha256));
        }
        // Applying may have a bounded transaction but no applied authority yet;
        // Active and Restoring deliberately require it.
        if (state.Lifecycle is NvidiaProfileTransactionLifecycle.Active or NvidiaProfileTransactionLifecycle.Restoring &&
            string.IsNullOrWhiteSpace(state.AppliedProfileSha256))
        {
            throw new InvalidDataException("The active NVIDIA profile lifecycle is missing applied authority.");
        }
        // Applied evidence is checked whenever it is recorded, even for lifecycles that do not
        // require it.
        if (!string.IsNullOrWhiteSpace(state.AppliedProfileSha256))
        {
            artifacts.Add((GetAppliedSnapshotPath(), state.AppliedProfileSha256));
        }

        foreach ((_, string? sha256) in artifacts)
        {
            if (string.IsNullOrWhiteSpace(sha256) || !IsSha256(sha256))
            {
                throw new CryptographicException("An NVIDIA profile transaction artifact failed integrity verification.");
            }
        }
        // The bootstrap manifest is the bounded same-writer provenance boundary for every transaction artifact.
        string artifactProvenanceError;
        // The state file itself is included in the provenance check alongside every artifact.
        if (!WindowsNvidiaProfileProtectedStorage.VerifyAuthoritativeFiles(
                GetProfilesRoot(),
                artifacts.Select(artifact => artifact.Path).Append(GetStatePath()).ToArray(),
                out artifactProvenanceError))
        {
            throw new InvalidDataException("NVIDIA profile transaction provenance failed: " + artifactProvenanceError);
        }

        // Parsing each artifact after its hash check rejects files that hash correctly but are not
        // valid strict snapshots.
        foreach ((string path, string? expectedSha256) in artifacts)
        {
            if (!ComputeSha256(path).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new CryptographicException("An NVIDIA profile transaction artifact failed integrity verification.");
            }

            ReadBaseProfileSettings(path, NvidiaNipProfileValidationMode.Snapshot);
        }

        if (hasBoundedTransaction)
        {
            // Prove that the frozen authority changes exactly the observed original to its
            // fresh fingerprinted desired and frozen expected full post-state. This is a
            // data invariant, not merely SHA self-consistency.
            Dictionary<uint, ProfileSettingSnapshot> originalSettings = ReadBaseProfileSettings(
                original, NvidiaNipProfileValidationMode.Snapshot);
            Dictionary<uint, ProfileSettingSnapshot> desiredSettings = ReadBaseProfileSettings(
                GetDesiredSnapshotPath(), NvidiaNipProfileValidationMode.Snapshot);
            Dictionary<uint, ProfileSettingSnapshot> expectedSettings = ReadBaseProfileSettings(
                GetExpectedSnapshotPath(), NvidiaNipProfileValidationMode.Snapshot);
            // PlanFingerprint is the desired snapshot's strict normalized settings fingerprint,
            // not a whole-file serializer manifest. Bind it to the exact snapshot pair so crash
            // recovery proves this authority's lineage as well as its expected full post-state.
            if (!ToCoreSnapshot(desiredSettings).Fingerprint.Equals(state.PlanFingerprint, StringComparison.OrdinalIgnoreCase) ||
                // Use the read-only exact full-post-state constructor.
                !SettingsEqual(BuildExpectedFullPostState(originalSettings, desiredSettings), expectedSettings))
            {
                throw new InvalidDataException("The NVIDIA profile plan fingerprint or expected full post-state is inconsistent.");
            }

            // An applied snapshot must equal the expected post-state exactly, so Active can
            // never point at a different outcome.
            if (!string.IsNullOrWhiteSpace(state.AppliedProfileSha256) &&
                !SettingsEqual(ReadBaseProfileSettings(GetAppliedSnapshotPath(), NvidiaNipProfileValidationMode.Snapshot), expectedSettings))
            {
                throw new InvalidDataException("The NVIDIA applied snapshot is not the exact expected full post-state.");
            }
        }
    }

    private static void EnsureProfileAuthorityStorage()
    {
        // Pre-existing authority data with unproven provenance is quarantined.
        var disposition = WindowsNvidiaProfileProtectedStorage.EnsureAuthorityRoot(GetProfilesRoot());
        // Quarantine is reported as a failure so the caller retries against the freshly created
        // root instead of continuing in the same call.
        if (disposition == NvidiaProfileStorageBootstrapDisposition.UntrustedAuthorityQuarantined)
        {
            throw new InvalidDataException(
                "Pre-existing NVIDIA profile authority data had unproven " +
                "bootstrap provenance and was quarantined for review. Retry starts only from the new " +
                "protected authority root.");
        }

        // Legacy user-scoped ownership remains blocked until its preserved evidence is reviewed explicitly.
        EnsureLegacyMachineMigrationFence();
    }

    private static void EnsureLegacyMachineMigrationFence()
    {
        string fencePath = System.IO.Path.Combine(GetProfilesRoot(), LegacyMigrationFenceFileName);
        // Once the fence exists, verify it and skip walking the full ProfileList.
        if (System.IO.File.Exists(fencePath))
        {
            VerifyLegacyMigrationFenceReadOnly();
            return;
        }

        using RegistryKey profileList = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", writable: false)
            ?? throw new InvalidDataException("Windows ProfileList is unavailable; legacy NVIDIA ownership cannot be fenced safely.");
        foreach (string sid in profileList.GetSubKeyNames())
        {
            using RegistryKey? profile = profileList.OpenSubKey(sid, writable: false);
            // Profiles without a usable image path cannot hold the legacy file and are skipped.
            if (profile?.GetValue("ProfileImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string rawProfile ||
                string.IsNullOrWhiteSpace(rawProfile))
            {
                continue;
            }

            string profileRoot = Environment.ExpandEnvironmentVariables(rawProfile);
            string? root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(profileRoot));
            // A profile on a removable, network or otherwise non-fixed volume cannot be proven
            // clean, so the whole fence fails instead of skipping it.
            if (string.IsNullOrWhiteSpace(root) ||
                new System.IO.DriveInfo(root).DriveType != System.IO.DriveType.Fixed)
            {
                throw new InvalidDataException("Legacy machine-wide NVIDIA ownership migration cannot prove profile '" +
                                               sid + "' is on a fixed local volume.");
            }
            bool legacyStateExists;
            string probeError;
            // Reparse points are not followed, so a redirected profile cannot point the probe at
            // another location.
            if (!WindowsNvidiaProfileInspectorTrust.TryFindFixedFileWithoutFollowingReparsePoints(
                    profileRoot,
                    System.IO.Path.Combine("AppData", "Local", "MoldsTweaksSuite", "Gpu", "NvidiaProfiles", "current", "state.json"),
                    out legacyStateExists,
                    out probeError))
            {
                throw new InvalidDataException("Legacy machine-wide NVIDIA ownership migration could not prove profile '" +
                                               sid + "' safe: " + probeError);
            }
            if (legacyStateExists)
            {
                throw new InvalidDataException("Legacy user-scoped NVIDIA global profile ownership exists for Windows profile '" +
                                               sid + "'. Machine-wide ownership remains blocked until that restore evidence is reviewed explicitly.");
            }
        }

        // The fence is written only after every profile scanned clean, and read back to prove the
        // durable write.
        WindowsNvidiaProfileProtectedStorage.WriteDurableProtectedText(fencePath, LegacyMigrationFenceContents);
        VerifyLegacyMigrationFenceReadOnly();
    }

    private static void VerifyLegacyMigrationFenceReadOnly()
    {
        string fencePath = System.IO.Path.Combine(GetProfilesRoot(), LegacyMigrationFenceFileName);
        if (!WindowsNvidiaProfileProtectedStorage.VerifyAuthoritativeFiles(
                GetProfilesRoot(), [fencePath], out string error) ||
            !System.IO.File.ReadAllText(fencePath, Encoding.UTF8)
                .Equals(LegacyMigrationFenceContents, StringComparison.Ordinal))
        {
            // When the provenance check passes but the contents differ, the error text from that
            // check is appended as-is.
            throw new InvalidDataException("The NVIDIA legacy user-profile migration fence is unavailable or untrusted: " + error);
        }
    }

    private static ProfileStateDocument? ReconcileInterruptedState(
        NvidiaProfileTransactionWorkspace workspace,
        IReadOnlyDictionary<uint, ProfileSettingSnapshot> current)
    {
        return ReconcileInterruptedState(workspace, current, false);
    }

    private static ProfileStateDocument? ReconcileInterruptedState(
        NvidiaProfileTransactionWorkspace workspace,
        IReadOnlyDictionary<uint, ProfileSettingSnapshot> current,
        bool includeSmartPreparing,
        bool provenNoExecution = false)
    {
        ProfileStateDocument? document = includeSmartPreparing
            ? LoadStateIncludingSmartPreparing()
            : LoadState();
        if (document is null)
        {
            // Callers that proved no execution expect a durable document; a missing one is treated
            // as corruption rather than as "nothing to recover".
            if (provenNoExecution)
            {
                // The exact state observed before execution has no durable transaction. Do not
                // accidentally manufacture no-op authority while finishing its mutation lock.
                throw new InvalidDataException("The NVIDIA profile authority disappeared before proved-no-execution reconciliation completed.");
            }
            return null;
        }
        if (IsSmartStateProfileId(document.ProfileId))
        {
            // SMART state has incompatible authority/provenance. Never reuse the classic
            // DRS-global reconciliation or adjudicator here.
            return ReconcileSmartStateAtPaths(
                current,
                CreateProductionSmartStatePaths(),
                null,
                true,
                out _,
                provenNoExecution);
        }
        // Active returns before any snapshot is read, so steady state never changes lifecycle
        // here.
        if (document.Lifecycle == NvidiaProfileTransactionLifecycle.Active)
        {
            // A verified transaction is a post-commit steady state, not interrupted ownership.
            return document;
        }
        NvidiaProfileStateSnapshot? originalSnapshot = System.IO.File.Exists(GetOriginalProfilePath())
            ? ToCoreSnapshot(ReadBaseProfileSettings(GetOriginalProfilePath(), NvidiaNipProfileValidationMode.Snapshot))
            : null;
        NvidiaProfileStateSnapshot? expectedSnapshot = System.IO.File.Exists(GetExpectedSnapshotPath())
            ? ToCoreSnapshot(ReadBaseProfileSettings(GetExpectedSnapshotPath(), NvidiaNipProfileValidationMode.Snapshot))
            : null;
        NvidiaProfileStateSnapshot? appliedSnapshot = System.IO.File.Exists(GetAppliedSnapshotPath())
            ? ToCoreSnapshot(ReadBaseProfileSettings(GetAppliedSnapshotPath(), NvidiaNipProfileValidationMode.Snapshot))
            : null;

        // A shortcut only for Applying with proven no execution: live still equal to the original
        // means nothing ran, so the authority is archived instead of adjudicated.
        if (provenNoExecution && document.Lifecycle == NvidiaProfileTransactionLifecycle.Applying &&
            originalSnapshot is not null && NvidiaProfileOwnershipAdjudicator.ExactStateEquals(ToCoreSnapshot(current), originalSnapshot))
        {
            // An Applying transaction whose live state still equals the original proves no execution
            // happened. Archive its valid authority.
            ArchiveCurrentState("pre-resume-proved-no-mutation");
            return null;
        }

        var decision = NvidiaProfileOwnershipAdjudicator.AdjudicateInterruptedLifecycle(
            document.Lifecycle, ToCoreSnapshot(current), originalSnapshot, expectedSnapshot, appliedSnapshot);
        switch (decision.Decision)
        {
            case NvidiaProfileRecoveryDecision.ContinueActive:
                if (document.Lifecycle != NvidiaProfileTransactionLifecycle.Active)
                {
                    document = document with
                    {
                        Lifecycle = NvidiaProfileTransactionLifecycle.Active,
                        UpdatedUtc = DateTimeOffset.UtcNow
                    };
                    SaveState(document);
                }
                return document;

            // The applied file is written before the state that references its hash, so a crash
            // between the two leaves the earlier lifecycle to be adjudicated again.
            case NvidiaProfileRecoveryDecision.CompleteApplyingAsActive:
                // Record the expected full post-state as the applied authority rather than
                // replaying it through NPI.
                WriteStrictSnapshot(GetAppliedSnapshotPath(),
                    ReadBaseProfileSettings(GetExpectedSnapshotPath(), NvidiaNipProfileValidationMode.Snapshot));
                document = document with
                {
                    AppliedProfileSha256 = ComputeSha256(GetAppliedSnapshotPath()),
                    Lifecycle = NvidiaProfileTransactionLifecycle.Active,
                    UpdatedUtc = DateTimeOffset.UtcNow
                };
                SaveState(document);
                return document;

            case NvidiaProfileRecoveryDecision.ArchivePreparingWithoutMutation:
            case NvidiaProfileRecoveryDecision.CompleteRestoringAsRestored:
                ArchiveCurrentState("crash-adjudicated-no-active-ownership");
                return null;

            // Any other decision is persisted as RecoveryRequired and returned instead of changing the
            // live profile.
            default:
                document = document with { Lifecycle = NvidiaProfileTransactionLifecycle.RecoveryRequired, UpdatedUtc = DateTimeOffset.UtcNow };
                SaveState(document);
                return document;
        }
    }

    private static Dictionary<uint, ProfileSettingSnapshot> BuildExpectedFullPostState(
        IReadOnlyDictionary<uint, ProfileSettingSnapshot> original,
        IReadOnlyDictionary<uint, ProfileSettingSnapshot> desired)
    {
        NvidiaProfileStateSnapshot expected = NvidiaProfileOwnershipAdjudicator.BuildExpectedFullPostState(
            ToCoreSnapshot(original), ToCoreSnapshot(desired));
        return expected.Settings.ToDictionary(
            pair => pair.Key, pair => new ProfileSettingSnapshot(pair.Value.SettingId, pair.Value.ValueType, pair.Value.Value));
    }

    /// <summary>
    /// Setting ids and values are carried over unchanged; only the record type changes for the core
    /// adjudicator.
    /// </summary>
    private static NvidiaProfileStateSnapshot ToCoreSnapshot(IReadOnlyDictionary<uint, ProfileSettingSnapshot> settings)
    {
        return new NvidiaProfileStateSnapshot(settings.ToDictionary(
            pair => pair.Key, pair => new NvidiaProfileSettingState(pair.Value.SettingId, pair.Value.ValueType, pair.Value.Value)));
    }

    public NvidiaProfileOperationResult RunReadOnlyExportSmoke()
    {
        // Without administrative rights, run the smoke through the narrow elevated worker.
        if (!IsAdministrator())
        {
            try
            {
                // Failure to start the elevated worker is reported as a result, not thrown.
                return WindowsNvidiaProfileTransactionWorker.InvokeElevated("smoke", null);
            }
            catch (Exception ex) when (IsExpectedFailure(ex))
            {
                return new NvidiaProfileOperationResult(false, false, false,
                    "The elevated read-only NPI smoke was not started: " + ex.Message);
            }
        }

        return ExecuteElevatedWorker("smoke", null);
    }

    private NvidiaProfileOperationResult RunReadOnlyExportSmokeCore()
    {
        NvidiaProfileTransactionWorkspace? workspace = null;
        try
        {
            EnsureProfileAuthorityStorage();

            string? inspectorPath = EnsureManagedInspector();
            if (inspectorPath is null)
            {
                return new NvidiaProfileOperationResult(false, false, false, "Pinned NPI 3.0.2.1 is unavailable.");
            }

            // A unique suffix keeps concurrent or retained smoke workspaces apart.
            workspace = CreateTransactionWorkspace(inspectorPath, "smoke-" + Guid.NewGuid().ToString("N"));
            string firstExport = ExportCustomizedProfiles(workspace.InspectorPath);
            Dictionary<uint, ProfileSettingSnapshot> settings = ReadBaseProfileSettings(firstExport, NvidiaNipProfileValidationMode.LiveExport);
            string snapshotPath = System.IO.Path.Combine(workspace.Root, "readonly-base-profile-snapshot.nip");
            // Round-tripping the export through the strict snapshot writer and reader proves
            // snapshots can be produced without keeping one.
            PersistStrictSnapshot(firstExport, snapshotPath);
            ReadBaseProfileSettings(snapshotPath, NvidiaNipProfileValidationMode.Snapshot);
            System.IO.File.Delete(snapshotPath);
            // A second export must match the first; a difference means the live profile is
            // changing and the test fails without mutating anything.
            string secondExport = ExportCustomizedProfiles(workspace.InspectorPath);
            Dictionary<uint, ProfileSettingSnapshot> secondProfileSettings = ReadBaseProfileSettings(secondExport, NvidiaNipProfileValidationMode.LiveExport);
            if (!SettingsEqual(settings, secondProfileSettings))
            {
                throw new InvalidDataException("Two read-only NPI exports observed different Base Profile state; no mutation was attempted.");
            }
            int managedFiles = System.IO.Directory.EnumerateFileSystemEntries(
                GetInspectorRoot(), "*", System.IO.SearchOption.TopDirectoryOnly).Count();
            // The pinned inspector store is expected to hold exactly four entries; any extra or
            // missing entry fails the test.
            if (managedFiles != 4)
            {
                throw new InvalidDataException("The canonical NPI store no longer contains exactly four pinned files.");
            }
            return new NvidiaProfileOperationResult(true, true, false,
                "READ-ONLY NPI SMOKE PASS; RuntimeImage=" + System.IO.Path.GetFileName(workspace.InspectorPath) +
                "; ExportPath=" + secondExport + "; BaseProfileSettings=" + secondProfileSettings.Count +
                "; CanonicalManifestCount=" + managedFiles + "; ProfileStateUnchanged=True");
        }
        catch (Exception ex) when (IsExpectedFailure(ex))
        {
            if (IsUnverifiedProcessLifetime(ex))
            {
                // A nonterminating smoke owner's evidence and mutation fence must be retained.
                workspace?.RetainForUnverifiedProcessLifetime();
            }

            return new NvidiaProfileOperationResult(false, workspace is not null, false,
                "READ-ONLY NPI SMOKE FAIL: " + ex.Message);
        }
        finally
        {
            workspace?.Dispose();
        }
    }
}
