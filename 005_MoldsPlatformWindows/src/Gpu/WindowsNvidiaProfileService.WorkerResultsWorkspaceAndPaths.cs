/*
 * Stores and checks on-disk artifacts for GPU profile transactions. Worker results are written
 * once per request id into a protected machine folder. They are read back only after authority
 * verification and an exact id and operation match. Transaction workspaces are built create-only
 * from hash-pinned inspector files, and a receipt records each step so a failure can be cleaned
 * up. Inspector process lifetime failures are sorted into three recovery dispositions, and a
 * pre-resume failure is either reconciled or its state is saved as recovery-required. The path
 * helpers place shared state under common application data and diagnostics, exports and legacy
 * state under the per-user local folder.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Win32;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    private static readonly UTF8Encoding SmartStrictUtf8 = new(false, true);
    private static readonly TimeSpan ImportVerificationTimeout = TimeSpan.FromSeconds(30);
    private static readonly object InspectorOperationSync = new();
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, and WriteIndented
    /// makes the saved state human-readable.
    /// </summary>
    private static readonly JsonSerializerOptions StateJson =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// The result file is named after the request id, so a second write for the same id throws
    /// instead of overwriting the first result.
    /// </summary>
    internal void WriteWorkerResult(
        string requestId,
        string operation,
        NvidiaProfileOperationResult result)
    {
        // Both the authority storage and the results folder must be protected before anything is
        // enumerated or written there; if protection fails, the call aborts with the reported
        // reason.
        EnsureProfileAuthorityStorage();
        var resultsPath = Path.Combine(GetProfilesRoot(), "results");
        if (!WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedMachineDirectory(
                resultsPath,
                out var resultsReason))
        {
            throw new UnauthorizedAccessException(resultsReason);
        }

        // Files are ordered newest first by last write time and the first 31 are kept. With 40
        // json files, the 9 oldest become candidates. Pruning runs before the new file is written,
        // so up to 32 results can exist afterwards.
        foreach (var staleResult in Directory.EnumerateFiles(resultsPath, "*.json")
                     .OrderByDescending(static path => File.GetLastWriteTimeUtc(path))
                     .Skip(31))
        {
            // A candidate is deleted only if its name parses as a 32-hex-digit GUID (format N) and
            // it passes the protected-file check. Any other json file still counts toward the 31
            // kept but is never removed.
            if (Guid.TryParseExact(
                    Path.GetFileNameWithoutExtension(staleResult),
                    "N",
                    out _)
                && WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(
                    staleResult,
                    out _))
            {
                File.Delete(staleResult);
            }
        }

        var resultPath = GetWorkerResultPath(requestId);
        if (File.Exists(resultPath))
        {
            throw new IOException(
                "The NVIDIA worker result identity already exists.");
        }

        // Schema version 1 is written here because ReadWorkerResult accepts no other version.
        WindowsNvidiaProfileProtectedStorage.WriteDurableProtectedText(
            resultPath,
            new WindowsNvidiaProfileTransactionWorker.WorkerResultDocument(
                1,
                requestId,
                operation,
                result).Serialize());
    }

    /// <summary>
    /// Returns null instead of throwing in several cases: the file fails authority verification,
    /// deserialization yields null, the schema version differs, or the stored request id or
    /// operation differs. The ordinal comparisons treat a case difference as a mismatch.
    /// </summary>
    internal NvidiaProfileOperationResult? ReadWorkerResult(
        string requestId,
        string operation)
    {
        var resultPath = GetWorkerResultPath(requestId);
        if (!WindowsNvidiaProfileProtectedStorage.VerifyAuthoritativeFiles(
                GetProfilesRoot(),
                [resultPath],
                out _))
        {
            return null;
        }

        var result = WindowsNvidiaProfileTransactionWorker.WorkerResultDocument.Deserialize(
            File.ReadAllText(resultPath));
        return result?.SchemaVersion == 1
               && result.RequestId.Equals(requestId, StringComparison.Ordinal)
               && result.Operation.Equals(operation, StringComparison.Ordinal)
            ? result.Result
            : null;
    }

    /// <summary>
    /// Starts as "Unknown" and can only be set from inside this class.
    /// </summary>
    public string LastDetectionBackend { get; private set; } = "Unknown";

    /// <summary>
    /// Builds transactions/&lt;id&gt;/npi. Each level is created create-only, protected, and then
    /// re-checked against the identity bound at creation, so a directory replaced between creation
    /// and protection is rejected. On any exception, the receipt drives cleanup. If cleanup cannot
    /// be proven, the original exception is wrapped in a cleanup exception instead of being
    /// rethrown.
    /// </summary>
    private static NvidiaProfileTransactionWorkspace CreateTransactionWorkspace(
        string canonicalInspectorPath,
        string transactionId)
    {
        // Only letters, digits and hyphens pass, which keeps path separators and dots out of the
        // Path.Combine below.
        if (transactionId.Any(static character =>
                !char.IsLetterOrDigit(character) && character is not '-'))
        {
            throw new InvalidDataException(
                "The NVIDIA transaction workspace identity is invalid.");
        }

        var root = GetTransactionsRoot();
        // The transactions root itself must be protected and must not be a reparse point before
        // anything is created beneath it.
        if (!WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedMachineDirectory(root, out var reason)
            || IsReparsePoint(root))
        {
            throw new UnauthorizedAccessException(reason);
        }

        var transactionRoot = Path.Combine(root, transactionId);
        var workspaceRoot = Path.Combine(transactionRoot, "npi");
        // The receipt is created before the try so that the catch block can see how far creation
        // got.
        var receipt = new NvidiaTransactionWorkspaceCreationReceipt(
            root,
            transactionRoot,
            workspaceRoot);
        try
        {
            // The receipt's mark callback is passed into the create call so creation can be
            // recorded on the receipt. The returned identity is then bound to the receipt for the
            // later re-checks.
            var transactionRootIdentity = CreateDirectoryCreateOnly(
                transactionRoot,
                receipt.MarkTransactionRootCreated);
            receipt.BindTransactionRootIdentity(transactionRootIdentity);
            if (!WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedMachineDirectory(transactionRoot, out reason)
                || IsReparsePoint(transactionRoot))
            {
                throw new UnauthorizedAccessException(reason);
            }

            // The flag is set after protection succeeds and before the identity re-check, so a
            // failed re-check still leaves the receipt showing that protection was applied.
            receipt.TransactionRootProtected = true;
            if (!ReceiptBoundDirectoryMatches(
                    transactionRoot,
                    transactionRootIdentity,
                    requireProtected: true))
            {
                throw new UnauthorizedAccessException(
                    "The transaction root changed while its protected receipt was established.");
            }

            var workspaceRootIdentity = CreateDirectoryCreateOnly(
                workspaceRoot,
                receipt.MarkWorkspaceRootCreated);
            receipt.BindWorkspaceRootIdentity(workspaceRootIdentity);
            if (!WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedMachineDirectory(workspaceRoot, out reason)
                || IsReparsePoint(workspaceRoot))
            {
                throw new UnauthorizedAccessException(reason);
            }

            receipt.WorkspaceRootProtected = true;
            if (!ReceiptBoundDirectoryMatches(
                    workspaceRoot,
                    workspaceRootIdentity,
                    requireProtected: true))
            {
                throw new UnauthorizedAccessException(
                    "The NPI workspace root changed while its protected receipt was established.");
            }

            var canonicalRequiredFiles = GetInspectorRequiredFiles();
            // Each transaction gets a fresh executable name made of the prefix plus 32 hex digits.
            // ValidateTransactionWorkspaceExport later finds this name again by its MoldsNpiTxn_
            // prefix.
            var runtimeCompanionName = $"MoldsNpiTxn_{Guid.NewGuid():N}.exe";
            var requiredFiles = GetTransactionWorkspaceRequiredFiles(runtimeCompanionName);
            // The verified-launch handle for the canonical inspector is held for the whole copy
            // loop and disposed once every file has been copied.
            using (PrepareVerifiedInspectorLaunch(canonicalInspectorPath))
            {
                foreach (var file in requiredFiles)
                {
                    var destinationPath = Path.Combine(workspaceRoot, file.Name);
                    // Maps the randomized executable and its .config back to the canonical
                    // inspector names; every other file keeps its own name. For example,
                    // MoldsNpiTxn_<guid>.exe.config maps to nvidiaProfileInspector.exe.config.
                    var canonicalName = file.Name.Equals(
                        runtimeCompanionName,
                        StringComparison.OrdinalIgnoreCase)
                        ? "nvidiaProfileInspector.exe"
                        : file.Name.Equals(
                            runtimeCompanionName + ".config",
                            StringComparison.OrdinalIgnoreCase)
                            ? "nvidiaProfileInspector.exe.config"
                            : file.Name;
                    // Each workspace file must match a canonical manifest entry by both name and
                    // hash, compared case-insensitively. A single miss fails the whole build
                    // before that file is copied.
                    if (!canonicalRequiredFiles.Any(candidate =>
                            candidate.Name.Equals(canonicalName, StringComparison.OrdinalIgnoreCase)
                            && candidate.Hash.Equals(file.Hash, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new CryptographicException(
                            "The transaction NPI rename map does not match the pinned canonical manifest.");
                    }

                    // Copies from the inspector root under the canonical name into the workspace
                    // under the runtime name, checking against the pinned hash and recording the
                    // new file on the receipt.
                    CopyCanonicalFileCreateOnly(
                        Path.Combine(GetInspectorRoot(), canonicalName),
                        destinationPath,
                        file.Hash,
                        receipt);
                }
            }

            // After copying, the workspace must hold exactly the required file set, with mutable
            // paths protected, and every file must pass verification.
            if (!WindowsNvidiaProfileInspectorTrust.TryEnsureProtectedToolStore(
                    workspaceRoot,
                    requiredFiles,
                    out reason,
                    protectMutablePaths: true,
                    requireExactFileSet: true,
                    retainMutableStatePaths: false)
                || !RequiredInspectorFilesAreVerified(workspaceRoot, requiredFiles))
            {
                throw new CryptographicException(reason);
            }

            // The inspector path handed back is the randomized executable, not the canonical file
            // name.
            return new NvidiaProfileTransactionWorkspace(
                transactionRoot,
                workspaceRoot,
                Path.Combine(
                    workspaceRoot,
                    runtimeCompanionName),
                receipt);
        }
        catch (Exception exception)
        {
            if (!TryCleanupIncompleteTransactionWorkspace(receipt))
            {
                throw new NvidiaTransactionWorkspaceCleanupException(
                    "The incomplete NVIDIA transaction workspace could not be proven receipt-bound for cleanup.",
                    exception);
            }

            throw;
        }
    }

    /// <summary>
    /// Runs after an export. It first protects the exported file. The workspace must then hold
    /// exactly five entries and no subdirectories. Exactly one CustomProfiles_*.nip must exist, and
    /// it must be exportedPath. Nothing may exist outside the required names plus that export. A
    /// final check confirms that the protection on exportedPath held.
    /// </summary>
    private static void ValidateTransactionWorkspaceExport(
        string workspaceRoot,
        string exportedPath)
    {
        WindowsNvidiaProfileInspectorTrust.ProtectMachineFile(exportedPath);
        var entries = Directory.EnumerateFileSystemEntries(workspaceRoot, "*").ToArray();
        // SingleOrDefault throws InvalidOperationException when two images match. The null it
        // returns for zero matches becomes InvalidDataException.
        var runtimeImage = Directory.EnumerateFiles(
                workspaceRoot,
                "MoldsNpiTxn_*.exe")
            .SingleOrDefault()
            ?? throw new InvalidDataException(
                "The protected NPI transaction workspace has no unique runtime image.");
        var runtimeCompanionName = Path.GetFileName(runtimeImage);

        // The required name set is rebuilt from the image name found on disk, so it matches
        // whatever runtime name CreateTransactionWorkspace chose.
        var requiredNames = GetTransactionWorkspaceRequiredFiles(runtimeCompanionName)
            .Select(static file => file.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var exports = entries.Where(
                path => Path.GetFileName(path).StartsWith("CustomProfiles_", StringComparison.OrdinalIgnoreCase)
                    && path.EndsWith(".nip", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Paths are compared as full strings, ignoring case. exportedPath therefore has to be
        // spelled the way the enumeration under workspaceRoot spells it.
        if (entries.Length != 5
            || exports.Length != 1
            || !exports[0].Equals(exportedPath, StringComparison.OrdinalIgnoreCase)
            || entries.Any(path => Directory.Exists(path)
                || (!requiredNames.Contains(Path.GetFileName(path))
                    && !path.Equals(exportedPath, StringComparison.OrdinalIgnoreCase))))
        {
            throw new InvalidDataException(
                "The protected NPI transaction workspace contains an unexpected artifact.");
        }

        if (!WindowsNvidiaProfileInspectorTrust.IsProtectedMachineFile(exportedPath, out var plannedReason))
        {
            throw new UnauthorizedAccessException(plannedReason);
        }
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case. Uppercase output from ComputeSha256 passes,
    /// while an empty string or a value with a prefix fails.
    /// </summary>
    private static bool IsSha256(string value)
    {
        return value.Length == 64
               && value.All(static character =>
                   character is >= '0' and <= '9'
                       or >= 'a' and <= 'f'
                       or >= 'A' and <= 'F');
    }

    /// <summary>
    /// Moves the whole current state folder to a sibling named history-&lt;UTC time to the
    /// millisecond&gt;-&lt;reason&gt;, and does nothing when the folder is absent. The snapshot
    /// files under GetStateRoot move along with it.
    /// </summary>
    private static void ArchiveCurrentState(string reason)
    {
        var stateRoot = GetStateRoot();
        if (!Directory.Exists(stateRoot))
        {
            return;
        }

        var parent = Directory.GetParent(stateRoot)!.FullName;
        // Only letters, digits and hyphens are kept from the reason. For example, "smart apply/1"
        // becomes "smartapply1".
        var safeReason = new string(reason.Where(static character => char.IsLetterOrDigit(character) || character == '-').ToArray());
        var historyRoot = Path.Combine(
            parent,
            $"history-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmssfff}-{safeReason}");
        // Directory.Move throws if the target already exists, for example when two archives with
        // the same reason fall in the same millisecond.
        Directory.Move(stateRoot, historyRoot);
    }

    /// <summary>
    /// Best-effort copy of the top-level files in the Drs folder under common application data.
    /// Subfolders are not copied. If the source is missing, no destination folder is created.
    /// </summary>
    private static void CaptureDrsSafetyCopy(string destination)
    {
        var drsRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "NVIDIA Corporation",
            "Drs");
        if (!Directory.Exists(drsRoot))
        {
            return;
        }

        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(drsRoot, "*", SearchOption.TopDirectoryOnly))
        {
            try
            {
                // With overwrite disabled, a file already at the destination raises IOException.
                // That exception and access failures are caught, so such files are skipped and the
                // rest are still copied.
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: false);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        // Convert.ToHexString returns 64 uppercase hex characters for a SHA-256 digest, a form
        // IsSha256 accepts.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Writes a per-user log and returns its path. If an expected failure stops the write, it
    /// returns a placeholder naming the exception type instead; any other exception propagates to
    /// the caller.
    /// </summary>
    private static string WriteDiagnostic(
        string operation,
        string profileId,
        Exception exception,
        bool restored)
    {
        try
        {
            var diagnostics = Path.Combine(GetUserProfilesRoot(), "diagnostics");
            Directory.CreateDirectory(diagnostics);
            // The file name is a UTC timestamp to the millisecond followed by the operation name.
            var path = Path.Combine(
                diagnostics,
                $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmssfff}-{operation}.log");
            // The full exception text comes last, so the stack trace and inner exceptions follow
            // the summary lines.
            var lines = new[]
            {
                $"TimestampUtc: {DateTimeOffset.UtcNow:O}",
                "Operation: " + operation,
                "ProfileId: " + profileId,
                $"RunningElevated: {IsAdministrator()}",
                $"RollbackVerified: {restored}",
                "Exception: " + exception.GetType().FullName,
                "Message: " + exception.Message,
                exception.ToString()
            };
            // Written as UTF-8 without a byte order mark.
            File.WriteAllLines(path, lines, new UTF8Encoding(false));
            return path;
        }
        catch (Exception diagnosticException) when (IsExpectedFailure(diagnosticException))
        {
            return "unavailable (" + diagnosticException.GetType().Name + ")";
        }
    }

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Under UAC, an administrator's non-elevated token is not in the Administrators role, so
        // this reports whether the process is actually running elevated.
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Lists the exception types that the catch filters here treat as recoverable; any other type
    /// escapes. Derived types also match, so FileNotFoundException counts as an IOException.
    /// </summary>
    private static bool IsExpectedFailure(Exception exception)
    {
        return exception is IOException
            or UnauthorizedAccessException
            or InvalidOperationException
            or InvalidDataException
            or CryptographicException
            or Win32Exception
            or TimeoutException
            or System.Security.SecurityException
            or JsonException
            or XmlException;
    }

    /// <summary>
    /// True only for a lifetime exception whose result classifies as
    /// RecoveryRequiredWithoutFurtherNpi.
    /// </summary>
    private static bool IsUnverifiedProcessLifetime(Exception exception)
    {
        return exception is NvidiaProfileInspectorProcessLifetimeException lifetimeException
               && ClassifyLifetimeFailureRecoveryDisposition(lifetimeException.Result)
                   == NvidiaProfileLifetimeFailureRecoveryDisposition.RecoveryRequiredWithoutFurtherNpi;
    }

    /// <summary>
    /// Has three outcomes. Inconsistent flag states, and any state where rollback is permitted but
    /// unsafe, are caught first.
    /// </summary>
    internal static NvidiaProfileLifetimeFailureRecoveryDisposition
        ClassifyLifetimeFailureRecoveryDisposition(
            NvidiaProfileInspectorProcessLifetimeResult lifetime)
    {
        ArgumentNullException.ThrowIfNull(lifetime);
        // Recovery is required if resumed and may-have-executed disagree, or if rollback is
        // permitted while any of executed, resumed, tree quiescence or follow-up safety is false.
        // For example, ProcessResumed true with ProcessMayHaveExecuted false lands here.
        if (lifetime.ProcessResumed != lifetime.ProcessMayHaveExecuted
            || (lifetime.RollbackPermitted
                && (!lifetime.ProcessMayHaveExecuted
                    || !lifetime.ProcessResumed
                    || !lifetime.ProcessTreeQuiescenceVerified
                    || !lifetime.FollowUpNpiOperationSafe)))
        {
            return NvidiaProfileLifetimeFailureRecoveryDisposition
                .RecoveryRequiredWithoutFurtherNpi;
        }

        // Reconciling without rollback needs all five conditions: the process never executed, it
        // never resumed, pre-resume cleanup was verified, follow-up operations are safe, and
        // rollback is not permitted. Tree quiescence is not consulted for this case.
        if (!lifetime.ProcessMayHaveExecuted
            && !lifetime.ProcessResumed
            && lifetime.PreResumeCleanupVerified
            && lifetime.FollowUpNpiOperationSafe
            && !lifetime.RollbackPermitted)
        {
            return NvidiaProfileLifetimeFailureRecoveryDisposition
                .ReconcileWithoutRollback;
        }

        // Rollback is allowed only when all five flags are true. Any other combination, such as
        // executed and resumed but not quiescent with rollback not permitted, falls through to
        // recovery required.
        return lifetime.ProcessMayHaveExecuted
               && lifetime.ProcessResumed
               && lifetime.ProcessTreeQuiescenceVerified
               && lifetime.FollowUpNpiOperationSafe
               && lifetime.RollbackPermitted
            ? NvidiaProfileLifetimeFailureRecoveryDisposition.RollbackAllowed
            : NvidiaProfileLifetimeFailureRecoveryDisposition
                .RecoveryRequiredWithoutFurtherNpi;
    }

    /// <summary>
    /// Exports the live profiles using the workspace inspector and compares the base settings with
    /// the stored original snapshot. When they are equal, it reconciles the interrupted state on
    /// the no-execution path and returns true only if that reconciliation reports no failure. On
    /// every false path it tries to save the state as recovery-required, and it retains the
    /// workspace if that save fails.
    /// </summary>
    private static bool TryReconcilePreResumeFailureWithoutRollback(
        NvidiaProfileTransactionWorkspace workspace,
        ProfileStateDocument state)
    {
        try
        {
            var importedBase = ReadBaseProfileSettings(
                ExportCustomizedProfiles(workspace.InspectorPath),
                NvidiaNipProfileValidationMode.LiveExport);
            var stableBase = ReadBaseProfileSettings(
                GetOriginalProfilePath(),
                NvidiaNipProfileValidationMode.Snapshot);
            // When the settings differ, no reconciliation is attempted; the state is only marked
            // as recovery-required.
            if (!SettingsEqual(importedBase, stableBase))
            {
                if (!TryPersistHistoricalRecoveryRequired(state))
                {
                    workspace.RetainForUnverifiedProcessLifetime();
                }

                return false;
            }

            var recoveryFailure = ReconcileInterruptedState(
                workspace,
                importedBase,
                includeSmartPreparing: false,
                provenNoExecution: true);
            if (recoveryFailure is null)
            {
                return true;
            }

            // Here the failure document returned by reconciliation is persisted, not the state
            // that was passed in.
            if (!TryPersistHistoricalRecoveryRequired(recoveryFailure))
            {
                workspace.RetainForUnverifiedProcessLifetime();
            }

            return false;
        }
        catch (NvidiaProfileInspectorProcessLifetimeException lifetimeException)
        {
            // The workspace is retained before the save is attempted, so a failed save can request
            // retention a second time.
            if (IsUnverifiedProcessLifetime(lifetimeException))
            {
                workspace.RetainForUnverifiedProcessLifetime();
            }

            if (!TryPersistHistoricalRecoveryRequired(state))
            {
                workspace.RetainForUnverifiedProcessLifetime();
            }

            return false;
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            if (!TryPersistHistoricalRecoveryRequired(state))
            {
                workspace.RetainForUnverifiedProcessLifetime();
            }

            return false;
        }
    }

    /// <summary>
    /// Saves a copy of the state with lifecycle RecoveryRequired and a fresh timestamp; the with
    /// expression leaves the caller's record unchanged. Returns false only for expected failures.
    /// </summary>
    private static bool TryPersistHistoricalRecoveryRequired(
        ProfileStateDocument state)
    {
        try
        {
            SaveState(state with
            {
                Lifecycle = NvidiaProfileTransactionLifecycle.RecoveryRequired,
                UpdatedUtc = DateTimeOffset.UtcNow
            });
            return true;
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// The folder is named after InspectorVersion, so each inspector version has its own folder.
    /// </summary>
    private static string GetInspectorRoot()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MoldsTweaksSuite", "Gpu", "Tools", "NvidiaProfileInspector", InspectorVersion);
    }

    /// <summary>
    /// Machine-wide root under common application data; transactions, worker results and the
    /// current state all sit beneath it.
    /// </summary>
    private static string GetProfilesRoot()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "MoldsTweaksSuite", "Gpu", "NvidiaProfiles", "GlobalDrs");
    }

    /// <summary>
    /// Per-user root under local application data, used for diagnostics, exports and the legacy
    /// state location.
    /// </summary>
    private static string GetUserProfilesRoot()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MoldsTweaksSuite", "Gpu", "NvidiaProfiles");
    }

    private static string GetProfileExportRoot()
    {
        return Path.Combine(GetUserProfilesRoot(), "exports");
    }

    private static string GetTransactionsRoot()
    {
        return Path.Combine(GetProfilesRoot(), "transactions");
    }

    /// <summary>
    /// The request id is used as-is for the file name; pruning in WriteWorkerResult only ever
    /// deletes files whose names are GUIDs in N format.
    /// </summary>
    private static string GetWorkerResultPath(string requestId)
    {
        return Path.Combine(GetProfilesRoot(), "results", requestId + ".json");
    }

    /// <summary>
    /// ArchiveCurrentState moves this folder, so the state file and the four snapshot paths below
    /// all move with it.
    /// </summary>
    private static string GetStateRoot()
    {
        return Path.Combine(GetProfilesRoot(), "current");
    }

    private static string GetStatePath()
    {
        return Path.Combine(GetStateRoot(), "state.json");
    }

    /// <summary>
    /// The legacy state lived in the per-user folder, while the current state lives in the
    /// machine-wide folder.
    /// </summary>
    private static string GetLegacyStateRoot()
    {
        return Path.Combine(GetUserProfilesRoot(), "current");
    }

    private static string GetLegacyStatePath()
    {
        return Path.Combine(GetLegacyStateRoot(), "state.json");
    }

    private static string GetOriginalProfilePath()
    {
        return Path.Combine(GetStateRoot(), "previous-base-profile.nip");
    }

    private static string GetDesiredSnapshotPath()
    {
        return Path.Combine(GetStateRoot(), "desired-plan.nip");
    }

    private static string GetExpectedSnapshotPath()
    {
        return Path.Combine(GetStateRoot(), "expected-full-post-state.nip");
    }

    private static string GetAppliedSnapshotPath()
    {
        return Path.Combine(GetStateRoot(), "applied-base-profile.nip");
    }

    /// <summary>
    /// Pairs an activation result with an optional plan resolution; both factories leave Resolution
    /// null.
    /// </summary>
    private sealed record SmartProfileEvaluation(
        NvidiaSmartInternalActivationResult Result,
        NvidiaProfilePlanResolution? Resolution)
    {
        /// <summary>
        /// Produces a result that carries a status only, with false passed as the result's flag.
        /// </summary>
        internal static SmartProfileEvaluation WithoutEvidence(
            NvidiaSmartInternalActivationStatus status)
        {
            return new SmartProfileEvaluation(
                NvidiaSmartInternalActivationResult.WithoutEvidence(status, false),
                null);
        }

        /// <summary>
        /// Keeps the evidence but sets all four boolean flags of the result to false.
        /// </summary>
        internal static SmartProfileEvaluation Blocked(
            NvidiaSmartInternalActivationStatus status,
            NvidiaSmartInternalActivationEvidence evidence)
        {
            return new SmartProfileEvaluation(
                new NvidiaSmartInternalActivationResult(
                    status,
                    evidence,
                    false,
                    false,
                    false,
                    false),
                null);
        }
    }

    private sealed partial record NvidiaSmartMutationCanaryReceiptLoadResult(
        NvidiaSmartMutationCanaryReceiptLoadStatus Status,
        NvidiaSmartMutationCanaryRuntimeReceipt? Receipt);
}
