/*
 * Creates, checks and removes protected files for NVIDIA profile state preparation and its test
 * fixtures. Each create-only writer follows the same steps. It opens a new file with CreateNew and
 * write-through and records it in a receipt before writing. It then captures the open handle's
 * filesystem identity, flushes to disk, applies machine-file protection and checks the file
 * against that identity and its exact bytes. Cleanup walks the receipt's artifacts in reverse and
 * deletes only entries that still match their recorded identity. The test helpers build snapshot
 * documents, apply tampering to a prepared state directory through a fixture receipt, and reduce
 * that directory to one SHA-256 evidence hash.
 */
using Molds.Core.Gpu;
using Microsoft.Win32.SafeHandles;
using System.Runtime.Versioning;
using System.Globalization;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    /// <summary>
    /// Builds the desired snapshot from the shared global base plan, keyed by setting ID, with each
    /// DWORD value formatted invariantly. The null-forgiving access throws if a plan setting has no
    /// DWORD value, and ToDictionary throws on a duplicate ID.
    /// </summary>
    private static NvidiaProfileStateSnapshot CreateCanonicalSmartDesiredSnapshot()
        => new(NvidiaProfilePlanDefinitions.SharedGlobalBase.Settings.ToDictionary(static item => item.SettingId, static item => new NvidiaProfileSettingState(item.SettingId, item.ValueType.ToString(), item.DwordValue!.Value.ToString(CultureInfo.InvariantCulture))));

    /// <summary>
    /// Parses a saved snapshot under Snapshot validation mode and converts it to the core snapshot
    /// type.
    /// </summary>
    private static NvidiaProfileStateSnapshot ReadSnapshot(string path) => ToCoreSnapshot(
        ReadBaseProfileSettings(path, NvidiaNipProfileValidationMode.Snapshot));

    /// <summary>
    /// Maps each setting one to one, keeping its key, ID, value type text and value text.
    /// </summary>
    private static Dictionary<uint, ProfileSettingSnapshot> ToProfileSettingSnapshots(
        NvidiaProfileStateSnapshot snapshot)
        => snapshot.Settings.ToDictionary(static pair => pair.Key,
            static pair => new ProfileSettingSnapshot(pair.Value.SettingId, pair.Value.ValueType, pair.Value.Value));

    /// <summary>
    /// Writes text as a file that must not already exist. CreateNew makes an existing path throw
    /// instead of being overwritten, so the receipt only ever claims a file this call created.
    /// </summary>
    private static void WriteCreateOnlyProtectedText(string path, string text, NvidiaSmartCreationReceipt receipt)
    {
        // The bytes are fixed before the file is opened, and the same array is later used for the
        // exact read-back comparison.
        var bytes = SmartStrictUtf8.GetBytes(text);
        NvidiaSmartFileSystemIdentity identity;
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                   bufferSize: 4096, FileOptions.WriteThrough))
        {
            // The path and expected bytes are recorded as soon as the file exists and before
            // anything is written. A failure later in this block therefore still leaves a record
            // that cleanup can act on.
            receipt.RecordCreated(path, bytes);
            // The identity comes from the open handle rather than the path, which ties later
            // checks to this file object. The flags require it to be neither a directory nor a
            // reparse point.
            identity = CaptureSmartHandleIdentity(stream.SafeFileHandle, expectedDirectory: false, expectedReparsePoint: false);
            receipt.BindIdentity(path, identity);
            stream.Write(bytes);
            // flushToDisk forces the bytes to storage before protection and read-back.
            stream.Flush(flushToDisk: true);
        }
        // Protection is applied after the handle is closed. The check below then confirms both the
        // protection and that the path still holds the captured identity with exactly these bytes.
        WindowsNvidiaProfileInspectorTrust.ProtectMachineFile(path);
        // Either failure throws CryptographicException. It uses the protection check's error text
        // when there is any and a generic read-back message otherwise. The file stays recorded in
        // the receipt for cleanup.
        if (!WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(path, out var error)
            || !ReceiptBoundFileMatches(path, identity, bytes, false))
            throw new CryptographicException(string.IsNullOrWhiteSpace(error)
                ? "The create-only protected artifact failed exact read-back." : error);
    }

    /// <summary>
    /// Removes what a preparation created, as recorded in the receipt, inside the receipt's
    /// ExecuteCleanup. It returns true only when nothing was created or the state root ends up
    /// absent.
    /// </summary>
    private static bool CleanupReceiptBoundPreparation(NvidiaSmartCreationReceipt receipt,
        NvidiaSmartStatePaths paths)
        => receipt.ExecuteCleanup(() =>
        {
            try
            {
                // With no artifacts and no created root there is nothing to remove, so this counts
                // as success.
                if (!receipt.HasCreatedArtifacts && !receipt.StateRootCreated) return true;
                // Once state has been written, the directory must hold exactly the receipt's files
                // with their recorded identities and full bytes. Any extra, missing or changed
                // entry returns false before anything is deleted.
                if (receipt.StateWritten
                    && (!ReceiptOwnsExactCurrentSet(receipt, paths)
                        || !ReceiptOwnsExactCurrentSet(receipt, paths))) return false;
                // Artifacts are deleted newest first. Each must still have a bound identity, be
                // present, sit directly under the state root and pass the identity-checked delete.
                // The first failure returns false and leaves the rest in place.
                foreach (var artifact in receipt.Artifacts.Reverse())
                {
                    // The prefix allowance is true only before state is written. Until then a file
                    // may have been recorded before all its bytes were written, because recording
                    // happens ahead of Write.
                    if (artifact.Identity is not { } identity
                        || GetSmartPathPresence(artifact.Path) != SmartPathPresence.Present
                        || !IsDirectChild(artifact.Path, paths.StateRoot)
                        || !TryDeleteReceiptBoundFile(artifact.Path, identity, artifact.ExpectedBytes,
                            allowExpectedPrefix: !receipt.StateWritten)) return false;
                }
                // The root is removed only if this preparation created it and it still matches its
                // recorded identity and protection flag.
                if (receipt.StateRootCreated)
                {
                    if (receipt.StateRootIdentity is not { } rootIdentity
                        || GetSmartPathPresence(paths.StateRoot) != SmartPathPresence.Present
                        || !TryDeleteReceiptBoundDirectory(paths.StateRoot, rootIdentity,
                            receipt.StateRootProtected)) return false;
                }
                // Success depends on the root's final presence. If artifacts were created in a
                // root this receipt did not create, the root remains and the result is false.
                return GetSmartPathPresence(paths.StateRoot) == SmartPathPresence.Absent;
            }
            catch (Exception exception) when (IsSmartExpectedFailure(exception)) { return false; }
        });

    /// <summary>
    /// Checks that the state root keeps its recorded identity and protection and that its top-level
    /// entries correspond to the receipt's artifacts.
    /// </summary>
    private static bool ReceiptOwnsExactCurrentSet(NvidiaSmartCreationReceipt receipt,
        NvidiaSmartStatePaths paths)
    {
        if (receipt.StateRootIdentity is not { } rootIdentity
            || !ReceiptBoundDirectoryMatches(paths.StateRoot, rootIdentity, receipt.StateRootProtected))
            return false;
        var current = Directory.EnumerateFileSystemEntries(paths.StateRoot, "*",
            SearchOption.TopDirectoryOnly).ToArray();
        // The count must equal the artifact count. Every entry must match an artifact by
        // case-insensitive path and be a non-directory, non-reparse file with the full recorded
        // bytes. For example, three artifacts and three matching files pass, while an added
        // subdirectory raises the count to four and fails.
        return current.Length == receipt.Artifacts.Count
            && current.All(entry => receipt.Artifacts.Any(artifact =>
                artifact.Path.Equals(entry, StringComparison.OrdinalIgnoreCase)
                    && !Directory.Exists(entry) && !IsReparsePoint(entry)
                    && FileMatchesReceipt(artifact, false)));
    }

    /// <summary>
    /// An artifact with no bound identity never matches; otherwise it is compared by path, identity
    /// and expected bytes.
    /// </summary>
    private static bool FileMatchesReceipt(NvidiaSmartCreationArtifact artifact,
        bool allowExpectedPrefix)
    {
        if (artifact.Identity is not { } identity) return false;
        return ReceiptBoundFileMatches(artifact.Path, identity, artifact.ExpectedBytes, allowExpectedPrefix);
    }

    /// <summary>
    /// Writes a snapshot as a new protected export file recorded by the test fixture. It then
    /// parses the file back in LiveExport mode, so a document the parser rejects throws here.
    /// </summary>
    private static void WriteSyntheticLiveExport(string path,
        NvidiaProfileStateSnapshot current, NvidiaSmartTestFixtureReceipt fixture)
    {
        // Value type strings are parsed into the DRS enum ignoring case; an unknown name throws
        // before any file is created.
        var document = NvidiaNipProfileParser.CreateStrictSnapshotDocument(
            current.Settings.ToDictionary(static pair => pair.Key,
                pair => new NvidiaNipProfileSetting(pair.Value.SettingId,
                    Enum.Parse<NvidiaDrsSettingValueType>(pair.Value.ValueType, true),
                    pair.Value.Value, null)));
        var bytes = SmartStrictUtf8.GetBytes(document.ToString());
        NvidiaSmartFileSystemIdentity identity;
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                   bufferSize: 4096, FileOptions.WriteThrough))
        {
            // The fixture is told of the file before writing, so it knows of it even if a later
            // step fails.
            fixture.MarkCreatedFile(path, bytes);
            identity = CaptureSmartHandleIdentity(stream.SafeFileHandle, false, false);
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
        WindowsNvidiaProfileInspectorTrust.ProtectMachineFile(path);
        // The identity is bound to the fixture only after protection, and no exact read-back check
        // is made here.
        fixture.BindCreatedFile(path, identity);
        _ = NvidiaNipProfileParser.ParseBaseProfile(path, NvidiaNipProfileValidationMode.LiveExport);
    }

    /// <summary>
    /// Gathers a test run's results into one observation. State, snapshots, entry names and
    /// protection flags are read only when preparation reports PreparedFresh, and otherwise stay
    /// null, empty or false.
    /// </summary>
    private static NvidiaSmartPreImportTestObservation ObserveTestExecution(
        NvidiaSmartPreparationExecution execution, NvidiaSmartStatePaths paths,
        bool planVerified, bool liveExportParsed, bool testRootsCleaned)
    {
        ProfileStateDocument? state = null;
        NvidiaProfileStateSnapshot? original = null;
        NvidiaProfileStateSnapshot? desired = null;
        NvidiaProfileStateSnapshot? expected = null;
        var entries = Array.Empty<string>();
        var stateRootProtected = false;
        var protectedContentComplete = false;

        if (execution.Result.Status == NvidiaSmartPreImportPreparationStatus.PreparedFresh)
        {
            state = LoadState(paths);
            original = ReadSnapshot(paths.OriginalPath);
            desired = ReadSnapshot(paths.DesiredPath);
            expected = ReadSnapshot(paths.ExpectedPath);
            // Entry names are sorted ordinally so the list compares the same regardless of
            // enumeration order.
            entries = Directory.EnumerateFileSystemEntries(paths.StateRoot, "*", SearchOption.TopDirectoryOnly)
                .Select(Path.GetFileName).Select(static name => name!)
                .OrderBy(static name => name, StringComparer.Ordinal).ToArray();
            // The root counts as protected only if the directory and every required preparing file
            // pass their protection checks.
            stateRootProtected = WindowsNvidiaProfileInspectorTrust.TryVerifyProtectedMachineDirectory(
                paths.StateRoot, out _) && paths.RequiredPreparingPaths.All(path =>
                    WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(path, out _));
            protectedContentComplete = original is not null && desired is not null && expected is not null;
        }
        // The state-last flag is true when the receipt's final artifact is the state file,
        // compared ignoring case; an empty receipt gives false.
        return new NvidiaSmartPreImportTestObservation(execution.Result, state, original, desired, expected,
            entries,
            execution.Receipt.Artifacts.LastOrDefault()?.Path.Equals(paths.StatePath,
                StringComparison.OrdinalIgnoreCase) == true,
            stateRootProtected, protectedContentComplete, planVerified, liveExportParsed,
            AdversarialEvidencePreserved: true, ReparseTargetPreserved: true,
            TestRootsCleaned: testRootsCleaned);
    }

    /// <summary>
    /// Observation for a run with no prepared output: everything is null, empty or false except the
    /// two preservation flags and the cleanup result passed in.
    /// </summary>
    private static NvidiaSmartPreImportTestObservation EmptyTestObservation(
        NvidiaSmartPreImportPreparationResult result, bool testRootsCleaned)
        => new(result, null, null, null, null, Array.Empty<string>(), false, false, false, false,
            false, true, true, testRootsCleaned);

    /// <summary>
    /// Names the scenarios that tamper with state after it is persisted. They are the cases
    /// ApplyPostPersistenceAdversarialScenario handles; any other scenario makes it throw.
    /// </summary>
    private static bool IsPostPersistenceAdversarialScenario(NvidiaSmartPreImportTestScenario scenario)
        => scenario is NvidiaSmartPreImportTestScenario.StateWithoutSnapshot
            or NvidiaSmartPreImportTestScenario.SnapshotWithoutState
            or NvidiaSmartPreImportTestScenario.HashMismatch
            or NvidiaSmartPreImportTestScenario.DesiredTamper
            or NvidiaSmartPreImportTestScenario.ExpectedTamper
            or NvidiaSmartPreImportTestScenario.StateTamper
            or NvidiaSmartPreImportTestScenario.SameNameIdenticalBytesReplacement
            or NvidiaSmartPreImportTestScenario.ExtraFile
            or NvidiaSmartPreImportTestScenario.UnexpectedSubdirectory
            or NvidiaSmartPreImportTestScenario.Reparse
            or NvidiaSmartPreImportTestScenario.ApplyingLifecycle
            or NvidiaSmartPreImportTestScenario.ActiveLifecycle
            or NvidiaSmartPreImportTestScenario.RestoringLifecycle
            or NvidiaSmartPreImportTestScenario.RecoveryRequiredLifecycle;

    /// <summary>
    /// Applies one tampering scenario to the prepared state directory through the fixture. It
    /// returns the sentinel path for the reparse case and null for every other case.
    /// </summary>
    private static string? ApplyPostPersistenceAdversarialScenario(
        NvidiaSmartPreImportTestScenario scenario, NvidiaSmartStatePaths paths, string stateRunRoot,
        NvidiaSmartTestFixtureReceipt fixture)
    {
        switch (scenario)
        {
            case NvidiaSmartPreImportTestScenario.ExtraFile:
                WriteTestOwnedProtectedText(Path.Combine(paths.StateRoot, "unexpected-extra.bin"),
                    SmartStrictUtf8.GetBytes("test-owned-extra"), fixture);
                return null;
            case NvidiaSmartPreImportTestScenario.UnexpectedSubdirectory:
                CreateTestOwnedProtectedDirectory(Path.Combine(paths.StateRoot, "unexpected-directory"), fixture);
                return null;
            // The link target and its sentinel sit under the run root, outside the state root. The
            // sentinel's hash is folded into CaptureBoundedTestEvidence, so any change made
            // through the link alters the evidence.
            case NvidiaSmartPreImportTestScenario.Reparse:
                var target = Path.Combine(stateRunRoot, "reparse-target");
                CreateTestOwnedProtectedDirectory(target, fixture);
                var sentinel = Path.Combine(target, "sentinel.bin");
                WriteTestOwnedProtectedText(sentinel, SmartStrictUtf8.GetBytes("test-owned-reparse-target"),
                    fixture);
                var link = Path.Combine(paths.StateRoot, "unexpected-reparse");
                Directory.CreateSymbolicLink(link, target);
                // The scenario throws unless the new link is seen as a reparse point, so the
                // fixture never records a plain directory as the link.
                if (!IsReparsePoint(link)) throw new IOException("The test-owned directory link is not a reparse point.");
                fixture.CaptureDirectoryLinkIfPresent(link, target);
                return sentinel;
            case NvidiaSmartPreImportTestScenario.StateWithoutSnapshot:
                DeleteTestOwnedFile(paths.OriginalPath, fixture);
                return null;
            case NvidiaSmartPreImportTestScenario.SnapshotWithoutState:
                DeleteTestOwnedFile(paths.StatePath, fixture);
                return null;
            case NvidiaSmartPreImportTestScenario.HashMismatch:
                // The record copy changes only the original-profile hash, to a fixed 64-character
                // value, and keeps every other field.
                var hashChanged = LoadState(paths) with { OriginalProfileSha256 = new string('B', 64) };
                ReplaceTestOwnedProtectedText(paths.StatePath,
                    SmartStrictUtf8.GetBytes(JsonSerializer.Serialize(hashChanged, StateJson)), fixture);
                return null;
            case NvidiaSmartPreImportTestScenario.DesiredTamper:
                ReplaceTestOwnedSnapshotWithDifferentValue(paths.DesiredPath, fixture);
                return null;
            case NvidiaSmartPreImportTestScenario.ExpectedTamper:
                ReplaceTestOwnedSnapshotWithDifferentValue(paths.ExpectedPath, fixture);
                return null;
            // The written text is incomplete JSON, so the state file no longer parses.
            case NvidiaSmartPreImportTestScenario.StateTamper:
                ReplaceTestOwnedProtectedText(paths.StatePath, SmartStrictUtf8.GetBytes("{\"tampered\":"),
                    fixture);
                return null;
            case NvidiaSmartPreImportTestScenario.SameNameIdenticalBytesReplacement:
                // The content stays byte-identical, so detecting this replacement depends on the
                // file's identity rather than its bytes.
                fixture.ReplaceRecordedFileObjectWithSameBytesForAdversarialTest(paths.StatePath);
                return null;
            case NvidiaSmartPreImportTestScenario.ApplyingLifecycle:
            case NvidiaSmartPreImportTestScenario.ActiveLifecycle:
            case NvidiaSmartPreImportTestScenario.RestoringLifecycle:
            case NvidiaSmartPreImportTestScenario.RecoveryRequiredLifecycle:
                // Rewrites the state with the lifecycle that matches the scenario. The default arm
                // cannot be reached from the four cases above but keeps the switch exhaustive.
                var lifecycleState = LoadState(paths) with
                {
                    Lifecycle = scenario switch
                    {
                        NvidiaSmartPreImportTestScenario.ApplyingLifecycle => NvidiaProfileTransactionLifecycle.Applying,
                        NvidiaSmartPreImportTestScenario.ActiveLifecycle => NvidiaProfileTransactionLifecycle.Active,
                        NvidiaSmartPreImportTestScenario.RestoringLifecycle => NvidiaProfileTransactionLifecycle.Restoring,
                        NvidiaSmartPreImportTestScenario.RecoveryRequiredLifecycle => NvidiaProfileTransactionLifecycle.RecoveryRequired,
                        _ => throw new InvalidOperationException("The lifecycle scenario is not recognized.")
                    }
                };
                ReplaceTestOwnedProtectedText(paths.StatePath,
                    SmartStrictUtf8.GetBytes(JsonSerializer.Serialize(lifecycleState, StateJson)), fixture);
                return null;
            // Any scenario outside the post-persistence set is rejected.
            default:
                throw new InvalidOperationException($"The test scenario {scenario} is not a post-persistence adversarial case.");
        }
    }

    /// <summary>
    /// Reads the state JSON as stored, using the strict encoding. A document that deserializes to
    /// null, such as a literal null, becomes InvalidDataException.
    /// </summary>
    private static ProfileStateDocument LoadRawStateForAdversarialValidation(NvidiaSmartStatePaths paths)
        => JsonSerializer.Deserialize<ProfileStateDocument>(
               File.ReadAllText(paths.StatePath, SmartStrictUtf8), StateJson)
           ?? throw new InvalidDataException("The adversarial SMART state document could not be deserialized.");

    /// <summary>
    /// Changes one setting between "0" and "1" and rewrites the snapshot through the fixture.
    /// </summary>
    private static void ReplaceTestOwnedSnapshotWithDifferentValue(string path,
        NvidiaSmartTestFixtureReceipt fixture)
    {
        var snapshot = ReadSnapshot(path);
        var settings = snapshot.Settings.ToDictionary(static pair => pair.Key, static pair => pair.Value);
        // The lowest setting ID is chosen so the change is deterministic. A value of "0" becomes
        // "1", and any other value, "1" or "5" alike, becomes "0". An empty snapshot makes First
        // throw.
        var first = settings.OrderBy(static pair => pair.Key).First();
        settings[first.Key] = first.Value with { Value = first.Value.Value == "0" ? "1" : "0" };
        var document = NvidiaNipProfileParser.CreateStrictSnapshotDocument(settings.ToDictionary(
            static pair => pair.Key,
            static pair => new NvidiaNipProfileSetting(pair.Value.SettingId,
                Enum.Parse<NvidiaDrsSettingValueType>(pair.Value.ValueType, true),
                pair.Value.Value,
                null)));
        ReplaceTestOwnedProtectedText(path, SmartStrictUtf8.GetBytes(document.ToString()), fixture);
    }

    /// <summary>
    /// Uses the same conversion as the live export writer but replaces a file the fixture has
    /// already recorded instead of creating one.
    /// </summary>
    private static void ReplaceSyntheticLiveExport(string path, NvidiaProfileStateSnapshot snapshot,
        NvidiaSmartTestFixtureReceipt fixture)
    {
        var document = NvidiaNipProfileParser.CreateStrictSnapshotDocument(
            snapshot.Settings.ToDictionary(static pair => pair.Key,
                pair => new NvidiaNipProfileSetting(pair.Value.SettingId,
                    Enum.Parse<NvidiaDrsSettingValueType>(pair.Value.ValueType, true),
                    pair.Value.Value,
                    null)));
        ReplaceTestOwnedProtectedText(path, SmartStrictUtf8.GetBytes(document.ToString()), fixture);
    }

    /// <summary>
    /// Creates the directory create-only, marking it in the fixture through the callback when one
    /// is given. It then requires protection and rejects a reparse point before binding the
    /// identity.
    /// </summary>
    private static void CreateTestOwnedProtectedDirectory(string path,
        NvidiaSmartTestFixtureReceipt? fixture = null)
    {
        var identity = CreateDirectoryCreateOnly(path, fixture is null ? null : () => fixture.MarkCreatedDirectory(path));
        // A protection failure or a reparse point at the path throws UnauthorizedAccessException,
        // and the directory is not bound in the fixture.
        if (!WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedMachineDirectory(path, out var error)
            || IsReparsePoint(path)) throw new UnauthorizedAccessException(error);
        fixture?.BindCreatedDirectory(path, identity);
    }

    /// <summary>
    /// Create-only write with an optional fixture; it checks exact read-back but not protection
    /// status.
    /// </summary>
    private static void WriteTestOwnedProtectedText(string path, byte[] bytes,
        NvidiaSmartTestFixtureReceipt? fixture = null)
    {
        NvidiaSmartFileSystemIdentity identity;
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                   bufferSize: 4096, FileOptions.WriteThrough))
        {
            fixture?.MarkCreatedFile(path, bytes);
            identity = CaptureSmartHandleIdentity(stream.SafeFileHandle, false, false);
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
        WindowsNvidiaProfileInspectorTrust.ProtectMachineFile(path);
        // Read-back compares the captured identity and exact bytes, and the fixture binds the file
        // only after this passes.
        if (!ReceiptBoundFileMatches(path, identity, bytes, false))
            throw new CryptographicException("The test-owned create-only file failed exact read-back.");
        fixture?.BindCreatedFile(path, identity);
    }

    /// <summary>
    /// The replacement is delegated to the fixture receipt rather than done on disk here.
    /// </summary>
    private static void ReplaceTestOwnedProtectedText(string path, byte[] bytes,
        NvidiaSmartTestFixtureReceipt fixture)
        => fixture.ReplaceRecordedFileForOwnedMutation(path, bytes);

    /// <summary>
    /// The deletion is likewise delegated to the fixture receipt.
    /// </summary>
    private static void DeleteTestOwnedFile(string path, NvidiaSmartTestFixtureReceipt fixture)
        => fixture.DeleteRecordedFileForOwnedMutation(path);

    /// <summary>
    /// Reduces the state root's top-level listing and the sentinel file to one uppercase hex
    /// SHA-256.
    /// </summary>
    private static string CaptureBoundedTestEvidence(string stateRoot, string reparseSentinelPath)
    {
        var builder = new StringBuilder();
        // A missing root, or a root that is a reparse point, is recorded as one marker line
        // without enumerating it.
        if (!Directory.Exists(stateRoot) || IsReparsePoint(stateRoot)) builder.Append("state-root-absent-or-reparse\n");
        else foreach (var entry in Directory.EnumerateFileSystemEntries(stateRoot, "*", SearchOption.TopDirectoryOnly)
                     .OrderBy(static value => value, StringComparer.OrdinalIgnoreCase))
            {
                // Each line reads name, numeric attributes, then detail. The detail is the link
                // target for a reparse point, "directory" for a directory, or the file's SHA-256.
                // Entries are sorted by path ignoring case, so "B.json" comes after "a.bin" in
                // every run.
                var attributes = File.GetAttributes(entry);
                builder.Append(Path.GetFileName(entry)).Append('|').Append((int)attributes).Append('|');
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    builder.Append(new DirectoryInfo(entry).LinkTarget ?? "unknown-link-target");
                else if ((attributes & FileAttributes.Directory) != 0) builder.Append("directory");
                else builder.Append(ComputeSha256(entry));
                builder.Append('\n');
            }
        // When there is no readable sentinel the hash is null, and appending a null string adds
        // nothing after the label.
        builder.Append("sentinel|").Append(ReadOptionalTestFileHash(reparseSentinelPath));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    /// <summary>
    /// Returns null for no path, a missing file or a reparse point, and the file's hash otherwise.
    /// </summary>
    private static string? ReadOptionalTestFileHash(string? path)
        => path is null || !File.Exists(path) || IsReparsePoint(path) ? null : ComputeSha256(path);

    /// <summary>
    /// Copies a source file into a transaction workspace only if its bytes still hash to the pinned
    /// value, compared as hex ignoring case.
    /// </summary>
    private static void CopyCanonicalFileCreateOnly(string sourcePath, string destinationPath,
        string expectedSha256, NvidiaTransactionWorkspaceCreationReceipt receipt)
    {
        // The bytes are read once, hashed and written from the same array, so the written content
        // is exactly what was checked.
        var bytes = File.ReadAllBytes(sourcePath);
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("The pinned canonical NPI source changed before create-only workspace materialization.");
        NvidiaSmartFileSystemIdentity identity;
        using (var stream = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write,
                   FileShare.None, bufferSize: 65536, FileOptions.WriteThrough))
        {
            // The receipt records opening, identity, write completion and protection as separate
            // steps, so after a failure it shows how far the file got.
            receipt.RecordOpened(destinationPath, bytes);
            identity = CaptureSmartHandleIdentity(stream.SafeFileHandle, false, false);
            receipt.BindIdentity(destinationPath, identity);
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
            receipt.MarkWriteCompleted(destinationPath);
        }
        WindowsNvidiaProfileInspectorTrust.ProtectMachineFile(destinationPath);
        receipt.MarkProtected(destinationPath);
        // As in the state writer, failed protection or read-back throws, preferring the protection
        // check's error text.
        if (!WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(destinationPath, out var error)
            || !ReceiptBoundFileMatches(destinationPath, identity, bytes, false))
            throw new CryptographicException(string.IsNullOrWhiteSpace(error)
                ? "The create-only transaction workspace file failed exact read-back." : error);
    }
}
