/*
 * Writes and checks the protected on-disk evidence for a SMART NVIDIA profile transaction before
 * any import is allowed, and checks that evidence again when it is read back. Preparation creates
 * a fresh state root. It then writes the original, desired and expected snapshots and a JSON state
 * document, each create-only, and reads each one back to compare with what was meant. Every
 * created artifact is recorded on a shared creation receipt, so a failure cleans up only what the
 * receipt owns. Loading the state checks provenance, schema and lifecycle, then rechecks artifact
 * hashes, the directory's exact file set and how the snapshots relate. Separate helpers check a
 * prepared plan receipt against its single on-disk plan file and turn apply decisions into failure
 * results.
 */
using Molds.Core.Gpu;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    /// <summary>
    /// Runs the stages strictly in order and moves pendingFailureStatus forward before each stage,
    /// so the general catch reports the stage that failed. Every outcome, success or failure, is
    /// returned together with the receipt.
    /// </summary>
    private static NvidiaSmartPreparationExecution PersistFreshSmartPreparingState(NvidiaSmartPlanAuthority authority, string transactionId, string liveExportPath,
        IReadOnlyDictionary<uint, ProfileSettingSnapshot> current, NvidiaSmartStatePaths paths, NvidiaSmartCreationReceipt receipt,
        NvidiaSmartPreImportPreparationFailpoint failpoint, NvidiaSmartTestFixtureReceipt? testFixture,
        NvidiaSmartPreImportTestScenario testScenario)
    {
        // This is the status reported if root creation, protection or the identity recheck throws
        // an expected failure before the baseline stage begins.
        NvidiaSmartPreImportPreparationStatus pendingFailureStatus = NvidiaSmartPreImportPreparationStatus.StateAuthorityUnavailable;
        try
        {
            // Existing residue is an ambiguous holder by definition until adjudicated; never retain it.
            if (GetSmartPathPresence(paths.StateRoot) != SmartPathPresence.Absent ||
                paths.AllArtifactPaths.Any(path => GetSmartPathPresence(path) != SmartPathPresence.Absent))
            {
                // Returns before anything is created, so the receipt owns nothing and no existing
                // entry is cleaned up or touched.
                return new NvidiaSmartPreparationExecution(
                    Failure(NvidiaSmartPreImportPreparationStatus.StateArtifactCollision, authority, transactionId,
                    "The protected current root or a canonical state artifact already exists."), receipt);
            }
            // The callback marks the receipt as soon as the root exists, so cleanup knows the
            // directory is its own. The first catch handles a create-only directory collision.
            NvidiaSmartFileSystemIdentity creationIdentity = CreateDirectoryCreateOnly(
                paths.StateRoot, receipt.MarkStateRootCreated);
            // The bound identity lets later checks spot a different directory appearing at the
            // same path.
            receipt.BindStateRootIdentity(creationIdentity);

            // If protection fails or the root is a reparse point, preparation aborts, and the text
            // returned through the out parameter becomes the exception message.
            if (!WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedMachineDirectory(paths.StateRoot, out string acl) || IsReparsePoint(paths.StateRoot))
            {
                throw new UnauthorizedAccessException(acl);
            }
            // Set only after protection succeeds, and before the identity is checked again.
            receipt.StateRootProtected = true;
            // Checks the identity again after the ACL is applied, so a directory swapped in
            // between creation and protection is not accepted.
            if (!ReceiptBoundDirectoryMatches(paths.StateRoot, creationIdentity, requireProtected: true))
            {
                throw new UnauthorizedAccessException(
                    "The SMART state root changed while its protected receipt was established.");
            }
            testFixture?.CaptureDirectoryIfPresent(paths.StateRoot);
            // Lets a test stop right after the root is protected; the failpoint catch turns that
            // into TestFailpointInjected once cleanup succeeds.
            InjectSmartFailpoint(failpoint, NvidiaSmartPreImportPreparationFailpoint.AfterStateRootProtected);

            // This scenario fills the original path ahead of time, so the create-only baseline
            // write below finds it occupied and the baseline stage fails.
            if (testScenario == NvidiaSmartPreImportTestScenario.FilenameCollision)
            {
                WriteTestOwnedProtectedText(paths.OriginalPath, SmartStrictUtf8.GetBytes(
                    "test-owned-filename-collision"), testFixture);
            }

            pendingFailureStatus = NvidiaSmartPreImportPreparationStatus.BaselinePersistenceFailed;
            // The live export is parsed and rewritten as a strict snapshot, not copied byte for
            // byte.
            PersistStrictSnapshot(liveExportPath, paths.OriginalPath, receipt);
            testFixture?.CaptureExactFile(paths.OriginalPath, receipt.GetExpectedBytes(paths.OriginalPath));
            // Compares the snapshot read back from disk, not the in-memory settings, with the
            // adjudicated live state.
            NvidiaProfileStateSnapshot snapshot = ReadSnapshot(paths.OriginalPath);
            // Never trust a same-content source mutation between verification and create-only persistence.
            if (!NvidiaProfileOwnershipAdjudicator.ExactStateEquals(snapshot, ToCoreSnapshot(current)))
            {
                throw new InvalidDataException("The durable original snapshot no longer matches the verified live export used for adjudication.");
            }
            InjectSmartFailpoint(failpoint, NvidiaSmartPreImportPreparationFailpoint.AfterOriginalPersisted);

            pendingFailureStatus = NvidiaSmartPreImportPreparationStatus.DesiredPersistenceFailed;
            // The desired file is built from the plan authority's desired state, not from the live
            // export.
            var desiredSettings = ToProfileSettingSnapshots(authority.Desired);
            WriteStrictSnapshot(paths.DesiredPath, desiredSettings, receipt);
            testFixture?.CaptureExactFile(paths.DesiredPath, receipt.GetExpectedBytes(paths.DesiredPath));
            NvidiaProfileStateSnapshot desiredSnapshot = ReadSnapshot(paths.DesiredPath);
            // A read-back that differs from authority.Desired fails the desired stage.
            if (!NvidiaProfileOwnershipAdjudicator.ExactStateEquals(desiredSnapshot, authority.Desired))
            {
                throw new InvalidDataException("The desired SMART snapshot changed during persistence.");
            }
            InjectSmartFailpoint(failpoint, NvidiaSmartPreImportPreparationFailpoint.AfterDesiredPersisted);

            pendingFailureStatus = NvidiaSmartPreImportPreparationStatus.ExpectedPersistenceFailed;
            // The expected state is only the adjudicated owned slice composed onto the original baseline.
            var expectedSettings = BuildExpectedFullPostState(ToProfileSettingSnapshots(snapshot), ToProfileSettingSnapshots(desiredSnapshot));
            // Written only after the original and desired read-backs passed, because it is
            // composed from both of them.
            WriteStrictSnapshot(paths.ExpectedPath, expectedSettings, receipt);
            testFixture?.CaptureExactFile(paths.ExpectedPath, receipt.GetExpectedBytes(paths.ExpectedPath));
            NvidiaProfileStateSnapshot expectedSnapshot = ReadSnapshot(paths.ExpectedPath);
            // The expected state is composed a second time by the core adjudicator from the same
            // inputs. If that result and the platform composition differ, the expected stage
            // fails.
            NvidiaProfileStateSnapshot coreExpected = NvidiaProfileOwnershipAdjudicator.BuildExpectedFullPostState(snapshot, desiredSnapshot);
            if (!NvidiaProfileOwnershipAdjudicator.ExactStateEquals(expectedSnapshot, coreExpected))
            {
                throw new InvalidDataException("The expected full post-state is not the adjudicated original-plus-desired state.");
            }
            InjectSmartFailpoint(failpoint, NvidiaSmartPreImportPreparationFailpoint.AfterExpectedPersisted);
            // Two failpoints with no work between them let tests tell the end of the expected
            // stage apart from the start of the state stage.
            InjectSmartFailpoint(failpoint, NvidiaSmartPreImportPreparationFailpoint.BeforeStatePersisted);

            pendingFailureStatus = NvidiaSmartPreImportPreparationStatus.StatePersistenceFailed;
            // One timestamp is used for both fields because a Preparing state must have CreatedUtc
            // equal to UpdatedUtc; the validator rejects anything else.
            var now = DateTimeOffset.UtcNow;
            // The three artifact hashes are computed from the files just written, so they cover
            // the exact bytes on disk. AppliedProfileSha256 stays null because the Preparing
            // lifecycle allows no applied hash. SchemaVersion 3 must match what LoadState accepts.
            var state = new ProfileStateDocument
            {
                SchemaVersion = 3, TransactionId = transactionId,
                ProfileId = authority.ProfileId, ProfileSha256 = "C0D4BDA2B95793E4D2A06995FFCDE7EB137BA206E1CD49A3DF9EB303571A7CAD",
                OriginalProfileSha256 = ComputeSha256(paths.OriginalPath),
                DesiredProfileSha256 = ComputeSha256(paths.DesiredPath), ExpectedProfileSha256 = ComputeSha256(paths.ExpectedPath),
                AppliedProfileSha256 = null, PlanFingerprint = desiredSnapshot.Fingerprint,
                InspectorVersion = InspectorVersion, Lifecycle = NvidiaProfileTransactionLifecycle.Preparing,
                CreatedUtc = now, UpdatedUtc = now,
            };
            // The state document is also written create-only, so an existing state file causes a
            // failure rather than being overwritten.
            SaveState(state, paths, receipt);
            testFixture?.CaptureExactFile(paths.StatePath, receipt.GetExpectedBytes(paths.StatePath));
            // Set only after the write returns, so the receipt never claims a state file that was
            // not written.
            receipt.StateWritten = true;
            InjectSmartFailpoint(failpoint, NvidiaSmartPreImportPreparationFailpoint.AfterStatePersisted);

            pendingFailureStatus = NvidiaSmartPreImportPreparationStatus.FinalVerificationFailed;
            InjectSmartFailpoint(failpoint, NvidiaSmartPreImportPreparationFailpoint.BeforeFinalVerification);
            // LoadState reads the file back with a provenance check, a schema check and artifact
            // validation; the result must then equal the in-memory document under the type's !=
            // operator.
            ProfileStateDocument? verified = LoadState(paths);
            if (verified is null || verified != state) throw new InvalidDataException("The SMART Preparing state failed exact read-back.");
            // Runs the SMART validator directly because LoadState would use the historical
            // validator if the profile id were not a SMART id; this call throws in that case.
            ValidateSmartStateArtifacts(verified, paths);
            // Preparing has no applied snapshot, so the root must hold exactly original, desired,
            // expected and state, and nothing more.
            if (!HasExactSmartCurrentSet(paths, includeApplied: false)) throw new InvalidDataException("The SMART Preparing current root is not the exact four-file set.");
            // Every persisted flag is true and the workspace is kept; this result gives evidence
            // only and authorizes no import.
            var success = NvidiaSmartPreImportPreparationResult.Create(
                NvidiaSmartPreImportPreparationStatus.PreparedFresh, authority.ProfileId, authority.PlanId,
                transactionId, state.ProfileSha256, state.OriginalProfileSha256, state.DesiredProfileSha256,
                state.ExpectedProfileSha256, state.PlanFingerprint, state.Lifecycle,
                baselinePersisted: true, desiredPersisted: true, expectedPersisted: true,
                statePersisted: true, exactProtectedStateVerified: true, workspaceRetained: true,
                detail: "The exact protected SMART Preparing evidence is durable; no import is authorized.");
            return new NvidiaSmartPreparationExecution(success, receipt);
        }
        catch (NvidiaCreateOnlyDirectoryCollisionException exception)
        {
            // Cleanup is limited to what the receipt owns. If cleanup fails, the status becomes
            // CleanupFailedProtectedResidue, which replaces the collision status.
            bool cleaned = CleanupReceiptBoundPreparation(receipt, paths);
            return new NvidiaSmartPreparationExecution(Failure(
                cleaned ? NvidiaSmartPreImportPreparationStatus.StateArtifactCollision
                    : NvidiaSmartPreImportPreparationStatus.CleanupFailedProtectedResidue, authority, transactionId,
                cleaned ? exception.Message : "A create-only state-root collision left receipt-owned residue."),
                receipt);
        }
        catch (NvidiaSmartPreImportFailpointException exception)
        {
            bool cleaned = CleanupReceiptBoundPreparation(receipt, paths);
            return new NvidiaSmartPreparationExecution(Failure(
                cleaned ? NvidiaSmartPreImportPreparationStatus.TestFailpointInjected
                    : NvidiaSmartPreImportPreparationStatus.CleanupFailedProtectedResidue, authority, transactionId,
                cleaned ? exception.Message
                    : "A test failpoint left protected residue that could not be proven receipt-bound."),
                receipt);
        }
        catch (Exception exception) when (IsSmartExpectedFailure(exception))
        {
            // Reports whichever stage status was pending when the exception was thrown. Exceptions
            // that IsSmartExpectedFailure rejects are not caught here, and no cleanup runs for
            // them.
            bool cleaned = CleanupReceiptBoundPreparation(receipt, paths);
            return new NvidiaSmartPreparationExecution(Failure(
                cleaned ? pendingFailureStatus
                    : NvidiaSmartPreImportPreparationStatus.CleanupFailedProtectedResidue, authority, transactionId,
                cleaned
                    ? "SMART Preparing evidence persistence failed closed."
                    : "Protected residue could not be proven safe for bounded cleanup."), receipt);
        }
    }

    /// <summary>
    /// Parses the source in LiveExport mode, writes its settings as a strict snapshot, then parses
    /// the destination in Snapshot mode. A destination that will not parse throws into the caller's
    /// catch.
    /// </summary>
    private static void PersistStrictSnapshot(
        string sourcePath,
        string destinationPath,
        NvidiaSmartCreationReceipt receipt)
    {
        NvidiaNipProfileParseResult source = NvidiaNipProfileParser.ParseBaseProfile(
            sourcePath,
            NvidiaNipProfileValidationMode.LiveExport);
        XDocument document = NvidiaNipProfileParser.CreateStrictSnapshotDocument(source.Settings);
        WriteCreateOnlyProtectedText(destinationPath, document.ToString(), receipt);
        NvidiaNipProfileParser.ParseBaseProfile(destinationPath, NvidiaNipProfileValidationMode.Snapshot);
    }

    private static void WriteStrictSnapshot(
        string destinationPath,
        IReadOnlyDictionary<uint, ProfileSettingSnapshot> settings,
        NvidiaSmartCreationReceipt receipt)
    {
        // ValueType strings are turned back into enum values ignoring case. Enum.Parse throws on a
        // name that is not defined, which fails the current stage.
        XDocument document = NvidiaNipProfileParser.CreateStrictSnapshotDocument(
            settings.ToDictionary(
                pair => pair.Key,
                pair => new NvidiaNipProfileSetting(
                    pair.Value.SettingId,
                    Enum.Parse<NvidiaDrsSettingValueType>(pair.Value.ValueType, true),
                    pair.Value.Value)));
        WriteCreateOnlyProtectedText(destinationPath, document.ToString(), receipt);
        // Reparsing the written file proves the bytes on disk are a valid strict snapshot, not
        // just the document that was built in memory.
        NvidiaNipProfileParser.ParseBaseProfile(destinationPath, NvidiaNipProfileValidationMode.Snapshot);
    }

    private static void SaveState(ProfileStateDocument state, NvidiaSmartStatePaths paths, NvidiaSmartCreationReceipt receipt)
    {
        // Serialized with the shared StateJson options, so the file is read back with the same
        // settings LoadState uses.
        WriteCreateOnlyProtectedText(paths.StatePath, JsonSerializer.Serialize(state, StateJson), receipt);
    }


    /// <summary>
    /// Returns null only when the state file is absent; a provenance, schema, lifecycle or artifact
    /// problem throws instead.
    /// </summary>
    private static ProfileStateDocument? LoadState(NvidiaSmartStatePaths paths)
    {
        if (!File.Exists(paths.StatePath)) return null;
        // Provenance is checked before the JSON is parsed, so content of unknown origin is never
        // deserialized.
        if (!WindowsNvidiaProfileProtectedStorage.VerifyAuthoritativeFiles(paths.AuthorityRoot, new[] { paths.StatePath }, out string provenanceFailure))
        {
            throw new InvalidDataException($"SMART state provenance is unavailable: {provenanceFailure}");
        }
        ProfileStateDocument? state = JsonSerializer.Deserialize<ProfileStateDocument>(
            File.ReadAllText(paths.StatePath, SmartStrictUtf8), StateJson);
        // Enum.IsDefined rejects numeric lifecycle values that have no named member.
        if (state is null || state.SchemaVersion != 3 || !Enum.IsDefined(typeof(NvidiaProfileTransactionLifecycle), state.Lifecycle))
        {
            throw new InvalidDataException("The SMART state document is invalid.");
        }
        ValidateStateArtifactsAtPaths(state, paths);
        return state;
    }

    /// <summary>
    /// SMART profile ids get full SMART validation against the given paths. Other ids are treated
    /// as historical and accepted only when the paths are production paths.
    /// </summary>
    private static void ValidateStateArtifactsAtPaths(ProfileStateDocument state, NvidiaSmartStatePaths paths)
    {
        if (IsSmartStateProfileId(state.ProfileId))
        {
            ValidateSmartStateArtifacts(state, paths);
            return;
        }
        if (!paths.IsProduction) throw new InvalidDataException("Historical ownership fixtures are not accepted by the isolated SMART test authority.");
        ValidateStateArtifacts(state);
    }

    /// <summary>
    /// Uses the same dispatch as ValidateStateArtifactsAtPaths but always with production SMART
    /// paths, so there is no IsProduction gate here.
    /// </summary>
    private static void ValidateStateArtifactsForCurrentState(ProfileStateDocument state)
    {
        if (IsSmartStateProfileId(state.ProfileId)) { ValidateSmartStateArtifacts(state, CreateProductionSmartStatePaths()); return; }
        ValidateStateArtifacts(state);
    }

    private static void ValidateSmartStateArtifacts(ProfileStateDocument state, NvidiaSmartStatePaths paths)
    {
        // The profile hash and inspector version must match exactly, with case counted. Missing
        // hashes are passed to IsSha256 as empty strings rather than null.
        if (!IsSmartStateProfileId(state.ProfileId) || !TryParseSmartTransactionId(state.TransactionId) || !string.Equals(state.ProfileSha256, "C0D4BDA2B95793E4D2A06995FFCDE7EB137BA206E1CD49A3DF9EB303571A7CAD", StringComparison.Ordinal) ||
            !string.Equals(state.InspectorVersion, InspectorVersion, StringComparison.Ordinal) || !IsSha256(state.OriginalProfileSha256) ||
            !IsSha256(state.DesiredProfileSha256 ?? string.Empty) || !IsSha256(state.ExpectedProfileSha256 ?? string.Empty) ||
            !IsSha256(state.PlanFingerprint ?? string.Empty))
        {
            throw new InvalidDataException("The SMART NVIDIA ownership metadata is invalid.");
        }
        // Both offsets must be zero, and the update time may not come before the creation time.
        // For example, a document created at time T and updated at T plus five seconds passes for
        // Active but fails for Preparing.
        if (state.CreatedUtc.Offset != TimeSpan.Zero || state.UpdatedUtc.Offset != TimeSpan.Zero || state.UpdatedUtc < state.CreatedUtc ||
            (state.Lifecycle == NvidiaProfileTransactionLifecycle.Preparing && state.CreatedUtc != state.UpdatedUtc))
        {
            throw new InvalidDataException("The SMART lifecycle timestamps are not monotonic UTC evidence.");
        }
        SmartPathPresence appliedPresence = GetSmartPathPresence(paths.AppliedPath);
        // Only a definite Present or Absent is accepted; any other presence value throws before
        // the lifecycle rules are applied.
        if (appliedPresence is not SmartPathPresence.Present and not SmartPathPresence.Absent) throw new InvalidDataException("The SMART applied snapshot presence is ambiguous.");
        bool appliedPresent = appliedPresence == SmartPathPresence.Present;
        bool hasAppliedHash = !string.IsNullOrWhiteSpace(state.AppliedProfileSha256);
        // A malformed applied hash throws CryptographicException, a different exception type from
        // a lifecycle mismatch.
        if (hasAppliedHash && !IsSha256(state.AppliedProfileSha256)) throw new CryptographicException("The SMART applied snapshot hash is malformed.");
        // The applied file and the applied hash must agree with the lifecycle. Preparing allows
        // neither; Active and Restoring require both; Applying and RecoveryRequired allow a file without
        // a hash, but never a hash without a file.
        bool lifecycleMatches = state.Lifecycle switch
        {
            NvidiaProfileTransactionLifecycle.Preparing => !appliedPresent && !hasAppliedHash,
            NvidiaProfileTransactionLifecycle.Applying => appliedPresent || !hasAppliedHash,
            NvidiaProfileTransactionLifecycle.Active or NvidiaProfileTransactionLifecycle.Restoring => appliedPresent && hasAppliedHash,
            NvidiaProfileTransactionLifecycle.RecoveryRequired => appliedPresent || !hasAppliedHash,
            _ => false,
        };
        if (!lifecycleMatches || (!appliedPresent && hasAppliedHash)) throw new InvalidDataException("The SMART lifecycle does not match its applied-snapshot authority.");
        var authored = new[] { (paths.OriginalPath, state.OriginalProfileSha256), (paths.DesiredPath, state.DesiredProfileSha256!), (paths.ExpectedPath, state.ExpectedProfileSha256!) }.ToList();
        // Starts empty so the message still makes sense if the exact-set check fails first and
        // VerifyAuthoritativeFiles never runs.
        string exactFailure = string.Empty;
        // The authoritative set is the three authored artifacts, the state file, and the applied
        // file when it exists.
        var authoritativePaths = authored.Select(item => item.Item1).Append(paths.StatePath).ToList();
        if (appliedPresent) authoritativePaths.Add(paths.AppliedPath);
        // The exact-set check runs first, so a stray file or subdirectory fails before any hashing
        // is done.
        if (!HasExactSmartCurrentSet(paths, appliedPresent) ||
            !WindowsNvidiaProfileProtectedStorage.VerifyAuthoritativeFiles(paths.AuthorityRoot, authoritativePaths, out exactFailure))
        {
            throw new InvalidDataException("The SMART protected current set is not authoritative: " + exactFailure);
        }
        foreach ((string artifactPath, string expectedHash) in authored)
        {
            // Hex hashes are compared ignoring case, so uppercase and lowercase forms of the same
            // digest match.
            if (!ComputeSha256(artifactPath).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new CryptographicException("A SMART state artifact hash is inconsistent.");
            }
        }
        NvidiaProfileStateSnapshot original = ReadSnapshot(paths.OriginalPath);
        NvidiaProfileStateSnapshot desired = ReadSnapshot(paths.DesiredPath);
        NvidiaProfileStateSnapshot expected = ReadSnapshot(paths.ExpectedPath);
        // The desired file must equal the canonical SMART definition. A desired file rewritten
        // together with a matching recorded hash is still rejected.
        NvidiaProfileStateSnapshot desiredDefinition = CreateCanonicalSmartDesiredSnapshot();
        // The expected state is rebuilt from the original and desired files on disk, not trusted
        // from the expected file alone.
        NvidiaProfileStateSnapshot coreExpected = NvidiaProfileOwnershipAdjudicator.BuildExpectedFullPostState(original, desired);
        if (!NvidiaProfileOwnershipAdjudicator.ExactStateEquals(desired, desiredDefinition) ||
            !desired.Fingerprint.Equals(state.PlanFingerprint, StringComparison.OrdinalIgnoreCase) ||
            !NvidiaProfileOwnershipAdjudicator.ExactStateEquals(expected, coreExpected))
        {
            throw new InvalidDataException("The SMART desired definition, fingerprint, or expected full post-state is inconsistent.");
        }
        // The applied content must equal the expected state in every lifecycle that has it. Its
        // hash is compared only when one is recorded, as Applying and RecoveryRequired may lack
        // one.
        if (appliedPresent)
        {
            string appliedHash = ComputeSha256(paths.AppliedPath);
            NvidiaProfileStateSnapshot applied = ReadSnapshot(paths.AppliedPath);
            if ((hasAppliedHash && !appliedHash.Equals(state.AppliedProfileSha256, StringComparison.OrdinalIgnoreCase)) ||
                !NvidiaProfileOwnershipAdjudicator.ExactStateEquals(applied, expected))
            {
                throw new InvalidDataException("The SMART applied snapshot is not the exact expected full post-state.");
            }
        }
    }
    /// <summary>
    /// Returns false instead of throwing for expected failures. The root must exist, must not be a
    /// reparse point and must be protected, and its top level must hold exactly the named files.
    /// With includeApplied false there are four names, so a fifth file or any subdirectory makes
    /// the result false.
    /// </summary>
    private static bool HasExactSmartCurrentSet(NvidiaSmartStatePaths paths, bool includeApplied)
    {
        try
        {
            string acl;
            if (!Directory.Exists(paths.StateRoot) || IsReparsePoint(paths.StateRoot) ||
                !WindowsNvidiaProfileInspectorTrust.TryVerifyProtectedMachineDirectory(paths.StateRoot, out acl)) return false;
            var expected = new HashSet<string>(StringComparer.Ordinal)
            {
                Path.GetFileName(paths.OriginalPath), Path.GetFileName(paths.DesiredPath),
                Path.GetFileName(paths.ExpectedPath), Path.GetFileName(paths.StatePath)
            };
            if (includeApplied) expected.Add(Path.GetFileName(paths.AppliedPath));
            string[] entries = Directory.EnumerateFileSystemEntries(paths.StateRoot, "*", SearchOption.TopDirectoryOnly).ToArray();
            // Names are unique within one directory, so an equal count plus every entry being an
            // expected name means the sets match exactly; each entry must also be a plain
            // protected file.
            return entries.Length == expected.Count && entries.All(entry =>
                (File.GetAttributes(entry) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0 &&
                expected.Contains(Path.GetFileName(entry)) &&
                WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(entry, out _));
        }
        catch (Exception exception) when (IsSmartExpectedFailure(exception)) { return false; }
    }

    /// <summary>
    /// Always returns a failure result, even for a no-op current definition. Decision kinds not
    /// listed map to FinalVerificationFailed, and the decision's reason becomes the detail text.
    /// </summary>
    private static NvidiaSmartPreImportPreparationResult MapApplyDecision(NvidiaSmartPlanAuthority authority, string transactionId, NvidiaProfileApplyDecision decision)
    {
        NvidiaSmartPreImportPreparationStatus status = decision.Kind switch
        {
            NvidiaProfileApplyDecisionKind.NoOpCurrentDefinition => NvidiaSmartPreImportPreparationStatus.AlreadyOwnedCurrentDefinition,
            NvidiaProfileApplyDecisionKind.RestoreThenSwitchProfile => NvidiaSmartPreImportPreparationStatus.RequiresRestoreBeforeSwitch,
            NvidiaProfileApplyDecisionKind.RestoreThenApplyUpdatedDefinition => NvidiaSmartPreImportPreparationStatus.RequiresRestoreBeforeDefinitionUpdate,
            NvidiaProfileApplyDecisionKind.BlockExternalChange or NvidiaProfileApplyDecisionKind.RecoveryRequired => NvidiaSmartPreImportPreparationStatus.RecoveryRequired,
            _ => NvidiaSmartPreImportPreparationStatus.FinalVerificationFailed,
        };
        return Failure(status, authority, transactionId, decision.Reason);
    }
    /// <summary>
    /// Checks in two phases: first the receipt's own fields against the authority, then the plan
    /// file and the two directories above it on disk.
    /// </summary>
    private static bool VerifySmartPlanReceipt(NvidiaSmartTransactionNipPreparationResult receipt,
        NvidiaSmartPlanAuthority authority, string expectedPlanPath)
    {
        try
        {
            string expectedPlanFullPath = Path.GetFullPath(expectedPlanPath);
            // A blank prepared path becomes an empty string, which can never equal the expected
            // full path.
            string receiptedPlanPath = string.IsNullOrWhiteSpace(receipt.PreparedNipPath)
                ? string.Empty : Path.GetFullPath(receipt.PreparedNipPath);
            // Identifiers must match the authority exactly. The receipt must also show a verified
            // protected store and shared content, and every authorization, mutation or production
            // flag must be false.
            if (!receipt.Succeeded || receipt.Status != NvidiaSmartTransactionNipPreparationStatus.Prepared ||
                receipt.PlanId != authority.PlanId || receipt.RequestedTier != authority.CompiledPlan.RequestedTier ||
                receipt.DeviceClass != authority.CompiledPlan.DeviceClass ||
                !string.Equals(receipt.CanonicalPlanId, authority.CanonicalPlanId, StringComparison.Ordinal) ||
                !string.Equals(receipt.DefinitionId, authority.CompiledPlan.DefinitionId, StringComparison.Ordinal) ||
                !string.Equals(receipt.ContentFingerprintSha256, authority.CompiledPlan.ContentFingerprintSha256, StringComparison.Ordinal) ||
                !string.Equals(receipt.NipSha256, "C0D4BDA2B95793E4D2A06995FFCDE7EB137BA206E1CD49A3DF9EB303571A7CAD", StringComparison.Ordinal) ||
                receipt.NipByteLength != SmartPlanNipByteLength ||
                receipt.SettingCount != authority.CompiledPlan.SettingCount || !string.Equals(receipt.ProfileName, BaseProfileName, StringComparison.Ordinal) ||
                !string.Equals(receipt.PlanFileName, "molds-smart-shared-base.nip", StringComparison.Ordinal) ||
                !receiptedPlanPath.Equals(expectedPlanFullPath, StringComparison.OrdinalIgnoreCase) ||
                !receipt.ExactProtectedPlanStoreVerified || !receipt.SharedContent || receipt.MaximumCustomerTierReady ||
                receipt.NpiImportAuthorized || receipt.DrsMutationAuthorized || receipt.OwnershipCreated ||
                receipt.BaselineCaptured || receipt.ExpectedFullPostStateCreated || receipt.HasExecutionAuthority ||
                receipt.HasMutationAuthority || receipt.ProductionReady || receipt.CustomerApplyAuthorized)
            {
                return false;
            }
            // The plan file's parent directory and the root above it must both be protected
            // directories that are not reparse points.
            string parent = Path.GetDirectoryName(expectedPlanFullPath)!;
            string root = Path.GetDirectoryName(parent)!;
            // The parent directory must contain exactly one entry, and that entry must be the plan
            // file itself.
            string[] entries = Directory.EnumerateFileSystemEntries(parent, "*", SearchOption.TopDirectoryOnly).ToArray();
            byte[] expected = authority.Serialized.GetBytes();
            // Read before the directory checks, so a missing plan file throws here and is caught
            // as false.
            byte[] actual = File.ReadAllBytes(expectedPlanFullPath);
            // The file must match the serialized authority in length and in every byte, and its
            // SHA-256 hex must match with case counted. Its parsed settings must also equal the
            // desired state exactly.
            return Directory.Exists(root) && !IsReparsePoint(root) &&
                WindowsNvidiaProfileInspectorTrust.TryVerifyProtectedMachineDirectory(root, out _) &&
                Directory.Exists(parent) && !IsReparsePoint(parent) &&
                WindowsNvidiaProfileInspectorTrust.TryVerifyProtectedMachineDirectory(parent, out _) &&
                entries.Length == 1 && entries[0].Equals(expectedPlanFullPath, StringComparison.OrdinalIgnoreCase) &&
                !Directory.Exists(expectedPlanFullPath) && !IsReparsePoint(expectedPlanFullPath) &&
                WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(expectedPlanFullPath, out _) &&
                actual.Length == SmartPlanNipByteLength && actual.SequenceEqual(expected) &&
                Convert.ToHexString(SHA256.HashData(actual)).Equals("C0D4BDA2B95793E4D2A06995FFCDE7EB137BA206E1CD49A3DF9EB303571A7CAD", StringComparison.Ordinal) &&
                NvidiaProfileOwnershipAdjudicator.ExactStateEquals(
                    new NvidiaProfileStateSnapshot(NvidiaNipProfileParser.ParseBaseProfile(expectedPlanFullPath,
                        NvidiaNipProfileValidationMode.Snapshot).Settings.ToDictionary(pair => pair.Key,
                        pair => new NvidiaProfileSettingState(pair.Value.SettingId, pair.Value.ValueType.ToString(), pair.Value.Value))),
                    authority.Desired);
        }
        catch (Exception exception) when (IsSmartExpectedFailure(exception))
        {
            // Only expected failures become false; any other exception passes through to the
            // caller.
            return false;
        }
    }
}
