/*
 * Records what the SMART creation path and its test fixtures put on disk, so each object can be
 * proven and cleaned up later. NvidiaSmartCreationReceipt keeps the created artifacts with copies
 * of their expected bytes and identities, along with state-root flags. It runs a cleanup delegate
 * until that delegate returns, then keeps the outcome. NvidiaSmartTestFixtureReceipt confines
 * paths to two roots that must be absent at construction and tracks directories, files and
 * directory links. It permits replace, delete or refresh only while a file's bound identity and
 * exact bytes still match. Calls follow the order mark, then bind, then verify or refresh around
 * each owned mutation, and cleanup state is settled under a lock.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    private sealed partial record NvidiaSmartCreatedArtifact
    {
    }

    /// <summary>
    /// One created file: its path, a private copy of the bytes it should hold, and a filesystem
    /// identity that stays null until someone binds it.
    /// </summary>
    private sealed class NvidiaSmartCreationArtifact
    {
        public NvidiaSmartCreationArtifact(string path, byte[] expectedBytes)
        {
            Path = path;
            // The clone means that changes the caller makes to its array afterwards do not alter
            // what the receipt expects. The getter returns this stored array itself, while
            // GetExpectedBytes hands out a further copy.
            ExpectedBytes = (byte[])expectedBytes.Clone();
        }

        public string Path { get; }

        public byte[] ExpectedBytes { get; }

        public NvidiaSmartFileSystemIdentity? Identity { get; set; }
    }

    private sealed class NvidiaSmartCreationReceipt
    {
        /// <summary>
        /// Serializes ExecuteCleanup so that concurrent callers see a single outcome.
        /// </summary>
        private readonly object _cleanupSync = new();
        private readonly List<NvidiaSmartCreationArtifact> _artifacts = new();
        /// <summary>
        /// ExecuteCleanup compares this only against Succeeded and Failed; any other value lets the
        /// delegate run.
        /// </summary>
        private NvidiaSmartCleanupState _cleanupState;
        private bool _stateRootCreated;

        public IReadOnlyList<NvidiaSmartCreationArtifact> Artifacts => _artifacts;

        public bool StateRootCreated => _stateRootCreated;

        public NvidiaSmartFileSystemIdentity? StateRootIdentity { get; private set; }

        public bool StateRootProtected { get; set; }

        public bool StateWritten { get; set; }

        public bool HasCreatedArtifacts => _artifacts.Count != 0;

        /// <summary>
        /// This is a one-shot flag, so a second call throws rather than silently recording the root
        /// twice.
        /// </summary>
        public void MarkStateRootCreated()
        {
            if (_stateRootCreated)
                throw new InvalidOperationException("The SMART state-root receipt was already recorded.");
            _stateRootCreated = true;
        }

        /// <summary>
        /// It requires MarkStateRootCreated to have run and allows only one binding; calling out of
        /// order throws.
        /// </summary>
        public void BindStateRootIdentity(NvidiaSmartFileSystemIdentity identity)
        {
            if (!_stateRootCreated || StateRootIdentity is not null)
                throw new InvalidOperationException("The SMART state-root identity cannot be bound in this receipt state.");
            StateRootIdentity = identity;
        }

        /// <summary>
        /// Duplicates are detected case-insensitively without normalizing the path, so "C:\a.txt"
        /// and "c:\A.TXT" collide but a relative and an absolute spelling of the same file do not.
        /// </summary>
        public void RecordCreated(string path, byte[] expectedBytes)
        {
            if (_artifacts.Any(artifact => artifact.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("The SMART creation receipt already contains this path.");
            _artifacts.Add(new NvidiaSmartCreationArtifact(path, expectedBytes));
        }

        public void BindIdentity(string path, NvidiaSmartFileSystemIdentity identity)
        {
            // Single throws InvalidOperationException when no artifact has this path.
            // RecordCreated keeps paths unique, so a second match cannot arise.
            var artifact = _artifacts.Single(candidate => candidate.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (artifact.Identity is not null)
                throw new InvalidOperationException("The SMART creation artifact identity was already bound.");
            artifact.Identity = identity;
        }

        public byte[] GetExpectedBytes(string path)
        {
            // It returns a fresh copy on every call, so callers cannot edit the receipt's expected
            // bytes.
            return (byte[])_artifacts.Single(artifact =>
                artifact.Path.Equals(path, StringComparison.OrdinalIgnoreCase)).ExpectedBytes.Clone();
        }

        /// <summary>
        /// The first completed result is sticky: once the delegate returns true or false, later
        /// calls return that value without invoking their own delegate.
        /// </summary>
        public bool ExecuteCleanup(Func<bool> cleanup)
        {
            ArgumentNullException.ThrowIfNull(cleanup);
            lock (_cleanupSync)
            {
                if (_cleanupState == NvidiaSmartCleanupState.Succeeded) return true;
                if (_cleanupState == NvidiaSmartCleanupState.Failed) return false;
                // If the delegate throws, the state stays NotStarted, so a later call runs
                // cleanup again.
                var cleaned = cleanup();
                _cleanupState = cleaned
                    ? NvidiaSmartCleanupState.Succeeded
                    : NvidiaSmartCleanupState.Failed;
                return cleaned;
            }
        }
    }

    /// <summary>
    /// Carries a preparation result out of the normal flow at a test seam; the exception message is
    /// the result's Detail.
    /// </summary>
    private sealed class NvidiaSmartTestSeamStopException : Exception
    {
        public NvidiaSmartTestSeamStopException(NvidiaSmartPreImportPreparationResult result)
            : base(result.Detail)
        {
            Result = result;
        }

        public NvidiaSmartPreImportPreparationResult Result { get; }
    }

    private sealed partial class NvidiaSmartTestFixtureReceipt
    {
        /// <summary>
        /// Shared by TryAcknowledgeVerifiedProductionCleanup and TryCleanup, so acknowledgement and
        /// cleanup never interleave.
        /// </summary>
        private readonly object _cleanupSync = new();
        /// <summary>
        /// The plan root and the state root as full paths; every path the fixture accepts goes
        /// through RequireAllowedPath against these.
        /// </summary>
        private readonly string[] _allowedRoots;
        /// <summary>
        /// A null value means the directory was marked but not yet bound, or was captured while
        /// absent.
        /// </summary>
        private readonly Dictionary<string, NvidiaSmartFileSystemIdentity?> _directories =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, NvidiaSmartCreationArtifact> _files = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These are one-shot tokens: VerifyRecordedFileForOwnedMutation adds one and
        /// CaptureDurableReplacementAfterOwnedMutation consumes it.
        /// </summary>
        private readonly HashSet<string> _authorizedDurableReplacementPaths = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, NvidiaSmartDirectoryLinkArtifact> _directoryLinks =
            new(StringComparer.OrdinalIgnoreCase);
        private NvidiaSmartCleanupState _cleanupState;
        /// <summary>
        /// When this is null, CleanupFailure falls back to a generic message.
        /// </summary>
        private string? _cleanupFailure;

        public NvidiaSmartTestFixtureReceipt(string planRoot, string stateRoot)
        {
            // The fixture refuses to start if either root exists in any form, so it never adopts
            // content that was there before it.
            _allowedRoots = [Path.GetFullPath(planRoot), Path.GetFullPath(stateRoot)];
            if (_allowedRoots.Any(root =>
                    GetSmartPathPresence(root) != SmartPathPresence.Absent))
                throw new NvidiaCreateOnlyDirectoryCollisionException(
                    "An isolated SMART test fixture root was not initially absent.");
        }

        public string CleanupFailure => _cleanupFailure ??
            "The fixture cleanup did not report a specific failure.";

        public void MarkCreatedDirectory(string path)
        {
            var resolved = RequireAllowedPath(path);
            // Dictionary.Add throws on a path already tracked; the identity stays null until
            // BindCreatedDirectory.
            _directories.Add(resolved, null);
        }

        public void BindCreatedDirectory(string path, NvidiaSmartFileSystemIdentity createdIdentity)
        {
            var resolved = RequireAllowedPath(path);
            // Binding is only allowed for a directory that was marked and is still unbound.
            if (!_directories.TryGetValue(resolved, out var existing) || existing is not null)
                throw new InvalidOperationException(
                    "The test fixture directory identity cannot be bound in this receipt state.");
            // If the directory is gone, the identity is still bound. If it exists, it must match
            // createdIdentity and be protected, or the call throws.
            if (GetSmartPathPresence(resolved) != SmartPathPresence.Absent &&
                !ReceiptBoundDirectoryMatches(resolved, createdIdentity, requireProtected: true))
                throw new UnauthorizedAccessException(
                    "The test fixture refused a replaced create-only directory.");
            _directories[resolved] = createdIdentity;
        }

        public void CaptureDirectoryIfPresent(string path)
        {
            var resolved = RequireAllowedPath(path);
            // An absent directory is recorded with a null identity rather than skipped.
            NvidiaSmartFileSystemIdentity? identity = GetSmartPathPresence(resolved) == SmartPathPresence.Absent
                ? null
                : CaptureSmartPathIdentity(resolved, expectedDirectory: true);
            // A directory that is present is adopted only when its identity is proven and
            // protected.
            if (identity is { } present && !ReceiptBoundDirectoryMatches(resolved, present, requireProtected: true))
                throw new UnauthorizedAccessException(
                    "The test fixture refused to record an unproven directory.");
            _directories.Add(resolved, identity);
        }

        public void CaptureExactFile(
            string path,
            byte[] expectedBytes,
            NvidiaSmartFileSystemIdentity? createdIdentity = null)
        {
            ArgumentNullException.ThrowIfNull(expectedBytes);
            var resolved = RequireAllowedPath(path);
            // The read is sized by the expected length and also yields the file's current
            // identity.
            var current = CaptureExactProtectedFileBytesAndIdentity(
                resolved,
                expectedBytes.Length,
                out var identity);
            // Adoption requires exact byte equality and, when the caller supplies a created
            // identity, the same filesystem object.
            if ((createdIdentity is not null && createdIdentity.Value != identity)
                || !current.SequenceEqual(expectedBytes))
                throw new CryptographicException(
                    "The test fixture refused to adopt a replaced object or different bytes.");
            var artifact = new NvidiaSmartCreationArtifact(resolved, expectedBytes)
            {
                Identity = identity
            };
            _files.Add(resolved, artifact);
        }

        /// <summary>
        /// This records intent only, with no disk check; BindCreatedFile later proves the object
        /// and its bytes.
        /// </summary>
        public void MarkCreatedFile(string path, byte[] expectedBytes)
        {
            var resolved = RequireAllowedPath(path);
            _files.Add(resolved, new NvidiaSmartCreationArtifact(resolved, expectedBytes));
        }

        /// <summary>
        /// The call fails if the file was never marked, is already bound, or the on-disk object
        /// does not match createdIdentity with exactly the expected bytes.
        /// </summary>
        public void BindCreatedFile(string path, NvidiaSmartFileSystemIdentity createdIdentity)
        {
            var resolved = RequireAllowedPath(path);
            if (!_files.TryGetValue(resolved, out var artifact)
                || artifact.Identity is not null
                || !ReceiptBoundFileMatches(
                    resolved,
                    createdIdentity,
                    artifact.ExpectedBytes,
                    allowExpectedPrefix: false))
                throw new InvalidDataException(
                    "The test fixture refused to bind a replaced create-only file.");
            artifact.Identity = createdIdentity;
        }

        /// <summary>
        /// The bound identity is kept and only the expected bytes change, so this fits in-place
        /// writes to the same object; a different object makes the check fail.
        /// </summary>
        public void RefreshRecordedFileAfterOwnedMutation(string path, byte[] expectedBytes)
        {
            var resolved = RequireAllowedPath(path);
            if (!_files.TryGetValue(resolved, out var artifact)
                || artifact.Identity is not { } boundIdentity
                || !ReceiptBoundFileMatches(
                    resolved,
                    boundIdentity,
                    expectedBytes,
                    allowExpectedPrefix: false))
                throw new InvalidDataException(
                    "The test fixture refused to refresh a different filesystem object.");
            _files[resolved] = new NvidiaSmartCreationArtifact(resolved, expectedBytes)
            {
                Identity = boundIdentity
            };
        }

        /// <summary>
        /// The file must still match its receipt. A second authorization for the same path before
        /// it is consumed throws.
        /// </summary>
        public void VerifyRecordedFileForOwnedMutation(string path)
        {
            var resolved = RequireAllowedPath(path);
            if (!_files.TryGetValue(resolved, out var artifact) || !RecordedFileMatches(artifact))
                throw new InvalidDataException(
                    "The test fixture refused to mutate a file outside its exact receipt.");
            if (!_authorizedDurableReplacementPaths.Add(resolved))
                throw new InvalidOperationException(
                    "The test fixture already has an unconsumed durable-replacement authorization.");
        }

        public void CaptureDurableReplacementAfterOwnedMutation(string path, byte[] expectedBytes)
        {
            ArgumentNullException.ThrowIfNull(expectedBytes);
            var resolved = RequireAllowedPath(path);
            // Remove runs first, so the authorization is consumed even when the path turns out to
            // be untracked.
            if (!_authorizedDurableReplacementPaths.Remove(resolved)
                || !_files.ContainsKey(resolved))
                throw new InvalidOperationException(
                    "The test fixture has no exact pre-write authorization for this durable replacement.");
            // A fresh identity is captured because a durable replacement may be a new filesystem
            // object.
            var actual = CaptureExactProtectedFileBytesAndIdentity(
                resolved,
                expectedBytes.Length,
                out var identity);
            if (!actual.SequenceEqual(expectedBytes))
                throw new CryptographicException(
                    "The durable test replacement failed exact protected read-back.");
            _files[resolved] = new NvidiaSmartCreationArtifact(resolved, expectedBytes)
            {
                Identity = identity
            };
        }

        /// <summary>
        /// The refresh re-checks against the old bound identity, so the replacement must keep the
        /// same object for this call to succeed.
        /// </summary>
        public void ReplaceRecordedFileForOwnedMutation(string path, byte[] replacementBytes)
        {
            ArgumentNullException.ThrowIfNull(replacementBytes);
            var resolved = RequireAllowedPath(path);
            if (!_files.TryGetValue(resolved, out var artifact) || artifact.Identity is not { } boundIdentity)
                throw new InvalidDataException(
                    "The test fixture refused to replace an unrecorded file.");
            ReplaceReceiptBoundFile(resolved, boundIdentity, artifact.ExpectedBytes, replacementBytes);
            RefreshRecordedFileAfterOwnedMutation(resolved, replacementBytes);
        }

        /// <summary>
        /// Deletion happens only when identity and exact bytes match, and the receipt entry is
        /// dropped only after a successful delete.
        /// </summary>
        public void DeleteRecordedFileForOwnedMutation(string path)
        {
            var resolved = RequireAllowedPath(path);
            if (!_files.TryGetValue(resolved, out var artifact)
                || artifact.Identity is not { } boundIdentity
                || !TryDeleteReceiptBoundFile(
                    resolved,
                    boundIdentity,
                    artifact.ExpectedBytes,
                    allowExpectedPrefix: false)
                || !_files.Remove(resolved))
                throw new InvalidDataException(
                    "The test fixture refused to delete a file outside its exact receipt.");
        }

        /// <summary>
        /// This deletes the tracked file and recreates the same bytes as a new object, so tests can
        /// check that identity checks catch a swapped object even when the content is identical.
        /// </summary>
        public void ReplaceRecordedFileObjectWithSameBytesForAdversarialTest(string path)
        {
            var resolved = RequireAllowedPath(path);
            if (!_files.TryGetValue(resolved, out var artifact)
                || artifact.Identity is not { } originalIdentity
                || !TryDeleteReceiptBoundFile(
                    resolved,
                    originalIdentity,
                    artifact.ExpectedBytes,
                    allowExpectedPrefix: false))
                throw new InvalidDataException(
                    "The adversarial fixture could not remove its original filesystem object.");

            NvidiaSmartFileSystemIdentity replacementIdentity;
            // CreateNew fails if anything reappeared at the path after the delete, and
            // FileShare.None blocks other openers while the file is written.
            using (var stream = new FileStream(
                resolved,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough))
            {
                // The identity is taken from the open handle before writing, so it names the
                // object this stream created.
                replacementIdentity = CaptureSmartHandleIdentity(
                    stream.SafeFileHandle,
                    expectedDirectory: false);
                stream.Write(artifact.ExpectedBytes);
                stream.Flush(flushToDisk: true);
            }
            // Protection is applied before the verification read, which checks the protected
            // state.
            WindowsNvidiaProfileInspectorTrust.ProtectMachineFile(resolved);
            // The call fails if the new object's identity equals the original, since then no
            // distinct replacement was made.
            if (replacementIdentity == originalIdentity
                || !ReceiptBoundFileMatches(
                    resolved,
                    replacementIdentity,
                    artifact.ExpectedBytes,
                    allowExpectedPrefix: false))
                throw new InvalidDataException(
                    "The adversarial fixture did not create a distinct exact-byte replacement.");
            _files[resolved] = new NvidiaSmartCreationArtifact(resolved, artifact.ExpectedBytes)
            {
                Identity = replacementIdentity
            };
        }

        public void CaptureDirectoryLinkIfPresent(string linkPath, string expectedTarget)
        {
            var resolvedLink = RequireAllowedPath(linkPath);
            var resolvedTarget = RequireAllowedPath(expectedTarget);
            // Reparse points are allowed here because the entry is expected to be a link and not a
            // plain directory.
            // An absent link records nothing.
            if (GetSmartPathPresence(resolvedLink) == SmartPathPresence.Absent)
                return;
            var identity = CaptureSmartPathIdentity(resolvedLink, expectedDirectory: true, expectedReparsePoint: true);
            // A link that is present is recorded only if it matches the expected target and the
            // captured identity.
            if (!RecordedDirectoryLinkMatches(resolvedLink, resolvedTarget, identity))
                throw new UnauthorizedAccessException(
                    "The test fixture refused to record an unexpected directory link.");
            _directoryLinks.Add(
                resolvedLink,
                new NvidiaSmartDirectoryLinkArtifact(resolvedLink, resolvedTarget, identity));
        }

        /// <summary>
        /// Lets the fixture forget files and a directory that production cleanup already removed.
        /// Every item is checked before any entry is dropped, so a single failure leaves the
        /// receipt unchanged.
        /// </summary>
        public bool TryAcknowledgeVerifiedProductionCleanup(
            IReadOnlyList<NvidiaSmartCreationArtifact> removedFiles,
            string? removedDirectory,
            NvidiaSmartFileSystemIdentity? removedDirectoryIdentity)
        {
            ArgumentNullException.ThrowIfNull(removedFiles);
            lock (_cleanupSync)
            {
                // Acknowledgement is only accepted before fixture cleanup has started.
                if (_cleanupState != NvidiaSmartCleanupState.NotStarted)
                    return FailCleanup(
                        "The fixture receipt cannot acknowledge production cleanup after fixture cleanup started.");

                var removed = removedFiles
                    .Select(artifact => new
                    {
                        Path = RequireAllowedPath(artifact.Path),
                        Artifact = artifact
                    })
                    .ToArray();
                // The check fails on duplicate paths, on any artifact without an identity, on an
                // identity or bytes that differ from the tracked entry, or on a file still
                // present. For example, "C:\x" and "c:\X" give 1 distinct path against 2 entries,
                // so it fails.
                if (removed.Select(file => file.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                        != removed.Length
                    || removed.Any(file => !file.Artifact.Identity.HasValue ||
                        !_files.TryGetValue(file.Path, out var tracked)
                        || tracked.Identity != file.Artifact.Identity
                        || !tracked.ExpectedBytes.SequenceEqual(file.Artifact.ExpectedBytes)
                        || GetSmartPathPresence(file.Path) != SmartPathPresence.Absent))
                    return FailCleanup(
                        "The fixture receipt could not prove every file removed by the successful production receipt.");
                string? removedDir = null;
                // Directory evidence must come as a pair: a path without an identity, or an
                // identity without a path, is rejected.
                if ((removedDirectory is null) != (removedDirectoryIdentity is null))
                    return FailCleanup(
                        "The successful production receipt supplied incomplete directory identity evidence.");
                if (removedDirectory is not null && removedDirectoryIdentity is not null)
                {
                    removedDir = RequireAllowedPath(removedDirectory);
                    // The directory must be tracked with exactly this identity and now be absent.
                    if (!_directories.TryGetValue(removedDir, out var tracked)
                        || tracked != removedDirectoryIdentity
                        || GetSmartPathPresence(removedDir) != SmartPathPresence.Absent)
                        return FailCleanup(
                            "The fixture receipt could not prove the directory removed by the successful production receipt.");
                }
                // Entries are removed only after every check above has passed.
                foreach (var removedEntry in removed)
                    _files.Remove(removedEntry.Path);
                if (removedDir is not null)
                    _directories.Remove(removedDir);
                return true;
            }
        }

        /// <summary>
        /// As in ExecuteCleanup, the first outcome of TryCleanupCore is kept, and later calls
        /// return it without running cleanup again.
        /// </summary>
        public bool TryCleanup()
        {
            lock (_cleanupSync)
            {
                if (_cleanupState == NvidiaSmartCleanupState.Succeeded) return true;
                if (_cleanupState == NvidiaSmartCleanupState.Failed) return false;
                var cleaned = TryCleanupCore();
                _cleanupState = cleaned
                    ? NvidiaSmartCleanupState.Succeeded
                    : NvidiaSmartCleanupState.Failed;
                return cleaned;
            }
        }

    }
}
