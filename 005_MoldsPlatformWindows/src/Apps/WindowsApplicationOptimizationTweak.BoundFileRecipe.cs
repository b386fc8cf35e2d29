/*
 * Detection, apply, verification and restore for the whole-file application recipe, in which INI
 * files, quarantine trees and, when bound, browser policies are changed under one verified Core
 * original. Detect captures a backup, serialises it into a BackupArtifact, reads it back through
 * the scoped rollback reader and validates it. Apply and Verify receive a
 * PreparedApplicationAttempt, and Restore looks one up in _pendingBackups by transaction id.
 * Changes to an attempt's state happen under a lock on that dictionary. Apply, Verify and Restore
 * check again that the selected processes are absent, either between their stages or before them.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
namespace Molds.Platform.Windows.Apps;
internal sealed partial class WindowsApplicationOptimizationTweak : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Names whose absence must be observed before file work; when the array is empty,
    /// RequireFileRecipeProcesses returns at once without observing anything.
    /// </summary>
    private readonly string[] _boundFileRecipeProcessNames = [];
    /// <summary>
    /// Attempts keyed by transaction id; the dictionary is also the lock object for every state
    /// change of an attempt (apply completion, verification completion, invalidation).
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PreparedApplicationAttempt> _pendingBackups = new();

    /// <summary>
    /// Rejects a backup outside the file recipe: registry entries unless browser policies are
    /// bound; any service, task or unreadable task path; an INI without a FileBinding; more than 64
    /// INI and quarantine entries combined (40 INI plus 25 roots is 65 and throws). It then
    /// validates each quarantine root, then the INI and quarantine selection together, and finally
    /// the policy original when policies are bound.
    /// </summary>
    private void RequireFileRecipeScope(ApplicationOptimizationBackup backup)
    {
        if ((_boundBrowserPolicies == null && backup.Registry.Count != 0) || backup.Services.Count +
            backup.Tasks.Count + backup.UnreadableTaskPaths.Count != 0 ||
            backup.IniFiles.Count + backup.Quarantine.Count > 64 ||
            backup.IniFiles.Any(static file => file.FileBinding == null))
            throw new InvalidDataException("Whole application file originals are incomplete or exceed their resource scope.");
        foreach (var root in backup.Quarantine) ApplicationQuarantineState.Validate(root);
        ApplicationQuarantineFileOriginal.ValidateAcquiredFileSelection(backup.Quarantine, backup.IniFiles);
        if (_boundBrowserPolicies != null) RequirePolicyOriginal(backup);
    }

    /// <summary>
    /// Only the first entry of each list is read: the first INI binding wins, then the first
    /// quarantine root, then the browser policy original's file context; with none of these it
    /// throws.
    /// </summary>
    private static ApplicationIniFileContext FileRecipeContext(
        ApplicationOptimizationBackup backup)
    {
        var file = backup.IniFiles.FirstOrDefault()?.FileBinding;
        if (file != null) return new(file.MachineSha256, file.ActorSha256);
        var root = backup.Quarantine.FirstOrDefault();
        if (root != null)
        {
            var reference = ApplicationQuarantineState.Root(root);
            return new(reference.MachineSha256, reference.ActorSha256);
        }
        return backup.BrowserPolicyOriginal?.FileBefore.FileContext
            ?? throw new InvalidDataException("No acquired file context is selected.");
    }

    /// <summary>
    /// Observes the selected processes and accepts the result only if it is complete and taken for
    /// the same context. It must also be fresh, with a start no earlier than this call's first
    /// timestamp and an end no later than its second and not before its own start. Its selected
    /// names must equal the expected set, case-insensitively and without duplicates, and no name
    /// may be running.
    /// </summary>
    private void RequireFileRecipeProcesses(ApplicationIniFileContext context,
        CancellationToken token)
    {
        if (!IsBoundFileRecipe || _boundFileRecipeProcessNames.Length == 0) return;
        token.ThrowIfCancellationRequested();
        var expectedStarted = Stopwatch.GetTimestamp();
        // A copy is passed so the observer never holds the field's array itself.
        var expectedSelected = Array.AsReadOnly(_boundFileRecipeProcessNames.ToArray());
        var observation = _boundFileRecipeProcesses!.Observe(expectedSelected, token);
        var expectedCompleted = Stopwatch.GetTimestamp();
        token.ThrowIfCancellationRequested();
        if (observation == null || !observation.Complete || observation.Context != context || observation.StartedAtTimestamp < expectedStarted || observation.CompletedAtTimestamp < observation.StartedAtTimestamp || observation.CompletedAtTimestamp > expectedCompleted || observation.SelectedNames == null || observation.RunningNames == null || observation.SelectedNames.Count != expectedSelected.Count || observation.RunningNames.Count > expectedSelected.Count) throw new InvalidDataException("Complete fresh application process absence was not acquired.");
        // At most one item beyond the expected count is materialised, so a sequence that yields
        // more than its Count reported still fails the length check below.
        var selected = observation.SelectedNames.Take(expectedSelected.Count + 1).ToArray();
        var running = observation.RunningNames.Take(expectedSelected.Count + 1).ToArray();
        // With expected names "app" and "helper", a selection of "APP" and "helper" passes because
        // comparison ignores case, while "app" and "app" fails the distinct check.
        if (selected.Length != expectedSelected.Count || selected.Distinct(StringComparer.OrdinalIgnoreCase).Count() != selected.Length || !new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase).SetEquals(expectedSelected) || running.Length != 0) throw new InvalidDataException("Selected application processes are running or their observation scope is incomplete.");
    }

    /// <summary>
    /// Process absence is required only when the backup holds INI, quarantine or registry entries;
    /// a policy-only backup skips it.
    /// </summary>
    private void ValidateFileRecipeProcesses(ApplicationOptimizationBackup backup,
        CancellationToken token)
    {
        if (backup.IniFiles.Count + backup.Quarantine.Count + backup.Registry.Count != 0)
            RequireFileRecipeProcesses(FileRecipeContext(backup), token);
    }

    /// <summary>
    /// The capture selection and process absence are both checked before and after the Edge
    /// version, bound, tree and policy originals, so a change that occurs while those checks run is
    /// still caught.
    /// </summary>
    private void ValidateFileRecipeOriginals(ApplicationOptimizationBackup backup,
        Guid sourceTransaction, CancellationToken token)
    {
        _boundFileRecipeCapture?.ValidateSelection(backup, sourceTransaction, token);
        RequireFileRecipeScope(backup);
        ValidateFileRecipeProcesses(backup, token);
        ValidateEdgeBrowserVersion(backup, token);
        ValidateBoundOriginals(backup, token);
        ValidateTreeOriginals(backup, token);
        ValidatePolicyOriginals(backup, token);
        ValidateFileRecipeProcesses(backup, token);
        _boundFileRecipeCapture?.ValidateSelection(backup, sourceTransaction, token);
    }

    /// <summary>
    /// Builds the mutation specs in a fixed order: policy specs first, then each changed INI file,
    /// then every quarantine root. Each INI spec keeps its position in IniFiles as its id, even
    /// when earlier entries are skipped as unchanged. Its target digest comes from decoding the
    /// canonical desired bytes. Each quarantine spec pairs the root's digest with its expected
    /// before and after states. The constant 3 matches the one Apply passes to
    /// MatchesVerifiedOriginal.
    /// </summary>
    private BoundResourceMutationEvidence FileRecipeEvidence(IResourceMutationExecutionScope scope,
        BackupArtifact artifact,ApplicationOptimizationBackup backup)
    {
        RequireFileRecipeScope(backup);
        var specs = new List<BoundResourceMutationSpec>();
        AddPolicySpecs(backup, specs);
        for (var index = 0; index < backup.IniFiles.Count; index++)
        {
            var snapshot = backup.IniFiles[index];
            if (!Changed(snapshot)) continue;
            var binding = snapshot.FileBinding!;
            specs.Add(new(IniId(index), binding.ResourceDigest(), binding.OriginalContentSha256,
                ApplicationIniFileBinding.ContentDigest(DecodeCanonicalIniBytes(snapshot.DesiredBase64))));
        }
        for (var index = 0; index < backup.Quarantine.Count; index++)
        {
            var snapshot = backup.Quarantine[index];
            specs.Add(new(TreeId(index), ApplicationQuarantineState.Root(snapshot).ResourceDigest(),
                ApplicationQuarantineState.Expected(snapshot, false), ApplicationQuarantineState.Expected(snapshot, true)));
        }
        var contextDigest = ApplicationIniFileBinding.ContextDigest(FileRecipeContext(backup));
        return BoundResourceMutationEvidence.ForVerifiedOriginal(scope, artifact, Metadata.Id,
            scope.OriginalBackup.TransactionId, 3,
            contextDigest, specs);
    }

    /// <summary>
    /// The capture comes from the bound capture when present, otherwise from the injected or
    /// default delegate, at the selected level, which defaults to Balanced. Any expected mutation
    /// exception or InvalidDataException becomes Blocked; other exceptions propagate.
    /// </summary>
    private ValueTask<TweakDetection> DetectBoundFileRecipe(TweakExecutionContext context,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            var profile = ApplicationOptimizationContext.GetSelectedLevel(context.Properties,
                ApplicationOptimizationLevel.Balanced);
            var backup = _boundFileRecipeCapture == null ? _captureBackupState(profile,
                context.TransactionId) : _boundFileRecipeCapture.Capture(profile,
                context.TransactionId, token);
            var payload = JsonSerializer.Serialize(backup);
            var artifact = new BackupArtifact { TweakId = Metadata.Id,
                SchemaVersion = BackupSchemaVersion,
                CapturedAtUtc = DateTimeOffset.UtcNow, PayloadJson = payload };
            // Validation runs on the backup read back from its serialised artifact, the same path
            // Restore uses, not on the captured object.
            var scopedBackup = ReadScopedRollbackBackup(artifact);
            ValidateFreshIniEncoding(scopedBackup, token);
            ValidateFileRecipeOriginals(scopedBackup, context.TransactionId, token);
            // Applicable only when at least one write is pending; otherwise the files already
            // match and nothing is reserved.
            return ValueTask.FromResult(HasFileRecipeWrites(scopedBackup)
                ? TweakDetection.Applicable("Whole selected application file originals acquired;application must remain closed and exact Core backup is required.")
                : TweakDetection.AlreadyCompliant("Selected application files require no mutation;no process or resource ownership was acquired."));
        }
        catch (Exception error) when (IsExpectedMutationException(error) || error is InvalidDataException)
        {
            return ValueTask.FromResult(TweakDetection.Blocked(
                "Whole application file preparation is unavailable (" + error.GetType().Name + ")."));
        }
    }

    private async ValueTask<OperationResult> ApplyBoundFileRecipeAsync(
        TweakExecutionContext context, ApplicationOptimizationBackup backup,
        PreparedApplicationAttempt preparation, CancellationToken token)
    {
        // Stays true until every pre-mutation check has passed; it selects Blocked or Fail below
        // and is passed to TryCompleteApply.
        var rejected = true;
        try
        {
            var artifact = context.ResourceMutations?.OriginalArtifact ?? throw new InvalidDataException("Whole verified original is missing.");
            var scope = BoundScope(context, artifact);
            // Both the INI and the tree artifact must exist and each must match the verified
            // original for this tweak and transaction, and the prepared JSON must equal the
            // payload exactly.
            if (preparation.IniArtifact is not { } iniArtifact ||
                preparation.TreeArtifact is not { } treeArtifact ||
                !BoundResourceMutationEvidence.MatchesVerifiedOriginal(scope, iniArtifact,
                    Metadata.Id, context.TransactionId,
                    3) ||
                !BoundResourceMutationEvidence.MatchesVerifiedOriginal(scope, treeArtifact,
                    Metadata.Id, context.TransactionId,
                    3) ||
                preparation.BackupJson != artifact.PayloadJson)
                throw new InvalidDataException("Whole reserved original does not match both resource domains.");
            ValidateFileRecipeOriginals(backup, context.TransactionId, token);
            // From here on, an exception may follow a partial write, so it is reported as Fail
            // instead of Blocked.
            rejected = false;
            if (!HasFileRecipeWrites(backup))
                return OperationResult.Ok("Selected files already match;no write ownership was acquired.");
            // Kept on the attempt so that Verify checks policies against this same evidence.
            preparation.RecipeEvidence = FileRecipeEvidence(scope, artifact, backup);
            if (_boundBrowserPolicies != null)
                await ApplyBoundPoliciesAsync(backup, preparation, preparation.RecipeEvidence,
                    artifact, token).ConfigureAwait(false);
            // Writes run as policies, then INI, then quarantine; a failed INI result returns
            // before quarantine is touched.
            if (backup.IniFiles.Count != 0)
            {
                var result = await ApplyBoundIniAsync(context, backup, preparation,
                    token).ConfigureAwait(false);
                if (!result.Success) return result;
            }
            // Process absence and the Edge version are confirmed again between the INI and
            // quarantine stages and after the last stage.
            ValidateFileRecipeProcesses(backup, token);
            ValidateEdgeBrowserVersion(backup, token);
            if (backup.Quarantine.Count != 0)
            {
                var result = await ApplyBoundQuarantineAsync(context, backup, preparation,
                    token).ConfigureAwait(false);
                if (!result.Success) return result;
            }
            ValidateFileRecipeProcesses(backup, token);
            ValidateEdgeBrowserVersion(backup, token);
            return OperationResult.Ok("Selected application configuration and quarantine output acquired under the same Core original;process closure and full metadata recovery are not claimed.");
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Cancellation is rethrown instead of being reported as Blocked or Fail;
            // OutOfMemoryException is not caught at all.
            if (error is OperationCanceledException) throw;
            return rejected
                ? OperationResult.Blocked("Whole application file Apply blocked before mutation (" + error.GetType().Name + ").")
                : OperationResult.Fail("Whole application file Apply is incomplete (" + error.GetType().Name + ");resource recovery remains independently guarded." + ((error as PolicyDispatchException)?.Diagnostic ?? string.Empty));
        }
        finally
        {
            // Runs on every exit, including early returns and cancellation, so the attempt always
            // records whether Apply was rejected.
            lock (_pendingBackups) preparation.TryCompleteApply(rejected);
        }
    }

    /// <summary>
    /// The attempt is released only when every check passes; verification completion is recorded on
    /// the attempt in every case.
    /// </summary>
    private async ValueTask<OperationResult> VerifyBoundFileRecipeAsync(
        TweakExecutionContext context, ApplicationOptimizationBackup backup,
        PreparedApplicationAttempt preparation, CancellationToken token)
    {
        var complete = false;
        try
        {
            // The INI artifact is preferred and the tree artifact is used only without it;
            // BoundScope is called just for its checks, and its result is discarded.
            var artifact = preparation.IniArtifact ?? preparation.TreeArtifact ??
                throw new InvalidDataException("Whole original is missing.");
            BoundScope(context, artifact);
            if (preparation.BackupJson != artifact.PayloadJson)
                throw new InvalidDataException("Whole verified original changed before verification.");
            RequireFileRecipeScope(backup);
            ValidateFileRecipeProcesses(backup, token);
            ValidateEdgeBrowserVersion(backup, token);
            await VerifyBoundPoliciesAsync(backup, preparation, preparation.RecipeEvidence,
                token).ConfigureAwait(false);
            if (backup.IniFiles.Count != 0)
            {
                var result = await VerifyBoundIniAsync(context, backup, preparation,
                    token).ConfigureAwait(false);
                if (!result.Success) return result;
            }
            if (backup.Quarantine.Count != 0)
            {
                var result = await VerifyBoundQuarantineAsync(context, backup, preparation,
                    token).ConfigureAwait(false);
                if (!result.Success) return result;
            }
            ValidateFileRecipeProcesses(backup, token);
            complete = true;
            return OperationResult.Ok("Selected application recipe verified;no process lifecycle,native qualification or performance benefit is inferred.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return OperationResult.Fail("Whole application file verification is incomplete (" + error.GetType().Name + ").");
        }
        finally
        {
            lock (_pendingBackups) preparation.TryCompleteVerification();
            if (complete) ReleaseBoundAttempt(context.TransactionId, preparation);
        }
    }

    /// <summary>
    /// Errors while reading and checking the artifact return Blocked and leave the saved originals
    /// untouched; errors after that are collected from each restore stage.
    /// </summary>
    private async ValueTask<OperationResult> RestoreBoundFileRecipeAsync(
        TweakExecutionContext context, BackupArtifact artifact)
    {
        ApplicationOptimizationBackup backup;
        IResourceMutationExecutionScope scope;
        try
        {
            backup = ReadScopedRollbackBackup(artifact);
            RequireFileRecipeScope(backup);
            scope = BoundScope(context, artifact);
            // When Apply was rejected before any write and the attempt still holds this exact
            // payload, the attempt is released and Ok is returned without restoring anything.
            if (_pendingBackups.TryGetValue(scope.OriginalBackup.TransactionId, out var rejectedPreparation) &&
                rejectedPreparation.State == PreparedApplicationAttemptState.Rejected &&
                rejectedPreparation.BackupJson == artifact.PayloadJson)
            {
                ReleaseBoundAttempt(scope.OriginalBackup.TransactionId, rejectedPreparation);
                return OperationResult.Ok("No application file mutator was attempted;current state was left unchanged,not restored.");
            }
            // CancellationToken.None is used because Restore receives no token.
            ValidateFileRecipeProcesses(backup, CancellationToken.None);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return OperationResult.Blocked("Whole application file Restore is unavailable (" + error.GetType().Name + ");saved originals remain preserved.");
        }
        // Stages run in the reverse of Apply's order (quarantine, INI, then policies), and each
        // runs even when an earlier one failed, so every failure message is reported.
        var failures = new List<string>();
        if (backup.Quarantine.Count != 0)
        {
            var result = await RestoreBoundQuarantineAsync(context, artifact).ConfigureAwait(false);
            if (!result.Success) failures.Add(result.Message);
        }
        if (backup.IniFiles.Count != 0)
        {
            var result = await RestoreBoundIniAsync(context, artifact).ConfigureAwait(false);
            if (!result.Success) failures.Add(result.Message);
        }
        if (_boundBrowserPolicies != null)
        {
            var result = await RestoreBoundPoliciesAsync(context, artifact, backup).ConfigureAwait(false);
            if (!result.Success) failures.Add(result.Message);
        }
        // The attempt is released only after a fully successful restore; after any failure it
        // stays in the dictionary.
        if (failures.Count == 0 && _pendingBackups.TryGetValue(scope.OriginalBackup.TransactionId,
            out var completedPreparation))
            ReleaseBoundAttempt(scope.OriginalBackup.TransactionId, completedPreparation);
        return failures.Count == 0 ? OperationResult.Ok("Saved owned application configuration,file content and namespace verified;process sessions and complete metadata are outside recovery.") : OperationResult.Fail("Whole application file recovery is incomplete: " + string.Join(";", failures));
    }

    /// <summary>
    /// Production constructor. It copies every declaration list into arrays and, for the Brave
    /// definition only, sets a reason that makes detection blocked. INI writes are unsupported
    /// here, so the write delegate always throws. Services are started or stopped through sc.exe.
    /// Registry, capture and read delegates point at this class's own methods, which the internal
    /// constructors replace.
    /// </summary>
    public WindowsApplicationOptimizationTweak(ApplicationOptimizationDefinition definition,
        ApplicationPathPatternReader? paths = null)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        _nativeForwardUnavailableReason = definition.Id == "apps.optimize-brave" ? BraveNativeForwardPendingReason : null;
        _rollbackRegistryDeclarations = definition.RegistryTargets.ToArray();
        _historicalRegistryDeclarations = definition.HistoricalRegistryTargets.ToArray();
        _rollbackServiceDeclarations = definition.ServiceTargets.ToArray();
        _rollbackTaskDeclarations = definition.TaskTargets.ToArray();
        _rollbackIniDeclarations = definition.IniTargets.ToArray();
        _paths = paths ?? new ApplicationPathPatternReader(File.GetAttributes,
            Directory.EnumerateFileSystemEntries, null);
        _rollbackRegistryMatchesSnapshot = RegistryMatchesSnapshot;
        _rollbackRegistryEqualsDesired = RegistryEqualsDesired;
        _rollbackRestoreRegistry = RestoreRegistry;
        _applyWriteRegistry = target =>
            WriteRegistryDword(target.Hive, target.KeyPath, target.ValueName, target.DesiredValue);
        _readEdgeBrowserVersions = token => new EdgeBrowserPolicyQualification(_paths,
            EdgeBrowserPolicyQualification.ReadReportedFileVersion).Read(_definition.InstallEvidencePaths, token);
        _readEdgeAdDomainJoined = ReadFreshEdgeAdDomainJoined;
        _captureBackupState = CaptureState;
        _readIniBytes = ReadExistingIniBytes;
        _iniMutationSupported = false;
        _writeIniBytes = (_, _) => throw new InvalidOperationException(
            "A qualified native application-preference write and recovery transport is not available.");
        _taskOperations = new ApplicationTaskOperations(ReadTaskEnabled, SetTaskEnabled);
        _serviceOperations = new ApplicationServiceOperations(ReadServiceStart, IsServiceRunning,
            WriteServiceStart, RestoreServiceStart,
            (name, running) => RunWindowsTool("sc.exe", [running ? "start" : "stop", name]),
            WaitForServiceState, false);
        Metadata = new TweakMetadata
        {
            Id = definition.Id,
            Name = definition.DisplayName,
            Description = definition.Description,
            Classification = definition.Classification,
            Decision = ProductDecision.Core,
            Reversibility = Reversibility.ComplexRecovery,
            RequiresRestart = false,
            Evidence = definition.Evidence
        };
    }

    /// <summary>
    /// Runs the production constructor first, then swaps in the three registry rollback delegates;
    /// null for any of them throws.
    /// </summary>
    internal WindowsApplicationOptimizationTweak(ApplicationOptimizationDefinition definition,
        Func<ApplicationRegistrySnapshot, bool> rollbackRegistryMatchesSnapshot,
        Func<ApplicationRegistrySnapshot, bool> rollbackRegistryEqualsDesired,
        Action<ApplicationRegistrySnapshot> rollbackRestoreRegistry) : this(definition, (ApplicationPathPatternReader?)null)
    {
        _rollbackRegistryMatchesSnapshot = rollbackRegistryMatchesSnapshot ?? throw new ArgumentNullException(nameof(rollbackRegistryMatchesSnapshot));
        _rollbackRegistryEqualsDesired = rollbackRegistryEqualsDesired ?? throw new ArgumentNullException(nameof(rollbackRegistryEqualsDesired));
        _rollbackRestoreRegistry = rollbackRestoreRegistry ?? throw new ArgumentNullException(nameof(rollbackRestoreRegistry));
    }

    /// <summary>
    /// Replaces backup capture and marks it as injected; the Edge readers are replaced only when
    /// supplied, otherwise the defaults stay.
    /// </summary>
    internal WindowsApplicationOptimizationTweak(ApplicationOptimizationDefinition definition,
        Func<ApplicationOptimizationLevel, Guid, ApplicationOptimizationBackup> captureBackupState,
        Func<CancellationToken, ApplicationBinaryVersion[]>? readEdgeBrowserVersions = null,
        Func<bool?>? readEdgeAdDomainJoined = null) : this(definition, (ApplicationPathPatternReader?)null)
    {
        _captureBackupState = captureBackupState ?? throw new ArgumentNullException(nameof(captureBackupState));
        _injectedBackupCapture = true;
        if (readEdgeBrowserVersions != null) _readEdgeBrowserVersions = readEdgeBrowserVersions;
        if (readEdgeAdDomainJoined != null) _readEdgeAdDomainJoined = readEdgeAdDomainJoined;
    }

    /// <summary>
    /// Builds on the capture-injecting constructor. It refuses definitions that declare processes,
    /// registry, services, tasks or quarantine, so only INI files go through the supplied read and
    /// write delegates.
    /// </summary>
    internal WindowsApplicationOptimizationTweak(ApplicationOptimizationDefinition definition,
        Func<ApplicationOptimizationLevel, Guid, ApplicationOptimizationBackup> captureBackupState,
        Func<string, int, byte[]> readIniBytes, Action<string, byte[]> writeIniBytes,
        bool iniMutationSupported = true) : this(definition, captureBackupState, null, null)
    {
        if (definition.ProcessNames.Count != 0 || definition.RegistryTargets.Count != 0 ||
            definition.ServiceTargets.Count != 0 || definition.TaskTargets.Count != 0 ||
            definition.QuarantineTargets.Count != 0)
            throw new ArgumentException("Synthetic INI transport cannot include native resources or process routes.");
        _readIniBytes = readIniBytes ?? throw new ArgumentNullException(nameof(readIniBytes));
        _writeIniBytes = writeIniBytes ?? throw new ArgumentNullException(nameof(writeIniBytes));
        _syntheticIniTransport = true;
        _iniMutationSupported = iniMutationSupported;
    }

    public TweakMetadata Metadata { get; }

    /// <summary>
    /// The attempt is removed only when it can still be invalidated; under the same lock an attempt
    /// that has already moved on stays in place.
    /// </summary>
    internal void InvalidateUnenteredPreparation(Guid transaction)
    {
        lock (_pendingBackups)
        {
            if (_pendingBackups.TryGetValue(transaction, out var preparation) && preparation.TryInvalidatePrepared())
                _pendingBackups.TryRemove(transaction, out _);
        }
    }

    /// <summary>
    /// Checks run in order: a native-forward reason blocks first, then the bound file recipe, bound
    /// INI or bound quarantine path is chosen. A synthetic INI transport throws because native
    /// detection is refused. Otherwise full detection runs, with expected mutation exceptions and
    /// InvalidDataException turned into Blocked.
    /// </summary>
    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_nativeForwardUnavailableReason is { } reason)
            return ValueTask.FromResult(TweakDetection.Blocked(reason));
        if (IsBoundFileRecipe) return DetectBoundFileRecipe(context, cancellationToken);
        if (_boundIniTransport != null) return DetectBoundIni(context, cancellationToken);
        if (_boundQuarantineTransport != null) return DetectBoundQuarantine(context, cancellationToken);
        if (_syntheticIniTransport)
            throw new InvalidOperationException("Synthetic INI transport cannot invoke native detection.");
        try
        {
            return DetectComplete(context, cancellationToken);
        }
        catch (Exception error) when (IsExpectedMutationException(error) || error is InvalidDataException)
        {
            return ValueTask.FromResult(TweakDetection.Blocked(
                "Application preparation could not be read completely (" + error.GetType().Name + "). MOLDS will not infer absence or apply a partial selection."));
        }
    }
}
