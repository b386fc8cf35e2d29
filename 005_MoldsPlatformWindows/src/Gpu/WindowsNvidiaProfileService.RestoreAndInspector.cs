/*
 * Restores the GPU driver's global base profile to the backup taken before the app changed it, and
 * provides the Inspector helpers that restore and other operations use. RestoreCore loads the
 * persisted transaction state, gets a hash-verified Inspector, runs it in a per-call workspace to
 * export the live profile, and reconciles any interrupted state. It imports the backup only when
 * the live profile still matches the snapshot recorded after the app's own apply. The lifecycle is
 * saved as Restoring before the import and archived only after a fresh export equals the backup,
 * so an interrupted run leaves state that the next run can reconcile. Exports run the Inspector
 * synchronously and poll for a fresh non-empty file, imports run through a prepared mutation that
 * holds a verified lease on the import file, and parsed profiles are compared as dictionaries
 * keyed by setting id.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

public sealed partial class WindowsNvidiaProfileService
{
    /// <summary>
    /// Every outcome matched by IsExpectedFailure becomes a result with a message instead of an
    /// exception. Other exceptions still propagate, and the finally block still disposes the
    /// workspace.
    /// </summary>
    private NvidiaProfileOperationResult RestoreCore()
    {
        // Both locals are declared outside the try so the catch can reconcile or mark the state,
        // and the finally can dispose the workspace, whichever step failed.
        NvidiaProfileTransactionWorkspace? workspace = null;
        ProfileStateDocument? state = null;

        try
        {
            EnsureProfileAuthorityStorage();
            // A null state means no restore point was ever recorded. The method returns before any
            // Inspector is acquired or run.
            state = LoadState();
            if (state is null)
            {
                return new NvidiaProfileOperationResult(
                    false,
                    true,
                    false,
                    "No MOLDS-owned NVIDIA profile restore point exists.");
            }

            // The stored artifacts are validated before any Inspector work starts, so bad
            // artifacts throw into the catch without touching the live profile.
            ValidateStateArtifacts(state);
            // Null means no verified copy is installed and none could be acquired. Acquisition is
            // attempted only when the current thread holds InspectorOperationSync.
            var inspectorPath = EnsureManagedInspector();
            if (inspectorPath is null)
            {
                return new NvidiaProfileOperationResult(
                    false,
                    false,
                    false,
                    "The official NVIDIA Profile Inspector is unavailable.");
            }

            // The "N" format gives 32 hex digits without hyphens, so each restore gets its own
            // workspace name.
            workspace = CreateTransactionWorkspace(inspectorPath, $"restore-{Guid.NewGuid():N}");
            // The live profile is read before reconciliation because ReconcileInterruptedState
            // decides the persisted state from what is actually installed now.
            var observedBeforeRestore = ReadBaseProfileSettings(
                ExportCustomizedProfiles(workspace.InspectorPath),
                NvidiaNipProfileValidationMode.LiveExport);
            state = ReconcileInterruptedState(
                workspace,
                observedBeforeRestore);
            // Only an Active state may continue. A null state or any other lifecycle returns a
            // failure without changing the live profile.
            if (state is null || state.Lifecycle != NvidiaProfileTransactionLifecycle.Active)
            {
                return new NvidiaProfileOperationResult(
                    false,
                    true,
                    false,
                    "NVIDIA profile ownership is not Active and exact; recovery adjudication is required.");
            }

            // The applied snapshot records the profile as the app left it. Without that file there
            // is nothing to prove the live profile is still the app's own, so restore is blocked.
            var appliedSnapshotPath = GetAppliedSnapshotPath();
            var observedBeforeMutation = File.Exists(appliedSnapshotPath)
                ? ReadBaseProfileSettings(appliedSnapshotPath, NvidiaNipProfileValidationMode.Snapshot)
                : null;
            if (!File.Exists(appliedSnapshotPath) || observedBeforeMutation is null
                || !NvidiaProfileOwnershipAdjudicator.CanRestore(
                    state.Lifecycle,
                    ToCoreSnapshot(observedBeforeRestore),
                    ToCoreSnapshot(observedBeforeMutation)))
            {
                // Marking the state RecoveryRequired makes later restores stop at the Active check above
                // until recovery adjudication runs, instead of asking the same question again each
                // time.
                state = state with
                {
                    Lifecycle = NvidiaProfileTransactionLifecycle.RecoveryRequired,
                    UpdatedUtc = DateTimeOffset.UtcNow
                };
                // The RecoveryRequired state is persisted before returning, so the blocked result
                // survives a restart.
                SaveState(state);
                return new NvidiaProfileOperationResult(
                    false,
                    true,
                    false,
                    "The NVIDIA global profile changed outside MOLDS. Restore is blocked to protect that newer state.");
            }

            // The using block disposes the prepared import lease and launch whether the import
            // succeeds or throws.
            using (var preparedOriginalRestore = PrepareOriginalProfileRestore(
                workspace.InspectorPath,
                state.OriginalProfileSha256))
            {
                // Restoring is saved before the import runs. If the process dies mid-import,
                // the next reconcile sees that a mutation may have happened rather than trusting
                // the old Active state.
                state = state with
                {
                    Lifecycle = NvidiaProfileTransactionLifecycle.Restoring,
                    UpdatedUtc = DateTimeOffset.UtcNow
                };
                SaveState(state);
                // This re-exports the live profile right before the import and throws if the
                // adjudicator blocks. At that point the saved state is already Restoring.
                RequireFreshPreMutationState(
                    workspace.InspectorPath,
                    observedBeforeMutation,
                    "Restore import");
                // A failed or unproven Inspector run throws
                // NvidiaProfileInspectorProcessLifetimeException, so the verification below runs
                // only after a successful import.
                ExecutePreparedOriginalProfileRestore(preparedOriginalRestore);
            }

            // The backup file is parsed in Snapshot mode to give the exact target the live export
            // must reach.
            var restored = ReadBaseProfileSettings(
                GetOriginalProfilePath(),
                NvidiaNipProfileValidationMode.Snapshot);
            // This polls exports until SettingsEqual holds. For example, a backup of 30 settings
            // against a live export of 31 fails on count alone, so polling continues until the
            // timeout throws.
            WaitForProfile(
                workspace.InspectorPath,
                current => SettingsEqual(current, restored),
                "the exact pre-MOLDS NVIDIA profile");

            // The state is archived only after the live export equals the backup exactly,
            // including setting count. A partial import leaves the state in Restoring for
            // the catch path.
            ArchiveCurrentState("restored");
            return new NvidiaProfileOperationResult(
                true,
                true,
                false,
                "The exact pre-MOLDS NVIDIA global profile was restored and verified.");
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            // When the Inspector's exit could not be proven, its workspace is kept instead of
            // deleted and the state becomes RecoveryRequired. No later run may treat the profile as
            // known.
            if (IsUnverifiedProcessLifetime(exception))
            {
                // The Inspector may still be handling the MOLDS workspace.
                workspace?.RetainForUnverifiedProcessLifetime();
                // A state exists only if loading succeeded. Without one there is nothing to mark,
                // and only the workspace is retained.
                if (state is not null)
                {
                    try
                    {
                        SaveState(state with
                        {
                            Lifecycle = NvidiaProfileTransactionLifecycle.RecoveryRequired,
                            UpdatedUtc = DateTimeOffset.UtcNow
                        });
                    }
                    catch (Exception saveException) when (IsExpectedFailure(saveException))
                    {
                        // The retained workspace still fails closed while the
                        // Inspector may execute after the app exits.
                    }
                }
            }
            else if (workspace is not null && state is not null)
            {
                // The live profile is exported again so reconciliation can decide the persisted
                // state from whatever the failed step actually left installed.
                try
                {
                    var repaired = ReadBaseProfileSettings(
                        ExportCustomizedProfiles(workspace.InspectorPath),
                        NvidiaNipProfileValidationMode.LiveExport);
                    ReconcileInterruptedState(workspace, repaired);
                }
                catch (Exception reconciliationException)
                    when (IsExpectedFailure(reconciliationException))
                {
                    // If the reconciliation export itself could not prove the Inspector exited,
                    // the workspace is kept as well.
                    if (IsUnverifiedProcessLifetime(reconciliationException))
                    {
                        workspace.RetainForUnverifiedProcessLifetime();
                    }

                    // When reconciliation fails, the state falls back to RecoveryRequired so no
                    // later restore proceeds from Active.
                    try
                    {
                        SaveState(state with
                        {
                            Lifecycle = NvidiaProfileTransactionLifecycle.RecoveryRequired,
                            UpdatedUtc = DateTimeOffset.UtcNow
                        });
                    }
                    catch (Exception saveException) when (IsExpectedFailure(saveException))
                    {
                        // The original restore failure remains the actionable
                        // user result.
                    }
                }
            }

            // A diagnostic is written for every expected failure, and its reference is included in
            // the returned message.
            var diagnostic = WriteDiagnostic(
                "restore",
                "owned-profile",
                exception,
                false);
            return new NvidiaProfileOperationResult(
                false,
                true,
                false,
                $"Restore failed: {exception.Message} Diagnostic: {diagnostic}");
        }
        finally
        {
            // This runs on every exit path, including early returns and success.
            workspace?.Dispose();
        }
    }

    /// <summary>
    /// The packaged profile's path is hash-checked first. Then its parsed setting count must equal
    /// the fixed count for that id, and any other count throws InvalidDataException.
    /// </summary>
    private static IReadOnlyDictionary<uint, ProfileSettingSnapshot> ReadVerifiedExpectedProfile(string profileId)
    {
        var snapshot = ReadBaseProfileSettings(
            GetVerifiedProfilePath(profileId),
            NvidiaNipProfileValidationMode.PackagedProfile);
        // An unknown id has already thrown in GetVerifiedProfilePath, so this default arm is
        // reached only if the two switches stop matching.
        var expectedCount = profileId switch
        {
            "laptop" => 30,
            "desktop" => 28,
            "molds" => 33,
            _ => throw new ArgumentOutOfRangeException(nameof(profileId))
        };
        if (snapshot.Count != expectedCount)
        {
            throw new InvalidDataException(
                $"The packaged {profileId} NVIDIA Base Profile contains {snapshot.Count} settings; expected {expectedCount}.");
        }

        return snapshot;
    }

    /// <summary>
    /// Maps the id to a file under Assets/GpuProfiles beside the app. A missing file throws
    /// FileNotFoundException, and a hash mismatch throws CryptographicException. The hash
    /// comparison ignores case, so the hex casing does not matter.
    /// </summary>
    private static string GetVerifiedProfilePath(string profileId)
    {
        var (fileName, expectedHash) = profileId switch
        {
            "laptop" => ("Molds-Laptop.nip", LaptopProfileHash),
            "desktop" => ("Molds-Desktop.nip", DesktopProfileHash),
            "molds" => ("MOLDS-Verified-Profile.nip", MoldsProfileHash),
            _ => throw new ArgumentOutOfRangeException(nameof(profileId))
        };
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "GpuProfiles", fileName);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The packaged MOLDS NVIDIA profile is missing.", path);
        }

        var actualHash = ComputeSha256(path);
        if (!actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("The packaged MOLDS NVIDIA profile failed SHA-256 verification.");
        }

        return path;
    }

    /// <summary>
    /// The three checks short-circuit in order: store provenance, protected-store rules, then
    /// per-file hashes. If any one fails, the method returns null.
    /// </summary>
    private static string? TryGetVerifiedManagedInspector()
    {
        var requiredFiles = GetInspectorRequiredFiles();
        var root = GetInspectorRoot();
        if (!WindowsNvidiaProfileProtectedStorage.IsCanonicalToolStoreProvenanceTrusted(root)
            || !WindowsNvidiaProfileInspectorTrust.IsProtectedToolStore(
                root,
                requiredFiles,
                out _,
                true,
                true)
            || !RequiredInspectorFilesAreVerified(root, requiredFiles))
        {
            return null;
        }

        // This is the canonical store copy. Transactions later run a workspace copy whose file
        // name may differ.
        return Path.Combine(root, "nvidiaProfileInspector.exe");
    }

    /// <summary>
    /// An installed copy that passes verification is returned at once. Otherwise acquisition runs
    /// through prepare, download, distribution validation, staging materialization and promotion,
    /// followed by a final re-verification, and any failed step returns null.
    /// </summary>
    private static string? EnsureManagedInspector()
    {
        var verifiedInspector = TryGetVerifiedManagedInspector();
        if (verifiedInspector is not null)
        {
            return verifiedInspector;
        }

        // The official Inspector is a customer-facing runtime dependency, not a
        // MOLDS-owned test artifact. Production callers acquire it under an ACL-
        // protected Windows tool store.
        if (!Monitor.IsEntered(InspectorOperationSync))
        {
            return null;
        }

        var root = GetInspectorRoot();
        var preparedDestination = NvidiaProfileInspectorRuntimeAcquisition
            .TryPrepareProductionCanonicalDestination(root, out var preparationFailure);
        if (!preparedDestination)
        {
            return null;
        }

        var download = NvidiaProfileInspectorRuntimeAcquisition.DownloadPinnedPayloads();
        if (!download.Succeeded)
        {
            return null;
        }

        var distribution = NvidiaProfileInspectorDistributionTrust.Validate(
            download.ArchiveBytes,
            download.LicenseBytes);
        // The bundle must be verified and complete with exactly 4 runtime files, the same count
        // GetInspectorRequiredFiles lists. It must also have no debug symbols and every authority
        // flag set to false.
        if (distribution.Status != NvidiaProfileInspectorDistributionStatus.Verified
            || !distribution.Succeeded
            || distribution.Bundle is not
            {
                IsComplete: true,
                RuntimeFileCount: 4,
                DebugSymbolsIncluded: false,
                HasExecutionAuthority: false,
                HasMutationAuthority: false,
                ProductionReady: false,
                CustomerApplyAuthorized: false
            })
        {
            return null;
        }

        var stagingRoot = NvidiaProfileInspectorRuntimeAcquisition.CreateProductionStagingRoot();
        var materialization = NvidiaProfileInspectorProtectedBundleMaterializer
            .MaterializePinnedBundle(distribution, stagingRoot);
        if (!materialization.Succeeded)
        {
            return NvidiaProfileInspectorRuntimeAcquisition
                .FromProtectedMaterializationFailure(materialization)
                .InspectorPath;
        }

        var promotion = NvidiaProfileInspectorRuntimeAcquisition
            .PromotePinnedMaterialization(materialization, stagingRoot, root);
        if (!promotion.Succeeded)
        {
            return null;
        }

        // The promoted tree must pass the same check as an already-installed copy, and that check
        // must resolve to the path the promotion reported, compared ignoring case.
        var promotedInspector = TryGetVerifiedManagedInspector();
        if (promotedInspector is null
            || !promotedInspector.Equals(promotion.InspectorPath, StringComparison.OrdinalIgnoreCase))
        {
            // Publication completed but its exact tree could not be recognized
            // as such. Fail closed.
            NvidiaProfileInspectorRuntimeAcquisition.FailFinalProductionVerification(promotion, root);
            return null;
        }

        return promotedInspector;
    }

    /// <summary>
    /// The names of the canonical store and the hashes each file must match.
    /// </summary>
    private static NvidiaProfileInspectorRequiredFile[] GetInspectorRequiredFiles() =>
    [
        new("nvidiaProfileInspector.exe", InspectorExeHash),
        new("nvidiaProfileInspector.exe.config", InspectorConfigHash),
        new("Reference.xml", InspectorReferenceHash),
        new("LICENSE.txt", InspectorLicenseHash)
    ];

    /// <summary>
    /// A workspace copy may carry a different executable name. The config name follows it, so
    /// "x.exe" requires "x.exe.config", while Reference.xml and LICENSE.txt keep fixed names.
    /// </summary>
    private static NvidiaProfileInspectorRequiredFile[] GetTransactionWorkspaceRequiredFiles(
        string executableFileName) =>
    [
        new(executableFileName, InspectorExeHash),
        new(executableFileName + ".config", InspectorConfigHash),
        new("Reference.xml", InspectorReferenceHash),
        new("LICENSE.txt", InspectorLicenseHash)
    ];

    /// <summary>
    /// Each file must exist and match its hash ignoring case. The first failure returns false, and
    /// an empty list returns true.
    /// </summary>
    private static bool RequiredInspectorFilesAreVerified(
        string root,
        IReadOnlyList<NvidiaProfileInspectorRequiredFile> requiredFiles)
    {
        foreach (var requiredFile in requiredFiles)
        {
            var path = Path.Combine(root, requiredFile.Name);
            if (!File.Exists(path)
                || !ComputeSha256(path).Equals(requiredFile.Hash, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the path of a fresh, non-empty export from the Inspector's own directory. Exports
    /// already present are deleted first so an old file cannot be mistaken for the new one.
    /// </summary>
    private static string ExportCustomizedProfiles(string inspectorPath)
    {
        var directory = Path.GetDirectoryName(inspectorPath)
            ?? throw new InvalidOperationException("The transaction Inspector path has no parent.");
        foreach (var staleExport in Directory.EnumerateFiles(
                     directory,
                     "CustomProfiles_*.nip",
                     SearchOption.TopDirectoryOnly))
        {
            NvidiaProfileTransactionWorkspace.DeleteVerifiedExportForInspector(
                inspectorPath,
                staleExport);
        }

        // The cutoff is set one second early so a file stamped within that second before the
        // request still counts as fresh.
        var requestedUtc = DateTime.UtcNow.AddSeconds(-1);
        // A failed or unproven run throws here, so polling only follows a completed process.
        RunInspector(inspectorPath, waitForExit: true, "-exportCustomized");

        var stopwatch = Stopwatch.StartNew();
        // The loop polls every 250 ms for up to 15 seconds, about 60 attempts, and picks the
        // newest file written at or after the cutoff.
        while (stopwatch.Elapsed < TimeSpan.FromSeconds(15))
        {
            var export = Directory.EnumerateFiles(directory, "CustomProfiles_*.nip", SearchOption.TopDirectoryOnly)
                .Where(path => File.GetLastWriteTimeUtc(path) >= requestedUtc)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (export is not null)
            {
                try
                {
                    using var stream = new FileStream(
                        export,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read);
                    // A zero-length file is treated as not yet written, and the loop keeps
                    // polling.
                    if (stream.Length > 0)
                    {
                        // Validation failures are not IOException, so they propagate instead of
                        // being retried.
                        ValidateTransactionWorkspaceExport(directory, export);
                        NvidiaProfileTransactionWorkspace.RecordVerifiedExportForInspector(
                            inspectorPath,
                            export);
                        return export;
                    }
                }
                catch (IOException)
                {
                    // Inspector can briefly keep its output file open
                    // after a short-lived process exits.
                }
            }

            Thread.Sleep(250);
        }

        throw new InvalidDataException(
            "NVIDIA Profile Inspector returned, but its customized-profile export did not become readable within 15 seconds. Close any existing Inspector window and retry.");
    }

    /// <summary>
    /// Only synchronous export commands are allowed here. Any other command, or waitForExit set to
    /// false, throws before anything is launched.
    /// </summary>
    private static NvidiaProfileInspectorProcessLifetimeResult RunInspector(
        string inspectorPath,
        bool waitForExit,
        params string[] arguments)
    {
        if (!waitForExit)
        {
            throw new InvalidOperationException(
                "Automated NVIDIA Profile Inspector commands require synchronous lifetime proof.");
        }

        var command = NvidiaProfileInspectorAutomatedCommand.FromLegacyArguments(arguments);
        if (command.Kind != NvidiaProfileInspectorAutomatedCommandKind.ExportCustomizedProfiles)
        {
            throw new InvalidOperationException(
                "RunInspector is restricted to read-only customized-profile export.");
        }

        // A run that does not complete successfully within 120 seconds throws
        // NvidiaProfileInspectorProcessLifetimeException.
        const int timeoutMilliseconds = 120_000;
        using var verifiedLaunch = PrepareVerifiedInspectorLaunch(inspectorPath);
        var lifetimeResult = NvidiaProfileInspectorAutomatedProcessLifetime.Execute(
            verifiedLaunch,
            command,
            TimeSpan.FromMilliseconds(timeoutMilliseconds));
        if (!lifetimeResult.Succeeded)
        {
            throw new NvidiaProfileInspectorProcessLifetimeException(lifetimeResult);
        }

        return lifetimeResult;
    }

    /// <summary>
    /// Builds, without running it, a mutation that imports a file whose hash, and optionally
    /// length, must match. Existing exports are deleted first, and the import lease is opened
    /// before the launch is prepared.
    /// </summary>
    private static NvidiaProfileInspectorPreparedMutationExecution PrepareInspectorMutation(
        string inspectorPath,
        NvidiaProfileInspectorAutomatedCommandKind commandKind,
        string importPath,
        string expectedImportSha256,
        long? expectedImportLength)
    {
        var command = NvidiaProfileInspectorAutomatedCommand.CreatePreparedMutation(
            commandKind,
            importPath);

        foreach (var privateExport in Directory.EnumerateFiles(
                     Path.GetDirectoryName(inspectorPath)
                     ?? throw new InvalidOperationException(
                         "The transaction Inspector path has no parent."),
                     "CustomProfiles_*.nip",
                     SearchOption.TopDirectoryOnly))
        {
            NvidiaProfileTransactionWorkspace.DeleteVerifiedExportForInspector(
                inspectorPath,
                privateExport);
        }

        // Open the import snapshot before starting the Inspector. The lease
        // object is moved into the Inspector wrapper immediately after
        // construction succeeds; a failure disposes either owner exactly once.
        VerifiedNvidiaProfileInspectorImportLease? verifiedImport = null;
        VerifiedNvidiaProfileInspectorLaunch? verifiedLaunch = null;
        try
        {
            verifiedImport = WindowsNvidiaProfileInspectorTrust.PrepareVerifiedImportLease(
                importPath,
                expectedImportSha256,
                expectedImportLength);
            verifiedLaunch = PrepareVerifiedInspectorLaunch(inspectorPath);
            var retentionOwner = NvidiaProfileTransactionWorkspace
                .GetPreparedMutationRetentionOwnerForInspector(inspectorPath);
            var prepared = NvidiaProfileInspectorPreparedMutationExecution.Create(
                command,
                expectedImportSha256,
                expectedImportLength,
                verifiedLaunch,
                verifiedImport,
                retentionOwner,
                TimeSpan.FromMilliseconds(120_000));
            // Ownership has passed to the prepared execution, so the locals are cleared and the
            // finally disposes nothing. If Create or an earlier step throws, whichever of the two
            // exists is disposed once.
            verifiedImport = null;
            verifiedLaunch = null;
            return prepared;
        }
        finally
        {
            verifiedLaunch?.Dispose();
            verifiedImport?.Dispose();
        }
    }

    /// <summary>
    /// The backup must exist, and it is bound to the SHA-256 recorded in the state. No length
    /// expectation is supplied.
    /// </summary>
    private static NvidiaProfileInspectorPreparedMutationExecution
        PrepareOriginalProfileRestore(string inspectorPath, string expectedOriginalSha256)
    {
        var originalPath = GetOriginalProfilePath();
        if (!File.Exists(originalPath))
        {
            throw new FileNotFoundException(
                "The exact pre-MOLDS NVIDIA profile backup is missing.",
                originalPath);
        }

        return PrepareInspectorMutation(
            inspectorPath,
            NvidiaProfileInspectorAutomatedCommandKind.ReplaceImportSilent,
            originalPath,
            expectedOriginalSha256,
            expectedImportLength: null);
    }

    /// <summary>
    /// A failed result throws instead of returning, so callers only continue after a successful
    /// import.
    /// </summary>
    private static NvidiaProfileInspectorProcessLifetimeResult ExecutePreparedInspectorMutation(
        NvidiaProfileInspectorPreparedMutationExecution prepared)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        var result = prepared.ExecutePrepared();
        if (!result.Succeeded)
        {
            throw new NvidiaProfileInspectorProcessLifetimeException(result);
        }

        return result;
    }

    private static NvidiaProfileInspectorProcessLifetimeResult ExecutePreparedOriginalProfileRestore(
        NvidiaProfileInspectorPreparedMutationExecution prepared)
    {
        return ExecutePreparedInspectorMutation(prepared);
    }

    /// <summary>
    /// The executable and working directory come from the verified launch. UseShellExecute false
    /// starts the executable directly, and a null process throws.
    /// </summary>
    private static Process StartInteractiveInspector(string inspectorPath)
    {
        using var verifiedLaunch = PrepareVerifiedInspectorLaunch(inspectorPath);
        var startInfo = new ProcessStartInfo
        {
            FileName = verifiedLaunch.ExecutablePath,
            UseShellExecute = false,
            CreateNoWindow = false,
            WorkingDirectory = verifiedLaunch.WorkingDirectory
        };

        return Process.Start(startInfo)
            ?? throw new InvalidOperationException(
                "Windows did not start the interactive NVIDIA Profile Inspector.");
    }

    /// <summary>
    /// Polls every 100 ms for up to 20 seconds. An exited process returns false, and the first time
    /// a main window appears the decision passes to the worker's handshake check using the loaded
    /// module path. A timeout returns false.
    /// </summary>
    private static bool WaitForInteractiveInspectorHandshake(
        Process process,
        string expectedExecutablePath)
    {
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < TimeSpan.FromSeconds(20))
        {
            if (process.HasExited)
            {
                return false;
            }

            // Process caches MainWindowHandle, so Refresh is needed to see a window that opened
            // after the last check.
            process.Refresh();
            if (process.MainWindowHandle != IntPtr.Zero)
            {
                var actualExecutablePath = process.MainModule?.FileName;
                return WindowsNvidiaProfileTransactionWorker.IsVerifiedInteractiveLaunchHandshake(
                    processExited: process.HasExited,
                    mainWindowHandle: process.MainWindowHandle,
                    actualExecutablePath: actualExecutablePath,
                    expectedExecutablePath: expectedExecutablePath);
            }

            Thread.Sleep(100);
        }

        return false;
    }

    /// <summary>
    /// Counts the running processes with this name that have not exited, and the worker decides
    /// whether that count blocks a launch. Every Process object is disposed even if the check
    /// throws.
    /// </summary>
    private static bool IsCanonicalInspectorProcessRunning()
    {
        var processes = Process.GetProcessesByName("nvidiaProfileInspector");
        try
        {
            return WindowsNvidiaProfileTransactionWorker.ExistingCanonicalInspectorBlocksLaunch(
                processes.Count(process => !process.HasExited));
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// The do-while makes at least one export attempt. An unproven process lifetime is rethrown at
    /// once, while other expected errors are kept and retried every 750 ms until
    /// ImportVerificationTimeout.
    /// </summary>
    private static ProfileExportSnapshot WaitForProfile(
        string inspectorPath,
        Func<IReadOnlyDictionary<uint, ProfileSettingSnapshot>, bool> predicate,
        string expectedDescription)
    {
        var stopwatch = Stopwatch.StartNew();
        Exception? lastError = null;
        do
        {
            try
            {
                var exportPath = ExportCustomizedProfiles(inspectorPath);
                var exportedSnapshot = ReadBaseProfileSettings(
                    exportPath,
                    NvidiaNipProfileValidationMode.LiveExport);
                if (predicate(exportedSnapshot))
                {
                    return new ProfileExportSnapshot(exportPath, exportedSnapshot);
                }
            }
            catch (NvidiaProfileInspectorProcessLifetimeException exception)
                when (IsUnverifiedProcessLifetime(exception))
            {
                throw;
            }
            catch (Exception exception) when (IsExpectedFailure(exception))
            {
                lastError = exception;
            }

            Thread.Sleep(750);
        }
        while (stopwatch.Elapsed < ImportVerificationTimeout);

        // The last retried error is appended and attached as the inner exception, so the cause of
        // a timeout is not lost.
        var suffix = lastError is null ? string.Empty : " Last export error: " + lastError.Message;
        throw new InvalidDataException(
            $"NVIDIA Profile Inspector returned, but MOLDS could not verify {expectedDescription} within {ImportVerificationTimeout.TotalSeconds:0} seconds.{suffix}",
            lastError);
    }

    /// <summary>
    /// The official executable name selects the canonical file list and product contract. Any other
    /// name selects the workspace list with the canonical contract only.
    /// </summary>
    private static VerifiedNvidiaProfileInspectorLaunch PrepareVerifiedInspectorLaunch(string inspectorPath)
    {
        var directory = Path.GetDirectoryName(inspectorPath);
        if (directory is null)
        {
            throw new InvalidOperationException("The NVIDIA Profile Inspector path has no parent directory.");
        }

        var executableFileName = Path.GetFileName(inspectorPath);
        var usesOfficialLaunchSurface = executableFileName.Equals(
            "nvidiaProfileInspector.exe",
            StringComparison.OrdinalIgnoreCase);
        var requiredFiles = usesOfficialLaunchSurface
            ? GetInspectorRequiredFiles()
            : GetTransactionWorkspaceRequiredFiles(executableFileName);

        return WindowsNvidiaProfileInspectorTrust.PrepareVerifiedLaunch(
            directory,
            requiredFiles,
            enforceCanonicalContract: true,
            enforceCanonicalProductContract: usesOfficialLaunchSurface,
            expectedExecutableFileName: executableFileName);
    }

    /// <summary>
    /// The result is keyed by setting id, and each value type is stored as its enum name string.
    /// </summary>
    private static Dictionary<uint, ProfileSettingSnapshot> ReadBaseProfileSettings(
        string path,
        NvidiaNipProfileValidationMode mode)
    {
        return NvidiaNipProfileParser.ParseBaseProfile(path, mode).Settings.ToDictionary(
            pair => pair.Key,
            pair => new ProfileSettingSnapshot(
                pair.Value.SettingId,
                pair.Value.ValueType.ToString(),
                pair.Value.Value));
    }

    /// <summary>
    /// Every expected key must exist in current with a type equal ignoring case and a value equal
    /// exactly. Extra keys in current are ignored, and an empty expected set returns true.
    /// </summary>
    private static bool ContainsExpected(
        IReadOnlyDictionary<uint, ProfileSettingSnapshot> current,
        IReadOnlyDictionary<uint, ProfileSettingSnapshot> expected)
    {
        return expected.All(item =>
            current.TryGetValue(item.Key, out var actual)
            && actual.ValueType.Equals(item.Value.ValueType, StringComparison.OrdinalIgnoreCase)
            && actual.Value.Equals(item.Value.Value, StringComparison.Ordinal));
    }

    /// <summary>
    /// Keys are unique, so equal counts plus containment mean identical key sets. For example, 28
    /// against 28 with every right entry matched is equal, but 29 against 28 fails even if all 28
    /// match.
    /// </summary>
    private static bool SettingsEqual(
        IReadOnlyDictionary<uint, ProfileSettingSnapshot> left,
        IReadOnlyDictionary<uint, ProfileSettingSnapshot> right) =>
        left.Count == right.Count && ContainsExpected(left, right);

    /// <summary>
    /// Parses a live export, rebuilds a strict document from its settings and writes it durably. If
    /// the reparse fails, the exception surfaces after the file has been written.
    /// </summary>
    private static void PersistStrictSnapshot(string sourcePath, string destinationPath)
    {
        var source = NvidiaNipProfileParser.ParseBaseProfile(
            sourcePath,
            NvidiaNipProfileValidationMode.LiveExport);
        var document = NvidiaNipProfileParser.CreateStrictSnapshotDocument(source.Settings);
        WindowsNvidiaProfileProtectedStorage.WriteDurableProtectedText(
            destinationPath,
            document.ToString());

        // Verify the exact bytes that became a future restore candidate.
        NvidiaNipProfileParser.ParseBaseProfile(
            destinationPath,
            NvidiaNipProfileValidationMode.Snapshot);
    }

    /// <summary>
    /// Stored type names are parsed back to the enum ignoring case, and a name that is not an enum
    /// member makes Enum.Parse throw. The written file is then reparsed in Snapshot mode the same
    /// way as in PersistStrictSnapshot.
    /// </summary>
    private static void WriteStrictSnapshot(
        string destinationPath,
        IReadOnlyDictionary<uint, ProfileSettingSnapshot> settings)
    {
        var parserSettings = settings.ToDictionary(
            pair => pair.Key,
            pair => new NvidiaNipProfileSetting(
                pair.Value.SettingId,
                Enum.Parse<NvidiaDrsSettingValueType>(pair.Value.ValueType, ignoreCase: true),
                pair.Value.Value,
                null));
        var document = NvidiaNipProfileParser.CreateStrictSnapshotDocument(parserSettings);
        WindowsNvidiaProfileProtectedStorage.WriteDurableProtectedText(
            destinationPath,
            document.ToString());
        NvidiaNipProfileParser.ParseBaseProfile(
            destinationPath,
            NvidiaNipProfileValidationMode.Snapshot);
    }

    /// <summary>
    /// A fresh live export is compared with the state the caller verified earlier, to catch a
    /// change made between that check and the mutation.
    /// </summary>
    private static void RequireFreshPreMutationState(
        string inspectorPath,
        IReadOnlyDictionary<uint, ProfileSettingSnapshot> intendedPreMutationState,
        string operation)
    {
        var latest = ReadBaseProfileSettings(
            ExportCustomizedProfiles(inspectorPath),
            NvidiaNipProfileValidationMode.LiveExport);
        // Only a BlockForRecovery decision blocks the mutation. Every other decision lets the
        // mutation proceed.
        var decision = NvidiaProfileOwnershipAdjudicator.AdjudicateImmediatePreMutation(
            ToCoreSnapshot(intendedPreMutationState),
            ToCoreSnapshot(latest));
        if (decision == NvidiaProfileMutationAuthorityDecision.BlockForRecovery)
        {
            throw new NvidiaProfilePreMutationMismatchException(
                $"The NVIDIA global profile changed immediately before {operation}; no NPI mutation was authorized.");
        }
    }
}
