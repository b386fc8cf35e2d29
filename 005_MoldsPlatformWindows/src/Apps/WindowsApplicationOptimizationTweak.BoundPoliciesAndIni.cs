/*
 * Runs Detect, Apply, Verify and Restore for preference files that are bound to a Core
 * resource-mutation scope, and restores saved registry policy values under that same scope. Detect
 * captures and re-reads a backup and checks that every file still holds its original. Apply writes
 * each changed file through the bound transport, reads it back and records a receipt in the
 * evidence. Verify checks that every file holds its desired bytes. Restore undoes the writes, last
 * index first, and writes only when the content is exactly the desired bytes and an owner is
 * known. Attempts are shared through `_pendingBackups`, keyed by transaction id, and Apply stores
 * the evidence and artifact that Verify and Restore later read.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Diagnostics;
using Molds.Platform.Windows.Processes;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Apps;

internal sealed partial class WindowsApplicationOptimizationTweak
{
    /// <summary>
    /// Walks the policy snapshots from last to first and puts back each changed value. A value that
    /// already equals its saved state gets only an observation. A value that matches neither the
    /// saved nor the desired state is preserved and its owner is retired. Otherwise the method
    /// picks a restore owner, dispatches the saved value, and records the verified output before it
    /// checks the dispatch reply. Per-policy failures are collected and the ids are marked
    /// uncertain, then owned containers are restored and one result sums up everything.
    /// </summary>
    private async ValueTask<OperationResult> RestoreBoundPoliciesAsync(
        TweakExecutionContext execution,
        BackupArtifact artifact,
        ApplicationOptimizationBackup backup)
    {
        // These setup steps sit outside the per-policy try, so any exception they throw leaves the
        // method before any policy is touched.
        var boundScope = BoundScope(execution, artifact);
        var evidence = FileRecipeEvidence(boundScope, artifact, backup);
        var context = ApplicationIniFileBinding.ContextDigest(FileRecipeContext(backup));
        var selection = BoundResourceMutationEvidence.Hash(artifact.PayloadJson);
        var failures = new List<string>();
        // `live` stays null when no pending attempt exists for the original transaction, and it is
        // used only as the last-resort owner below.
        _pendingBackups.TryGetValue(boundScope.OriginalBackup.TransactionId, out var live);
        // Walks from the highest index down to zero, so the snapshots are undone in the reverse of
        // their index order.
        for (var index = backup.Registry.Count - 1; index >= 0; index--)
        {
            var snapshot = backup.Registry[index];
            // A snapshot whose policy did not change was never written, so it needs no restore and
            // no evidence.
            if (!PolicyChanged(snapshot))
            {
                continue;
            }

            // The id comes from the index alone, so the evidence rows for one snapshot share one
            // key across phases.
            var id = PolicyId(index);
            // When the leaf key did not exist in the backup, the restore must be bound to the
            // container that was created for it.
            var absent = PolicyLeafWasAbsent(backup, snapshot.KeyPath);
            try
            {
                var current = ReadPolicyValue(backup, index, CancellationToken.None);
                var hash = PolicyHash(current);
                // The value already holds its saved state, so nothing is written here.
                if (ApplicationBrowserPolicyResourceTransport.Same(current, PolicySaved(snapshot)))
                {
                    // The original is recorded only when Core history has a record for this
                    // original backup and this policy's resource digest; otherwise the value is
                    // skipped with no evidence.
                    if ((await boundScope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false))
                        .History.Records.Any(r =>
                            r.Binding.OriginalBackup == boundScope.OriginalBackup
                            && r.Binding.ResourceSha256 == PolicyResource(snapshot)))
                    {
                        await evidence.ObserveCurrentOriginalAsync(
                            id,
                            context,
                            selection,
                            hash,
                            false).ConfigureAwait(false);
                    }

                    continue;
                }

                // The value matches neither the saved nor the desired state, so another writer
                // changed it. Removing the index from the live attempt keeps the live-owner
                // fallback from claiming it later.
                if (!ApplicationBrowserPolicyResourceTransport.Same(current, PolicyDesired(snapshot)))
                {
                    live?.PolicyAcquiredOutputs.Remove(index);
                    await evidence.InvalidateLatestKnownOwnerAsync(id).ConfigureAwait(false);
                    throw new InvalidDataException("A changed policy value was preserved.");
                }

                // The container stays null unless the leaf was absent, so dispatch and
                // verification use the unbound path for leaves that existed.
                ApplicationBrowserPolicyValueContainerBinding? container = null;
                if (absent)
                {
                    // For a leaf that was absent, the creator currently recorded for the leaf must
                    // be the same object that the evidence lists as acquired for this id. Any
                    // difference throws.
                    var creator = await CurrentLeafCreation(backup, evidence, snapshot.KeyPath)
                        .ConfigureAwait(false);
                    var acquired = await evidence.ReadAcquiredObjectAsync(id, false).ConfigureAwait(false)
                        ?? throw new InvalidDataException("No acquired value container output is known.");
                    if (acquired != creator)
                    {
                        throw new InvalidDataException(
                            "Value output differs from the current acquired creator.");
                    }

                    container = ValueContainerBinding(backup, acquired, snapshot.KeyPath);
                    // Reading through the container binding must give the same value as the
                    // unbound read above, which shows the value did not change between the two
                    // reads.
                    if (!ApplicationBrowserPolicyResourceTransport.Same(
                        ReadPolicyValue(backup, index, CancellationToken.None, container),
                        current))
                    {
                        throw new InvalidDataException(
                            "Policy value changed before its container-bound recovery.");
                    }

                    await evidence.BeginObjectRestoreAsync(
                        id,
                        context,
                        selection,
                        hash,
                        acquired).ConfigureAwait(false);
                }
                else if (await evidence.CanRestoreAsync(id, context, selection, hash).ConfigureAwait(false))
                {
                    await evidence.BeginRestoreAsync(id, context, selection, hash)
                        .ConfigureAwait(false);
                }
                else if (!await evidence
                    .TryBeginIncompleteRestoreAsync(id, context, selection, hash)
                    .ConfigureAwait(false))
                {
                    // Last fallback: the live attempt's recipe evidence may restore the value only
                    // if that attempt recorded an acquired output hash for this index equal to the
                    // current hash and it acknowledges the restore. It then becomes `evidence` for
                    // the rest of the loop, the container restore and the uncertainty marking.
                    var knownOwner = live?.RecipeEvidence;
                    if (knownOwner is null
                        || !live!.PolicyAcquiredOutputs.TryGetValue(index, out var acquiredHash)
                        || acquiredHash != hash
                        || !await knownOwner.AcknowledgeLiveRestoreAsync(
                            id,
                            context,
                            selection,
                            hash).ConfigureAwait(false))
                    {
                        throw new InvalidDataException("No current policy output owner is known.");
                    }
                    evidence = knownOwner;
                }

                // The dispatch callback sets `entered` once the write is actually entered, and the
                // output check below relies on that flag.
                var entered = false;
                var reply = DispatchPolicy(
                    backup,
                    index,
                    current,
                    PolicySaved(snapshot),
                    evidence,
                    () => entered = true,
                    CancellationToken.None,
                    container,
                    false);
                // The output must be verified before the original is recorded, so the evidence
                // names what the value now holds.
                if (!AcquiredPolicyOutput(
                    backup,
                    index,
                    current,
                    PolicySaved(snapshot),
                    reply,
                    entered,
                    out var actual,
                    container))
                {
                    throw new InvalidDataException("Policy recovery output is not verified.");
                }

                await evidence.ObserveOriginalAsync(id, context, selection, actual)
                    .ConfigureAwait(false);
                // The reply is checked only after the observation is recorded, so a reported
                // failure still leaves evidence of the output that was written.
                if (!reply.Completed || reply.ErrorType is not null)
                {
                    throw new PolicyDispatchException(reply);
                }
                container = null;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Entries read like "id:InvalidDataException", with the dispatch diagnostic
                // appended when the exception is a `PolicyDispatchException`. If marking the id
                // uncertain fails as well, that exception's type name is added too.
                failures.Add(
                    $"{PolicyId(index)}:{ex.GetType().Name}"
                    + (ex as PolicyDispatchException)?.Diagnostic);
                try { await evidence.MarkUncertainAsync(new[] { id }).ConfigureAwait(false); }
                catch (Exception evidenceFailure) when (evidenceFailure is not OutOfMemoryException)
                {
                    failures.Add(evidenceFailure.GetType().Name);
                }
            }
        }

        // Containers are restored after all values, with whichever evidence is current at that
        // point, and they can add to the same failure list.
        await RestoreBoundPolicyContainersAsync(backup, evidence, artifact, failures)
            .ConfigureAwait(false);
        return failures.Count == 0
            ? OperationResult.Ok("Saved policy values and owned created containers independently verified;no key metadata recovery claimed.")
            : OperationResult.Fail("Selected policy recovery is incomplete: " + string.Join(";", failures));
    }

    /// <summary>
    /// True when either bound transport was configured through a constructor.
    /// </summary>
    public bool SupportsResourceMutationEvidence =>
        _boundIniTransport is not null || _boundQuarantineTransport is not null;

    /// <summary>
    /// Builds a preference-file-only tweak. The definition must declare at least one INI target and
    /// no processes, registry, service, task or quarantine targets; otherwise an
    /// `ArgumentException` is thrown. The chained constructor receives null for its two remaining
    /// parameters.
    /// </summary>
    internal WindowsApplicationOptimizationTweak(
        ApplicationOptimizationDefinition definition,
        Func<ApplicationOptimizationLevel, Guid, ApplicationOptimizationBackup> capture,
        IApplicationIniFileResourceTransport files)
        : this(definition, capture, null, null)
    {
        ArgumentNullException.ThrowIfNull(files);
        if (definition.IniTargets.Count == 0
            || definition.ProcessNames.Count != 0
            || definition.RegistryTargets.Count != 0
            || definition.ServiceTargets.Count != 0
            || definition.TaskTargets.Count != 0
            || definition.QuarantineTargets.Count != 0)
        {
            throw new ArgumentException("Bound file transport cannot omit another declared application domain.");
        }
        _boundIniTransport = files;
    }

    /// <summary>
    /// Compares element by element, so arrays of different lengths are unequal.
    /// </summary>
    private static bool SameBytes(byte[] a, byte[] b) => a.AsSpan().SequenceEqual(b);

    /// <summary>
    /// Index 2 becomes "ini-2". Apply, Verify and Restore all key evidence by this id, so their
    /// rows line up per file.
    /// </summary>
    private static string IniId(int index) => $"ini-{index}";

    /// <summary>
    /// A file whose original and desired encodings are equal is skipped by Apply and Restore, and
    /// it never becomes a conflict owner in Verify.
    /// </summary>
    private static bool Changed(ApplicationIniFileSnapshot file) =>
        file.OriginalBase64 != file.DesiredBase64;

    /// <summary>
    /// Takes the machine and actor digests from the first file's binding and uses them as the
    /// context for every update. It throws when there are no files or the first file has no
    /// binding.
    /// </summary>
    private static ApplicationIniFileContext BindingContext(
        ApplicationOptimizationBackup backup)
    {
        var binding = backup.IniFiles.FirstOrDefault()?.FileBinding;
        if (binding is null)
        {
            throw new InvalidDataException("Acquired file original/context is missing.");
        }

        return new ApplicationIniFileContext(binding.MachineSha256, binding.ActorSha256);
    }

    /// <summary>
    /// In recipe mode the recipe rules apply. Otherwise a file-only backup must hold between 1 and
    /// 64 files, every one with a binding, and no registry, service, task, quarantine or unreadable
    /// task entries. For example, 0 or 65 files throw.
    /// </summary>
    private void RequireBoundScope(ApplicationOptimizationBackup backup)
    {
        if (IsBoundFileRecipe)
        {
            RequireFileRecipeScope(backup);
            return;
        }
        var conflictingContext = backup.IniFiles.Count is < 1 or > 64
            || backup.Registry.Count + backup.Services.Count + backup.Tasks.Count
                + backup.Quarantine.Count + backup.UnreadableTaskPaths.Count != 0;
        if (conflictingContext
            || backup.IniFiles.Any(file => file.FileBinding is null))
        {
            throw new InvalidDataException("File-only phase has incomplete originals or another resource domain.");
        }
    }

    /// <summary>
    /// Observes one file through the bound transport and checks it against the file's acquired
    /// binding: machine and actor digests, object identity and creation time. With `original` set,
    /// the full state must equal the acquired original and the bytes must equal the decoded
    /// original. The conflict callback runs only for these comparison failures, not for a missing
    /// binding, observation or bytes.
    /// </summary>
    private ApplicationIniFileObservation ReadBoundFile(
        ApplicationIniFileSnapshot file,
        CancellationToken token,
        bool original,
        Action? observedConflict = null)
    {
        // Cancellation is checked before and after the observation, so a cancelled token never
        // reaches the comparisons.
        token.ThrowIfCancellationRequested();
        var binding = file.FileBinding ?? throw new InvalidDataException("File original identity/context is unknown.");
        var observation = _boundIniTransport!.Observe(file.FilePath, token)
            ?? throw new InvalidDataException("File observation is missing.");
        token.ThrowIfCancellationRequested();
        ApplicationIniFileBinding.ValidateContext(observation.Context);
        var current = ApplicationPreferenceFileUpdate.Require(observation.Information);
        var expected = binding.ToOriginal();
        var bytes = observation.Bytes?.ToArray()
            ?? throw new InvalidDataException("File bytes are unknown.");
        // The byte count must match the length reported in the same observation's state, which
        // rejects a partial read.
        if (bytes.Length != current.State.Length)
        {
            throw new InvalidDataException(
                "Current file bytes do not match the acquired complete observation.");
        }
        if (observation.Context.MachineSha256 != binding.MachineSha256
            || observation.Context.ActorSha256 != binding.ActorSha256
            || current.State.Identity != expected.State.Identity
            || current.CreationTime != expected.CreationTime
            || original
                && (current != expected
                    || !SameBytes(
                        bytes,
                        DecodeCanonicalIniBytes(file.OriginalBase64!))))
        {
            observedConflict?.Invoke();
            throw new InvalidDataException(
                "Current file context,object or original differs from the acquired selection.");
        }
        return observation with { Bytes = bytes };
    }

    /// <summary>
    /// Every file must still be exactly its acquired original, and the first mismatch throws.
    /// </summary>
    private void ValidateBoundOriginals(
        ApplicationOptimizationBackup backup,
        CancellationToken token)
    {
        RequireBoundScope(backup);
        foreach (var file in backup.IniFiles)
        {
            ReadBoundFile(file, token, true);
        }
    }

    /// <summary>
    /// Captures a backup for the selected level, which defaults to Balanced, and serializes it into
    /// an artifact. It then parses that artifact with the same reader that rollback uses, so
    /// detection checks exactly what a restore would load. Expected mutation exceptions turn into
    /// Blocked; any other exception propagates.
    /// </summary>
    private ValueTask<TweakDetection> DetectBoundIni(
        TweakExecutionContext context,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            var captured = _captureBackupState(
                ApplicationOptimizationContext.GetSelectedLevel(
                    context.Properties,
                    ApplicationOptimizationLevel.Balanced),
                context.TransactionId);
            var artifact = new BackupArtifact
            {
                TweakId = Metadata.Id,
                SchemaVersion = BackupSchemaVersion,
                CapturedAtUtc = context.StartedAtUtc,
                PayloadJson = JsonSerializer.Serialize(captured)
            };
            var backup = ReadScopedRollbackBackup(artifact);
            ValidateFreshIniEncoding(backup, token);
            ValidateBoundOriginals(backup, token);
            // Applicable when at least one file's desired content differs from its original;
            // otherwise the content is already compliant.
            return ValueTask.FromResult(backup.IniFiles.Any(Changed)
                ? TweakDetection.Applicable(
                    "Selected preference content has an acquired original;exact Core backup and authority are still required.")
                : TweakDetection.AlreadyCompliant(
                    "Selected preference content is already configured;no write ownership is inferred."));
        }
        catch (Exception ex) when (IsExpectedMutationException(ex))
        {
            return ValueTask.FromResult(TweakDetection.Blocked(
                $"Exact preference preparation is unavailable ({ex.GetType().Name})."));
        }
    }

    /// <summary>
    /// Requires a Core mutation scope whose original backup belongs to this tweak and matches the
    /// artifact for the scope's own transaction. Anything else throws, which stops the caller
    /// before any write.
    /// </summary>
    private IResourceMutationExecutionScope BoundScope(
        TweakExecutionContext context,
        BackupArtifact artifact)
    {
        var scope = context.ResourceMutations
            ?? throw new InvalidDataException("Actual Core file resource scope is required.");
        if (scope.OriginalBackup.TweakId != Metadata.Id
            || !BoundResourceMutationEvidence.MatchesVerifiedOriginal(
                scope,
                artifact,
                Metadata.Id,
                scope.OriginalBackup.TransactionId,
                3))
        {
            throw new InvalidDataException("Core file original does not match this phase.");
        }
        return scope;
    }

    /// <summary>
    /// Non-recipe tweaks use INI evidence bound to the shared file context, and recipe tweaks use
    /// the recipe evidence.
    /// </summary>
    private BoundResourceMutationEvidence Evidence(
        IResourceMutationExecutionScope scope,
        BackupArtifact artifact,
        ApplicationOptimizationBackup backup)
    {
        if (!IsBoundFileRecipe)
        {
            return ApplicationIniFileEvidence.ForVerifiedOriginal(
                this,
                scope,
                artifact,
                scope.OriginalBackup.TransactionId,
                BindingContext(backup));
        }
        return FileRecipeEvidence(scope, artifact, backup);
    }

    /// <summary>
    /// Records what a failed but entered write left in the file. It returns false and records
    /// nothing unless both entry flags are set, the update's before-state equals the expected
    /// original, and the update reports an after-state and a content digest. A fresh read must
    /// match both of those values, or the conflict callback runs and the method throws. Content
    /// that equals the original is recorded as the current original, and any other content as
    /// entered-incomplete. True tells the caller that the file's state is now recorded.
    /// </summary>
    private async ValueTask<bool> RecordAcquiredIncompleteIniAsync(
        ApplicationIniFileSnapshot file,
        ApplicationPreferenceFileUpdateResult result,
        bool entered,
        ApplicationPreferenceFileOriginal expected,
        BoundResourceMutationEvidence evidence,
        string id,
        string selection,
        Action? observedConflict = null)
    {
        if (!entered || !result.NativeWriteEntered
            || result.Before != expected || result.After is null
            || result.ObservedContentSha256 is null)
        {
            return false;
        }
        var observation = ReadBoundFile(
            file,
            CancellationToken.None,
            false,
            observedConflict);
        var binding = file.FileBinding!;
        if (ApplicationPreferenceFileUpdate.Require(observation.Information)
            != result.After
            || ApplicationIniFileBinding.ContentDigest(observation.Bytes!)
            != result.ObservedContentSha256)
        {
            observedConflict?.Invoke();
            throw new InvalidDataException("Acquired failed output differs from independent readback.");
        }
        if (result.ObservedContentSha256 == binding.OriginalContentSha256)
        {
            await evidence.ObserveCurrentOriginalAsync(
                id,
                binding.ContextDigest(),
                selection,
                result.ObservedContentSha256,
                false).ConfigureAwait(false);
        }
        else
        {
            await evidence.ObserveEnteredIncompleteAsync(
                id,
                binding.ContextDigest(),
                selection,
                result.ObservedContentSha256).ConfigureAwait(false);
        }
        return true;
    }

    /// <summary>
    /// Gives an empty string for a null result. Otherwise it lists at most 8 failures, joined by
    /// "|", each as stage, type, HRESULT in eight hex digits and native code. For example, 11
    /// failures show 8 and "omitted=3", and an HRESULT of -1 prints as 0xFFFFFFFF.
    /// </summary>
    private static string IniUpdateDiagnostic(
        ApplicationPreferenceFileUpdateResult? result)
    {
        if (result is null)
        {
            return string.Empty;
        }

        var failures = string.Join(
            "|",
            result.Failures.Take(8).Select(f =>
                $"{DiagnosticIdentifier(f.Stage)}:{DiagnosticIdentifier(f.Type)}:HRESULT=0x{unchecked((uint)f.HResult):X8}:native={f.NativeError?.ToString(CultureInfo.InvariantCulture) ?? "unknown"}"));
        return $" update[entered={result.NativeWriteEntered};writeAck={result.WriteSequenceCompleted};readback={result.ReadbackMatches};disposeRequested={result.DisposeRequested};nativeClose=unobserved;failures={failures};omitted={Math.Max(0, result.Failures.Count - 8)}]";
    }

    /// <summary>
    /// Writes each changed file to its desired bytes under bound evidence. `rejected` stays true
    /// until the first changed file starts, and it decides between Blocked and Fail. `inFlight`
    /// names the id whose write began but has no receipt yet. `stage` labels the step for the
    /// result message.
    /// </summary>
    private async ValueTask<OperationResult> ApplyBoundIniAsync(
        TweakExecutionContext context,
        ApplicationOptimizationBackup backup,
        PreparedApplicationAttempt preparation,
        CancellationToken token)
    {
        var rejected = true;
        BoundResourceMutationEvidence? evidence = null;
        string? inFlight = null;
        var stage = "Core original";
        ApplicationPreferenceFileUpdateResult? update = null;
        IResourceMutationExecutionScope? acquiredScope = null;
        string? inFlightResource = null;
        (string Context, string Selection, string Output)? acquiredOutput = null;
        try
        {
            // The Core artifact, the verified scope and the parent artifact reserved in the
            // preparation must all agree, and the preparation's backup JSON must equal the
            // artifact payload. Otherwise the attempt is blocked before any write.
            var artifact = context.ResourceMutations?.OriginalArtifact
                ?? throw new InvalidDataException("Actual Core original is required.");
            var boundScope = BoundScope(context, artifact);
            acquiredScope = boundScope;
            stage = "reserved parent";
            var parentArtifact = preparation.IniArtifact;
            if (parentArtifact is null
                || !BoundResourceMutationEvidence.MatchesVerifiedOriginal(
                    boundScope,
                    parentArtifact,
                    Metadata.Id,
                    context.TransactionId,
                    3)
                || preparation.BackupJson != artifact.PayloadJson)
            {
                throw new InvalidDataException("Reserved file original differs from the verified parent.");
            }
            stage = "current original";
            // Every file must still hold its original before the first write. With no changed file
            // the method returns Ok, and `rejected` stays true for the completion in `finally`.
            ValidateBoundOriginals(backup, token);
            if (!backup.IniFiles.Any(Changed))
            {
                return OperationResult.Ok(
                    "Original preference content is unchanged;no resource write was owned.");
            }
            stage = "Core descriptors";
            // Recipe evidence is reused when the preparation has it. Storing the evidence, parent
            // and artifact on the preparation lets Verify and Restore find the same owner.
            evidence = preparation.RecipeEvidence
                ?? Evidence(boundScope, artifact, backup);
            preparation.IniEvidence = evidence;
            preparation.IniParent = boundScope.OriginalBackup;
            preparation.IniArtifact = artifact;
            for (var index = 0; index < backup.IniFiles.Count; index++)
            {
                var file = backup.IniFiles[index];
                if (!Changed(file))
                {
                    continue;
                }
                var resource = file.FileBinding!.ResourceDigest();
                var id = IniId(index);
                inFlight = id;
                inFlightResource = resource;
                // From the first changed file on, any failure is reported as Fail instead of
                // Blocked.
                rejected = false;
                update = null;
                acquiredOutput = null;
                stage = "resource intent";
                // The write intent is recorded and the head confirmed, then the file is re-read as
                // exactly original right before the update.
                await evidence.BeginWriteAsync(id, token).ConfigureAwait(false);
                await evidence.ConfirmHeadAsync().ConfigureAwait(false);
                ReadBoundFile(file, token, true);
                var entered = false;
                stage = "contextual dispatch";
                // The first callback confirms the evidence head. The second runs at setter entry:
                // it checks the recipe processes, confirms the head, rejects a repeated entry,
                // sets `entered` and adds the index to `IniMutationAttempts`. Both block
                // synchronously on the asynchronous evidence calls.
                update = _boundIniTransport!.Update(
                    file.FilePath,
                    BindingContext(backup),
                    file.FileBinding.ToOriginal(),
                    DecodeCanonicalIniBytes(file.OriginalBase64!),
                    DecodeCanonicalIniBytes(file.DesiredBase64!),
                    () => evidence.ConfirmHeadAsync().AsTask().GetAwaiter().GetResult(),
                    () =>
                    {
                        RequireFileRecipeProcesses(
                            BindingContext(backup),
                            token);
                        evidence.ConfirmHeadAsync().AsTask().GetAwaiter().GetResult();
                        if (entered)
                        {
                            throw new InvalidDataException(
                                "File setter entry was repeated.");
                        }
                        entered = true;
                        preparation.IniMutationAttempts.Add(index);
                    },
                    token);
                var native = update;
                // An update whose native write was never entered leaves no mutation attempt for
                // this index.
                if (!native.NativeWriteEntered)
                {
                    preparation.IniMutationAttempts.Remove(index);
                }
                // Any missing acknowledgement or readback is a failure. When the file's actual
                // state can be recorded, `inFlight` is cleared so the catch does not also mark it
                // uncertain, and the IOException is raised either way.
                if (!entered || !native.NativeWriteEntered
                    || !native.WriteSequenceCompleted
                    || !native.ReadbackMatches
                    || native.Outcome != ApplicationPreferenceFileOutcome.WrittenAndObserved)
                {
                    if (await RecordAcquiredIncompleteIniAsync(
                        file,
                        native,
                        entered,
                        file.FileBinding.ToOriginal(),
                        evidence,
                        id,
                        BoundResourceMutationEvidence.Hash(artifact.PayloadJson)).ConfigureAwait(false))
                    {
                        inFlight = null;
                    }
                    throw new IOException(
                        "The entered preference update did not retain a complete acknowledgement and readback.");
                }
                stage = "independent readback";
                // The transport's own readback is not enough: a separate read must show exactly
                // the desired bytes.
                var observation = ReadBoundFile(
                    file,
                    CancellationToken.None,
                    false);
                if (!SameBytes(
                    observation.Bytes!,
                    DecodeCanonicalIniBytes(file.DesiredBase64!)))
                {
                    throw new IOException("Preference target was not independently observed.");
                }
                stage = "completed resource receipt";
                // `acquiredOutput` is set before the receipt is written, so if recording fails the
                // catch can still ask whether a restore is possible for this output.
                var acquired = (
                    Context: file.FileBinding.ContextDigest(),
                    Selection: BoundResourceMutationEvidence.Hash(
                        artifact.PayloadJson),
                    Output: ApplicationIniFileBinding.ContentDigest(
                        observation.Bytes!));
                acquiredOutput = acquired;
                await evidence.ObserveAppliedAsync(
                    id,
                    acquired.Context,
                    acquired.Selection,
                    acquired.Output).ConfigureAwait(false);
                inFlight = null;
            }
            return OperationResult.Ok(
                "Selected preference content and Core resource receipts were verified;metadata restoration is not claimed.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Runs only when a write began without a receipt. If the evidence can already restore
            // the acquired output, nothing more is done. Otherwise the id is marked uncertain when
            // Core history has no record by this tweak for this original and resource, or when the
            // latest record for the resource is this tweak's latest one. A newer record by another
            // writer is left alone.
            if (evidence is not null && inFlight is not null)
            {
                try
                {
                    if (acquiredOutput is null
                        || !await evidence.CanRestoreAsync(
                            inFlight,
                            acquiredOutput.Value.Context,
                            acquiredOutput.Value.Selection,
                            acquiredOutput.Value.Output).ConfigureAwait(false))
                    {
                        var scope = acquiredScope
                            ?? throw new InvalidDataException(
                                "The acquired file scope is missing.");
                        var resource = inFlightResource
                            ?? throw new InvalidDataException(
                                "The selected file resource is missing.");
                        var loaded = await scope.LoadLatestAsync(CancellationToken.None)
                            .ConfigureAwait(false);
                        var prior = loaded.History.Records.Where(
                            row => row.Binding.OriginalBackup
                                    == scope.OriginalBackup
                                && row.Binding.WriterTweakId == Metadata.Id
                                && row.Binding.ResourceSha256 == resource).ToArray();
                        if (prior.Length == 0
                            || loaded.History.Records.LastOrDefault(
                                row => row.Binding.ResourceSha256 == resource)?.Binding
                                == prior[^1].Binding)
                        {
                            await evidence.MarkUncertainAsync(new[] { inFlight })
                                .ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception evidenceFailure)
                {
                    // A failure while handling the evidence returns Fail naming both exception
                    // types, even for a cancellation.
                    return OperationResult.Fail(
                        $"Preference update/evidence are incomplete ({ex.GetType().Name};{evidenceFailure.GetType().Name}).{IniUpdateDiagnostic(update)}");
                }
            }
            // Cancellation is rethrown only after the in-flight evidence has been handled.
            if (ex is OperationCanceledException)
            {
                throw;
            }

            return rejected
                ? OperationResult.Blocked(
                    $"Preference Apply blocked at {stage} before mutation ({ex.GetType().Name}).")
                : OperationResult.Fail(
                    $"Preference Apply is incomplete at {stage} ({ex.GetType().Name});the exact original remains preserved.{IniUpdateDiagnostic(update)}");
        }
        finally
        {
            // Non-recipe attempts complete under the `_pendingBackups` lock, passing whether the
            // attempt was rejected before any mutation.
            if (!IsBoundFileRecipe)
            {
                lock (_pendingBackups)
                {
                    preparation.TryCompleteApply(rejected);
                }
            }
        }
    }

    /// <summary>
    /// Every bound file, changed or not, must show its desired bytes, and the conflict callback
    /// records which index failed the context checks. On success the stored evidence head is
    /// confirmed as well. A conflict on a changed file retires that file's owner, so Verify never
    /// infers restore authority.
    /// </summary>
    private async ValueTask<OperationResult> VerifyBoundIniAsync(
        TweakExecutionContext context,
        ApplicationOptimizationBackup backup,
        PreparedApplicationAttempt preparation,
        CancellationToken token)
    {
        int? conflictingIndex = null;
        var completed = false;
        try
        {
            // The artifact stored by Apply is preferred, and the scope's original artifact is the
            // fallback.
            var artifact = preparation.IniArtifact
                ?? context.ResourceMutations?.OriginalArtifact
                ?? throw new InvalidDataException("Exact original is missing.");
            BoundScope(context, artifact);
            RequireBoundScope(backup);
            for (var index = 0; index < backup.IniFiles.Count; index++)
            {
                var file = backup.IniFiles[index];
                var observation = ReadBoundFile(
                    file,
                    token,
                    false,
                    () => conflictingIndex = index);
                if (!SameBytes(
                    observation.Bytes!,
                    DecodeCanonicalIniBytes(file.DesiredBase64!)))
                {
                    conflictingIndex = index;
                    throw new InvalidDataException("Current preference target differs.");
                }
            }
            var evidence = preparation.IniEvidence;
            if (evidence is not null)
            {
                await evidence.ConfirmHeadAsync().ConfigureAwait(false);
            }
            completed = true;
            return OperationResult.Ok(
                "Current selected preference content and acknowledged evidence remain verified.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // When the conflicting file is one that Apply writes, its mutation attempt is dropped
            // and its latest known owner is invalidated.
            if (conflictingIndex is { } conflict
                && Changed(backup.IniFiles[conflict]))
            {
                preparation.IniMutationAttempts.Remove(conflict);
                var evidence = preparation.IniEvidence;
                if (evidence is not null)
                {
                    try
                    {
                        await evidence.InvalidateLatestKnownOwnerAsync(IniId(conflict))
                            .ConfigureAwait(false);
                    }
                    catch (Exception evidenceFailure)
                    {
                        return OperationResult.Fail(
                            $"Preference verification/owner review are incomplete ({ex.GetType().Name};{evidenceFailure.GetType().Name}).");
                    }
                }
            }
            return OperationResult.Fail(
                $"Preference verification failed ({ex.GetType().Name});no restore authority was inferred.");
        }
        finally
        {
            // Verification completes under the same lock that Apply uses. The attempt is released
            // only after a successful verification.
            if (!IsBoundFileRecipe)
            {
                lock (_pendingBackups)
                {
                    preparation.TryCompleteVerification();
                }
                if (completed)
                {
                    ReleaseBoundAttempt(context.TransactionId, preparation);
                }
            }
        }
    }

    /// <summary>
    /// Restores each changed preference file, latest first, only while it still holds exactly its
    /// desired bytes under a known restore owner. Content changed by someone else is preserved and
    /// its owner retired; content already original resolves a known owner without a write.
    /// </summary>
    private async ValueTask<OperationResult> RestoreBoundIniAsync(
        TweakExecutionContext context,
        BackupArtifact artifact)
    {
        ApplicationOptimizationBackup backup;
        IResourceMutationExecutionScope scope;
        BoundResourceMutationEvidence evidence;
        // Any failure while loading the backup, scope or evidence returns Blocked before any file
        // is read.
        try
        {
            backup = ReadScopedRollbackBackup(artifact);
            RequireBoundScope(backup);
            scope = BoundScope(context, artifact);
            // An attempt rejected before mutation for this exact payload means nothing was
            // written, so it is released and the content is left as it is.
            if (!IsBoundFileRecipe && ReleaseRejectedAttempt(scope, artifact))
            {
                return OperationResult.Ok(
                    "No preference write was attempted;current content was left unchanged,not restored.");
            }
            evidence = Evidence(scope, artifact, backup);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return OperationResult.Blocked(
                $"Preference Restore is unavailable ({ex.GetType().Name});saved originals remain preserved.");
        }

        var selection = BoundResourceMutationEvidence.Hash(artifact.PayloadJson);
        // `live` is consulted only when neither a durable owner nor an incomplete owner exists for
        // a file.
        _pendingBackups.TryGetValue(scope.OriginalBackup.TransactionId, out var live);
        var failures = new List<string>();
        // Files are walked from the highest index down to zero.
        for (var index = backup.IniFiles.Count - 1; index >= 0; index--)
        {
            var file = backup.IniFiles[index];
            if (!Changed(file))
            {
                continue;
            }
            var id = IniId(index);
            var binding = file.FileBinding!;
            var contextDigest = binding.ContextDigest();
            ApplicationPreferenceFileUpdateResult? update = null;
            try
            {
                var original = DecodeCanonicalIniBytes(file.OriginalBase64);
                var observation = ReadBoundFile(file, CancellationToken.None, false);
                var current = observation.Bytes!;
                // A file that already holds its original is recorded as such and not written.
                if (SameBytes(current, original))
                {
                    await evidence.ObserveCurrentOriginalAsync(
                        id, contextDigest, selection, binding.OriginalContentSha256, true).ConfigureAwait(false);
                    continue;
                }
                // Content that is neither the original nor the desired bytes belongs to another
                // writer. Its owner is retired and the file is preserved.
                if (!SameBytes(current, DecodeCanonicalIniBytes(file.DesiredBase64)))
                {
                    await evidence.InvalidateLatestKnownOwnerAsync(id).ConfigureAwait(false);
                    throw new InvalidDataException("A changed preference file was preserved.");
                }
                var hash = ApplicationIniFileBinding.ContentDigest(current);
                if (await evidence.CanRestoreAsync(id, contextDigest, selection, hash).ConfigureAwait(false))
                {
                    await evidence.BeginRestoreAsync(id, contextDigest, selection, hash).ConfigureAwait(false);
                }
                else if (!await evidence.TryBeginIncompleteRestoreAsync(id, contextDigest, selection, hash)
                    .ConfigureAwait(false))
                {
                    // Without a durable owner, only the live attempt that entered this write may
                    // restore it; its evidence then records the remaining files too.
                    var knownOwner = live?.IniEvidence;
                    if (knownOwner is null
                        || !await knownOwner.AcknowledgeLiveRestoreAsync(id, contextDigest, selection, hash)
                            .ConfigureAwait(false))
                    {
                        throw new InvalidDataException("No current preference output owner is known.");
                    }
                    evidence = knownOwner;
                }
                // The chosen owner is captured once, so the setter callbacks confirm the head of
                // the evidence that authorized this file.
                var owner = evidence;
                var entered = false;
                // The expected before-state is the state just observed, so the transport writes
                // only over the desired bytes that were verified.
                update = _boundIniTransport!.Update(
                    file.FilePath,
                    BindingContext(backup),
                    ApplicationPreferenceFileUpdate.Require(observation.Information),
                    current,
                    original,
                    () => owner.ConfirmHeadAsync().AsTask().GetAwaiter().GetResult(),
                    () =>
                    {
                        RequireFileRecipeProcesses(BindingContext(backup), CancellationToken.None);
                        owner.ConfirmHeadAsync().AsTask().GetAwaiter().GetResult();
                        if (entered)
                        {
                            throw new InvalidDataException("File setter entry was repeated.");
                        }
                        entered = true;
                    },
                    CancellationToken.None);
                // An entered write is read back independently and recorded before any reported
                // failure is raised, so the evidence names what the file now holds.
                if (entered && update.NativeWriteEntered)
                {
                    var after = ReadBoundFile(file, CancellationToken.None, false).Bytes!;
                    if (SameBytes(after, original))
                    {
                        await evidence.ObserveOriginalAsync(
                            id, contextDigest, selection, binding.OriginalContentSha256).ConfigureAwait(false);
                    }
                    else
                    {
                        await evidence.ObserveEnteredIncompleteAsync(
                            id, contextDigest, selection, ApplicationIniFileBinding.ContentDigest(after))
                            .ConfigureAwait(false);
                        throw new IOException("The restored preference content was not independently observed.");
                    }
                }
                // Even after a matching readback, a missing acknowledgement or outcome still fails
                // this file.
                if (!entered || !update.WriteSequenceCompleted || !update.ReadbackMatches
                    || update.Outcome != ApplicationPreferenceFileOutcome.WrittenAndObserved)
                {
                    throw new IOException("The entered preference restore did not retain a complete acknowledgement and readback.");
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Each entry reads like "ini-3:IOException" followed by the update diagnostic.
                // Marking the id uncertain follows, and a failure there adds its type name.
                failures.Add($"{id}:{ex.GetType().Name}{IniUpdateDiagnostic(update)}");
                try { await evidence.MarkUncertainAsync(new[] { id }).ConfigureAwait(false); }
                catch (Exception evidenceFailure) when (evidenceFailure is not OutOfMemoryException)
                {
                    failures.Add(evidenceFailure.GetType().Name);
                }
            }
        }
        // The live attempt is released only when every file succeeded in non-recipe mode.
        if (failures.Count == 0 && !IsBoundFileRecipe && live is not null)
        {
            ReleaseBoundAttempt(scope.OriginalBackup.TransactionId, live);
        }
        return failures.Count == 0
            ? OperationResult.Ok("Saved preference content independently verified;file metadata restoration is not claimed.")
            : OperationResult.Fail("Preference recovery is incomplete: " + string.Join(";", failures));
    }

    /// <summary>
    /// An attempt rejected before mutation for this exact payload wrote nothing: it is released
    /// and true is returned, so Restore leaves the current state as it is.
    /// </summary>
    private bool ReleaseRejectedAttempt(IResourceMutationExecutionScope scope, BackupArtifact artifact)
    {
        // All three conditions must hold: a pending attempt exists for the original transaction,
        // it is in the Rejected state, and its backup JSON equals this payload.
        if (!_pendingBackups.TryGetValue(scope.OriginalBackup.TransactionId, out var attempt)
            || attempt.State != PreparedApplicationAttemptState.Rejected
            || attempt.BackupJson != artifact.PayloadJson)
        {
            return false;
        }
        ReleaseBoundAttempt(scope.OriginalBackup.TransactionId, attempt);
        return true;
    }

    /// <summary>
    /// Removes the entry only while the map still holds this very instance, so a newer attempt
    /// under the same transaction id stays in place. It uses the same lock as the completion calls
    /// in Apply and Verify.
    /// </summary>
    private void ReleaseBoundAttempt(
        Guid origin,
        PreparedApplicationAttempt preparation)
    {
        lock (_pendingBackups)
        {
            if (_pendingBackups.TryGetValue(origin, out var current)
                && ReferenceEquals(current, preparation))
            {
                _pendingBackups.TryRemove(origin, out _);
            }
        }
    }
}
