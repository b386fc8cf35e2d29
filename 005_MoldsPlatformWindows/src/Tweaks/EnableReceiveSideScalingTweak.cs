/*
 * Enables receive side scaling on the active physical adapters named in the system profile,
 * through a detect, backup, apply, verify and rollback sequence. Detection reads a snapshot from
 * the startup coordinator or a live capture, and backup freezes the in-scope adapters, recording
 * the disabled ones as targets. Apply rechecks that the scope is unchanged and compare-and-sets
 * each target to enabled; verify compares a fresh read with the expected snapshot; rollback writes
 * originals back adapter by adapter. Instance state links the calls: apply needs an unused backup
 * from the same transaction and context, and verify needs a completed apply. When the context
 * carries a resource-mutation scope, writes are bracketed by evidence records so an interrupted
 * run can be reconciled.
 */
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Networking;
using Molds.Platform.Windows.Startup;

namespace Molds.Platform.Windows.Tweaks;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public sealed class EnableReceiveSideScalingTweak : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Reads a full RSS snapshot; every scope read, including post-write readbacks, goes through
    /// this delegate.
    /// </summary>
    private readonly Func<CancellationToken, ValueTask<ReceiveSideScalingSnapshot>> _capture;
    /// <summary>
    /// Writes the desired adapter state given the expected current one; rollback always uses this
    /// overload, even when the attempt-aware one is present.
    /// </summary>
    private readonly Func<ReceiveSideScalingAdapter, ReceiveSideScalingAdapter, CancellationToken, ValueTask> _compareAndSet;
    /// <summary>
    /// Optional attempt-aware write; when present, apply uses it so a not-entered exception the
    /// attempt accepts can drop the adapter from the attempted set.
    /// </summary>
    private readonly Func<ReceiveSideScalingAdapter, ReceiveSideScalingAdapter, NetworkCompareWriteAttempt, CancellationToken, ValueTask>? _compareAndSetWithAttempt;
    /// <summary>
    /// Passed with the artifact to SelectAcquiredConflictRetirements whenever evidence is created.
    /// </summary>
    private readonly List<(BackupArtifact Artifact, HashSet<string> Identities)> _acquiredConflictRetirements = [];
    /// <summary>
    /// Set only at the end of a successful CaptureBackupAsync and reset at the start of every
    /// capture.
    /// </summary>
    private PreparedBackup? _prepared;
    /// <summary>
    /// Frozen copy of the returned artifact; it is the evidence parent during apply and is
    /// rechecked by verify.
    /// </summary>
    private BackupArtifact? _preparedArtifact;
    /// <summary>
    /// Created during apply only when the context supplies a mutation scope; null means writes run
    /// without evidence records.
    /// </summary>
    private NetworkSnapshotResourceEvidence? _resourceEvidence;
    /// <summary>
    /// True only through the internal constructor; with the public constructor CreateEvidence
    /// throws, so a bound scope makes apply and schema 2 rollback return Blocked.
    /// </summary>
    private readonly bool _resourceEvidenceQualified;
    /// <summary>
    /// Set just before the first write and never cleared by rollback, so a second apply on the same
    /// backup is refused.
    /// </summary>
    private bool _applyStarted;
    /// <summary>
    /// Set only after every target loop finishes; verify requires it, and failed evidence checks or
    /// a matching rollback clear it.
    /// </summary>
    private bool _applyCompleted;
    /// <summary>
    /// Interface GUIDs whose write was dispatched or may have been; without evidence, rollback
    /// reverts only these.
    /// </summary>
    private readonly HashSet<Guid> _attempted = [];
    public bool SupportsResourceMutationEvidence => _resourceEvidenceQualified;

    public TweakMetadata Metadata { get; } = new()
    {
        Id = "network.enable-rss",
        Name = "Enable Receive Side Scaling",
        Description = "Enables RSS only on active physical adapters that expose RSS support. The adapter can restart briefly and momentarily interrupt the connection.",
        Classification = TweakClassification.HardwareSpecific,
        Decision = ProductDecision.Core,
        Reversibility = Reversibility.Simple,
        RequiresRestart = false,
        Evidence =
        [
            "https://learn.microsoft.com/powershell/module/netadapter/get-netadapterrss",
            "https://learn.microsoft.com/powershell/module/netadapter/enable-netadapterrss",
            "https://learn.microsoft.com/windows-hardware/drivers/network/introduction-to-receive-side-scaling"
        ]
    };

    /// <summary>
    /// Binds all three delegates to one ReceiveSideScalingStore and leaves resource evidence
    /// unqualified.
    /// </summary>
    public EnableReceiveSideScalingTweak()
    {
        var store = new ReceiveSideScalingStore();
        _capture = store.CaptureAsync;
        _compareAndSet = store.CompareAndSetAsync;
        _compareAndSetWithAttempt = store.CompareAndSetWithAttemptAsync;
    }

    /// <summary>
    /// Takes injected delegates and marks resource evidence as qualified; the attempt-aware writer
    /// may be omitted, in which case apply falls back to the plain writer.
    /// </summary>
    internal EnableReceiveSideScalingTweak(
        Func<CancellationToken, ValueTask<ReceiveSideScalingSnapshot>> capture,
        Func<ReceiveSideScalingAdapter, ReceiveSideScalingAdapter, CancellationToken, ValueTask> compareAndSet,
        Func<ReceiveSideScalingAdapter, ReceiveSideScalingAdapter, NetworkCompareWriteAttempt, CancellationToken, ValueTask>? compareAndSetWithAttempt = null)
    {
        _resourceEvidenceQualified = true;
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _compareAndSet = compareAndSet ?? throw new ArgumentNullException(nameof(compareAndSet));
        _compareAndSetWithAttempt = compareAndSetWithAttempt;
    }

    public async ValueTask<TweakDetection> DetectAsync(
        TweakExecutionContext context,
        CancellationToken cancellationToken)
    {
        // Elevation is checked before any read, so a non-elevated run never touches adapter state.
        if (!context.System.IsElevated)
            return TweakDetection.Blocked(
                "Administrator privileges are required to manage RSS.");

        // An empty set covers both no eligible adapters and adapters whose ids failed to parse as
        // GUIDs.
        var candidateIds = GetCandidateIds(context.System);
        if (candidateIds.Count == 0)
            return TweakDetection.NotApplicable(
                "No active physical adapter is eligible.");
        ReceiveSideScalingSnapshot observed;
        // The coordinator may return a startup snapshot already bound to these candidates; a null
        // result falls back to a live capture.
        var bound = await WindowsStartupDetectionSnapshotCoordinator
            .TryGetReceiveSideScalingAsync(
                context,
                candidateIds,
                cancellationToken)
            .ConfigureAwait(false);
        observed = bound ?? await _capture(cancellationToken).ConfigureAwait(false);
        // Detection validates with allowEmpty false, unlike the scope reads used by backup and
        // apply.
        ReceiveSideScalingStore.ValidateSnapshot(observed, allowEmpty: false);
        // Adapters present in the snapshot but absent from the profile candidates are ignored.
        var eligible = SelectTargets(observed, candidateIds);
        if (eligible.Adapters.Count == 0)
            return TweakDetection.NotApplicable(
                "No supported RSS target was exposed.");
        // Compliance needs every selected adapter enabled; for adapters A enabled and B disabled
        // the result is Applicable with detail "A=enabled, B=disabled".
        return eligible.Adapters.All(static value => value.Enabled)
            ? TweakDetection.AlreadyCompliant(
                "RSS is enabled on the selected adapters.",
                Format(eligible.Adapters))
            : TweakDetection.Applicable(
                "RSS can be enabled; the adapter may restart and interrupt connectivity.",
                Format(eligible.Adapters));
    }

    public async ValueTask<BackupArtifact> CaptureBackupAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // A new attempt cannot overwrite an unresolved prior one.
        if (_applyStarted &&
            (_attempted.Count > 0 || _resourceEvidence?.HasDispatchedIntent == true))
            throw new InvalidOperationException(
                "Prior attempts must be resolved before a new backup.");
        // All per-attempt state is cleared before the elevation check, so a failed or cancelled
        // capture leaves no usable backup behind.
        _prepared = null;
        _preparedArtifact = null;
        _resourceEvidence = null;
        _applyStarted = false;
        _applyCompleted = false;
        _attempted.Clear();
        cancellationToken.ThrowIfCancellationRequested();
        // An empty transaction id is rejected here because ValidateBackup and the evidence records
        // both depend on a real id.
        if (!context.System.IsElevated || context.TransactionId == Guid.Empty)
            throw new InvalidOperationException(
                "A valid elevated transaction is required for backup.");
        // ReadScopeAsync throws if any selected adapter is not Up, so backup never captures an
        // inactive adapter.
        var before = await ReadScopeAsync(context, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Only disabled adapters become targets; already enabled ones stay in Original so apply
        // and verify can check they were left unchanged.
        var targetIds = before.Adapters.Where(NeedsChange)
            .Select(static value => value.InterfaceGuid).ToArray();
        if (targetIds.Length == 0)
            throw new InvalidDataException(
                "No noncompliant RSS target remains for this transaction.");
        // The adapters are copied into a new snapshot instance held by the backup.
        var prepared = new PreparedBackup(
            context.TransactionId,
            context.System.OperatingSystemVersion.ToString(),
            context.System.Architecture,
            new ReceiveSideScalingSnapshot([.. before.Adapters]),
            targetIds);
        ValidateBackup(prepared);
        // Schema 2 stores the whole serialized PreparedBackup; rollback still reads schema 1
        // payloads holding a bare snapshot.
        var backup = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 2,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = JsonSerializer.Serialize(prepared)
        };
        // This last cancellation check precedes the state assignment, so a cancelled capture
        // leaves _prepared null.
        cancellationToken.ThrowIfCancellationRequested();
        _prepared = prepared;
        _preparedArtifact = NetworkSnapshotResourceEvidence.Freeze(backup);
        return backup;
    }

    public async ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Blocks when there is no backup, the transaction or build, architecture or elevation
        // differs, or an apply already started, allowing one apply per backup.
        if (_prepared is null || _prepared.TransactionId != context.TransactionId
            || !ContextMatches(context, _prepared) || _applyStarted)
            return OperationResult.Blocked(
                "Apply requires an unused backup bound to this transaction and context.");
        // The fresh read must match the saved snapshot adapter for adapter by record equality, so
        // any change in status, name or enabled state blocks before any write.
        var fresh = await ReadScopeAsync(context, cancellationToken);
        if (!SameSnapshot(fresh, _prepared.Original))
            return OperationResult.Blocked(
                "The selected Network scope changed after backup; no target was written.");
        cancellationToken.ThrowIfCancellationRequested();
        // Evidence is used only when the context supplies a mutation scope.
        var boundScope = context.ResourceMutations;
        if (boundScope is not null)
        {
            // An evidence creation failure returns Blocked while _applyStarted is still false, so
            // a new backup can still be captured.
            try { _resourceEvidence = CreateEvidence(boundScope, _preparedArtifact ?? throw new InvalidDataException("Captured Network artifact is missing."), _prepared); }
            catch (InvalidDataException) { return OperationResult.Blocked("The Network original is not the exact verified schema2 parent; no write was made."); }
        }
        // Set before the loop so CaptureBackupAsync refuses to discard a partial attempt that may
        // have written.
        _applyStarted = true;
        // Targets are written in saved order; non-targets are never written.
        foreach (var original in _prepared.Original.Adapters.Where(
                         value => _prepared.Targets.Contains(value.InterfaceGuid)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var id = ResourceId(original);
            try
            {
                if (_resourceEvidence is not null)
                {
                    // Intent is persisted first, then the adapter is re-read to prove it did not
                    // change while the intent was stored, and only then is the head confirmed.
                    await _resourceEvidence.IntentAsync(id, cancellationToken).ConfigureAwait(false);
                    var precheck = await ReadScopeAsync(context, cancellationToken).ConfigureAwait(false);
                    var precheckObject = precheck.Adapters.SingleOrDefault(v => KeyEquals(v.InterfaceGuid, original.InterfaceGuid));
                    if (precheckObject is null || !SameObject(precheckObject, original))
                        throw new InvalidDataException("Network state changed during durable intent persistence.");
                    await _resourceEvidence.ConfirmHeadAsync().ConfigureAwait(false);
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Recorded before the write so a write that throws partway is still treated as
                // attempted by rollback.
                _attempted.Add(original.InterfaceGuid);
                var desired = Desired(original);
                var attempt = NetworkCompareWriteAttempt.ForRss(original, desired);
                try
                {
                    // The attempt object lets the writer signal whether the write was actually
                    // entered.
                    if (_compareAndSetWithAttempt is not null)
                        await _compareAndSetWithAttempt(original, desired, attempt, cancellationToken)
                            .ConfigureAwait(false);
                    else await _compareAndSet(original, desired, cancellationToken).ConfigureAwait(false);
                }
                catch (NetworkCompareWriteAttempt.NetworkWriteNotEnteredException notEntered)
                when (_compareAndSetWithAttempt is not null && attempt.Accepts(notEntered))
                {
                    // The adapter leaves the attempted set only when the write is proven not to
                    // have started; rethrowing still stops the loop and records uncertainty.
                    _attempted.Remove(original.InterfaceGuid);
                    throw;
                }
                // Observe the post-write condition only to record evidence.
                if (_resourceEvidence is not null)
                {
                    // An unbounded token ensures the evidence readback still runs if cancellation
                    // arrives after the write.
                    var observed = await ReadScopeAsync(context, CancellationToken.None).ConfigureAwait(false);
                    var actualValue = observed.Adapters.SingleOrDefault(v => KeyEquals(v.InterfaceGuid, original.InterfaceGuid));
                    // The readback must equal the original with only Enabled flipped; any other
                    // difference fails the write.
                    if (actualValue is null || !SameObject(actualValue, Desired(original)))
                        throw new InvalidDataException("The selected Network write was not independently verified.");
                    await _resourceEvidence.AppliedAsync(id, ResourceState(actualValue)).ConfigureAwait(false);
                }
            }
            catch (Exception failure)
            {
                // Any failure marks the resource uncertain and rethrows, stopping the remaining
                // targets; if that recording also fails, both exceptions are wrapped together.
                if (_resourceEvidence is not null)
                    try { await _resourceEvidence.UncertainAsync(id).ConfigureAwait(false); }
                    catch (Exception recordingFailure)
                    {
                        throw new AggregateException("Network operation and uncertainty persistence failed.", failure, recordingFailure);
                    }
                throw;
            }
        }
        // Reached only when every target was written and, with evidence, read back.
        _applyCompleted = true;
        return OperationResult.Ok(
            "The prepared Network operations completed; complete fresh verification is still required.");
    }

    /// <summary>
    /// Evidence consistency is part of the gate: without evidence the context must have no scope,
    /// and with evidence the scope must match the verified parent artifact.
    /// </summary>
    public async ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context,
        TweakDetection detection,
        CancellationToken cancellationToken)
    {
        // A successful Apply whose resource record cannot verify is still failed.
        if (_prepared is null || _prepared.TransactionId != context.TransactionId
            || !ContextMatches(context, _prepared) || !_applyCompleted ||
            (_resourceEvidence is null ? context.ResourceMutations is not null
             : (context.ResourceMutations is null
             || _preparedArtifact is null
             || !_resourceEvidence.MatchesVerifiedParent(context.ResourceMutations, _preparedArtifact))))
            return OperationResult.Fail(
                "No prepared RSS attempt is available for verification.");
        // Expected state is the original with targets enabled; for A disabled and targeted and B
        // enabled, A is expected enabled and B unchanged.
        var expected = new ReceiveSideScalingSnapshot(_prepared.Original.Adapters
            .Select(value => _prepared.Targets.Contains(value.InterfaceGuid)
                ? Desired(value) : value).ToArray());
        // Evidence is checked before and after the read, so an ownership change during the read
        // fails verification.
        if (!await HasCurrentCompletedResourcesAsync().ConfigureAwait(false))
            return OperationResult.Fail(
                "The prepared Network Apply no longer has current completed resource evidence.");
        var current = await ReadScopeAsync(context, cancellationToken);
        if (!await HasCurrentCompletedResourcesAsync().ConfigureAwait(false)) return OperationResult.Fail("Network resource ownership changed during verification.");
        return SameSnapshot(current, expected)
            ? OperationResult.Ok(
                "Every prepared RSS target and unchanged object was verified.")
            : OperationResult.Fail(
                "The prepared RSS set or state was not fully verified.");
    }

    /// <summary>
    /// Returns true without evidence; otherwise each target must still be verifiable as completed
    /// at the hash of its desired state, and the first failure clears _applyCompleted so later
    /// verifies fail at once.
    /// </summary>
    private async ValueTask<bool> HasCurrentCompletedResourcesAsync()
    {
        if (_resourceEvidence is null) return true;
        foreach (var value in _prepared!.Original.Adapters.Where(v => _prepared.Targets.Contains(v.InterfaceGuid)))
        {
            if (!await _resourceEvidence.CanVerifyCompletedAsync(ResourceId(value), ResourceState(Desired(value))).ConfigureAwait(false))
            { _applyCompleted = false; return false; }
        }
        return true;
    }

    public async ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context,
        BackupArtifact backup,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(backup);
        // Only this tweak's backups with schema 1 or 2 are accepted.
        if (!string.Equals(backup.TweakId, Metadata.Id, StringComparison.Ordinal)
            || backup.SchemaVersion is not (1 or 2))
            throw new InvalidDataException(
                "The RSS backup identity or schema is unsupported.");
        // A schema 1 payload becomes a backup with empty transaction, build, architecture and
        // targets, so no adapter is treated as targeted during its restore.
        var saved = backup.SchemaVersion == 1
            ? new PreparedBackup(Guid.Empty, string.Empty, string.Empty,
                JsonSerializer.Deserialize<ReceiveSideScalingSnapshot>(backup.PayloadJson)
                    ?? throw new InvalidDataException("The legacy RSS backup is unreadable."),
                [])
            : JsonSerializer.Deserialize<PreparedBackup>(backup.PayloadJson)
                ?? throw new InvalidDataException("The RSS backup is unreadable.");
        if (saved.Original is null)
            throw new InvalidDataException(
                "The saved Network scope is missing.");
        // Restore allows an empty saved scope, matching backup-time scope reads.
        ReceiveSideScalingStore.ValidateSnapshot(
            saved.Original, allowEmpty: true);
        // Only schema 2 is validated and context-checked, since schema 1 lacks the build and
        // targets ValidateBackup requires.
        if (backup.SchemaVersion == 2)
        {
            ValidateBackup(saved);
            if (!ContextMatches(context, saved))
                return OperationResult.Blocked(
                    "Restore context/build differs from the saved RSS scope.");
        }
        NetworkSnapshotResourceEvidence? restoreEvidence = null;
        // Evidence is built only for schema 2 backups under a bound scope.
        if (backup.SchemaVersion == 2 && context.ResourceMutations is { } boundRestoreScope)
        {
            try { restoreEvidence = CreateEvidence(boundRestoreScope, backup, saved); }
            catch (InvalidDataException) { return OperationResult.Blocked("The Network restore original differs from the verified parent; no write was made."); }
        }
        ReceiveSideScalingSnapshot current;
        // The restore scope selects adapters by saved GUIDs rather than profile candidates and
        // does not require them to be Up.
        try { current = await ReadRestoreScopeAsync(saved.Original, CancellationToken.None); }
        catch (Exception failure) { return OperationResult.Blocked("Restore could not acquire the complete RSS scope (" + failure.GetType().Name + "); no write was made."); }
        // Starting a rollback of the current backup invalidates its completed apply, so a later
        // verify fails.
        if (backup.SchemaVersion == 2 && _prepared is { } currentPrepared && currentPrepared.TransactionId == saved.TransactionId && SameBackup(currentPrepared, saved)) _applyCompleted = false;
        // When nothing differs, targets are recorded as original and, for the current backup, live
        // attempt state is dropped.
        if (SameSnapshot(current, saved.Original))
        {
            if (restoreEvidence is not null)
                try { foreach (var value in saved.Original.Adapters.Where(v => saved.Targets.Contains(v.InterfaceGuid))) await restoreEvidence.OriginalAsync(ResourceId(value), ResourceState(value)).ConfigureAwait(false); }
                catch (Exception recordingFailure) { return OperationResult.Fail("Network original was read, but its resource history could not be closed (" + recordingFailure.GetType().Name + ")."); }
            if (_prepared is { } preparedState && preparedState.TransactionId == saved.TransactionId
                && SameBackup(preparedState, saved)) { _attempted.Clear(); _resourceEvidence = null; }
            return OperationResult.Ok(
                "The saved RSS state is already present; no restore write was needed.");
        }
        // True only when this instance started an apply for this exact backup.
        var liveReceipt = backup.SchemaVersion == 2 && _prepared is not null
            && _prepared.TransactionId == saved.TransactionId
            && SameBackup(_prepared, saved) && _applyStarted;
        // Without a live receipt or evidence there is no proof of ownership, so nothing is
        // written.
        if (!liveReceipt && restoreEvidence is null) return OperationResult.Blocked("Restore has no attempt receipt for this backup; no Network object was overwritten.");
        var failures = new List<string>();
        // Adapters are restored in reverse of the order apply wrote them.
        foreach (var original in saved.Original.Adapters.Reverse())
        {
            try
            {
                // Each adapter is judged on a fresh read, since earlier restores or outside
                // changes may have moved state.
                current = await ReadRestoreScopeAsync(saved.Original, CancellationToken.None);
                var actual = current.Adapters.SingleOrDefault(value =>
                    KeyEquals(value.InterfaceGuid, original.InterfaceGuid));
                var targeted = saved.Targets.Contains(original.InterfaceGuid);
                var id = ResourceId(original);
                // An adapter already at its original is recorded and skipped.
                if (actual is not null && SameObject(actual, original))
                {
                    if (targeted && restoreEvidence is not null) await restoreEvidence.OriginalAsync(id, ResourceState(actual)).ConfigureAwait(false);
                    continue;
                }
                // A missing, non-targeted or otherwise changed adapter is left alone and reported;
                // for targets the conflict is retired in evidence.
                if (actual is null || !targeted
                    || !SameObject(actual, Desired(original)))
                { if (targeted && restoreEvidence is not null) await restoreEvidence.RetireAcquiredConflictAsync(id).ConfigureAwait(false); failures.Add("A missing, unowned or externally changed Network object was preserved."); continue; }
                var attemptedHere = liveReceipt && _attempted.Contains(original.InterfaceGuid);
                if (restoreEvidence is not null)
                {
                    // A second read before persisting restore intent catches changes since the
                    // first read.
                    var precheck = await ReadRestoreScopeAsync(saved.Original, CancellationToken.None).ConfigureAwait(false);
                    var precheckObject = precheck.Adapters.SingleOrDefault(v => KeyEquals(v.InterfaceGuid, original.InterfaceGuid));
                    if (precheckObject is null || !SameObject(precheckObject, actual))
                    {
                        await restoreEvidence.RetireAcquiredConflictAsync(id).ConfigureAwait(false);
                        failures.Add("Network state changed before restore-intent persistence.");
                        continue;
                    }
                    // Restore proceeds only if evidence establishes a completed or live owner for
                    // this resource.
                    if (!await restoreEvidence.BeginRestoreAsync(id, ResourceState(actual), attemptedHere).ConfigureAwait(false))
                    { failures.Add("No current completed or live Network resource owner was established."); continue; }
                    await restoreEvidence.ConfirmRestoreHeadAsync().ConfigureAwait(false);
                }
                else if (!attemptedHere)
                {
                    failures.Add("The Network object has no live attempt owner.");
                    continue;
                }
                // A mutation after cancellation needs an independent unbounded read for its evidence.
                await _compareAndSet(actual, original,
                    CancellationToken.None).ConfigureAwait(false);
                // With evidence, the restored state must be read back before it is recorded as
                // original.
                if (restoreEvidence is not null)
                {
                    var changed = await ReadRestoreScopeAsync(saved.Original, CancellationToken.None).ConfigureAwait(false);
                    var changedObject = changed.Adapters.SingleOrDefault(v => KeyEquals(v.InterfaceGuid, original.InterfaceGuid));
                    if (changedObject is null || !SameObject(changedObject, original))
                        throw new InvalidDataException("Network original readback failed.");
                    await restoreEvidence.OriginalAsync(id, ResourceState(changedObject)).ConfigureAwait(false);
                }
            }
            catch (Exception failure)
            {
                // A failure on one adapter is recorded and the loop moves on to the rest.
                failures.Add("Network restore attempt failed (" + failure.GetType().Name + ").");
            }
        }
        try
        {
            // A final full comparison catches differences that per-adapter checks could miss.
            if (!SameSnapshot(await ReadRestoreScopeAsync(saved.Original, CancellationToken.None), saved.Original))
                failures.Add("The complete saved RSS state was not restored.");
        }
        catch (Exception failure) { failures.Add("RSS final read failed (" + failure.GetType().Name + ")."); }
        // Repeated messages are collapsed; on failure the attempt state is kept so rollback can be
        // retried.
        if (failures.Count != 0)
            return OperationResult.Fail(string.Join(" ", failures.Distinct()));
        // Live attempt state is dropped only after the full saved state is confirmed.
        _attempted.Clear();
        _resourceEvidence = null;
        return OperationResult.Ok(
            "The exact saved RSS state was independently read and verified after recovery.");
    }

    /// <summary>
    /// Candidates are rebuilt from the context's profile on every call, then the selection is
    /// validated and checked for inactive adapters.
    /// </summary>
    private async ValueTask<ReceiveSideScalingSnapshot> ReadScopeAsync(
        TweakExecutionContext context,
        CancellationToken cancellationToken)
    {
        var snapshot = await _capture(cancellationToken);
        ReceiveSideScalingStore.ValidateSnapshot(
            snapshot, allowEmpty: true);
        var selected = SelectTargets(snapshot, GetCandidateIds(context.System));
        ReceiveSideScalingStore.ValidateSnapshot(
            selected, allowEmpty: true);
        if (selected.Adapters.Any(static value =>
                !string.Equals(value.Status, "Up", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException(
                "A selected RSS adapter is no longer active.");
        return selected;
    }

    /// <summary>
    /// Unlike ReadScopeAsync, this rejects an empty capture but tolerates adapters that are not Up.
    /// </summary>
    private async ValueTask<ReceiveSideScalingSnapshot> ReadRestoreScopeAsync(
        ReceiveSideScalingSnapshot original,
        CancellationToken cancellationToken)
    {
        var snapshot = await _capture(cancellationToken);
        ReceiveSideScalingStore.ValidateSnapshot(snapshot, false);
        return SelectTargets(snapshot,
            original.Adapters.Select(value => value.InterfaceGuid).ToHashSet());
    }

    /// <summary>
    /// Targets must be non-empty, distinct and equal as a set to the disabled adapters in Original;
    /// for A disabled, B enabled and C disabled, Targets must be {A, C} in any order.
    /// </summary>
    private static void ValidateBackup(PreparedBackup backup)
    {
        if (backup.TransactionId == Guid.Empty
            || string.IsNullOrWhiteSpace(backup.Build)
            || string.IsNullOrWhiteSpace(backup.Architecture)
            || backup.Targets is null
            || backup.Targets.Length == 0
            || backup.Targets.Distinct().Count() != backup.Targets.Length
            || !backup.Targets.OrderBy(value => value).SequenceEqual(
                backup.Original.Adapters.Where(NeedsChange)
                    .Select(static value => value.InterfaceGuid)
                    .OrderBy(static value => value)))
            throw new InvalidDataException(
                "The RSS backup target intent is invalid.");
    }

    /// <summary>
    /// The build string must match exactly while architecture is compared case-insensitively, and
    /// elevation is required.
    /// </summary>
    private static bool ContextMatches(
        TweakExecutionContext context,
        PreparedBackup backup) =>
        context.System.IsElevated &&
        context.System.OperatingSystemVersion.ToString() == backup.Build &&
        string.Equals(
            context.System.Architecture,
            backup.Architecture,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Transaction ids are not compared here, so callers check them; architecture is compared
    /// case-sensitively, unlike ContextMatches.
    /// </summary>
    private static bool SameBackup(PreparedBackup left, PreparedBackup right) =>
        left.Build == right.Build && left.Architecture == right.Architecture
        && left.Targets.OrderBy(static value => value)
            .SequenceEqual(right.Targets.OrderBy(static value => value))
        && SameSnapshot(left.Original, right.Original);

    /// <summary>
    /// Counts must match and each left adapter needs a record-equal adapter with the same GUID on
    /// the right.
    /// </summary>
    private static bool SameSnapshot(
        ReceiveSideScalingSnapshot left,
        ReceiveSideScalingSnapshot right) =>
        left.Adapters.Count == right.Adapters.Count
        && left.Adapters.All(original =>
            right.Adapters.Any(current =>
                KeyEquals(current.InterfaceGuid, original.InterfaceGuid)
                && SameObject(current, original)));

    private static bool KeyEquals(Guid left, Guid right) => left == right;

    /// <summary>
    /// Record equality compares every field, so a status or name change counts as a different
    /// object.
    /// </summary>
    private static bool SameObject(
        ReceiveSideScalingAdapter left,
        ReceiveSideScalingAdapter right) => left == right;

    private static bool NeedsChange(ReceiveSideScalingAdapter value) =>
        !value.Enabled;

    /// <summary>
    /// Only Enabled changes; every other field keeps its original value.
    /// </summary>
    private static ReceiveSideScalingAdapter Desired(
        ReceiveSideScalingAdapter value) => value with { Enabled = true };

    /// <summary>
    /// Nullable flags must be exactly true; an id that fails to parse becomes Guid.Empty and is
    /// dropped.
    /// </summary>
    private static HashSet<Guid> GetCandidateIds(SystemProfile system) =>
        [.. system.NetworkAdapters
            .Where(static value =>
                value.IsTweakCandidate == true
                && value.IsPhysical == true)
            .Select(static value =>
                Guid.TryParse(value.Id, out var id) ? id : Guid.Empty)
            .Where(static id => id != Guid.Empty)];

    /// <summary>
    /// Keeps snapshot order and drops adapters whose GUID is not in the set.
    /// </summary>
    private static ReceiveSideScalingSnapshot SelectTargets(
        ReceiveSideScalingSnapshot snapshot,
        IReadOnlySet<Guid> ids) =>
        new([.. snapshot.Adapters.Where(value => ids.Contains(value.InterfaceGuid))]);

    private static string Format(
        IEnumerable<ReceiveSideScalingAdapter> adapters) =>
        string.Join(", ", adapters.Select(
            static value => value.Name + "=" +
                (value.Enabled ? "enabled" : "disabled")));

    /// <summary>
    /// The hyphenated GUID form is the resource key used in every evidence call.
    /// </summary>
    private static string ResourceId(ReceiveSideScalingAdapter value) => value.InterfaceGuid.ToString("D");
    /// <summary>
    /// Hashing the full serialized adapter means any field change alters the state token.
    /// </summary>
    private static string ResourceState(ReceiveSideScalingAdapter value) => NetworkSnapshotResourceEvidence.Hash(
        JsonSerializer.Serialize(value));
    /// <summary>
    /// Builds one spec per target, sorted ordinally by id, carrying the id, a hash of a prefixed
    /// id, and the original and desired state hashes; the context string uses the uppercased
    /// architecture.
    /// </summary>
    private NetworkSnapshotResourceEvidence CreateEvidence(IResourceMutationExecutionScope scope, BackupArtifact artifact, PreparedBackup saved)
    {
        if (!_resourceEvidenceQualified)
            throw new InvalidDataException("Native Network resource evidence remains unqualified; legacy recovery semantics are preserved.");
        var specs = saved.Original.Adapters.Where(v => saved.Targets.Contains(v.InterfaceGuid))
            .Select(v => new BoundResourceMutationSpec(ResourceId(v), NetworkSnapshotResourceEvidence.Hash("NETWORK:RSS:" + ResourceId(v)), ResourceState(v), ResourceState(Desired(v))))
            .OrderBy(v => v.Id, StringComparer.Ordinal).ToArray();
        return new(scope, artifact, Metadata.Id, saved.TransactionId,
            JsonSerializer.Serialize(new { saved.Build, Architecture = saved.Architecture.ToUpperInvariant() }), specs, 2,
            NetworkSnapshotResourceEvidence.SelectAcquiredConflictRetirements(_acquiredConflictRetirements, artifact));
    }

    /// <summary>
    /// Serialized as the schema 2 backup payload and kept in memory to bind apply, verify and
    /// rollback to one transaction.
    /// </summary>
    private sealed record PreparedBackup(
        Guid TransactionId,
        string Build,
        string Architecture,
        ReceiveSideScalingSnapshot Original,
        Guid[] Targets);
}
