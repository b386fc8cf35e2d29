/*
 * Guards a single mutation over a prepared pre-import workspace. A prepared context holds the
 * preparation result and its workspace artifacts. It hands at most one mutation claim to its
 * owning thread, and only while that thread holds the global inspector lock and an active use can
 * be acquired. Disposing the claim ends the mutation and releases the active use. Disposing the
 * context then removes the workspace, unless recovery retention was requested during the claim.
 * The workspace registers itself per inspector path and checks that the plan file sits at its
 * expected layout.
 */
namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    private sealed partial class NvidiaSmartPreparedTransactionContext : global::System.IDisposable
    {
        /// <summary>
        /// Read under _sync because RetainWorkspaceForRecovery and Dispose replace _result with a
        /// terminal-status copy.
        /// </summary>
        public global::Molds.Platform.Windows.Gpu.NvidiaSmartPreImportPreparationResult Result
        {
            get { lock (_sync) return _result; }
        }

        /// <summary>
        /// The only factory that supplies the workspace, plan path, authorities, receipts and paths
        /// that TryBeginMutation requires before it grants a claim.
        /// </summary>
        public static WindowsNvidiaProfileService.NvidiaSmartPreparedTransactionContext Prepared(
            global::Molds.Platform.Windows.Gpu.NvidiaSmartPreImportPreparationResult result,
            string preparedNipPath,
            WindowsNvidiaProfileService.NvidiaProfileTransactionWorkspace workspace,
            WindowsNvidiaProfileService.NvidiaSmartPreImportOperationAuthority operationAuthority,
            WindowsNvidiaProfileService.NvidiaSmartPlanAuthority planAuthority,
            global::Molds.Platform.Windows.Gpu.NvidiaSmartTransactionNipPreparationResult planReceipt,
            WindowsNvidiaProfileService.NvidiaSmartCreationReceipt stateReceipt,
            WindowsNvidiaProfileService.NvidiaSmartStatePaths paths)
            => new(result, preparedNipPath, workspace, operationAuthority, planAuthority, planReceipt, stateReceipt, paths);

        /// <summary>
        /// All artifacts are null, so TryBeginMutation fails. It returns InvalidPreparation unless
        /// the result is PreparedFresh with WorkspaceRetained, and otherwise WorkspaceUnavailable.
        /// Dispose has no workspace to remove.
        /// </summary>
        public static WindowsNvidiaProfileService.NvidiaSmartPreparedTransactionContext Completed(
            global::Molds.Platform.Windows.Gpu.NvidiaSmartPreImportPreparationResult result)
            => new(result, null, null, null, null, null, null, null);

        /// <summary>
        /// Checks run in a fixed order and the first failure sets the status. For example, a
        /// disposed context that was already claimed reports InvalidPreparation, not
        /// ContextAlreadyConsumed.
        /// </summary>
        public bool TryBeginMutation(
            WindowsNvidiaProfileService.NvidiaSmartPreImportOperationAuthority operationAuthority,
            out WindowsNvidiaProfileService.NvidiaSmartPreparedMutationClaim? claim,
            out global::Molds.Platform.Windows.Gpu.NvidiaSmartPreparedMutationClaimStatus status)
        {
            // Set first so that every false return leaves the out claim null.
            claim = null;
            lock (_sync)
            {
                if (_disposed || global::System.Environment.CurrentManagedThreadId != _ownerThreadId
                    || _result.Status != global::Molds.Platform.Windows.Gpu.NvidiaSmartPreImportPreparationStatus.PreparedFresh
                    || !_result.WorkspaceRetained)
                {
                    status = global::Molds.Platform.Windows.Gpu.NvidiaSmartPreparedMutationClaimStatus.InvalidPreparation;
                    return false;
                }
                // _mutationConsumed is never cleared, so after EndMutation a second call still
                // lands here. A context grants at most one claim in its lifetime.
                if (_mutationConsumed || _mutationInProgress)
                {
                    status = global::Molds.Platform.Windows.Gpu.NvidiaSmartPreparedMutationClaimStatus.ContextAlreadyConsumed;
                    return false;
                }
                if (_workspace is null || string.IsNullOrWhiteSpace(_preparedNipPath)
                    || _planAuthority is null || _planReceipt is null || _stateReceipt is null || _paths is null)
                {
                    status = global::Molds.Platform.Windows.Gpu.NvidiaSmartPreparedMutationClaimStatus.WorkspaceUnavailable;
                    return false;
                }
                // The authority must be the same instance captured by Prepared, not an equal one.
                // Monitor.IsEntered checks that the calling thread itself holds
                // InspectorOperationSync.
                if (!object.ReferenceEquals(operationAuthority, _operationAuthority)
                    || !operationAuthority.IsBoundToGlobalOperationLease
                    || !global::System.Threading.Monitor.IsEntered(WindowsNvidiaProfileService.InspectorOperationSync))
                {
                    status = global::Molds.Platform.Windows.Gpu.NvidiaSmartPreparedMutationClaimStatus.StateAuthorityUnavailable;
                    return false;
                }
                // Acquired before any flag changes, so a failed acquire leaves the context
                // claimable for a later attempt.
                var activeUse = operationAuthority.TryAcquireActiveUse();
                if (activeUse is null)
                {
                    status = global::Molds.Platform.Windows.Gpu.NvidiaSmartPreparedMutationClaimStatus.StateAuthorityUnavailable;
                    return false;
                }
                // Both flags are set before the claim is built. The claim's constructor records
                // the current thread, which matches _ownerThreadId because of the check above.
                _mutationConsumed = true;
                _mutationInProgress = true;
                claim = new WindowsNvidiaProfileService.NvidiaSmartPreparedMutationClaim(
                    this,
                    activeUse,
                    _workspace,
                    _preparedNipPath,
                    _planAuthority,
                    _planReceipt,
                    _stateReceipt,
                    _paths,
                    _result);
                status = global::Molds.Platform.Windows.Gpu.NvidiaSmartPreparedMutationClaimStatus.Claimed;
                return true;
            }
        }

        /// <summary>
        /// Called from the claim's Dispose. It clears only the in-progress flag, which unblocks
        /// context Dispose, and leaves the context consumed. A second call throws because the flag
        /// is already false.
        /// </summary>
        public void EndMutation()
        {
            lock (_sync)
            {
                if (global::System.Environment.CurrentManagedThreadId != _ownerThreadId || !_mutationInProgress)
                {
                    throw new global::System.InvalidOperationException(
                        "The SMART prepared-context mutation claim is not active on its owning thread.");
                }
                _mutationInProgress = false;
            }
        }

        /// <summary>
        /// Allowed only while a claim is active on the owner thread. It pins the workspace, marks
        /// it for retention so Dispose skips removal, and moves the result to RecoveryRequired,
        /// passing true where Dispose's cleanup passes false.
        /// </summary>
        public void RetainWorkspaceForRecovery()
        {
            lock (_sync)
            {
                if (_disposed || global::System.Environment.CurrentManagedThreadId != _ownerThreadId
                    || !_mutationInProgress || _workspace is null)
                {
                    throw new global::System.InvalidOperationException(
                        "Only the active SMART mutation claim can retain its protected workspace.");
                }
                _workspace.RetainForUnverifiedProcessLifetime();
                _retainWorkspaceForRecovery = true;
                _result = _result.WithTerminalStatus(
                    global::Molds.Platform.Windows.Gpu.NvidiaSmartPreImportPreparationStatus.RecoveryRequired,
                    true,
                    "The protected SMART workspace is retained pending process-lifetime recovery.");
            }
        }

        /// <summary>
        /// The owner thread must dispose the claim first, because a live claim makes this throw.
        /// Repeat calls return early. Fields are cleared under the lock, but workspace removal runs
        /// outside it, and the lock is taken again only to record the outcome.
        /// </summary>
        public void Dispose()
        {
            WindowsNvidiaProfileService.NvidiaProfileTransactionWorkspace? workspace;
            bool retainForRecovery;
            lock (_sync)
            {
                if (global::System.Environment.CurrentManagedThreadId != _ownerThreadId)
                {
                    throw new global::System.InvalidOperationException(
                        "The SMART prepared context must be disposed by its owning thread.");
                }
                if (_mutationInProgress)
                {
                    throw new global::System.InvalidOperationException(
                        "The SMART prepared context cannot be disposed during its mutation claim.");
                }
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                workspace = _workspace;
                retainForRecovery = _retainWorkspaceForRecovery;
                _workspace = null;
                _preparedNipPath = null;
                _operationAuthority = null;
                _planAuthority = null;
                _planReceipt = null;
                _stateReceipt = null;
                _paths = null;
            }
            // A workspace retained for recovery stays on disk, and the result keeps its
            // RecoveryRequired status.
            if (workspace is not null && !retainForRecovery)
            {
                // Removal success decides the terminal status. False yields
                // CleanupFailedProtectedResidue instead of WorkspaceDisposed.
                var removed = workspace.TryDisposeAndVerifyRemoved();
                lock (_sync)
                {
                    _result = _result.WithTerminalStatus(
                        removed
                            ? global::Molds.Platform.Windows.Gpu.NvidiaSmartPreImportPreparationStatus.WorkspaceDisposed
                            : global::Molds.Platform.Windows.Gpu.NvidiaSmartPreImportPreparationStatus.CleanupFailedProtectedResidue,
                        false,
                        removed
                            ? "The private SMART pre-import workspace was disposed without changing durable Preparing evidence."
                            : "The private SMART pre-import workspace retained protected residue during disposal.");
                }
            }
        }
    }

    /// <summary>
    /// Exposes a fixed copy of the context's artifacts for the duration of one mutation and holds
    /// the active use until disposed.
    /// </summary>
    private sealed class NvidiaSmartPreparedMutationClaim : global::System.IDisposable
    {
        private readonly int _ownerThreadId;
        /// <summary>
        /// Nulled by Dispose. A null context means the claim has ended, and retention requests then
        /// throw.
        /// </summary>
        private WindowsNvidiaProfileService.NvidiaSmartPreparedTransactionContext? _context;
        private WindowsNvidiaProfileService.NvidiaSmartPreImportOperationAuthority.NvidiaSmartPreImportActiveUse? _activeUse;
        private readonly object _sync = new();

        /// <summary>
        /// Captures the constructing thread as owner. TryBeginMutation builds this only on the
        /// context's owner thread.
        /// </summary>
        public NvidiaSmartPreparedMutationClaim(
            WindowsNvidiaProfileService.NvidiaSmartPreparedTransactionContext context,
            WindowsNvidiaProfileService.NvidiaSmartPreImportOperationAuthority.NvidiaSmartPreImportActiveUse activeUse,
            WindowsNvidiaProfileService.NvidiaProfileTransactionWorkspace workspace,
            string preparedNipPath,
            WindowsNvidiaProfileService.NvidiaSmartPlanAuthority planAuthority,
            global::Molds.Platform.Windows.Gpu.NvidiaSmartTransactionNipPreparationResult planReceipt,
            WindowsNvidiaProfileService.NvidiaSmartCreationReceipt stateReceipt,
            WindowsNvidiaProfileService.NvidiaSmartStatePaths paths,
            global::Molds.Platform.Windows.Gpu.NvidiaSmartPreImportPreparationResult preparation)
        {
            _context = context;
            _activeUse = activeUse;
            _ownerThreadId = global::System.Environment.CurrentManagedThreadId;
            Workspace = workspace;
            PreparedNipPath = preparedNipPath;
            PlanAuthority = planAuthority;
            PlanReceipt = planReceipt;
            StateReceipt = stateReceipt;
            Paths = paths;
            Preparation = preparation;
        }

        public WindowsNvidiaProfileService.NvidiaProfileTransactionWorkspace Workspace { get; }
        public string PreparedNipPath { get; }
        public WindowsNvidiaProfileService.NvidiaSmartPlanAuthority PlanAuthority { get; }
        public global::Molds.Platform.Windows.Gpu.NvidiaSmartTransactionNipPreparationResult PlanReceipt { get; }
        public WindowsNvidiaProfileService.NvidiaSmartCreationReceipt StateReceipt { get; }
        public WindowsNvidiaProfileService.NvidiaSmartStatePaths Paths { get; }
        public global::Molds.Platform.Windows.Gpu.NvidiaSmartPreImportPreparationResult Preparation { get; }

        /// <summary>
        /// Delegates to the context, which rechecks the owner thread, the in-progress flag and the
        /// workspace.
        /// </summary>
        public void RetainWorkspaceForRecovery()
        {
            lock (_sync)
            {
                if (global::System.Environment.CurrentManagedThreadId != _ownerThreadId
                    || _context is not { } context)
                {
                    throw new global::System.InvalidOperationException(
                        "Only the active SMART mutation claim can retain its protected workspace.");
                }
                context.RetainWorkspaceForRecovery();
            }
        }

        /// <summary>
        /// Swaps the references out under the lock so a second call returns early. It then ends the
        /// mutation and, in the finally block, disposes the active use, so the use is released even
        /// if EndMutation throws.
        /// </summary>
        public void Dispose()
        {
            WindowsNvidiaProfileService.NvidiaSmartPreparedTransactionContext? context;
            WindowsNvidiaProfileService.NvidiaSmartPreImportOperationAuthority.NvidiaSmartPreImportActiveUse? activeUse;
            lock (_sync)
            {
                if (global::System.Environment.CurrentManagedThreadId != _ownerThreadId)
                {
                    throw new global::System.InvalidOperationException(
                        "The SMART mutation claim must be disposed by its owning thread.");
                }
                if (_context is null)
                {
                    return;
                }
                context = _context;
                activeUse = _activeUse;
                _context = null;
                _activeUse = null;
            }
            try
            {
                context.EndMutation();
            }
            finally
            {
                activeUse?.Dispose();
            }
        }
    }

    /// <summary>
    /// The message embeds the failpoint value's string form.
    /// </summary>
    private sealed class NvidiaSmartPreImportFailpointException : global::System.Exception
    {
        public NvidiaSmartPreImportFailpointException(global::Molds.Platform.Windows.Gpu.NvidiaSmartPreImportPreparationFailpoint failpoint)
            : base($"The SMART pre-import test failpoint {failpoint} was injected.")
        {
        }
    }
    /// <summary>
    /// Holds one setting's id with its value type and value, kept as strings.
    /// </summary>
    internal sealed record ProfileSettingSnapshot(uint SettingId, string ValueType, string Value);
    /// <summary>
    /// Settings are keyed by setting id, so each id appears at most once per export.
    /// </summary>
    private sealed record ProfileExportSnapshot(string Path, global::System.Collections.Generic.Dictionary<uint, global::Molds.Platform.Windows.Gpu.WindowsNvidiaProfileService.ProfileSettingSnapshot> Settings);
    /// <summary>
    /// Persisted transaction state. Required members must be set at construction. The desired,
    /// expected and applied hashes and the plan fingerprint may be null.
    /// </summary>
    internal sealed record ProfileStateDocument
    {
        public required int SchemaVersion { get; init; }
        public required string TransactionId { get; init; }
        public required string ProfileId { get; init; }
        public required string ProfileSha256 { get; init; }
        public required string OriginalProfileSha256 { get; init; }
        public string? DesiredProfileSha256 { get; init; }
        public string? ExpectedProfileSha256 { get; init; }
        public string? AppliedProfileSha256 { get; init; }
        public string? PlanFingerprint { get; init; }
        public required string InspectorVersion { get; init; }
        public required global::Molds.Core.Gpu.NvidiaProfileTransactionLifecycle Lifecycle { get; init; }
        public required global::System.DateTimeOffset CreatedUtc { get; init; }
        public required global::System.DateTimeOffset UpdatedUtc { get; init; }
    }
    /// <summary>
    /// Derives from InvalidOperationException, so handlers for that base type also catch it.
    /// </summary>
    private sealed class NvidiaProfilePreMutationMismatchException : global::System.InvalidOperationException
    {
        public NvidiaProfilePreMutationMismatchException(string message) : base(message)
        {
        }
    }
    private sealed partial class NvidiaProfileTransactionWorkspace : global::System.IDisposable, INvidiaProfileInspectorMutationLeaseRetention
    {
        /// <summary>
        /// Together with SmartPlanFileName, gives the plan location
        /// transactionRoot\plan\molds-smart-shared-base.nip.
        /// </summary>
        private const string SmartPlanRootName = "plan";
        private const string SmartPlanFileName = "molds-smart-shared-base.nip";
        private readonly object _lifecycleSync = new();
        /// <summary>
        /// Create-only receipt whose roots the constructor requires to match this workspace's
        /// paths.
        /// </summary>
        private readonly global::Molds.Platform.Windows.Gpu.WindowsNvidiaProfileService.NvidiaTransactionWorkspaceCreationReceipt _creationReceipt;
        private WindowsNvidiaProfileService.NvidiaSmartCleanupState _cleanupState;
        private WindowsNvidiaProfileService.NvidiaSmartCreatedArtifact? _verifiedExport;
        private WindowsNvidiaProfileService.NvidiaSmartCreatedArtifact? _verifiedPlan;
        private WindowsNvidiaProfileService.NvidiaSmartFileSystemIdentity? _verifiedPlanRootIdentity;
        /// <summary>
        /// Holds a prepared mutation execution retained by this workspace.
        /// </summary>
        private global::Molds.Platform.Windows.Gpu.NvidiaProfileInspectorPreparedMutationExecution? _retainedPreparedMutationAuthority;
        /// <summary>
        /// Becomes null when the workspace is torn down. GetExpectedSmartPlanPath then throws, and
        /// TryValidateRetainedSmartPlan returns false.
        /// </summary>
        private string? _transactionRoot;
        private bool _retainedForUnverifiedProcessLifetime;

        /// <summary>
        /// Every path is normalized with GetFullPath before comparison. The receipt roots must
        /// match case-insensitively, and the layout must nest one level at a time: transactions
        /// root, transaction root, workspace root, inspector file. For example, an inspector two
        /// folders below Root fails the IsDirectChild check.
        /// </summary>
        public NvidiaProfileTransactionWorkspace(string transactionRoot, string root, string inspectorPath, WindowsNvidiaProfileService.NvidiaTransactionWorkspaceCreationReceipt creationReceipt)
        {
            global::System.ArgumentNullException.ThrowIfNull(creationReceipt);
            _transactionRoot = global::System.IO.Path.GetFullPath(transactionRoot);
            Root = global::System.IO.Path.GetFullPath(root);
            InspectorPath = global::System.IO.Path.GetFullPath(inspectorPath);
            _creationReceipt = creationReceipt;
            if (!_creationReceipt.TransactionRoot.Equals(_transactionRoot, global::System.StringComparison.OrdinalIgnoreCase)
                || !_creationReceipt.WorkspaceRoot.Equals(Root, global::System.StringComparison.OrdinalIgnoreCase)
                || !WindowsNvidiaProfileService.IsDirectChild(_transactionRoot, _creationReceipt.TransactionsRoot)
                || !WindowsNvidiaProfileService.IsDirectChild(Root, _transactionRoot)
                || !WindowsNvidiaProfileService.IsDirectChild(InspectorPath, Root))
            {
                // Thrown before registration, so a mismatched workspace never enters the registry.
                throw new global::System.IO.InvalidDataException("The transaction workspace does not match its create-only receipt.");
            }
            // Registration is keyed by the normalized inspector path. TryAdd fails when another
            // live workspace already holds that path.
            lock (RegistrySync)
            {
                if (!Registry.TryAdd(InspectorPath, this))
                {
                    throw new global::System.InvalidOperationException("The transaction NPI runtime is already bound to a live workspace.");
                }
            }
        }

        public string Root { get; }
        public string InspectorPath { get; }

        /// <summary>
        /// Computes the plan path from the transaction root alone, without checking the file
        /// system.
        /// </summary>
        internal string GetExpectedSmartPlanPath()
        {
            lock (_lifecycleSync)
            {
                var transactionRoot = _transactionRoot
                    ?? throw new global::System.ObjectDisposedException(nameof(WindowsNvidiaProfileService.NvidiaProfileTransactionWorkspace));
                return global::System.IO.Path.Combine(transactionRoot, SmartPlanRootName, SmartPlanFileName);
            }
        }

        /// <summary>
        /// Returns false when the workspace is torn down, no verified plan is recorded, or the path
        /// is blank.
        /// </summary>
        internal bool TryValidateRetainedSmartPlan(string preparedNipPath)
        {
            lock (_lifecycleSync)
            {
                var transactionRoot = _transactionRoot;
                if (transactionRoot is null || _verifiedPlan is null || string.IsNullOrWhiteSpace(preparedNipPath))
                {
                    return false;
                }
                var expected = global::System.IO.Path.Combine(
                    transactionRoot,
                    SmartPlanRootName,
                    SmartPlanFileName);
                // The given path must normalize to the expected plan path. Two consecutive layout
                // checks must then each report that same path, so a layout change between the two
                // reads makes validation fail.
                return global::System.IO.Path.GetFullPath(preparedNipPath).Equals(global::System.IO.Path.GetFullPath(expected), global::System.StringComparison.OrdinalIgnoreCase)
                    && TryValidateExactLayout(transactionRoot, out _, out var observed)
                    && observed is not null
                    && observed.Equals(expected, global::System.StringComparison.OrdinalIgnoreCase)
                    && TryValidateExactLayout(transactionRoot, out _, out var lastObserved)
                    && lastObserved is not null
                    && lastObserved.Equals(expected, global::System.StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
