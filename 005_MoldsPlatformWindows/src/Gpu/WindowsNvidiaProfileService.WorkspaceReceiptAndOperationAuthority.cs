/*
 * Deletes and tracks filesystem artifacts made during NVIDIA profile work. A test-fixture receipt
 * deletes its recorded files, directory links and directories only while their identity, content
 * and layout still match, and then confirms that its roots are gone. A transaction workspace
 * receipt records roots and created files step by step (created, identity bound, written,
 * protected), so that later code can tell what it owns. An operation authority wraps the global
 * NVIDIA operation lease and ties it to the acquiring thread. It counts active uses so that it
 * cannot be disposed while a use is open, and the prepared transaction context captures the
 * workspace, authorities, receipts and paths on its creating thread.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using static Molds.Platform.Windows.Gpu.WindowsNvidiaProfileNative;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    private sealed partial class NvidiaSmartTestFixtureReceipt
    {
        /// <summary>
        /// Works in a fixed order: verify the whole recorded layout, delete files, delete directory
        /// links, then delete directories. The first failure stops the run and records its detail
        /// through FailCleanup. Exceptions that IsSmartExpectedFailure accepts become a failure
        /// result, and any other exception propagates to the caller.
        /// </summary>
        private bool TryCleanupCore()
        {
            try
            {
                if (!MatchesExactRecordedLayout())
                    return FailCleanup("The exact recorded fixture layout did not match before deletion.");
                if (!MatchesExactRecordedLayout())
                    return FailCleanup("The exact recorded fixture layout did not match before deletion.");
                // Longest path first, so "C:\r\a\b.txt" goes before "C:\r\a.txt". A file whose
                // identity was never bound fails cleanup and is not deleted.
                foreach (var artifact in _files.Values.OrderByDescending(static artifact => artifact.Path.Length))
                    if (artifact.Identity is not { } identity
                        || !TryDeleteReceiptBoundFile(artifact.Path, identity, artifact.ExpectedBytes, false))
                        return FailCleanup($"The exact fixture file could not be deleted: {artifact.Path}");
                // Each link's target and identity are checked again just before its deletion, not
                // only by the earlier layout check.
                foreach (var artifact in _directoryLinks.Values.OrderByDescending(static artifact => artifact.Path.Length))
                    if (!RecordedDirectoryLinkMatches(artifact.Path, artifact.ExpectedTarget, artifact.Identity)
                        || !TryDeleteReceiptBoundDirectoryLink(artifact.Path, artifact.Identity))
                        return FailCleanup($"The exact fixture directory link could not be deleted: {artifact.Path}");
                // Directories with more separators go first, so "C:\r\a\b" (three separators) is
                // removed before "C:\r\a" (two), and children go before parents. Path length
                // breaks ties.
                foreach (var (path, identity) in _directories
                             .OrderByDescending(static pair => pair.Key.Count(character => character is '\\' or '/'))
                             .ThenByDescending(static pair => pair.Key.Length))
                {
                    // A directory recorded without an identity is never deleted blind, and the
                    // whole cleanup fails instead.
                    if (identity is not { } recordedIdentity)
                        return FailCleanup($"The fixture directory identity was never bound: {path}");
                    if (!TryDeleteReceiptBoundDirectory(path, recordedIdentity, true))
                        return FailCleanup($"The exact fixture directory could not be deleted: {path}");
                }
                // Success also needs every allowed root to report Absent. A root that is left
                // behind returns false without setting _cleanupFailure.
                return _allowedRoots.All(static root => GetSmartPathPresence(root) == SmartPathPresence.Absent);
            }
            catch (Exception exception) when (IsSmartExpectedFailure(exception))
            {
                return FailCleanup($"Fixture cleanup raised {exception.GetType().Name}: {exception.Message}");
            }
        }

        /// <summary>
        /// Keeps only the first failure detail, because ??= leaves an earlier message in place. It
        /// always returns false, so callers can return its result directly.
        /// </summary>
        private bool FailCleanup(string detail)
        {
            _cleanupFailure ??= detail;
            return false;
        }

        /// <summary>
        /// Matches only when every recorded file has its exact identity and bytes, and every link
        /// has its identity and target. Every directory with a bound identity must still match it.
        /// No recorded directory may hold a top-level entry that is absent from all three maps.
        /// Directories without an identity skip the identity check but are still scanned for extra
        /// entries.
        /// </summary>
        private bool MatchesExactRecordedLayout()
        {
            if (_files.Values.Any(artifact => !RecordedFileMatches(artifact))
                || _directoryLinks.Values.Any(link => !RecordedDirectoryLinkMatches(link.Path, link.ExpectedTarget, link.Identity))
                || _directories.Any(directory => directory.Value is { } identity
                                                 && !ReceiptBoundDirectoryMatches(directory.Key, identity, true))
                || _directories.Keys.Any(directory =>
                    Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.TopDirectoryOnly)
                        .Select(Path.GetFullPath)
                        .Any(path => !_directories.ContainsKey(path)
                                     && !_files.ContainsKey(path)
                                     && !_directoryLinks.ContainsKey(path))))
                return false;
            return true;
        }

        /// <summary>
        /// A file with no bound identity counts as a mismatch. Passing allowExpectedPrefix as false
        /// asks for an exact byte comparison.
        /// </summary>
        private static bool RecordedFileMatches(NvidiaSmartCreationArtifact artifact)
        {
            if (artifact.Identity is not { } identity)
                return false;
            return ReceiptBoundFileMatches(artifact.Path, identity, artifact.ExpectedBytes, allowExpectedPrefix: false);
        }

        /// <summary>
        /// Opens the link itself and compares its captured identity with the recorded one, then
        /// resolves its current target and compares it with the expected target, ignoring case.
        /// Expected failures such as a missing path give false rather than throwing.
        /// </summary>
        private static bool RecordedDirectoryLinkMatches(string linkPath, string expectedTarget, NvidiaSmartFileSystemIdentity identity)
        {
            try
            {
                using var handle = OpenSmartPathHandle(linkPath, true, SmartReadAttributes, FileShare.Read);
                if (CaptureSmartHandleIdentity(handle, true, true) != identity)
                    return false;
                // LinkTarget is null when the path is not a link, and the whitespace check turns
                // that into a mismatch.
                var actualTarget = new DirectoryInfo(linkPath).LinkTarget;
                return !string.IsNullOrWhiteSpace(actualTarget)
                       && NormalizeLinkTarget(linkPath, actualTarget).Equals(
                           expectedTarget,
                           StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception exception) when (IsSmartExpectedFailure(exception))
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts a path equal to a root or anywhere beneath one, and throws
        /// UnauthorizedAccessException otherwise. The separator appended to the root keeps root
        /// "C:\fix" from admitting "C:\fixture\x".
        /// </summary>
        private string RequireAllowedPath(string path)
        {
            var fullPath = Path.GetFullPath(path);
            if (!_allowedRoots.Any(root => fullPath.Equals(root, StringComparison.OrdinalIgnoreCase)
                                       || fullPath.StartsWith(
                                           root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                           StringComparison.OrdinalIgnoreCase)))
                throw new UnauthorizedAccessException("The test fixture path is outside its two isolated receipt roots.");
            return fullPath;
        }

        /// <summary>
        /// A relative target resolves against the link's parent: link "C:\r\link" with target
        /// "..\data" becomes "C:\r\..\data", then "C:\data".
        /// </summary>
        private static string NormalizeLinkTarget(string linkPath, string linkTarget) =>
            Path.GetFullPath(Path.IsPathFullyQualified(linkTarget)
                ? linkTarget
                : Path.Combine(Path.GetDirectoryName(linkPath)!, linkTarget));
    }

    private sealed record NvidiaSmartDirectoryLinkArtifact(string Path, string ExpectedTarget, NvidiaSmartFileSystemIdentity Identity);

    private sealed class NvidiaTransactionWorkspaceCreatedArtifact(string path, byte[] expectedBytes)
    {
        public string Path { get; } = path;
        /// <summary>
        /// Copies the array, so later changes to the caller's buffer cannot alter the content that
        /// cleanup compares against.
        /// </summary>
        public byte[] ExpectedBytes { get; } = (byte[])expectedBytes.Clone();
        /// <summary>
        /// Set once through the receipt's BindIdentity, after the file has been opened.
        /// </summary>
        public NvidiaSmartFileSystemIdentity? Identity { get; set; }
        public bool WriteCompleted { get; set; }
        public bool ProtectionCompleted { get; set; }
    }

    /// <summary>
    /// All three roots are normalized to full paths at construction. Each root follows a fixed
    /// order: Mark…Created first, then Bind…Identity, and each call is allowed once. Out-of-order
    /// or repeated calls throw InvalidOperationException.
    /// </summary>
    private sealed class NvidiaTransactionWorkspaceCreationReceipt(
        string transactionsRoot,
        string transactionRoot,
        string workspaceRoot)
    {
        private readonly List<NvidiaTransactionWorkspaceCreatedArtifact> _artifacts = [];
        private bool _transactionRootCreated;
        private bool _workspaceRootCreated;

        public string TransactionsRoot { get; } = Path.GetFullPath(transactionsRoot);
        public string TransactionRoot { get; } = Path.GetFullPath(transactionRoot);
        public string WorkspaceRoot { get; } = Path.GetFullPath(workspaceRoot);
        public bool TransactionRootCreated => _transactionRootCreated;
        public NvidiaSmartFileSystemIdentity? TransactionRootIdentity { get; private set; }
        public bool TransactionRootProtected { get; set; }
        public bool WorkspaceRootCreated => _workspaceRootCreated;
        public NvidiaSmartFileSystemIdentity? WorkspaceRootIdentity { get; private set; }
        public bool WorkspaceRootProtected { get; set; }
        public IReadOnlyList<NvidiaTransactionWorkspaceCreatedArtifact> Artifacts => _artifacts;
        /// <summary>
        /// True once either root has been marked created or any file has been recorded, even if no
        /// identity was ever bound. The Protected flags do not affect it.
        /// </summary>
        public bool HasOwnedState =>
            TransactionRootCreated || WorkspaceRootCreated || _artifacts.Count != 0;

        /// <summary>
        /// A second call throws, so a root cannot be claimed twice.
        /// </summary>
        public void MarkTransactionRootCreated()
        {
            if (_transactionRootCreated)
                throw new InvalidOperationException("The transaction-root receipt was already recorded.");
            _transactionRootCreated = true;
        }

        /// <summary>
        /// Throws if the root was not marked created first, or if an identity is already bound.
        /// </summary>
        public void BindTransactionRootIdentity(NvidiaSmartFileSystemIdentity identity)
        {
            if (!_transactionRootCreated || TransactionRootIdentity is not null)
                throw new InvalidOperationException("The transaction-root identity cannot be bound in this receipt state.");
            TransactionRootIdentity = identity;
        }

        public void MarkWorkspaceRootCreated()
        {
            if (_workspaceRootCreated)
                throw new InvalidOperationException("The workspace-root receipt was already recorded.");
            _workspaceRootCreated = true;
        }

        public void BindWorkspaceRootIdentity(NvidiaSmartFileSystemIdentity identity)
        {
            if (!_workspaceRootCreated || WorkspaceRootIdentity is not null)
                throw new InvalidOperationException("The workspace-root identity cannot be bound in this receipt state.");
            WorkspaceRootIdentity = identity;
        }

        /// <summary>
        /// Duplicates are detected ignoring case, so "A.nip" and "a.nip" collide and the second one
        /// throws. The path is stored as given, without normalization.
        /// </summary>
        public void RecordOpened(string path, byte[] expectedBytes)
        {
            if (_artifacts.Any(artifact => artifact.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("The transaction workspace receipt already contains this create-only path.");
            _artifacts.Add(new NvidiaTransactionWorkspaceCreatedArtifact(path, expectedBytes));
        }

        /// <summary>
        /// An identity binds only once, and an unknown path throws inside Find.
        /// </summary>
        public void BindIdentity(string path, NvidiaSmartFileSystemIdentity identity)
        {
            var artifact = Find(path);
            if (artifact.Identity is not null)
                throw new InvalidOperationException("The transaction workspace artifact identity was already bound.");
            artifact.Identity = identity;
        }

        /// <summary>
        /// Sets the flag without checking that an identity was bound first.
        /// </summary>
        public void MarkWriteCompleted(string path)
        {
            Find(path).WriteCompleted = true;
        }

        public void MarkProtected(string path) => Find(path).ProtectionCompleted = true;

        /// <summary>
        /// Single throws InvalidOperationException when no artifact has the path. RecordOpened
        /// prevents duplicate matches.
        /// </summary>
        private NvidiaTransactionWorkspaceCreatedArtifact Find(string path) =>
            _artifacts.Single(artifact => artifact.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
    }

    private sealed class NvidiaCreateOnlyDirectoryCollisionException(string path)
        : IOException($"The create-only protected directory already exists: {path}");

    private sealed class NvidiaTransactionWorkspaceCleanupException(string message, Exception innerException)
        : IOException(message, innerException);

    private sealed record NvidiaSmartPreparationExecution(
        NvidiaSmartPreImportPreparationResult Result,
        NvidiaSmartCreationReceipt Receipt);

    /// <summary>
    /// Instances come only from Acquire, which takes the global gate lease. The constructor rejects
    /// a lease unless its type is nested in WindowsNvidiaProfileOperationGate and named SyncLease.
    /// Use acquisition, release and disposal are allowed only on the thread that acquired it.
    /// </summary>
    private sealed class NvidiaSmartPreImportOperationAuthority : IDisposable
    {
        /// <summary>
        /// A handle for one counted use. Disposing it decrements the authority's count once, and
        /// later disposals do nothing.
        /// </summary>
        public sealed class NvidiaSmartPreImportActiveUse : IDisposable
        {
            private readonly object _sync = new();
            private NvidiaSmartPreImportOperationAuthority? _authority;

            public NvidiaSmartPreImportActiveUse(NvidiaSmartPreImportOperationAuthority authority)
            {
                _authority = authority;
            }

            public void Dispose()
            {
                lock (_sync)
                {
                    var authority = _authority;
                    if (authority is null)
                        return;
                    // The release runs before the field is cleared. If it throws, for example on
                    // the wrong thread, the handle stays live and a later Dispose on the owner
                    // thread can still release it.
                    authority.ReleaseActiveUse();
                    _authority = null;
                }
            }
        }

        private readonly int _ownerThreadId;
        private readonly object _sync = new();
        private IDisposable? _globalOperationLease;
        private int _activeUseCount;

        private NvidiaSmartPreImportOperationAuthority(IDisposable globalOperationLease)
        {
            ArgumentNullException.ThrowIfNull(globalOperationLease);
            var leaseType = globalOperationLease.GetType();
            if (leaseType.DeclaringType != typeof(WindowsNvidiaProfileOperationGate)
                || !leaseType.Name.Equals("SyncLease", StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "SMART pre-import authority must be bound to the real global NVIDIA operation lease.");
            _globalOperationLease = globalOperationLease;
            _ownerThreadId = Environment.CurrentManagedThreadId;
        }

        /// <summary>
        /// True only on the owner thread and before Dispose has taken the lease.
        /// </summary>
        public bool IsBoundToGlobalOperationLease
        {
            get
            {
                lock (_sync)
                {
                    var lease = _globalOperationLease;
                    return Environment.CurrentManagedThreadId == _ownerThreadId
                           && lease is not null
                           && lease.GetType().DeclaringType == typeof(WindowsNvidiaProfileOperationGate);
                }
            }
        }

        /// <summary>
        /// Returns null on a foreign thread or after disposal. Otherwise it raises the count, and
        /// every returned handle must be disposed before the authority can be.
        /// </summary>
        public NvidiaSmartPreImportActiveUse? TryAcquireActiveUse()
        {
            lock (_sync)
            {
                if (Environment.CurrentManagedThreadId != _ownerThreadId || _globalOperationLease is null)
                    return null;
                _activeUseCount++;
                return new NvidiaSmartPreImportActiveUse(this);
            }
        }

        public static NvidiaSmartPreImportOperationAuthority Acquire(CancellationToken cancellationToken)
        {
            return new NvidiaSmartPreImportOperationAuthority(
                WindowsNvidiaProfileOperationGate.Acquire(cancellationToken));
        }

        /// <summary>
        /// Throws on a foreign thread or while any use is open. The lease is detached under the
        /// lock, so a second Dispose finds null and does nothing.
        /// </summary>
        public void Dispose()
        {
            IDisposable? lease;
            lock (_sync)
            {
                if (Environment.CurrentManagedThreadId != _ownerThreadId)
                    throw new InvalidOperationException("The SMART operation authority must be disposed by its acquiring thread.");
                if (_activeUseCount != 0)
                    throw new InvalidOperationException("The SMART operation authority cannot be disposed while a route is using it.");
                lease = _globalOperationLease;
                _globalOperationLease = null;
            }
            // The lease is disposed outside the lock, so its release does not run while _sync is
            // held.
            lease?.Dispose();
        }

        private void ReleaseActiveUse()
        {
            lock (_sync)
            {
                if (Environment.CurrentManagedThreadId != _ownerThreadId)
                    throw new InvalidOperationException("The SMART operation-use guard must be released by its acquiring thread.");
                // Guards against the count going below zero.
                if (_activeUseCount <= 0)
                    throw new InvalidOperationException("The SMART operation-use guard is not active.");
                _activeUseCount--;
            }
        }
    }

    private sealed partial class NvidiaSmartPreparedTransactionContext : IDisposable
    {
        /// <summary>
        /// Recorded at construction, like the authority's owner thread.
        /// </summary>
        private readonly int _ownerThreadId;
        private readonly object _sync = new();
        private NvidiaProfileTransactionWorkspace? _workspace;
        private NvidiaSmartPreImportOperationAuthority? _operationAuthority;
        private NvidiaSmartPlanAuthority? _planAuthority;
        private NvidiaSmartTransactionNipPreparationResult? _planReceipt;
        private NvidiaSmartCreationReceipt? _stateReceipt;
        private NvidiaSmartStatePaths? _paths;
        private NvidiaSmartPreImportPreparationResult? _result;
        private string? _preparedNipPath;
        private bool _mutationConsumed;
        private bool _mutationInProgress;
        private bool _retainWorkspaceForRecovery;
        private bool _disposed;

        /// <summary>
        /// The constructor is private, so instances are created only from within this class. It
        /// stores the workspace, both authorities, both receipts and the paths together with the
        /// result and the prepared file path.
        /// </summary>
        private NvidiaSmartPreparedTransactionContext(
            NvidiaSmartPreImportPreparationResult result,
            string preparedNipPath,
            NvidiaProfileTransactionWorkspace workspace,
            NvidiaSmartPreImportOperationAuthority operationAuthority,
            NvidiaSmartPlanAuthority planAuthority,
            NvidiaSmartTransactionNipPreparationResult planReceipt,
            NvidiaSmartCreationReceipt stateReceipt,
            NvidiaSmartStatePaths paths)
        {
            _ownerThreadId = Environment.CurrentManagedThreadId;
            _result = result;
            _preparedNipPath = preparedNipPath;
            _workspace = workspace;
            _operationAuthority = operationAuthority;
            _planAuthority = planAuthority;
            _planReceipt = planReceipt;
            _stateReceipt = stateReceipt;
            _paths = paths;
        }
    }
}
