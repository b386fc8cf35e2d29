/*
 * Keeps an NVIDIA profile transaction workspace on disk and binds every file and directory in it
 * to captured receipts (full path, file identity and exact bytes), so that cleanup deletes only
 * what was recorded. A static registry maps inspector paths to live workspaces, and the static
 * entry points look a workspace up there and forward to instance methods that record or delete one
 * verified export. A per-workspace lifecycle lock guards the root, the plan and export receipts,
 * the cleanup state and the retention flag. TryValidateExactLayout is the shared gate: plan
 * preparation, export recording, export deletion and disposal all require the tree on disk to
 * match the receipts exactly. A workspace retained for the process lifetime is never removed by
 * Dispose.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    private sealed partial class NvidiaProfileTransactionWorkspace : IDisposable, INvidiaProfileInspectorMutationLeaseRetention
    {
        /// <summary>
        /// Static, so one lock serializes registry access across every workspace instance; it is
        /// taken separately from any workspace's lifecycle lock.
        /// </summary>
        private static readonly object RegistrySync = new();
        /// <summary>
        /// Keys compare case-insensitively, so inspector paths that differ only in letter case
        /// resolve to the same workspace entry.
        /// </summary>
        private static readonly Dictionary<string, NvidiaProfileTransactionWorkspace> Registry = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lets the preparer write the SMART plan into the transaction root, then captures receipts
        /// for the plan file and its directory and checks the whole layout with those receipts in
        /// place. Preparer failures are returned unchanged, while receipt or layout mismatches
        /// throw.
        /// </summary>
        internal NvidiaSmartTransactionNipPreparationResult PrepareSmartPlanArtifact(NvidiaProfilePlanResolution resolution)
        {
            lock (_lifecycleSync)
            {
                var transactionRoot = _transactionRoot;
                // A null root means an earlier disposal already removed the tree and cleared the
                // root.
                if (transactionRoot is null)
                {
                    return NvidiaSmartTransactionNipPreparationResult.Failure(
                        NvidiaSmartTransactionNipPreparationStatus.WorkspaceDisposed,
                        "The NVIDIA transaction workspace has already been disposed.");
                }

                // Only one plan may exist per workspace, because the layout validator allows at
                // most two entries in the transaction root (npi plus the plan directory).
                if (_verifiedPlan is not null)
                {
                    return NvidiaSmartTransactionNipPreparationResult.Failure(
                        NvidiaSmartTransactionNipPreparationStatus.UnexpectedPlanArtifact,
                        "The transaction workspace already owns a verified SMART plan receipt.");
                }

                // A failed preparation is returned before any receipt is captured, so
                // _verifiedPlan stays null.
                var preparation = NvidiaSmartProfileTransactionNipPreparer.PrepareForProduction(resolution, transactionRoot);
                if (!preparation.Succeeded)
                {
                    return preparation;
                }

                // Full paths are compared ignoring case; a prepared file anywhere other than
                // <root>\<SmartPlanRootName>\<SmartPlanFileName> throws instead of returning a
                // failure result.
                var expectedPlanPath = Path.Combine(transactionRoot, SmartPlanRootName, SmartPlanFileName);
                if (!string.Equals(
                    Path.GetFullPath(preparation.PreparedNipPath!),
                    Path.GetFullPath(expectedPlanPath),
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The SMART plan receipt escaped the owning transaction workspace.");
                }

                // The bytes and identity captured here become the expected content that later
                // layout validation and deletion compare against, so they must be taken before
                // validation runs.
                _verifiedPlan = CaptureExactProtectedArtifact(
                    expectedPlanPath,
                    Path.Combine(transactionRoot, SmartPlanRootName),
                    requireNonEmpty: true);
                _verifiedPlanRootIdentity = CaptureSmartPathIdentity(
                    Path.Combine(transactionRoot, SmartPlanRootName),
                    expectedDirectory: true,
                    expectedReparsePoint: false);
                // The captured plan must have the fixed length and the fixed SHA-256 digest, and
                // the layout must then validate with the plan receipt set. Validation now expects
                // two transaction-root entries instead of one.
                if (_verifiedPlan.ExpectedBytes.Length != SmartPlanNipByteLength ||
                    !Convert.ToHexString(SHA256.HashData(_verifiedPlan.ExpectedBytes)).Equals(
                        "C0D4BDA2B95793E4D2A06995FFCDE7EB137BA206E1CD49A3DF9EB303571A7CAD",
                        StringComparison.Ordinal) ||
                    !TryValidateExactLayout(transactionRoot, out var planLayoutNpiEntries, out var planLayoutPlanPath) ||
                    !TryValidateExactLayout(transactionRoot, out _, out _))
                {
                    // Both plan receipts are cleared before throwing, so the workspace never holds
                    // a half-bound plan receipt.
                    _verifiedPlan = null;
                    _verifiedPlanRootIdentity = null;
                    throw new CryptographicException(
                        "The SMART plan could not be bound to the exact transaction workspace receipt.");
                }

                return preparation;
            }
        }

        /// <summary>
        /// GetRegisteredWorkspace throws InvalidOperationException when no workspace is registered
        /// for the path, so these forwarders fail rather than act on nothing.
        /// </summary>
        internal static void RecordVerifiedExportForInspector(string inspectorPath, string exportedPath)
        {
            GetRegisteredWorkspace(inspectorPath).RecordVerifiedExport(exportedPath);
        }

        internal static void DeleteVerifiedExportForInspector(string inspectorPath, string exportedPath)
        {
            GetRegisteredWorkspace(inspectorPath).DeleteVerifiedExport(exportedPath);
        }

        /// <summary>
        /// The workspace itself is the retention owner, reached through its explicit interface
        /// implementation.
        /// </summary>
        internal static INvidiaProfileInspectorMutationLeaseRetention GetPreparedMutationRetentionOwnerForInspector(string inspectorPath)
        {
            return GetRegisteredWorkspace(inspectorPath);
        }

        /// <summary>
        /// Only a workspace whose root is still present and whose cleanup has not started may be
        /// retained. After that, Dispose returns without touching disk and
        /// TryDisposeAndVerifyRemoved returns false. Nothing in this code clears the flag again.
        /// </summary>
        internal void RetainForUnverifiedProcessLifetime()
        {
            lock (_lifecycleSync)
            {
                if (_transactionRoot is null || _cleanupState != NvidiaSmartCleanupState.NotStarted)
                {
                    throw new InvalidOperationException(
                        "The NVIDIA transaction workspace cannot enter retained recovery disposition.");
                }

                // UnregisterWorkspace owns the registry synchronization lock. Never nest that lock inside
                // the per-workspace lifecycle lock: doing so can invert the ordering used by final cleanup
                // and strand both recovery paths.
                _retainedForUnverifiedProcessLifetime = true;
            }
        }

        /// <summary>
        /// Storing the same authority instance again succeeds. A different instance, a disposed
        /// workspace or a started cleanup returns false without changing state. Success also sets
        /// the process-lifetime retention flag.
        /// </summary>
        bool INvidiaProfileInspectorMutationLeaseRetention.TryRetainUnverifiedMutationAuthority(
            NvidiaProfileInspectorPreparedMutationExecution authority)
        {
            ArgumentNullException.ThrowIfNull(authority);
            lock (_lifecycleSync)
            {
                // && binds tighter than ||, so the last two tests form one clause: an authority is
                // already held and it is not this one.
                if (_transactionRoot is null ||
                    _cleanupState != NvidiaSmartCleanupState.NotStarted ||
                    _retainedPreparedMutationAuthority is not null &&
                    !ReferenceEquals(_retainedPreparedMutationAuthority, authority))
                {
                    return false;
                }

                _retainedPreparedMutationAuthority = authority;
                _retainedForUnverifiedProcessLifetime = true;
                return true;
            }
        }

        internal bool IsRetainedForUnverifiedProcessLifetime
        {
            get
            {
                lock (_lifecycleSync)
                {
                    return _retainedForUnverifiedProcessLifetime;
                }
            }
        }

        /// <summary>
        /// A retained workspace is left on disk silently. Otherwise the cleanup outcome is cached,
        /// so a failed removal makes this and every later Dispose call throw.
        /// </summary>
        public void Dispose()
        {
            if (IsRetainedForUnverifiedProcessLifetime)
            {
                return;
            }

            if (!TryDisposeAndVerifyRemoved())
            {
                throw new NvidiaTransactionWorkspaceCleanupException(
                    "The NVIDIA transaction workspace retained unproven protected residue.",
                    new IOException("Exact receipt-bound workspace disposal did not complete."));
            }
        }

        /// <summary>
        /// Cleanup runs at most once: the state moves from NotStarted to Succeeded or Failed, and
        /// later calls return the cached result without retrying. For example, if a stray file in
        /// npi makes the first call fail, removing that file afterwards still leaves the call
        /// returning false.
        /// </summary>
        internal bool TryDisposeAndVerifyRemoved()
        {
            var removed = false;
            lock (_lifecycleSync)
            {
                if (_retainedForUnverifiedProcessLifetime)
                {
                    return false;
                }

                if (_cleanupState == NvidiaSmartCleanupState.Succeeded)
                {
                    return true;
                }

                if (_cleanupState == NvidiaSmartCleanupState.Failed)
                {
                    return false;
                }

                var transactionRoot = _transactionRoot;
                if (transactionRoot is null)
                {
                    _cleanupState = NvidiaSmartCleanupState.Failed;
                    return false;
                }

                // Removal is attempted only on a present, non-reparse directory; in any other case
                // removed stays false and the state becomes Failed.
                if (GetSmartPathPresence(transactionRoot) == SmartPathPresence.Present &&
                    IsNormalDirectory(transactionRoot))
                {
                    removed = DisposeTransactionRoot(transactionRoot);
                    if (removed)
                    {
                        _transactionRoot = null;
                    }
                }

                _cleanupState = removed
                    ? NvidiaSmartCleanupState.Succeeded
                    : NvidiaSmartCleanupState.Failed;
            }

            // Unregistration runs after the lifecycle lock is released. A failed removal keeps the
            // registry entry, so the static forwarders still reach this workspace.
            if (removed)
            {
                UnregisterWorkspace(InspectorPath, this);
            }

            return removed;
        }

        /// <summary>
        /// Deletes innermost first: the plan file, then the plan directory, each npi entry by its
        /// receipt, then the npi directory, then the transaction root, and finally confirms both
        /// roots are absent. The first failing step returns false and leaves the rest in place.
        /// </summary>
        private bool DisposeTransactionRoot(string transactionRoot)
        {
            try
            {
                // The npi entry list used for deletion is the snapshot taken by the validator, so
                // only entries that passed every check are deleted.
                if (!TryValidateExactLayout(transactionRoot, out var npiEntries, out var planPath) ||
                    !TryValidateExactLayout(transactionRoot, out _, out _))
                {
                    return false;
                }

                // Remove the innermost staged SMART branch first, then its verified parent.
                if (planPath is not null)
                {
                    var planRoot = Path.Combine(transactionRoot, SmartPlanRootName);
                    // A plan file that is present on disk without both plan receipts cannot be
                    // deleted by receipt, so disposal stops.
                    if (_verifiedPlan is null ||
                        _verifiedPlanRootIdentity is not { } planRootIdentity ||
                        !TryDeleteReceiptBoundFile(
                            planPath,
                            _verifiedPlan.Identity,
                            _verifiedPlan.ExpectedBytes,
                            allowExpectedPrefix: false) ||
                        !TryDeleteReceiptBoundDirectory(
                            planRoot,
                            planRootIdentity,
                            requireProtected: true))
                    {
                        return false;
                    }
                }

                foreach (var file in npiEntries)
                {
                    // SingleOrDefault throws InvalidOperationException when two receipts share a
                    // path ignoring case; the filter below turns that into false.
                    var createdArtifact = _creationReceipt.Artifacts.SingleOrDefault(
                        artifact => artifact.Path.Equals(file, StringComparison.OrdinalIgnoreCase));
                    if (createdArtifact is not null)
                    {
                        if (createdArtifact.Identity is not { } createdArtifactIdentity ||
                            !TryDeleteReceiptBoundFile(
                            createdArtifact.Path,
                            createdArtifactIdentity,
                            createdArtifact.ExpectedBytes,
                            allowExpectedPrefix: false))
                        {
                            return false;
                        }

                        continue;
                    }

                    // Any npi entry that is not a creation artifact must be the single verified
                    // export, deleted against its own receipt.
                    if (_verifiedExport is null ||
                        !_verifiedExport.Path.Equals(file, StringComparison.OrdinalIgnoreCase) ||
                        !TryDeleteReceiptBoundFile(
                            _verifiedExport.Path,
                            _verifiedExport.Identity,
                            _verifiedExport.ExpectedBytes,
                            allowExpectedPrefix: false))
                    {
                        return false;
                    }
                }

                // Root (the npi directory) sits inside the transaction root, so it must be deleted
                // first. The final presence checks prove both roots are gone instead of trusting
                // the delete calls.
                return
                    _creationReceipt.WorkspaceRootIdentity is { } workspaceIdentity &&
                    TryDeleteReceiptBoundDirectory(Root, workspaceIdentity, requireProtected: true) &&
                    _creationReceipt.TransactionRootIdentity is { } transactionIdentity &&
                    TryDeleteReceiptBoundDirectory(transactionRoot, transactionIdentity, requireProtected: true) &&
                    GetSmartPathPresence(transactionRoot) == SmartPathPresence.Absent &&
                    GetSmartPathPresence(Root) == SmartPathPresence.Absent;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or InvalidOperationException or
                CryptographicException or System.Security.SecurityException)
            {
                // Only the listed exception types become false; any other exception propagates to
                // the caller.
                return false;
            }
        }

        /// <summary>
        /// Checks, in order: the creation receipt's claims about both roots, the top-level entries
        /// of the transaction root, the creation artifacts against the required file list, every
        /// entry in npi, and the optional plan subtree. planPath is assigned only when every check
        /// passes.
        /// </summary>
        private bool TryValidateExactLayout(string transactionRoot, out string[] npiEntries, out string? planPath)
        {
            npiEntries = [];
            planPath = null;
            try
            {
                var transactionFullPath = Path.GetFullPath(transactionRoot);
                // The workspace root is required to be exactly <transactionRoot>\npi, both in the
                // receipt and in Root.
                var workspaceFullPath = Path.Combine(transactionFullPath, "npi");
                if (!_creationReceipt.TransactionRoot.Equals(transactionFullPath, StringComparison.OrdinalIgnoreCase) ||
                    !_creationReceipt.WorkspaceRoot.Equals(workspaceFullPath, StringComparison.OrdinalIgnoreCase) ||
                    !_creationReceipt.TransactionRootCreated ||
                    !_creationReceipt.TransactionRootProtected ||
                    !_creationReceipt.WorkspaceRootCreated ||
                    !_creationReceipt.WorkspaceRootProtected ||
                    _creationReceipt.TransactionRootIdentity is not { } transactionIdentity ||
                    _creationReceipt.WorkspaceRootIdentity is not { } rootIdentity ||
                    !Path.GetFullPath(Root).Equals(workspaceFullPath, StringComparison.OrdinalIgnoreCase) ||
                    !ReceiptBoundDirectoryMatches(transactionFullPath, transactionIdentity, requireProtected: true) ||
                    !ReceiptBoundDirectoryMatches(Root, rootIdentity, requireProtected: true))
                {
                    return false;
                }

                // Only the top level is listed; nested content is checked through the npi and plan
                // enumerations below.
                var transactionEntries = Directory.EnumerateFileSystemEntries(
                    transactionFullPath,
                    "*",
                    SearchOption.TopDirectoryOnly).ToArray();
                var planRoot = Path.Combine(transactionFullPath, SmartPlanRootName);
                // Without a plan receipt, exactly one entry (npi) is allowed; with one, exactly
                // two (npi and the plan root). Any file, reparse point or other directory fails
                // the check.
                var expectedTransactionEntryCount = _verifiedPlan is null ? 1 : 2;
                if (transactionEntries.Length != expectedTransactionEntryCount ||
                    !transactionEntries.Any(entry => entry.Equals(Root, StringComparison.OrdinalIgnoreCase)) ||
                    transactionEntries.Any(entry =>
                    {
                        var attributes = File.GetAttributes(entry);
                        return (attributes & FileAttributes.Directory) == 0 ||
                            (attributes & FileAttributes.ReparsePoint) != 0 ||
                            (!entry.Equals(Root, StringComparison.OrdinalIgnoreCase) &&
                            !entry.Equals(planRoot, StringComparison.OrdinalIgnoreCase));
                    }))
                {
                    return false;
                }

                // The required file list depends on the inspector's file name. Each required name
                // needs exactly one artifact with that file name whose captured bytes hash to the
                // required value, and the artifact count must equal the list length.
                var requiredFiles = GetTransactionWorkspaceRequiredFiles(
                    Path.GetFileName(InspectorPath)).ToArray();
                if (_creationReceipt.Artifacts.Count != requiredFiles.Length ||
                    _creationReceipt.Artifacts.Any(artifact =>
                        !artifact.WriteCompleted ||
                        !artifact.ProtectionCompleted ||
                        !ReceiptWorkspaceArtifactMatches(artifact, Root)) ||
                    requiredFiles.Any(required =>
                    {
                        // Duplicate artifacts with the same file name make SingleOrDefault throw,
                        // which the filter turns into false.
                        var artifact = _creationReceipt.Artifacts.SingleOrDefault(candidate =>
                            Path.GetFileName(candidate.Path).Equals(required.Name, StringComparison.OrdinalIgnoreCase));
                        return artifact is null ||
                            !Convert.ToHexString(SHA256.HashData(artifact.ExpectedBytes))
                                .Equals(required.Hash, StringComparison.OrdinalIgnoreCase);
                    }))
                {
                    return false;
                }

                npiEntries = Directory.EnumerateFileSystemEntries(
                    Root,
                    "*",
                    SearchOption.TopDirectoryOnly).ToArray();
                // For example, three required files plus a recorded export means exactly four
                // entries in npi.
                var expectedEntryCount = requiredFiles.Length + (_verifiedExport is null ? 0 : 1);
                if (npiEntries.Length != expectedEntryCount)
                {
                    return false;
                }

                foreach (var entry in npiEntries)
                {
                    // Every npi entry must be a plain, non-reparse file that also passes the
                    // protected machine file check.
                    if ((File.GetAttributes(entry) &
                            (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 ||
                        !WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(entry, out _))
                    {
                        return false;
                    }

                    // Creation artifacts were already matched against their receipts by
                    // ReceiptWorkspaceArtifactMatches above, so they need no further check here.
                    if (_creationReceipt.Artifacts.Any(artifact => artifact.Path.Equals(entry, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // Anything else must be the recorded export and must still match its identity
                    // and exact bytes.
                    if (_verifiedExport is null ||
                        !_verifiedExport.Path.Equals(entry, StringComparison.OrdinalIgnoreCase) ||
                        !ExactProtectedArtifactMatches(_verifiedExport, Root))
                    {
                        return false;
                    }
                }

                if (_verifiedPlan is null)
                {
                    return true;
                }

                // The SMART subtree is allowlisted only below the exact transaction workspace root.
                if (!IsNormalDirectory(planRoot) ||
                    PathIsReparsePoint(planRoot) ||
                    _verifiedPlanRootIdentity is not { } planRootIdentity ||
                    !ReceiptBoundDirectoryMatches(planRoot, planRootIdentity, requireProtected: true))
                {
                    return false;
                }

                // The plan directory must hold exactly one entry: the receipt-bound file with the
                // exact-case plan name, the fixed length, and the same digest computed from disk
                // now.
                var planEntries = Directory.EnumerateFileSystemEntries(
                    planRoot,
                    "*",
                    SearchOption.TopDirectoryOnly).ToArray();
                if (planEntries.Length != 1 ||
                    _verifiedPlan is null ||
                    !_verifiedPlan.Path.Equals(planEntries[0], StringComparison.OrdinalIgnoreCase) ||
                    !Path.GetFileName(planEntries[0]).Equals(SmartPlanFileName, StringComparison.Ordinal) ||
                    (File.GetAttributes(planEntries[0]) &
                        (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 ||
                    !WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(planEntries[0], out _) ||
                    !ExactProtectedArtifactMatches(_verifiedPlan, planRoot) ||
                    new FileInfo(planEntries[0]).Length != SmartPlanNipByteLength ||
                    !WindowsNvidiaProfileService.ComputeSha256(planEntries[0])
                        .Equals("C0D4BDA2B95793E4D2A06995FFCDE7EB137BA206E1CD49A3DF9EB303571A7CAD", StringComparison.Ordinal))
                {
                    return false;
                }

                // planPath is the only out value that marks a plan for DisposeTransactionRoot to
                // delete.
                planPath = planEntries[0];
                return true;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or InvalidOperationException or
                CryptographicException or System.Security.SecurityException)
            {
                // The out values are reset so that an exception midway leaves no partial list that
                // a caller could act on.
                npiEntries = [];
                planPath = null;
                return false;
            }
        }

        /// <summary>
        /// Only a name like CustomProfiles_1.nip (prefix and extension matched ignoring case) is
        /// accepted; profiles.nip throws. Only one export may be recorded at a time.
        /// </summary>
        private void RecordVerifiedExport(string exportedPath)
        {
            lock (_lifecycleSync)
            {
                var transactionRoot = _transactionRoot
                    ?? throw new ObjectDisposedException(nameof(NvidiaProfileTransactionWorkspace));
                if (_verifiedExport is not null)
                {
                    throw new InvalidOperationException(
                        "The transaction workspace already owns a verified NPI export receipt.");
                }

                var exportPath = Path.GetFullPath(exportedPath);
                var exportName = Path.GetFileName(exportPath);
                if (!exportName.StartsWith("CustomProfiles_", StringComparison.OrdinalIgnoreCase) ||
                    !exportName.EndsWith(".nip", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The NPI export name is outside the transaction allowlist.");
                }

                // The receipt is set before validation because the validator counts the export
                // among the expected npi entries. On failure it is cleared, and the file stays on
                // disk unrecorded.
                _verifiedExport = CaptureExactProtectedArtifact(exportPath, Root, requireNonEmpty: true);
                if (!TryValidateExactLayout(transactionRoot, out _, out _) ||
                    !TryValidateExactLayout(transactionRoot, out _, out _))
                {
                    _verifiedExport = null;
                    throw new InvalidDataException(
                        "The NPI export could not be bound to the exact transaction workspace receipt.");
                }
            }
        }

        /// <summary>
        /// The path must equal the recorded export, and the whole layout must validate before
        /// deletion. The receipt is cleared only after deletion succeeds, so the validator then
        /// expects one fewer npi entry; on any throw the receipt remains.
        /// </summary>
        private void DeleteVerifiedExport(string exportedPath)
        {
            lock (_lifecycleSync)
            {
                var transactionRoot = _transactionRoot
                    ?? throw new ObjectDisposedException(nameof(NvidiaProfileTransactionWorkspace));
                var exportPath = Path.GetFullPath(exportedPath);
                if (_verifiedExport is null ||
                    !_verifiedExport.Path.Equals(exportPath, StringComparison.OrdinalIgnoreCase) ||
                    !TryValidateExactLayout(transactionRoot, out _, out _) ||
                    !TryValidateExactLayout(transactionRoot, out _, out _) ||
                    !ExactProtectedArtifactMatches(_verifiedExport, Root))
                {
                    throw new InvalidDataException(
                        "The NPI export is not the exact receipt-owned transaction artifact.");
                }

                if (!TryDeleteReceiptBoundFile(
                    exportPath,
                    _verifiedExport.Identity,
                    _verifiedExport.ExpectedBytes,
                    allowExpectedPrefix: false))
                {
                    throw new IOException("The receipt-owned NPI export could not be proven absent after deletion.");
                }

                _verifiedExport = null;
            }
        }

        /// <summary>
        /// Requires an existing, non-reparse, protected file that is a direct child of parent, then
        /// reads its bytes (capped at SmartMaximumReceiptArtifactBytes) together with its identity.
        /// </summary>
        private static NvidiaSmartCreatedArtifact CaptureExactProtectedArtifact(
            string path,
            string parent,
            bool requireNonEmpty)
        {
            var fullPath = Path.GetFullPath(path);
            if (!WindowsNvidiaProfileService.IsDirectChild(fullPath, parent) ||
                !File.Exists(fullPath) ||
                Directory.Exists(fullPath) ||
                PathIsReparsePoint(fullPath) ||
                !WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(fullPath, out _))
            {
                throw new InvalidDataException("The transaction artifact is not an exact protected direct child.");
            }

            var bytes = WindowsNvidiaProfileService.CaptureExactProtectedFileBytesAndIdentity(
                fullPath,
                SmartMaximumReceiptArtifactBytes,
                out var identity);
            // When content is required, an empty read is treated as the file changing during
            // capture.
            if (requireNonEmpty && bytes.Length == 0)
            {
                throw new CryptographicException(
                    "The transaction artifact changed while its receipt was captured.");
            }

            return new NvidiaSmartCreatedArtifact(fullPath, bytes, identity);
        }

        /// <summary>
        /// Applies the same structural checks as capture but returns false instead of throwing,
        /// then compares the file against its identity and exact bytes with no prefix allowance.
        /// </summary>
        private static bool ExactProtectedArtifactMatches(NvidiaSmartCreatedArtifact artifact, string parent)
        {
            if (!WindowsNvidiaProfileService.IsDirectChild(artifact.Path, parent) ||
                !File.Exists(artifact.Path) ||
                Directory.Exists(artifact.Path) ||
                PathIsReparsePoint(artifact.Path) ||
                !WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(artifact.Path, out _))
            {
                return false;
            }

            return WindowsNvidiaProfileService.ReceiptBoundFileMatches(
                artifact.Path,
                artifact.Identity,
                artifact.ExpectedBytes,
                allowExpectedPrefix: false);
        }

        /// <summary>
        /// The path is normalized to a full path before lookup; the registry lock is held only for
        /// the lookup itself.
        /// </summary>
        private static NvidiaProfileTransactionWorkspace GetRegisteredWorkspace(string inspectorPath)
        {
            var fullPath = Path.GetFullPath(inspectorPath);
            lock (RegistrySync)
            {
                if (!Registry.TryGetValue(fullPath, out var workspace))
                {
                    throw new InvalidOperationException(
                        "The transaction NPI runtime has no live workspace receipt.");
                }

                return workspace;
            }
        }

        /// <summary>
        /// The entry is removed only when it is this exact instance, so a different workspace
        /// registered under the same key is left in place. The key is used as given, without
        /// normalization.
        /// </summary>
        private static void UnregisterWorkspace(string inspectorPath, NvidiaProfileTransactionWorkspace workspace)
        {
            lock (RegistrySync)
            {
                if (Registry.TryGetValue(inspectorPath, out var registered) &&
                    ReferenceEquals(registered, workspace))
                {
                    Registry.Remove(inspectorPath);
                }
            }
        }

        /// <summary>
        /// Presence is checked first so that File.GetAttributes is never called on a missing path.
        /// </summary>
        private static bool IsNormalDirectory(string path)
        {
            if (GetSmartPathPresence(path) != SmartPathPresence.Present)
            {
                return false;
            }

            var attributes = File.GetAttributes(path);
            return (attributes & FileAttributes.Directory) != 0 &&
                (attributes & FileAttributes.ReparsePoint) == 0;
        }

        /// <summary>
        /// File.GetAttributes throws on a missing path, so callers check presence or existence
        /// first, or rely on their IOException filter.
        /// </summary>
        private static bool PathIsReparsePoint(string path)
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
    }
}
