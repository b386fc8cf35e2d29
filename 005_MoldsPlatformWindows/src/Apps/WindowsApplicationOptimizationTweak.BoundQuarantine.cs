/*
 * Moves declared application directory trees between their original and quarantine paths through
 * an injected transport. Each step is checked against a captured backup and recorded in bound
 * mutation evidence. Detection captures a backup and rereads every original. Apply checks the
 * reserved artifact against the verified Core original, then moves each tree in list order,
 * opening an evidence write before each move. Verify rereads each tree at its quarantine side and
 * confirms the evidence head. Restore walks the list from last to first and moves back only
 * material that still matches its acquired hash under an owner the evidence accepts; file-recipe
 * instances share these moves but skip the attempt bookkeeping.
 */
using System.Diagnostics;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;

namespace Molds.Platform.Windows.Apps;

internal sealed partial class WindowsApplicationOptimizationTweak : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Tree-only constructor: chains with no Edge metadata ports, then accepts only a definition
    /// whose single domain is quarantine targets. It never sets `_boundFileRecipeProcesses`, so
    /// `IsBoundFileRecipe` stays false for instances built here unless the chained constructor sets
    /// it.
    /// </summary>
    internal WindowsApplicationOptimizationTweak(
        ApplicationOptimizationDefinition definition,
        Func<ApplicationOptimizationLevel, Guid, ApplicationOptimizationBackup> capture,
        IApplicationQuarantineResourceTransport trees)
        : this(definition, capture, null, null)
    {
        ArgumentNullException.ThrowIfNull(trees);
        // Needs at least one quarantine target and zero of every other target kind; for example,
        // one quarantine target plus one process name throws.
        if (definition.QuarantineTargets.Count == 0 ||
                definition.ProcessNames.Count + definition.RegistryTargets.Count + definition.ServiceTargets.Count +
                definition.TaskTargets.Count + definition.IniTargets.Count != 0)
        {
            throw new ArgumentException("Bound tree transport cannot omit another declared application domain.");
        }

        // ReadTree and MoveTreeAsync dereference this field with `!`, so tree operations depend on
        // a constructor having stored it.
        _boundQuarantineTransport = trees;
    }

    /// <summary>
    /// Evidence ids come from list position, so index 2 gives "quarantine-2". The order of
    /// backup.Quarantine must therefore stay the same across Apply, Verify and Restore for ids to
    /// line up.
    /// </summary>
    private static string TreeId(int index) => "quarantine-" + index;

    /// <summary>
    /// File-recipe instances hand off to the recipe scope check. Otherwise the backup must hold
    /// only quarantine entries, and every entry must pass the state validator.
    /// </summary>
    private void RequireTreeScope(ApplicationOptimizationBackup backup)
    {
        if (IsBoundFileRecipe)
        {
            RequireFileRecipeScope(backup);
            return;
        }
        // Any registry, service, task or ini entry, or any unreadable task path, is rejected. The
        // tree count must be between 1 and 64, so an empty list or 65 trees both throw.
        if (backup.Registry.Count + backup.Services.Count + backup.Tasks.Count + backup.IniFiles.Count +
                backup.UnreadableTaskPaths.Count != 0 ||
            backup.Quarantine.Count is < 1 or > 64)
        {
            throw new InvalidDataException("The complete tree-only selection is missing or includes another resource domain.");
        }
        foreach (var tree in backup.Quarantine)
        {
            ApplicationQuarantineState.Validate(tree);
        }
    }

    /// <summary>
    /// Builds the evidence that later Begin/Observe calls write against: one mutation spec per
    /// tree, holding its id, the root resource digest, and the expected hashes before (false) and
    /// after (true) the move.
    /// </summary>
    private BoundResourceMutationEvidence TreeEvidence(
        TweakExecutionContext context,
        BackupArtifact artifact,
        ApplicationOptimizationBackup backup)
    {
        if (IsBoundFileRecipe)
        {
            return FileRecipeEvidence(BoundScope(context, artifact), artifact, backup);
        }
        // RequireTreeScope runs first so that Quarantine[0] below exists.
        RequireTreeScope(backup);
        var scope = BoundScope(context, artifact);
        var first = ApplicationQuarantineState.Root(backup.Quarantine[0]);
        var mutations = backup.Quarantine.Select((item, index) => new BoundResourceMutationSpec(
                TreeId(index),
                ApplicationQuarantineState.Root(item).ResourceDigest(),
                ApplicationQuarantineState.Expected(item, false),
                ApplicationQuarantineState.Expected(item, true))).ToArray();
        // The constant 3 must equal the one Apply passes to MatchesVerifiedOriginal, or a reserved
        // artifact never matches. The context digest comes from the first tree only.
        return BoundResourceMutationEvidence.ForVerifiedOriginal(
            scope, artifact, Metadata.Id, scope.OriginalBackup.TransactionId, 3,
            first.ContextDigest(), mutations);
    }

    /// <summary>
    /// Accepts a transport observation only if it is complete, carries an original snapshot, and
    /// was taken inside the caller's timestamp window. The snapshot is then frozen and compared
    /// with the acquired snapshot; the resulting hash is discarded.
    /// </summary>
    private static ApplicationQuarantineSnapshot RequireTreeRead(
        ApplicationQuarantineSnapshot original,
        ApplicationQuarantineObservation? read,
        long started,
        long ended,
        Action? observedConflict = null)
    {
        if (read is null || !read.IsComplete || read.Original is null)
        {
            throw new InvalidDataException("Tree observation is incomplete,cached or outside this phase acquisition.");
        }
        var interval = ApplicationQuarantineState.Interval(read.Original);
        // Both ends of the observation interval must fall within [started, ended], so an
        // observation taken before this call began counts as stale and is refused.
        if (interval.Item1 < started || interval.Item2 > ended)
        {
            throw new InvalidDataException("Tree observation is incomplete,cached or outside this phase acquisition.");
        }
        var observed = ApplicationQuarantineState.FreezeAcquired(read.Original);
        // Observed may invoke observedConflict when the frozen state conflicts with the acquired
        // original; the caller uses that to remember which tree conflicted.
        _ = ApplicationQuarantineState.Observed(original, observed, observedConflict);
        return observed;
    }

    private ApplicationQuarantineSnapshot ReadTree(
        ApplicationQuarantineSnapshot original,
        bool atDestination,
        CancellationToken token,
        Action? observedConflict = null)
    {
        // The primary path is the side the tree should be on: the quarantine path when
        // atDestination is true, else the original path. The other side is passed as the
        // counterpart.
        token.ThrowIfCancellationRequested();
        // The timestamp is taken before the transport call, so RequireTreeRead can insist that the
        // observation was made during this read.
        var started = Stopwatch.GetTimestamp();
        var read = _boundQuarantineTransport!.Observe(
            atDestination ? original.QuarantinePath : original.OriginalPath,
            atDestination ? original.OriginalPath : original.QuarantinePath,
            ApplicationQuarantineReadScope.For(original),
            token);
       var result = RequireTreeRead(original, read, started, Stopwatch.GetTimestamp(), observedConflict);
        token.ThrowIfCancellationRequested();
        // A reader may return the tree from the opposite side. The conflict callback fires before
        // the throw, so Verify can still invalidate that tree's owner.
        if (result.OriginalPath != (atDestination ? original.QuarantinePath : original.OriginalPath))
        {
            observedConflict?.Invoke();
            throw new InvalidDataException("Tree reader returned the other namespace phase.");
        }
        return result;
    }

    /// <summary>
    /// Rereads every acquired original at its original path and throws on the first that no longer
    /// matches. Both Detect and Apply run this before any move.
    /// </summary>
    private void ValidateTreeOriginals(ApplicationOptimizationBackup backup, CancellationToken token)
    {
        RequireTreeScope(backup);
        foreach (var item in backup.Quarantine)
        {
            if (!ApplicationQuarantineState.OriginalMatches(
                    item, ReadTree(item, false, token), null))
            {
                throw new InvalidDataException("Acquired tree original changed before its selected mutation.");
            }
        }
    }

    /// <summary>
    /// Captures a fresh backup at the level selected in the context properties, with Balanced as
    /// the default, and wraps it in a candidate artifact. It then parses it back and checks each
    /// original in place. Applicable only reports that preparation is possible.
    /// </summary>
    private ValueTask<TweakDetection> DetectBoundQuarantine(
        TweakExecutionContext context, CancellationToken token)
    {
        try
        {
            var payloadJson = JsonSerializer.Serialize(_captureBackupState(
                ApplicationOptimizationContext.GetSelectedLevel(
                    context.Properties, ApplicationOptimizationLevel.Balanced), context.TransactionId));
            var candidate = new BackupArtifact
            {
                TweakId = Metadata.Id,
                SchemaVersion = BackupSchemaVersion,
                CapturedAtUtc = DateTimeOffset.UtcNow,
                PayloadJson = payloadJson
            };
            // Parsing through the same reader Restore uses means a capture that Restore could not
            // read is blocked here already.
            var backup = ReadScopedRollbackBackup(candidate);
            ValidateTreeOriginals(backup, token);
            return ValueTask.FromResult(TweakDetection.Applicable("Selected tree originals are acquired;" +
                                                                  "verified Core backup and separate dispatch authority are required."));
        }
        catch (Exception ex) when (IsExpectedMutationException(ex) || ex is InvalidDataException)
        {
            // Only expected mutation exceptions and InvalidDataException become Blocked; any other
            // exception propagates to the caller.
            return ValueTask.FromResult(TweakDetection.Blocked(
                $"Tree preparation is unavailable ({ex.GetType().Name})."));
        }
    }

    /// <summary>
    /// Moves every tree to quarantine under evidence. `rejected` stays true until the first write
    /// is opened, which separates Blocked (nothing begun) from Fail. `inFlight` names the tree
    /// between BeginWriteAsync and the move's return. `acquiredOutput` is filled only when a move
    /// reached its target hash.
    /// </summary>
    private async ValueTask<OperationResult> ApplyBoundQuarantineAsync(
        TweakExecutionContext context,
        ApplicationOptimizationBackup backup,
        PreparedApplicationAttempt preparation,
        CancellationToken token)
    {
        var rejected = true;
        BoundResourceMutationEvidence? evidence = null;
        string? inFlight = null;
        IResourceMutationExecutionScope? acquiredScope = null;
        string? inFlightResource = null;
        (string Context, string Output, string Final)? acquiredOutput = null;
        try
        {
            var artifact = context.ResourceMutations?.OriginalArtifact ??
                           throw new InvalidDataException("Verified Core original is missing.");
            var scope = BoundScope(context, artifact);
            acquiredScope = scope;
            // The reserved artifact must match the verified original for this tweak and
            // transaction, and the preparation's backup JSON must equal the artifact payload
            // exactly, character for character.
            var reserved = preparation.TreeArtifact;
            if (reserved is null ||
                !BoundResourceMutationEvidence.MatchesVerifiedOriginal(
                    scope, reserved, Metadata.Id, context.TransactionId, 3) ||
                preparation.BackupJson != artifact.PayloadJson)
            {
                throw new InvalidDataException("Reserved tree original differs from its verified parent.");
            }
            ValidateTreeOriginals(backup, token);
            // Recipe evidence is reused when present, so a mixed recipe records trees and files in
            // one evidence; the result is stored for Verify.
            evidence = preparation.RecipeEvidence ?? TreeEvidence(context, artifact, backup);
            preparation.TreeEvidence = evidence;
            for (var index = 0; index < backup.Quarantine.Count; index++)
            {
                var item = backup.Quarantine[index];
                var resource = ApplicationQuarantineState.Root(item).ResourceDigest();
                var id = TreeId(index);
                inFlight = id;
                inFlightResource = resource;
                // Cleared just before the first BeginWriteAsync; from here on any failure reports
                // Fail instead of Blocked.
                rejected = false;
                // Reset for each tree, so a previous tree's output is never used to judge this
                // tree's cleanup.
                acquiredOutput = null;
                await evidence.BeginWriteAsync(id, token).ConfigureAwait(false);
                var moved = await MoveTreeAsync(
                        item, false, evidence, id, artifact, token,
                        () => { },
                        IsBoundFileRecipe ? preparation : null,
                        (context, output, final) => acquiredOutput = (context, output, final)).ConfigureAwait(false);
                inFlight = null;
                if (!moved)
                {
                    throw new IOException("The entered tree operation did not retain a complete acknowledgement and acquired target.");
                }
                token.ThrowIfCancellationRequested();
            }
            return OperationResult.Ok("Selected tree namespace/content and resource receipts verified;" +
                                      "incidental timestamps/full security restoration are not claimed.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (evidence is not null && inFlight is not null)
            {
                try
                {
                    // If the move reached its applied output and the evidence can restore from
                    // those exact values, the write is left as is. Otherwise ownership is checked
                    // against stored history.
                    var confirmed = acquiredOutput is { } output &&
                                    await evidence.CanRestoreAsync(
                                            inFlight, output.Context, output.Output, output.Final)
                                        .ConfigureAwait(false);
                    if (!confirmed)
                    {
                        var scope = acquiredScope ??
                                    throw new InvalidDataException("The acquired tree scope is missing.");
                        var resource = inFlightResource ??
                                       throw new InvalidDataException("The selected tree resource is missing.");
                        // CancellationToken.None lets the history load run even when the Apply
                        // token is already canceled.
                        var loaded = await scope.LoadLatestAsync(CancellationToken.None)
                            .ConfigureAwait(false);
                        // Own records share this scope's original backup, this tweak as writer,
                        // and the in-flight resource digest.
                        var ownRecords = loaded.History.Records.Where(
                                record => record.Binding.OriginalBackup == scope.OriginalBackup
                                          && record.Binding.WriterTweakId == Metadata.Id
                                          && record.Binding.ResourceSha256 == resource)
                            .ToArray();
                        // Marks the tree uncertain when it has no own record, or when the newest
                        // record overall is its own latest. If another writer recorded after it,
                        // the mark is skipped.
                        if (ownRecords.Length == 0 || loaded.History.Records.LastOrDefault()?.Binding == ownRecords[^1].Binding)
                        {
                            await evidence.MarkUncertainAsync(new[] { inFlight }).ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception cleanup)
                {
                    // A cleanup failure returns Fail at once, so even a cancellation is reported
                    // as a result and not rethrown.
                    return OperationResult.Fail(
                        $"Tree operation/evidence incomplete ({ex.GetType().Name};{cleanup.GetType().Name}).");
                }
            }
            if (ex is OperationCanceledException)
            {
                throw;
            }
            // A TreePhaseException adds its diagnostic to the Fail message; Blocked carries only
            // the exception type name.
            return rejected
                ? OperationResult.Blocked(
                    $"Tree Apply blocked before mutation ({ex.GetType().Name}).")
                : OperationResult.Fail(
                    $"Tree Apply incomplete ({ex.GetType().Name});originals remain preserved." +
                    (ex is TreePhaseException tree ? tree.Diagnostic : null));
        }
        finally
        {
            // File-recipe instances leave attempt completion to their own path. Tree-only
            // instances complete the prepared attempt under the `_pendingBackups` lock, passing
            // whether the attempt was rejected.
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
    /// Moves one tree (restore false: original to quarantine; true: back) and classifies the
    /// outcome into evidence. It returns true only when the native call was entered, acknowledged,
    /// had no transport failures, and an independent reread shows the target hash. Every other
    /// outcome throws.
    /// </summary>
    private async ValueTask<bool> MoveTreeAsync(
        ApplicationQuarantineSnapshot original,
        bool restore,
        BoundResourceMutationEvidence evidence,
        string id,
        BackupArtifact artifact,
        CancellationToken token,
        Action entering,
        PreparedApplicationAttempt? recipe = null,
        Action<string, string, string>? acquiredCompletedOutput = null)
    {
        var entered = false;
        string? source = restore ? original.QuarantinePath : original.OriginalPath;
        var destination = restore ? original.OriginalPath : original.QuarantinePath;
        var started = Stopwatch.GetTimestamp();
        var root = ApplicationQuarantineState.Root(original);
        var beforeHash = ApplicationQuarantineState.Expected(original, restore);
        var afterHash = ApplicationQuarantineState.Expected(original, !restore);
        // The move context carries the root's machine and actor digests, and the read scope is
        // derived from the acquired snapshot.
        var result = _boundQuarantineTransport!.Move(
            source,
            destination,
            new ApplicationIniFileContext(root.MachineSha256, root.ActorSha256),
            ApplicationQuarantineReadScope.For(original),
            _ => { },
            () =>
            {
                entered = true;
                entering();
            },
            token);
        // If the native call never started or gave no post-entry observation, nothing is recorded
        // and the phase exception is marked not entered (false).
        if (!entered || result is not { Dispatch: { NativeCallEntered: true }, AfterEntry: not null })
        {
            throw new TreePhaseException(result.Dispatch, false, result.TransportFailures);
        }
        var after = RequireTreeRead(original, result.AfterEntry, started, Stopwatch.GetTimestamp());
        // A second read on whichever side the post-entry snapshot reports must agree with it. It
        // uses CancellationToken.None so an entered move always gets verified.
        var independent = ReadTree(original, after.OriginalPath == original.QuarantinePath, CancellationToken.None);
        if (!ApplicationQuarantineState.OriginalMatches(after, independent, null))
        {
            throw new InvalidDataException("Independent output differs from this entered tree operation.");
        }
        var hash = ApplicationQuarantineState.Observed(original, after, null);
        // The selection hash covers the whole payload JSON; Restore computes the same value from
        // the same artifact.
        var hashIni = BoundResourceMutationEvidence.Hash(artifact.PayloadJson);
        // Still at the original hash means the tree is where it started. During Apply this is
        // recorded as current-original and then thrown below, because afterHash differs. During
        // Restore, afterHash is the original hash, so a completed restore takes this branch,
        // records ObserveOriginalAsync and returns true.
        if (hash == ApplicationQuarantineState.Expected(original, false))
        {
            if (restore)
            {
                await evidence.ObserveOriginalAsync(
                    id, root.ContextDigest(), hashIni, hash).ConfigureAwait(false);
            }
            else
            {
                await evidence.ObserveCurrentOriginalAsync(
                    id, root.ContextDigest(), hashIni, hash, false).ConfigureAwait(false);
            }
        }
        else if (hash == afterHash && result.Dispatch.NativeAcknowledged
                                   && result.TransportFailures.Count == 0)
        {
            // The output is reported before ObserveAppliedAsync, so Apply's cleanup can test
            // CanRestoreAsync with exactly these values even if the observe call fails.
            acquiredCompletedOutput?.Invoke(root.ContextDigest(), hashIni, hash);
            await evidence.ObserveAppliedAsync(
                id, root.ContextDigest(), hashIni, hash).ConfigureAwait(false);
        }
        else
        {
            await evidence.ObserveEnteredIncompleteAsync(
                id, root.ContextDigest(), hashIni, hash).ConfigureAwait(false);
        }
        // Any path short of a clean target ends in an entered phase exception (true), after the
        // outcome has already been recorded above.
        if (hash != afterHash || !result.Dispatch.NativeAcknowledged
                              || result.TransportFailures.Count != 0)
        {
            throw new TreePhaseException(
                result.Dispatch, true, result.TransportFailures);
        }
        // For recipes, both parent bindings of the moved tree are saved under their resource
        // digests; a later write under the same digest replaces an earlier one.
        if (recipe is not null)
        {
            var parents = ApplicationQuarantineState.ParentBindings(after);
            recipe.RecipeParentCohorts[parents.Item1.ResourceDigest()] = parents.Item1;
            recipe.RecipeParentCohorts[parents.Item2.ResourceDigest()] = parents.Item2;
        }
        return true;
    }

    /// <summary>
    /// Rereads every tree at its quarantine side and requires the acquired target hash, then
    /// confirms the evidence head. `acquiredConflict` remembers the index of the tree that
    /// conflicted, so only that tree's owner gets invalidated.
    /// </summary>
    private async ValueTask<OperationResult> VerifyBoundQuarantineAsync(
        TweakExecutionContext context,
        ApplicationOptimizationBackup backup,
        PreparedApplicationAttempt preparation,
        CancellationToken token)
    {
        var completed = false;
        int? acquiredConflict = null;
        try
        {
            var artifact = preparation.TreeArtifact ??
                           throw new InvalidDataException("Tree original is missing.");
            // Its result is discarded; only what the call checks or throws matters here.
            _ = BoundScope(context, artifact);
            for (var index = 0; index < backup.Quarantine.Count; index++)
            {
                // The lambda captures the loop variable; in C# each `for` iteration shares it, and
                // it is read at once inside the synchronous ReadTree.
                var observed = ReadTree(backup.Quarantine[index], true, token, () => acquiredConflict = index);
                if (ApplicationQuarantineState.Observed(backup.Quarantine[index], observed, null) !=
                    ApplicationQuarantineState.Expected(backup.Quarantine[index], true))
                {
                    acquiredConflict = index;
                    throw new InvalidDataException("Current tree target differs.");
                }
            }
            // Relies on Apply having stored TreeEvidence; if it is null, the resulting exception
            // falls to the catch below as a failure.
            await preparation.TreeEvidence!.ConfirmHeadAsync().ConfigureAwait(false);
            completed = true;
            return OperationResult.Ok("Selected tree target and acknowledged resource history remain verified.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Cancellation that did not come from this token falls through to here. Only a known
            // conflicting tree has its latest owner invalidated.
            if (acquiredConflict is { } conflict)
            {
                var conflictEvidence = preparation.TreeEvidence;
                if (conflictEvidence is not null)
                {
                    try
                    {
                        await conflictEvidence.InvalidateLatestKnownOwnerAsync(TreeId(conflict)).ConfigureAwait(false);
                    }
                    catch (Exception cleanup)
                    {
                        return OperationResult.Fail(
                            $"Tree verification/evidence incomplete ({ex.GetType().Name};{cleanup.GetType().Name}).");
                    }
                }
            }
            return OperationResult.Fail(
                $"Tree verification failed ({ex.GetType().Name});no restore authority inferred.");
        }
        finally
        {
            // Verification is always marked complete under the lock. The bound attempt is released
            // only after a full success, so a failed Verify keeps it in `_pendingBackups` for
            // Restore to find.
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
    /// Moves each quarantined item back, latest first, only while it still sits at its quarantine
    /// path with exactly its acquired material under a known restore owner. An item already back
    /// with its original material resolves a known owner without a move.
    /// </summary>
    private async ValueTask<OperationResult> RestoreBoundQuarantineAsync(
        TweakExecutionContext context,
        BackupArtifact artifact)
    {
        ApplicationOptimizationBackup backup;
        IResourceMutationExecutionScope scope;
        BoundResourceMutationEvidence evidence;
        try
        {
            // Parsing, scope checks and evidence construction all happen before any move; a
            // failure in any of them returns Blocked and leaves resources untouched.
            backup = ReadScopedRollbackBackup(artifact);
            RequireTreeScope(backup);
            scope = BoundScope(context, artifact);
            // A tree-only attempt that was rejected before mutation is released and reported as
            // unchanged, without reading any tree.
            if (!IsBoundFileRecipe && ReleaseRejectedAttempt(scope, artifact))
            {
                return OperationResult.Ok(
                    "No tree operation was attempted;current resources were left unchanged,not restored.");
            }
            evidence = TreeEvidence(context, artifact, backup);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return OperationResult.Blocked(
                $"Tree Restore is unavailable ({ex.GetType().Name});saved originals remain preserved.");
        }

        // Same selection hash that MoveTreeAsync records, so evidence lookups line up.
        var selection = BoundResourceMutationEvidence.Hash(artifact.PayloadJson);
        // The live attempt keyed by the original transaction may be absent; it then provides no
        // fallback owner.
        _pendingBackups.TryGetValue(scope.OriginalBackup.TransactionId, out var live);
        var failures = new List<string>();
        // Reverse order undoes moves from the newest to the oldest. A failure on one tree is
        // collected, and the loop goes on to the rest.
        for (var index = backup.Quarantine.Count - 1; index >= 0; index--)
        {
            var item = backup.Quarantine[index];
            var id = TreeId(index);
            var contextDigest = ApplicationQuarantineState.Root(item).ContextDigest();
            try
            {
                // If the original path exists, nothing is moved. It must still hold the acquired
                // original, which is then recorded as current-original (true).
                if (PathExists(item.OriginalPath))
                {
                    if (!ApplicationQuarantineState.OriginalMatches(item, ReadTree(item, false, CancellationToken.None), null))
                    {
                        throw new InvalidDataException("The original location holds other material;nothing was moved.");
                    }
                    await evidence.ObserveCurrentOriginalAsync(
                        id, contextDigest, selection, ApplicationQuarantineState.Expected(item, false), true)
                        .ConfigureAwait(false);
                    continue;
                }
                // Otherwise the tree must sit at its quarantine path with exactly the acquired
                // target hash. Changed material invalidates its owner and is left in place.
                var hash = ApplicationQuarantineState.Observed(item, ReadTree(item, true, CancellationToken.None), null);
                if (hash != ApplicationQuarantineState.Expected(item, true))
                {
                    await evidence.InvalidateLatestKnownOwnerAsync(id).ConfigureAwait(false);
                    throw new InvalidDataException("A changed quarantined resource was preserved.");
                }
                // Ownership is tried in order: a full restore, then an incomplete-restore start,
                // then the live attempt's evidence acknowledging a live restore.
                if (await evidence.CanRestoreAsync(id, contextDigest, selection, hash).ConfigureAwait(false))
                {
                    await evidence.BeginRestoreAsync(id, contextDigest, selection, hash).ConfigureAwait(false);
                }
                else if (!await evidence.TryBeginIncompleteRestoreAsync(id, contextDigest, selection, hash)
                    .ConfigureAwait(false))
                {
                    var knownOwner = live?.TreeEvidence;
                    if (knownOwner is null
                        || !await knownOwner.AcknowledgeLiveRestoreAsync(id, contextDigest, selection, hash)
                            .ConfigureAwait(false))
                    {
                        throw new InvalidDataException("No current tree output owner is known.");
                    }
                    // From here on, this and every later tree in the loop records into the live
                    // owner's evidence.
                    evidence = knownOwner;
                }
                // CancellationToken.None keeps a restore from being cut off part-way through a
                // move.
                if (!await MoveTreeAsync(item, true, evidence, id, artifact, CancellationToken.None, () => { })
                    .ConfigureAwait(false))
                {
                    throw new IOException("The entered tree restore did not complete.");
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Each failure records the tree id, exception type and any phase diagnostic.
                // Marking uncertain is attempted even after this, and its own failure is listed
                // too.
                failures.Add($"{id}:{ex.GetType().Name}{(ex as TreePhaseException)?.Diagnostic}");
                try { await evidence.MarkUncertainAsync(new[] { id }).ConfigureAwait(false); }
                catch (Exception evidenceFailure) when (evidenceFailure is not OutOfMemoryException)
                {
                    failures.Add(evidenceFailure.GetType().Name);
                }
            }
        }
        // The live attempt is released only when every tree resolved without failure.
        if (failures.Count == 0 && !IsBoundFileRecipe && live is not null)
        {
            ReleaseBoundAttempt(scope.OriginalBackup.TransactionId, live);
        }
        return failures.Count == 0
            ? OperationResult.Ok("Saved tree namespace and content independently verified;timestamps and full security restoration are not claimed.")
            : OperationResult.Fail("Tree recovery is incomplete: " + string.Join(";", failures));
    }

    /// <summary>
    /// An instance counts as a file recipe exactly when a process observer was bound, which only
    /// the recipe constructor below does.
    /// </summary>
    private bool IsBoundFileRecipe => _boundFileRecipeProcesses is not null;

    /// <summary>
    /// Recipe without browser policies: policies go down as null. The main constructor then rejects
    /// an Edge id and any definition with registry, service or task targets.
    /// </summary>
    internal WindowsApplicationOptimizationTweak(
        ApplicationFileRecipeCapture capture,
        IApplicationIniFileResourceTransport files,
        IApplicationQuarantineResourceTransport quarantine,
        IApplicationProcessActivityObserver processes)
        : this((capture ?? throw new ArgumentNullException(nameof(capture))).Definition,
               capture.Capture,
               files,
               quarantine,
               processes,
               null)
    {
        _boundFileRecipeCapture = capture;
    }

    /// <summary>
    /// Mixed recipe with browser policies. Edge ids get the capture's version and domain-join
    /// readers; other ids get null readers.
    /// </summary>
    internal WindowsApplicationOptimizationTweak(
        ApplicationFileRecipeCapture capture,
        IApplicationIniFileResourceTransport files,
        IApplicationQuarantineResourceTransport quarantine,
        IApplicationProcessActivityObserver processes,
        IApplicationBrowserPolicyResourceTransport policies)
        : this((capture ?? throw new ArgumentNullException(nameof(capture))).Definition,
               capture.Capture,
               files,
               quarantine,
               processes,
               policies,
               capture.Definition.Id == "apps.optimize-edge"
                   ? capture.ReadEdgeBrowserVersions
                   : null,
               capture.Definition.Id == "apps.optimize-edge"
                   ? capture.ReadEdgeAdDomainJoined
                   : null)
    {
        // The capture must carry a browser-policy selection and must use these very transports.
        if (!capture.HasBrowserPolicySelection || !capture.UsesTransports(files, quarantine))
        {
            throw new InvalidDataException(
                "Mixed recipe omitted or replaced its acquired resource transports.");
        }

        _boundFileRecipeCapture = capture;
    }

    /// <summary>
    /// Validates the domains a file recipe may hold before binding its transports. Edge must supply
    /// policies and both metadata readers, and must match its catalog definition in every target
    /// list, process name list and install-evidence path list. Non-Edge definitions may not supply
    /// Edge readers.
    /// </summary>
    internal WindowsApplicationOptimizationTweak(
        ApplicationOptimizationDefinition definition,
        Func<ApplicationOptimizationLevel, Guid, ApplicationOptimizationBackup> capture,
        IApplicationIniFileResourceTransport files,
        IApplicationQuarantineResourceTransport quarantine,
        IApplicationProcessActivityObserver processes,
        IApplicationBrowserPolicyResourceTransport? policies = null,
        Func<CancellationToken, ApplicationBinaryVersion[]>? readEdgeBrowserVersions = null,
        Func<bool?>? readEdgeAdDomainJoined = null)
        : this(definition, capture, readEdgeBrowserVersions, readEdgeAdDomainJoined)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(quarantine);
        ArgumentNullException.ThrowIfNull(processes);
        var edge = definition.Id == "apps.optimize-edge";
        if (edge)
        {
            var expected = WindowsApplicationOptimizationCatalog.FileRecipeDefinition("apps.optimize-edge");
            if (policies is null || readEdgeBrowserVersions is null || readEdgeAdDomainJoined is null ||
                !definition.RegistryTargets.SequenceEqual(expected.RegistryTargets) ||
                !definition.ServiceTargets.SequenceEqual(expected.ServiceTargets) ||
                !definition.TaskTargets.SequenceEqual(expected.TaskTargets) ||
                !definition.IniTargets.SequenceEqual(expected.IniTargets) ||
                !definition.QuarantineTargets.SequenceEqual(expected.QuarantineTargets) ||
                !definition.ProcessNames.SequenceEqual(expected.ProcessNames) ||
                !definition.InstallEvidencePaths.SequenceEqual(expected.InstallEvidencePaths))
            {
                throw new InvalidDataException(
                    "Complete Edge declarations and explicit metadata ports are required.");
            }
        }
        else if (readEdgeBrowserVersions is not null || readEdgeAdDomainJoined is not null)
        {
            throw new InvalidDataException("Edge metadata ports cannot qualify another application.");
        }
        // Registry, service and task targets require policies; policies are allowed only for the
        // Edge id or "apps.optimize-brave". At least one ini or quarantine target is required. Up
        // to 64 process names are allowed, each non-blank, at most 260 chars and without
        // backslash, slash or NUL; names must be unique ignoring case, so "a.exe" and "A.EXE"
        // throw.
        if ((policies is null &&
             definition.RegistryTargets.Count + definition.ServiceTargets.Count + definition.TaskTargets.Count != 0) ||
            (policies is not null && definition.Id != "apps.optimize-brave" && !edge) ||
            definition.IniTargets.Count + definition.QuarantineTargets.Count == 0 ||
            definition.ProcessNames.Count > 64 || definition.ProcessNames.Any(name =>
                string.IsNullOrWhiteSpace(name) || name.Length > 260 || name.IndexOfAny(['\\', '/', '\0']) >= 0) ||
            definition.ProcessNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
            definition.ProcessNames.Count)
        {
            throw new ArgumentException("Bound file recipe cannot omit another declared domain or process scope.");
        }
        _boundIniTransport = files;
        _boundQuarantineTransport = quarantine;
        _boundFileRecipeProcesses = processes;
        // The names are copied into a new collection at construction.
        _boundFileRecipeProcessNames = [.. definition.ProcessNames];
        _boundBrowserPolicies = policies;
        // Binding browser policies clears the stored reason that native forwarding is unavailable.
        if (policies is not null)
        {
            _nativeForwardUnavailableReason = null;
        }
    }

    /// <summary>
    /// True when any ini entry changed, any quarantine entry exists, or any registry policy
    /// changed; a single quarantine entry counts as a write by itself.
    /// </summary>
    private static bool HasFileRecipeWrites(ApplicationOptimizationBackup backup) =>
        backup.IniFiles.Any(Changed) || backup.Quarantine.Count > 0 ||
        backup.Registry.Any(PolicyChanged);
}
