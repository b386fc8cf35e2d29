/*
 * Builds and maintains one on-disk evidence set for a one-setting mutation canary. A purpose root
 * under the machine trust root must hold a single GUID-named receipt directory, which holds three
 * snapshot files and a JSON state file. Creation writes each file create-only, records SHA-256
 * digests and byte lengths of the snapshot text, writes the initial state last, then re-reads
 * everything through validation before handing out a runtime receipt. Every later state write must
 * pass full validation, may not clear any progress flag already set, and is read back
 * byte-for-byte. Cleanup deletes files, then directories, only while their bound identities and
 * bytes still match. The two internal failure helpers take the operation gate and then
 * InspectorOperationSync before probing.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    /// <summary>
    /// Order matters: the method refuses any existing evidence, demands a freshly created empty
    /// purpose root, writes the three snapshot files, hashes the same text, writes the state file
    /// last, and validates the assembled receipt by read-back. Any exception, including the ones
    /// thrown here, deletes whatever the creation receipt recorded and is then rethrown.
    /// </summary>
    private static NvidiaSmartMutationCanaryRuntimeReceipt CreateSmartMutationCanaryReceipt(
        NvidiaProfileStateSnapshot naturalSnapshot,
        NvidiaProfileStateSnapshot preconditionDesired,
        NvidiaProfileStateSnapshot preconditionExpected)
    {
        var purposeRoot = GetSmartMutationCanaryPurposeRoot();
        // A file or directory at the purpose root counts as evidence, and so does an expected
        // failure while checking, so an unreadable location also blocks a new canary.
        if (SmartMutationCanaryEvidenceExists())
        {
            throw new InvalidOperationException("Existing SMART mutation-canary evidence requires recovery.");
        }

        // Set only by the callback passed to EnsureProtectedTestPurposeRoot; if the callback is
        // never invoked, the flag stays false and creation is refused.
        var purposeRootCreated = false;
        var purposeIdentity = EnsureProtectedTestPurposeRoot(
            purposeRoot,
            () => purposeRootCreated = true);
        // An existing purpose root is never adopted, so recovery of earlier evidence cannot be
        // skipped by starting a new run on top of it. This check also guarantees purposeIdentity
        // is non-null when the catch block reads its Value.
        if (!purposeRootCreated || purposeIdentity is null)
        {
            throw new InvalidOperationException("Existing SMART mutation-canary evidence requires recovery.");
        }

        // Even a root reported as just created must be empty before the receipt directory goes
        // into it.
        if (Directory.EnumerateFileSystemEntries(purposeRoot, "*", SearchOption.TopDirectoryOnly).Any())
        {
            throw new InvalidOperationException("Existing SMART mutation-canary evidence requires recovery.");
        }

        // The "N" format gives 32 hex digits without hyphens; validation later requires the
        // directory name to equal this id and to parse in the same format.
        var receiptId = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
        var rootPath = Path.Combine(purposeRoot, receiptId);
        // Collects every file written so the catch block can delete exactly those files and
        // nothing else.
        var creation = new NvidiaSmartCreationReceipt();
        // Stays null until the directory exists, so partial cleanup skips directory deletion when
        // creation itself failed.
        NvidiaSmartFileSystemIdentity? rootIdentity = null;
        try
        {
            // The directory is bound to the identity captured at creation, then trust-protected,
            // then rechecked against that identity, so a swapped directory is rejected before any
            // file is written.
            rootIdentity = CreateDirectoryCreateOnly(rootPath);
            if (!WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedMachineDirectory(rootPath, out var rootTrustFailure)
                || !ReceiptBoundDirectoryMatches(rootPath, rootIdentity.Value, true))
            {
                throw new UnauthorizedAccessException(rootTrustFailure);
            }

            var naturalPath = Path.Combine(rootPath, SmartMutationCanaryNaturalFileName);
            var preconditionDesiredPath = Path.Combine(rootPath, SmartMutationCanaryDesiredFileName);
            var preconditionExpectedPath = Path.Combine(rootPath, SmartMutationCanaryExpectedFileName);
            var statePath = Path.Combine(rootPath, SmartMutationCanaryStateFileName);

            var naturalText = CreateSmartMutationCanarySnapshotText(naturalSnapshot);
            var preconditionDesiredText = CreateSmartMutationCanarySnapshotText(preconditionDesired);
            var preconditionExpectedText = CreateSmartMutationCanarySnapshotText(preconditionExpected);
            // Snapshot files are written before the digests are taken; both use the same strings,
            // so the digests describe the exact bytes on disk.
            WriteCreateOnlyProtectedText(naturalPath, naturalText, creation);
            WriteCreateOnlyProtectedText(preconditionDesiredPath, preconditionDesiredText, creation);
            WriteCreateOnlyProtectedText(preconditionExpectedPath, preconditionExpectedText, creation);

            var naturalBytes = SmartStrictUtf8.GetBytes(naturalText);
            var preconditionDesiredBytes = SmartStrictUtf8.GetBytes(preconditionDesiredText);
            var preconditionExpectedBytes = SmartStrictUtf8.GetBytes(preconditionExpectedText);
            // Convert.ToHexString yields 64 uppercase hex characters per SHA-256 digest;
            // validation compares these strings against digests of the files read back.
            using var naturalShaHash = SHA256.Create();
            using var preconditionDesiredShaHash = SHA256.Create();
            using var preconditionExpectedShaHash = SHA256.Create();
            var safetyReceipt = new NvidiaSmartMutationCanarySafetyReceipt(
                ReceiptId: receiptId,
                NaturalSnapshotSha256: Convert.ToHexString(naturalShaHash.ComputeHash(naturalBytes)),
                NaturalSnapshotByteLength: naturalBytes.Length,
                PreconditionDesiredSha256: Convert.ToHexString(preconditionDesiredShaHash.ComputeHash(preconditionDesiredBytes)),
                PreconditionDesiredByteLength: preconditionDesiredBytes.Length,
                PreconditionExpectedSha256: Convert.ToHexString(preconditionExpectedShaHash.ComputeHash(preconditionExpectedBytes)),
                PreconditionExpectedByteLength: preconditionExpectedBytes.Length);
            // The initial result is Ready with evidence present and carries the three digests, so
            // the state file ties itself to the snapshot files.
            var initialResult = NvidiaSmartMutationCanaryResult.Empty(NvidiaSmartMutationCanaryStatus.Ready) with
            {
                NaturalSnapshotSha256 = safetyReceipt.NaturalSnapshotSha256,
                PreconditionDesiredSha256 = safetyReceipt.PreconditionDesiredSha256,
                PreconditionExpectedSha256 = safetyReceipt.PreconditionExpectedSha256,
                CanaryEvidencePresent = true
            };
            var stateDocument = CreateSmartMutationCanaryStateDocument(
                safetyReceipt,
                NvidiaSmartMutationCanaryPhase.NaturalSnapshotCaptured,
                NvidiaSmartMutationCanaryStatus.Ready,
                initialResult);
            var stateText = JsonSerializer.Serialize(stateDocument, StateJson);
            // The state file is written last; StateWritten marks that every artifact now exists.
            WriteCreateOnlyProtectedText(statePath, stateText, creation);
            creation.StateWritten = true;

            // Each artifact comes from the creation receipt with its bound identity and a cloned
            // copy of the expected bytes.
            var runtimeReceipt = new NvidiaSmartMutationCanaryRuntimeReceipt(
                safetyReceipt,
                purposeRoot,
                purposeRootCreated,
                purposeIdentity.Value,
                rootPath,
                rootIdentity.Value,
                naturalPath,
                GetSmartMutationCanaryArtifact(creation, naturalPath),
                preconditionDesiredPath,
                GetSmartMutationCanaryArtifact(creation, preconditionDesiredPath),
                preconditionExpectedPath,
                GetSmartMutationCanaryArtifact(creation, preconditionExpectedPath),
                statePath,
                GetSmartMutationCanaryArtifact(creation, statePath),
                naturalSnapshot,
                preconditionDesired,
                preconditionExpected,
                stateDocument);
            // The receipt is handed out only after every file, digest and parsed snapshot matches
            // on disk.
            if (!ValidateSmartMutationCanaryReceipt(runtimeReceipt))
            {
                throw new CryptographicException("The SMART mutation-canary receipt failed exact read-back.");
            }

            return runtimeReceipt;
        }
        catch
        {
            // Best-effort cleanup; its result is ignored so the original exception, not a cleanup
            // outcome, reaches the caller.
            TryCleanupPartialSmartMutationCanary(
                purposeRoot,
                purposeRootCreated,
                purposeIdentity.Value,
                rootPath,
                rootIdentity,
                creation);
            throw;
        }
    }

    /// <summary>
    /// Callers must use the returned receipt: after the write, the old receipt's state artifact
    /// holds the previous bytes and identity and would no longer validate. The order is validate,
    /// refuse regression, write, read back exactly, rebind, validate again.
    /// </summary>
    private static NvidiaSmartMutationCanaryRuntimeReceipt PersistSmartMutationCanaryState(
        NvidiaSmartMutationCanaryRuntimeReceipt receipt,
        NvidiaSmartMutationCanaryPhase phase,
        NvidiaSmartMutationCanaryStatus status,
        NvidiaSmartMutationCanaryResult result)
    {
        if (!ValidateSmartMutationCanaryReceipt(receipt))
        {
            throw new InvalidDataException("The SMART mutation-canary receipt changed before its state transition.");
        }

        // Checked against the document held in the receipt, which validation has just matched
        // against the file on disk.
        if (HasSmartMutationCanaryProgressRegression(receipt.StateDocument, result))
        {
            throw new InvalidDataException("The SMART mutation-canary state transition regressed durable progress.");
        }

        var document = CreateSmartMutationCanaryStateDocument(receipt.Receipt, phase, status, result);
        var json = JsonSerializer.Serialize(document, StateJson);
        var bytes = SmartStrictUtf8.GetBytes(json);
        // Uses a durable overwrite rather than create-only, because the state file already exists
        // from creation.
        WindowsNvidiaProfileProtectedStorage.WriteDurableProtectedText(receipt.StatePath, json);
        // Reads exactly the expected length and captures the file identity, which may differ after
        // the overwrite and is bound into the next receipt.
        var stored = CaptureExactProtectedFileBytesAndIdentity(
            receipt.StatePath,
            bytes.Length,
            out var storedIdentity);
        if (!stored.AsSpan().SequenceEqual(bytes))
        {
            throw new CryptographicException("The SMART mutation-canary state transition failed exact read-back.");
        }

        var next = receipt with
        {
            StateArtifact = new NvidiaSmartCreatedArtifact(receipt.StatePath, bytes, storedIdentity),
            StateDocument = document
        };
        if (!ValidateSmartMutationCanaryReceipt(next))
        {
            throw new CryptographicException("The SMART mutation-canary receipt changed after its state transition.");
        }

        return next;
    }

    /// <summary>
    /// Returns true if any of the eight progress flags is set in the current document but cleared
    /// in the candidate; each ternary level passes when that flag was unset or stays set. Example:
    /// current SmartApplyAttempted true and candidate false gives true, while a flag moving from
    /// false to true is allowed. ProductionCurrentPresent, RecoveryRequired and CompleteCycle are
    /// not checked and may change either way.
    /// </summary>
    private static bool HasSmartMutationCanaryProgressRegression(
        NvidiaSmartMutationCanaryStateDocument current,
        NvidiaSmartMutationCanaryResult candidate)
    {
        return !current.PreconditionAttempted || candidate.PreconditionAttempted
            ? !current.PreconditionVerified || candidate.PreconditionVerified
                ? !current.SmartApplyAttempted || candidate.SmartApplyAttempted
                    ? !current.SmartApplyVerified || candidate.SmartApplyVerified
                        ? !current.ProductRestoreAttempted || candidate.ProductRestoreAttempted
                            ? !current.ProductRestoreVerified || candidate.ProductRestoreVerified
                                ? !current.NaturalSafetyRestoreAttempted || candidate.NaturalSafetyRestoreAttempted
                                    ? current.NaturalSafetyRestoreVerified && !candidate.NaturalSafetyRestoreVerified
                                    : true
                                : true
                            : true
                        : true
                    : true
                : true
            : true;
    }

    /// <summary>
    /// The ref receipt is replaced only on success; a null or invalid receipt, or an expected
    /// failure, returns false and leaves it unchanged, while unexpected exceptions propagate. The
    /// phase is forced to RecoveryRequired and the result is forced to evidence present, recovery
    /// required and an incomplete cycle.
    /// </summary>
    private static bool TryPersistSmartMutationCanaryRecoveryState(
        ref NvidiaSmartMutationCanaryRuntimeReceipt? receipt,
        NvidiaSmartMutationCanaryStatus status,
        NvidiaSmartMutationCanaryResult result)
    {
        if (receipt is null || !ValidateSmartMutationCanaryReceipt(receipt))
        {
            return false;
        }

        try
        {
            receipt = PersistSmartMutationCanaryState(
                receipt,
                NvidiaSmartMutationCanaryPhase.RecoveryRequired,
                status,
                result with
                {
                    Status = status,
                    CanaryEvidencePresent = true,
                    RecoveryRequired = true,
                    CompleteCycle = false
                });
            return true;
        }
        catch (Exception exception) when (IsSmartExpectedFailure(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Validation runs in layers: naming and placement with reparse and identity checks, the
    /// purpose root holding only this receipt, the exact four-file set, recorded lengths, per-file
    /// bytes and identity, parsed snapshot equality, digests, then the state JSON. Expected
    /// failures return false instead of throwing.
    /// </summary>
    private static bool ValidateSmartMutationCanaryReceipt(NvidiaSmartMutationCanaryRuntimeReceipt receipt)
    {
        try
        {
            if (!Guid.TryParseExact(receipt.Receipt.ReceiptId, "N", out _)
                || !Path.GetFileName(receipt.RootPath).Equals(receipt.Receipt.ReceiptId, StringComparison.Ordinal)
                || !IsDirectChild(receipt.RootPath, receipt.PurposeRoot)
                || IsReparsePoint(receipt.PurposeRoot)
                || IsReparsePoint(receipt.RootPath)
                || !ReceiptBoundDirectoryMatches(receipt.PurposeRoot, receipt.PurposeRootIdentity, true)
                || !ReceiptBoundDirectoryMatches(receipt.RootPath, receipt.RootIdentity, true)
                || !SmartMutationCanaryPurposeHasExactReceipt(receipt)
                || !SmartMutationCanaryHasExactFileSet(receipt))
            {
                return false;
            }

            // Lengths recorded in the safety receipt must match the bytes held for each snapshot
            // artifact.
            if (receipt.NaturalArtifact.ExpectedBytes.Length != receipt.Receipt.NaturalSnapshotByteLength
                || receipt.PreconditionDesiredArtifact.ExpectedBytes.Length != receipt.Receipt.PreconditionDesiredByteLength
                || receipt.PreconditionExpectedArtifact.ExpectedBytes.Length != receipt.Receipt.PreconditionExpectedByteLength)
            {
                return false;
            }

            foreach (var artifact in receipt.AllArtifacts)
            {
                // Every artifact must sit directly in the receipt directory, must not be a reparse
                // point, and must still match its bound identity and bytes.
                if (!IsDirectChild(artifact.Path, receipt.RootPath)
                    || IsReparsePoint(artifact.Path)
                    || !ReceiptBoundFileMatches(artifact.Path, artifact.Identity, artifact.ExpectedBytes, false))
                {
                    return false;
                }
            }

            var natural = ToCoreSnapshot(ReadBaseProfileSettings(
                receipt.NaturalBaseProfilePath,
                NvidiaNipProfileValidationMode.Snapshot));
            var preconditionDesired = ToCoreSnapshot(ReadBaseProfileSettings(
                receipt.PreconditionDesiredPath,
                NvidiaNipProfileValidationMode.Snapshot));
            // The desired file is parsed a second time in PackagedProfile mode, and that parse
            // must yield exactly one setting.
            var preconditionDesiredParse = NvidiaNipProfileParser.ParseBaseProfile(
                receipt.PreconditionDesiredPath,
                NvidiaNipProfileValidationMode.PackagedProfile);
            var preconditionExpected = ToCoreSnapshot(ReadBaseProfileSettings(
                receipt.PreconditionExpectedPath,
                NvidiaNipProfileValidationMode.Snapshot));
            // The expected post-state is rebuilt from the natural and desired snapshots and must
            // equal the stored expected snapshot exactly, so all three files stay consistent with
            // each other.
            var expectedFullPostState = NvidiaProfileOwnershipAdjudicator.BuildExpectedFullPostState(
                natural,
                preconditionDesired);
            if (!NvidiaProfileOwnershipAdjudicator.ExactStateEquals(natural, receipt.NaturalSnapshot)
                || !NvidiaProfileOwnershipAdjudicator.ExactStateEquals(preconditionDesired, receipt.PreconditionDesired)
                || !NvidiaProfileOwnershipAdjudicator.ExactStateEquals(preconditionExpected, receipt.PreconditionExpected)
                || !NvidiaProfileOwnershipAdjudicator.ExactStateEquals(preconditionExpected, expectedFullPostState)
                || preconditionDesiredParse.Settings.Count != 1
                || !HasExactSmartMutationCanaryValue(preconditionDesired.Settings, "0")
                || ComputeSha256(receipt.NaturalBaseProfilePath) != receipt.Receipt.NaturalSnapshotSha256
                || ComputeSha256(receipt.PreconditionDesiredPath) != receipt.Receipt.PreconditionDesiredSha256
                || ComputeSha256(receipt.PreconditionExpectedPath) != receipt.Receipt.PreconditionExpectedSha256)
            {
                return false;
            }

            // The deserialized state must equal the in-memory document and agree with the receipt
            // id and all three digests.
            var stateJson = File.ReadAllText(receipt.StatePath, SmartStrictUtf8);
            var state = JsonSerializer.Deserialize<NvidiaSmartMutationCanaryStateDocument>(stateJson, StateJson);
            return state is not null
                && state == receipt.StateDocument
                && IsCoherentSmartMutationCanaryState(state)
                && state.ReceiptId == receipt.Receipt.ReceiptId
                && state.NaturalSnapshotSha256 == receipt.Receipt.NaturalSnapshotSha256
                && state.PreconditionDesiredSha256 == receipt.Receipt.PreconditionDesiredSha256
                && state.PreconditionExpectedSha256 == receipt.Receipt.PreconditionExpectedSha256
                && SmartMutationCanaryPurposeHasExactReceipt(receipt)
                && SmartMutationCanaryHasExactFileSet(receipt);
        }
        catch (Exception exception) when (IsSmartExpectedFailure(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Throws InvalidDataException unless the receipt validates and the desired file parses, in
    /// both Snapshot and PackagedProfile modes, to exactly one setting. That setting must be the
    /// canary setting, typed Dword, with value "0".
    /// </summary>
    private static void ValidateSmartMutationCanaryPrecondition(NvidiaSmartMutationCanaryRuntimeReceipt receipt)
    {
        if (!ValidateSmartMutationCanaryReceipt(receipt))
        {
            throw new InvalidDataException("The SMART mutation-canary receipt is invalid before preconditioning.");
        }

        var snapshotParse = NvidiaNipProfileParser.ParseBaseProfile(
            receipt.PreconditionDesiredPath,
            NvidiaNipProfileValidationMode.Snapshot);
        var packagedParse = NvidiaNipProfileParser.ParseBaseProfile(
            receipt.PreconditionDesiredPath,
            NvidiaNipProfileValidationMode.PackagedProfile);
        if (snapshotParse.Settings.Count != 1
            || packagedParse.Settings.Count != 1
            || !snapshotParse.Settings.TryGetValue(
                SmartMutationCanarySettingId,
                out var setting)
            || setting.ValueType != NvidiaDrsSettingValueType.Dword
            || setting.Value != "0")
        {
            throw new InvalidDataException("The SMART mutation-canary precondition is not the exact typed one-setting delta.");
        }
    }

    private static bool TryCleanupSmartMutationCanaryReceipt(NvidiaSmartMutationCanaryRuntimeReceipt receipt)
    {
        if (!ValidateSmartMutationCanaryReceipt(receipt) || !ValidateSmartMutationCanaryReceipt(receipt))
        {
            return false;
        }

        // All four files are checked before any is deleted, so a single mismatch leaves the whole
        // evidence set in place.
        var artifacts = new[]
        {
            receipt.NaturalArtifact,
            receipt.PreconditionDesiredArtifact,
            receipt.PreconditionExpectedArtifact,
            receipt.StateArtifact
        };
        if (artifacts.Any(artifact =>
            !ReceiptBoundFileMatches(artifact.Path, artifact.Identity, artifact.ExpectedBytes, false)))
        {
            return false;
        }

        // Files are deleted in a fixed order and the method stops at the first failure, leaving
        // the remaining files for recovery.
        foreach (var artifact in artifacts)
        {
            if (!TryDeleteReceiptBoundFile(artifact.Path, artifact.Identity, artifact.ExpectedBytes, false))
            {
                return false;
            }
        }

        if (!TryDeleteReceiptBoundDirectory(receipt.RootPath, receipt.RootIdentity, true))
        {
            return false;
        }

        // The purpose root is removed only if this receipt recorded creating it.
        if (receipt.PurposeRootCreated
            && !TryDeleteReceiptBoundDirectory(receipt.PurposeRoot, receipt.PurposeRootIdentity, true))
        {
            return false;
        }

        // Success also requires that the directories are really gone after deletion.
        return !Directory.Exists(receipt.RootPath)
            && (!receipt.PurposeRootCreated || !Directory.Exists(receipt.PurposeRoot));
    }

    /// <summary>
    /// Undoes a failed creation in reverse write order, so the state file, if written, goes first.
    /// An artifact without a bound identity stops cleanup with false, and so does any expected
    /// failure.
    /// </summary>
    private static bool TryCleanupPartialSmartMutationCanary(
        string purposeRoot,
        bool purposeRootCreated,
        NvidiaSmartFileSystemIdentity purposeIdentity,
        string rootPath,
        NvidiaSmartFileSystemIdentity? rootIdentity,
        NvidiaSmartCreationReceipt creation)
    {
        try
        {
            foreach (var artifact in creation.Artifacts.Reverse())
            {
                if (!artifact.Identity.HasValue
                    || !TryDeleteReceiptBoundFile(
                        artifact.Path,
                        artifact.Identity.Value,
                        artifact.ExpectedBytes,
                        true))
                {
                    return false;
                }
            }

            // The receipt directory is deleted only when its identity was captured, meaning
            // creation reached that point.
            if (rootIdentity.HasValue
                && !TryDeleteReceiptBoundDirectory(rootPath, rootIdentity.Value, true))
            {
                return false;
            }

            if (purposeRootCreated
                && !TryDeleteReceiptBoundDirectory(purposeRoot, purposeIdentity, true))
            {
                return false;
            }

            return true;
        }
        catch (Exception exception) when (IsSmartExpectedFailure(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Single throws if no entry, or more than one, matches the path ignoring case. The expected
    /// bytes are cloned so the returned artifact shares no array with the creation receipt.
    /// </summary>
    private static NvidiaSmartCreatedArtifact GetSmartMutationCanaryArtifact(
        NvidiaSmartCreationReceipt creation,
        string path)
    {
        var artifact = creation.Artifacts.Single(candidate =>
            candidate.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        if (!artifact.Identity.HasValue)
        {
            throw new InvalidDataException("The SMART mutation-canary artifact identity was not bound.");
        }

        return new NvidiaSmartCreatedArtifact(
            artifact.Path,
            (byte[])artifact.ExpectedBytes.Clone(),
            artifact.Identity.Value);
    }

    /// <summary>
    /// Schema version 1; phase and status are stored as enum names, and every progress and presence
    /// flag is copied from the result.
    /// </summary>
    private static NvidiaSmartMutationCanaryStateDocument CreateSmartMutationCanaryStateDocument(
        NvidiaSmartMutationCanarySafetyReceipt receipt,
        NvidiaSmartMutationCanaryPhase phase,
        NvidiaSmartMutationCanaryStatus status,
        NvidiaSmartMutationCanaryResult result)
    {
        return new NvidiaSmartMutationCanaryStateDocument(
            SchemaVersion: 1,
            ReceiptId: receipt.ReceiptId,
            Phase: phase.ToString(),
            Status: status.ToString(),
            NaturalSnapshotSha256: receipt.NaturalSnapshotSha256,
            PreconditionDesiredSha256: receipt.PreconditionDesiredSha256,
            PreconditionExpectedSha256: receipt.PreconditionExpectedSha256,
            PreconditionAttempted: result.PreconditionAttempted,
            PreconditionVerified: result.PreconditionVerified,
            SmartApplyAttempted: result.SmartApplyAttempted,
            SmartApplyVerified: result.SmartApplyVerified,
            ProductRestoreAttempted: result.ProductRestoreAttempted,
            ProductRestoreVerified: result.ProductRestoreVerified,
            NaturalSafetyRestoreAttempted: result.NaturalSafetyRestoreAttempted,
            NaturalSafetyRestoreVerified: result.NaturalSafetyRestoreVerified,
            ProductionCurrentPresent: result.ProductionCurrentPresent,
            RecoveryRequired: result.RecoveryRequired,
            CompleteCycle: result.CompleteCycle);
    }

    /// <summary>
    /// The canary's desired state: a single entry for the canary setting with value "0".
    /// </summary>
    private static NvidiaProfileStateSnapshot CreateSmartMutationCanaryDesiredSnapshot()
    {
        return new NvidiaProfileStateSnapshot(
            new Dictionary<uint, NvidiaProfileSettingState>
            {
                [SmartMutationCanarySettingId] = new(
                    SmartMutationCanarySettingId,
                    SmartMutationCanaryValueType,
                    "0")
            });
    }

    /// <summary>
    /// Each setting's value-type string is parsed into the enum ignoring case; an unknown name
    /// makes Enum.Parse throw ArgumentException.
    /// </summary>
    private static string CreateSmartMutationCanarySnapshotText(
        NvidiaProfileStateSnapshot snapshot)
    {
        return NvidiaNipProfileParser.CreateStrictSnapshotDocument(
                snapshot.Settings.ToDictionary(
                    pair => pair.Key,
                    pair => new NvidiaNipProfileSetting(
                        pair.Value.SettingId,
                        Enum.Parse<NvidiaDrsSettingValueType>(pair.Value.ValueType, true),
                        pair.Value.Value)))
            .ToString();
    }

    /// <summary>
    /// Hashes the same text that creation writes, so for one snapshot it gives the same digest
    /// recorded in the safety receipt.
    /// </summary>
    private static string ComputeSmartMutationCanarySnapshotSha256(NvidiaProfileStateSnapshot snapshot)
    {
        var bytes = SmartStrictUtf8.GetBytes(CreateSmartMutationCanarySnapshotText(snapshot));
        using var sha256 = SHA256.Create();
        return Convert.ToHexString(sha256.ComputeHash(bytes));
    }

    /// <summary>
    /// Value type is compared ignoring case and value exactly; a missing canary setting returns
    /// false.
    /// </summary>
    private static bool HasExactSmartMutationCanaryValue(
        IReadOnlyDictionary<uint, ProfileSettingSnapshot> settings,
        string expectedValue)
    {
        return settings.TryGetValue(SmartMutationCanarySettingId, out var setting)
            && setting.SettingId == SmartMutationCanarySettingId
            && setting.ValueType.Equals(
                SmartMutationCanaryValueType,
                StringComparison.OrdinalIgnoreCase)
            && setting.Value.Equals(expectedValue, StringComparison.Ordinal);
    }

    /// <summary>
    /// Same check as the other overload, applied to core setting states.
    /// </summary>
    private static bool HasExactSmartMutationCanaryValue(
        IReadOnlyDictionary<uint, NvidiaProfileSettingState> settings,
        string expectedValue)
    {
        return settings.TryGetValue(SmartMutationCanarySettingId, out var setting)
            && setting.SettingId == SmartMutationCanarySettingId
            && setting.ValueType.Equals(
                SmartMutationCanaryValueType,
                StringComparison.OrdinalIgnoreCase)
            && setting.Value.Equals(expectedValue, StringComparison.Ordinal);
    }

    private static string GetSmartMutationCanaryPurposeRoot()
    {
        return Path.Combine(
            WindowsNvidiaProfileInspectorTrust.GetMachineTrustRoot(),
            "Gpu",
            "Tests",
            SmartMutationCanaryPurposeRootName);
    }

    /// <summary>
    /// Any expected failure counts as evidence present, so the caller treats an unreadable root as
    /// needing recovery.
    /// </summary>
    private static bool SmartMutationCanaryEvidenceExists()
    {
        var root = GetSmartMutationCanaryPurposeRoot();
        try
        {
            return File.Exists(root) || Directory.Exists(root);
        }
        catch (Exception exception) when (IsSmartExpectedFailure(exception))
        {
            return true;
        }
    }

    /// <summary>
    /// Starts from the worst case, evidence and production ownership present; any exception from
    /// the gate, lock or probes is swallowed and leaves those defaults. Production counts as
    /// present whenever ownership does not classify as Ready.
    /// </summary>
    internal static NvidiaSmartMutationCanaryResult CreateUnexpectedSmartMutationCanaryFailureResult()
    {
        var evidencePresent = true;
        var productionCurrentPresent = true;
        try
        {
            using var gate = WindowsNvidiaProfileOperationGate.Acquire(CancellationToken.None);
            lock (InspectorOperationSync)
            {
                evidencePresent = SmartMutationCanaryEvidenceExists();
                productionCurrentPresent = ClassifyCurrentOwnership() !=
                    NvidiaSmartInternalActivationStatus.Ready;
            }
        }
        catch
        {
        }

        return NvidiaSmartMutationCanaryResult.Empty(NvidiaSmartMutationCanaryStatus.RecoveryRequired) with
        {
            ProductionCurrentPresent = productionCurrentPresent,
            CanaryEvidencePresent = evidencePresent,
            RecoveryRequired = true
        };
    }

    /// <summary>
    /// The fallback result reports invalid evidence with ownership present and recovery required,
    /// and any exception returns it. Only a loaded receipt that validates is persisted with status
    /// CurrentStateUnknown and ReceiptValidated set.
    /// </summary>
    internal static NvidiaSmartMutationCanaryRecoveryResult CreateUnexpectedSmartMutationCanaryRecoveryFailureResult()
    {
        var safeFailure = NvidiaSmartMutationCanaryRecoveryResult.Empty(
            NvidiaSmartMutationCanaryRecoveryStatus.EvidenceInvalid) with
        {
            ProductionOwnershipPresent = true,
            RecoveryRequired = true
        };

        try
        {
            using var gate = WindowsNvidiaProfileOperationGate.Acquire(CancellationToken.None);
            lock (InspectorOperationSync)
            {
                var load = LoadSmartMutationCanaryReceiptForRecovery();
                // No evidence is the only outcome that reports no recovery needed.
                if (load.Status == NvidiaSmartMutationCanaryReceiptLoadStatus.NoEvidence)
                {
                    return NvidiaSmartMutationCanaryRecoveryResult.Empty(
                        NvidiaSmartMutationCanaryRecoveryStatus.NoEvidence);
                }
                if (load.Status == NvidiaSmartMutationCanaryReceiptLoadStatus.MultipleEvidenceRoots)
                {
                    return safeFailure with
                    {
                        Status = NvidiaSmartMutationCanaryRecoveryStatus.MultipleEvidenceRoots
                    };
                }

                var runtimeReceipt = load.Receipt;
                if (load.Status != NvidiaSmartMutationCanaryReceiptLoadStatus.Loaded
                    || runtimeReceipt is null
                    || !ValidateSmartMutationCanaryReceipt(runtimeReceipt))
                {
                    return safeFailure;
                }

                var productionPresent = ClassifyCurrentOwnership() != NvidiaSmartInternalActivationStatus.Ready;
                return PersistSmartMutationCanaryRecoveryFailure(
                    ref runtimeReceipt,
                    safeFailure with
                    {
                        ReceiptValidated = true,
                        ProductionOwnershipPresent = productionPresent,
                        Status = NvidiaSmartMutationCanaryRecoveryStatus.CurrentStateUnknown
                    },
                    CreateSmartMutationCanaryResultFromState(runtimeReceipt) with
                    {
                        ProductionCurrentPresent = productionPresent
                    },
                    NvidiaSmartMutationCanaryStatus.RecoveryRequired);
            }
        }
        catch
        {
            return safeFailure;
        }
    }

    /// <summary>
    /// Both name lists are sorted ordinally and compared with exact case, so any extra file or
    /// subdirectory, a missing file, or a case change fails.
    /// </summary>
    private static bool SmartMutationCanaryHasExactFileSet(
        NvidiaSmartMutationCanaryRuntimeReceipt receipt)
    {
        var expectedNames = new[]
            {
                SmartMutationCanaryNaturalFileName,
                SmartMutationCanaryDesiredFileName,
                SmartMutationCanaryExpectedFileName,
                SmartMutationCanaryStateFileName
            }
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();
        var actualNames = Directory.EnumerateFileSystemEntries(
                receipt.RootPath,
                "*",
                SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();
        return actualNames.SequenceEqual(expectedNames, StringComparer.Ordinal);
    }

    /// <summary>
    /// The purpose root must hold exactly one entry: the receipt directory itself, matched on full
    /// path ignoring case, a directory and not a reparse point.
    /// </summary>
    private static bool SmartMutationCanaryPurposeHasExactReceipt(
        NvidiaSmartMutationCanaryRuntimeReceipt receipt)
    {
        var children = Directory.EnumerateFileSystemEntries(
                receipt.PurposeRoot,
                "*",
                SearchOption.TopDirectoryOnly)
            .ToArray();
        return children.Length == 1
            && Path.GetFullPath(children[0]).Equals(
                Path.GetFullPath(receipt.RootPath),
                StringComparison.OrdinalIgnoreCase)
            && (File.GetAttributes(children[0]) & FileAttributes.Directory) != 0
            && !IsReparsePoint(children[0]);
    }
}
