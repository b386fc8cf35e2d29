/*
 * Moves the processor idle AC index of the selected power plan to 1 and reactivates that plan,
 * recording each step in a resource-mutation journal so that the change can be verified or
 * reversed. DetectAsync classifies the current observation. CaptureBackupAsync then freezes an
 * exact original into an artifact and keeps it in instance fields. ApplyAsync consumes that
 * preparation once, writes the index and activates the plan. VerifyAsync and RollbackAsync compare
 * native reads and journal rows against the stored state. Backup references that hit a conflicting
 * observation are added to a shared retired set, which blocks later ownership claims for that
 * parent.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using System.IO;

namespace Molds.Core.Power;

/// <summary>
/// Attempts to set the documented Idle Disable index for processors to 1 on AC in the selected active plan and then
/// reactivates that same plan. It never invents a missing AC index, modifies DC, chooses another plan, or claims effective
/// processor behavior. The same-plan activation proves the setter returned success, not wall-power or hardware effect.
/// </summary>
public sealed class ProcessorIdleAcTweak : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Single resource key passed to every evidence call and to the one BoundResourceMutationSpec,
    /// so journal rows for this tweak always name this resource.
    /// </summary>
    private const string Resource = "AC";
    /// <summary>
    /// Written as the only metadata entry of each artifact; Parse rejects any artifact whose
    /// "scope" differs or that carries a second entry.
    /// </summary>
    private const string Scope = "selected-plan-processor-idle-ac-index-v1";
    /// <summary>
    /// A null controller or any non-null reason makes each public method block, and makes Read
    /// throw through RequireController.
    /// </summary>
    private readonly IContextBoundProcessorIdleAcController? _controller;
    private readonly string? _transportUnavailableReason;
    /// <summary>
    /// Artifact and decoded payload from the last successful CaptureBackupAsync; ApplyAsync and
    /// VerifyAsync use them, and CompleteLocal clears them.
    /// </summary>
    private BackupArtifact? _prepared;
    private Saved? _saved;
    /// <summary>
    /// Evidence and parent are bound when ApplyAsync dispatches; VerifyAsync blocks unless the
    /// parent equals the scope's OriginalBackup.
    /// </summary>
    private BoundResourceMutationEvidence? _evidence;
    private BackupReference? _parent;
    /// <summary>
    /// Set once dispatch begins and cleared only by CompleteLocal for the same parent, so a failed
    /// apply leaves it true until a rollback completes; while it is true, capture throws and apply
    /// blocks.
    /// </summary>
    private bool _applyStarted;
    /// <summary>
    /// Set only after a successful same-plan activation; exact-read mismatches, conflict retirement
    /// and rollback for this parent clear both fields.
    /// </summary>
    private bool _activated;
    private PowerSettingAcObservation? _activatedObservation;
    /// <summary>
    /// Parents retired after a conflicting observation. Nothing in this class removes an entry, so
    /// for a retired parent verification fails and PendingRefresh is false. After that, rollback
    /// can only confirm an original value that is already present.
    /// </summary>
    private readonly HashSet<BackupReference> _retired = [];

    public ProcessorIdleAcTweak(
        IContextBoundProcessorIdleAcController? controller = null,
        string? transportUnavailableReason = null)
    {
        _controller = controller;
        _transportUnavailableReason = transportUnavailableReason;
        // The Id literal is repeated in ExpectedBinding, Evidence and Parse. All of them must
        // change together, or stored history rows and artifacts stop matching and ReadKnownAsync
        // or Parse throws.
        Metadata = new TweakMetadata
        {
            Id = "power.disable-processor-idle-ac",
            Name = "Disable processor idle on AC",
            Description = "Requests processor idle disable index 1 on AC in the selected active plan. Can increase power use and thermals. DC is preserved; hardware eligibility and performance benefit are not verified.",
            Classification = TweakClassification.HardwareSpecific | TweakClassification.Experimental,
            Decision = ProductDecision.Advanced,
            Reversibility = Reversibility.ComplexRecovery,
            RequiresRestart = false,
            Evidence =
            [
                "https://learn.microsoft.com/en-us/windows/iot/iot-enterprise/soft-real-time/soft-real-time-device",
                "https://learn.microsoft.com/en-us/windows/win32/api/powersetting/nf-powersetting-powerwriteacvalueindex",
                "https://learn.microsoft.com/en-us/windows/win32/api/powersetting/nf-powersetting-powersetactivescheme",
                "Selected documented AC index1 only. No firmware, DC, service, boot or other processor policy change; no universal gaming or latency claim.",
                "Index WriteVerified is not activation or effective-state evidence. Native acquisition, resource continuity, eligibility and activation recovery remain unqualified; the default transport is closed.",
            ],
        };
    }

    /// <summary>
    /// A whitespace-only reason still blocks every operation, because the checks test for null, but
    /// it is shown as this default text.
    /// </summary>
    private string UnavailabilityReason => string.IsNullOrWhiteSpace(_transportUnavailableReason)
        ? "Processor idle AC requires a qualified acquired-resource transport, eligibility and activation recovery. Native execution remains unavailable."
        : _transportUnavailableReason!;

    /// <summary>
    /// Uses the same condition that each public method checks before touching the controller.
    /// </summary>
    public bool SupportsResourceMutationEvidence => _controller is not null &&
        _transportUnavailableReason is null;

    public TweakMetadata Metadata { get; }

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Unavailable transport yields Blocked rather than an exception, unlike
        // CaptureBackupAsync, which throws through RequireController.
        if (_controller is null || _transportUnavailableReason is not null) return ValueTask.FromResult(TweakDetection.Blocked(UnavailabilityReason));
        PowerSettingAcObservation observation;
        // Read also validates the GUIDs and context hashes, so an incomplete observation throws
        // instead of producing a detection.
        try { observation = Read(); }
        catch (PowerSettingAcNotStoredException)
        {
            // An absent stored index has no observed AC value and is never created.
            return ValueTask.FromResult(TweakDetection.NotApplicable("The active plan stores no explicit processor idle AC index; MOLDS does not create one."));
        }
        // An observation for any other subgroup or setting throws instead of being reported as not
        // applicable.
        RequireSelectedAddress(observation);
        token.ThrowIfCancellationRequested();
        // Only the plan that is both selected and active qualifies; the tweak never switches plans
        // to make it so.
        if (observation.SchemeGuid != observation.ActiveSchemeGuid)
            return ValueTask.FromResult(TweakDetection.Blocked("The selected plan is not currently active; no selection will be changed."));
        // The fingerprint hashes the whole serialized observation, including DC, the active plan
        // and the context. A later change to any of them makes capture and apply reject this
        // detection.
        return ValueTask.FromResult(observation.AcValue == 1
            ? TweakDetection.AlreadyCompliant("Selected AC index is1; effective processor behavior and activation ownership are not proved.", Fingerprint(observation))
            : TweakDetection.Applicable("Selected active-plan AC index differs from1; DC is preserved.", Fingerprint(observation)));
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        // Stale preparation is discarded only when no apply is in flight; otherwise the check
        // below throws and keeps the entered state for rollback.
        if (!_applyStarted) { _prepared = null; _saved = null; _evidence = null; _parent = null; _activated = false; _activatedObservation = null; }
        token.ThrowIfCancellationRequested();
        RequireController();
        if (_applyStarted) throw new InvalidOperationException("Resolve the entered processor idle preparation before acquiring another original.");
        // The transaction id becomes Saved.Origin, which ApplyAsync compares against and Parse
        // rejects when empty.
        if (context.TransactionId == Guid.Empty) throw new InvalidDataException("A nonempty processor idle transaction is required.");
        var original = Read();
        RequireSelectedAddress(original);
        token.ThrowIfCancellationRequested();
        // Requires the original to be the active plan and not already 1, and requires an
        // Applicable detection whose fingerprint matches. A second Read must also equal the first,
        // so a value that changes between two reads is refused as unstable.
        if (original.ActiveSchemeGuid != original.SchemeGuid || original.AcValue == 1 ||
            detection.Applicability != Applicability.Applicable ||
            detection.StateFingerprint != Fingerprint(original) || Read() != original)
            throw new InvalidDataException("The processor idle original is not a fresh, stable active-plan detection.");
        token.ThrowIfCancellationRequested();
        // Pairs the original with the capturing transaction; ApplyAsync later refuses this
        // preparation under any other TransactionId.
        var saved = new Saved(context.TransactionId, original);
        // PayloadJson is later hashed as the selection hash, so every binding and evidence record
        // is tied to these exact serialized bytes.
        var artifact = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = context.StartedAtUtc,
            PayloadJson = JsonSerializer.Serialize(saved),
            Metadata = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["scope"] = Scope,
            }),
        };
        // Stored only after every check passes, so a failed capture leaves the nulls from the
        // reset above.
        _saved = saved;
        _prepared = artifact;
        return ValueTask.FromResult(artifact);
    }

    public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_controller is null || _transportUnavailableReason is not null) return OperationResult.Blocked(UnavailabilityReason);
        var artifact = _prepared;
        var saved = _saved;
        // The preparation is single-use: after dispatch, _applyStarted blocks any reuse, and a
        // missing mutation scope blocks before anything is journaled.
        if (_applyStarted || artifact is null || saved is null || saved.Origin != context.TransactionId ||
            context.ResourceMutations is not { } scope)
        {
            return OperationResult.Blocked("Unused processor idle preparation and its exact verified durable parent are required.");
        }
        // Binds the evidence to this scope, artifact and transaction, with the original index hash
        // as the before-state and the hash of 1 as the target.
        var evidence = Evidence(scope, artifact, saved);
        if (detection.Applicability != Applicability.Applicable ||
            detection.StateFingerprint != Fingerprint(saved.Original))
            return OperationResult.Blocked("The detection does not match the prepared processor idle original.");
        // A fresh native read must still equal the captured original exactly before any journal
        // entry is made.
        if (Read() != saved.Original) return OperationResult.Blocked("The prepared processor idle observation changed before dispatch.");
        // From here, any exception leaves _applyStarted set and _parent bound, so only a rollback
        // for this parent can release the instance.
        _applyStarted = true;
        _activated = false;
        _activatedObservation = null;
        _evidence = evidence;
        _parent = scope.OriginalBackup;
        // These flags let the catch block tell a failure before the setter, a failure after the
        // setter but before journaling, and a failure after journaling apart.
        var setterEntered = false;
        var indexRecorded = false;
        PowerSettingAcObservation? acquiredOutput = null;
        try
        {
            // Journals the write intent, then checks the native state before and after confirming
            // the journal head, so a change during journaling is caught before the setter runs.
            await evidence.BeginWriteAsync(Resource, token).ConfigureAwait(false);
            await RequireExactAsync(scope, artifact, saved, evidence, saved.Original).ConfigureAwait(false);
            await evidence.ConfirmHeadAsync().ConfigureAwait(false);
            await RequireExactAsync(scope, artifact, saved, evidence, saved.Original).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            setterEntered = true;
            // The original observation is passed as the expected prior state of the write.
            _controller.WriteAc(1, saved.Original);
            // Acquired output context is retained but never invented. Its identity is attempt-specific;
            // index and context continuity are independently checked again before activation.
            acquiredOutput = await RequireExactAsync(scope, artifact, saved, evidence,
                saved.Original with { AcValue = 1 }).ConfigureAwait(false);
            // Records the applied state using the value that was read back, not the requested
            // constant, together with the context and selection hashes.
            await evidence.ObserveAppliedAsync(Resource, ContextHash(saved), SelectionHash(artifact), StateHash(acquiredOutput.AcValue))
                .ConfigureAwait(false);
            indexRecorded = true;
            token.ThrowIfCancellationRequested();
            // ReadOwnedAsync tolerates either the original value or 1. For example, with an
            // original of 0, a read of 0 passes there without retirement, so the branch below
            // retires it explicitly.
            var current = await ReadOwnedAsync(scope, artifact, saved, evidence).ConfigureAwait(false);
            if (current.AcValue != 1)
            {
                await RetireConflictAsync(scope, artifact, saved, evidence).ConfigureAwait(false);
                throw new InvalidDataException("The acquired AC index changed before same-plan activation.");
            }
            // A plan switch with the index still at 1 throws without retiring, because the index
            // itself remains this writer's output.
            if (current.ActiveSchemeGuid != current.SchemeGuid)
            {
                throw new InvalidDataException("The same selected plan is no longer active with the applied AC index.");
            }
            // The head is confirmed again and the observation re-checked immediately before
            // activation, so the activation call acts on an unchanged, journaled state.
            await evidence.ConfirmHeadAsync().ConfigureAwait(false);
            await RequireExactAsync(scope, artifact, saved, evidence, current).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            var result = _controller.ActivateCurrentScheme(current);
            // Any nonzero status is treated as failure and its number is kept in the message.
            if (result != 0) throw new IOException("Processor idle activation returned status " + result.ToString(CultureInfo.InvariantCulture) + ".");
            await RequireExactAsync(scope, artifact, saved, evidence, current).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            await evidence.ConfirmHeadAsync().ConfigureAwait(false);
            // The exact activated observation is kept for VerifyAsync, which later requires the
            // native read to equal it.
            _activatedObservation = current;
            _activated = true;
            return OperationResult.Ok("Selected AC index1 was recorded, same-plan activation returned success and the complete observation was independently verified; runtime effect is not verified.");
        }
        catch (Exception operation)
        {
            _activated = false;
            _activatedObservation = null;
            // Only the window between the setter call and the applied record needs resolution;
            // earlier failures wrote nothing, and later ones are already journaled.
            if (!indexRecorded && setterEntered)
            {
                try
                {
                    var before = await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false);
                    // Reaching the setter proves invalid proposed input or unresolved owned dispatch, not
                    // committed activation. Only account for a setter result already journaled for this exact
                    // acquired attempt; never infer another process's ownership from a changed native value.
                    if (before.Current?.State != ResourceMutationState.WriteVerified || acquiredOutput is null)
                    {
                        // If the latest row is still the Intent, it is marked uncertain rather
                        // than claimed or discarded. A WriteVerified row with an acquired output
                        // is left as recorded.
                        if (before.Current?.State == ResourceMutationState.Intent)
                            await evidence.MarkUncertainAsync([Resource]).ConfigureAwait(false);
                    }
                }
                catch (Exception marker)
                {
                    // Reports both the operation failure and the failure to resolve the evidence,
                    // rather than hiding either one.
                    throw new AggregateException("Processor idle operation and evidence resolution failed.", operation, marker);
                }
            }
            // Rethrows the original exception with its stack once the evidence is resolved.
            throw;
        }
    }

    public async ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_controller is null || _transportUnavailableReason is not null) return OperationResult.Blocked(UnavailabilityReason);
        var expected = _activatedObservation;
        var saved = _saved;
        var artifact = _prepared;
        // Verification is only meaningful after a completed activation in this same transaction
        // and under the same parent backup.
        if (!_activated || expected is null || saved is null || artifact is null || saved.Origin != context.TransactionId ||
            _evidence is not { } evidence || context.ResourceMutations is not { } scope || _parent != scope.OriginalBackup)
            return OperationResult.Blocked("This transaction has no completed same-plan activation to verify.");
        Evidence(scope, artifact, saved);
        // The journal must still show this writer's WriteVerified row as the latest row for the
        // resource, and the parent must not be retired.
        var before = await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false);
        if (before.Current?.State != ResourceMutationState.WriteVerified ||
            _retired.Contains(scope.OriginalBackup))
        {
            _activated = false;
            return OperationResult.Fail("The completed processor idle index is no longer the current resource owner.");
        }
        // The native observation must equal the activated one exactly; a mismatch throws and may
        // retire the parent.
        await RequireExactAsync(scope, artifact, saved, evidence, expected).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // The journal is read again after the native check, and any new row or head movement
        // during verification counts as failure.
        var after = await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false);
        if (after.Current != before.Current || after.View.Checkpoint.Head != before.View.Checkpoint.Head)
        {
            _activated = false;
            return OperationResult.Fail("Processor idle resource history changed during verification.");
        }
        token.ThrowIfCancellationRequested();
        return OperationResult.Ok("Index, acquired context, unchanged DC and completed same-plan activation were verified; effective idle state is not measured.");
    }

    public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact artifact, CancellationToken token)
    {
        if (_controller is null || _transportUnavailableReason is not null) return OperationResult.Blocked(UnavailabilityReason);
        // The artifact is parsed and validated on its own, so rollback does not depend on
        // preparation fields in this instance.
        var saved = Parse(artifact);
        if (context.ResourceMutations is not { } scope)
            return OperationResult.Blocked("Processor idle recovery requires its exact verified durable parent.");
        var evidence = Evidence(scope, artifact, saved);
        // Only the parented, controller-observed original may authorize native recovery. This does not
        // prove that the detached context naturally reads back as processor resource index1.
        if (_controller is IPowerSettingAcObservationSelection selection)
            selection.BindObservationScheme(saved.Original.SchemeGuid);
        // Activation state for this parent is dropped before any recovery read, so VerifyAsync
        // cannot succeed again afterward.
        if (_parent == scope.OriginalBackup)
        {
            _activated = false;
            _activatedObservation = null;
        }
        var current = await ReadOwnedAsync(scope, artifact, saved, evidence).ConfigureAwait(false);
        // Any value other than the original or 1, or a different resource or context, is left
        // untouched as external state.
        if (!SameResource(saved.Original, current) || (current.AcValue != saved.Original.AcValue && current.AcValue != 1))
            return OperationResult.Blocked("The acquired external AC index or resource context was preserved.");
        var known = await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false);
        // If the original value is already present and no restore is pending, it is recorded as
        // observed without a native write.
        if (current.AcValue == saved.Original.AcValue && !PendingRefresh(known, scope))
        {
            await RequireExactAsync(scope, artifact, saved, evidence, current).ConfigureAwait(false);
            await evidence.ObserveCurrentOriginalAsync(Resource, ContextHash(saved), SelectionHash(artifact), StateHash(current.AcValue), false).ConfigureAwait(false);
            CompleteLocal(scope.OriginalBackup);
            return OperationResult.Ok("The original AC index was independently observed without writing or inventing activation ownership; runtime effect is not proved.");
        }
        if (_retired.Contains(scope.OriginalBackup)) return OperationResult.Blocked("The acquired processor idle owner was retired.");
        // The index is still 1 and nothing is pending, so a restore intent is journaled only if
        // CanRestoreAsync authorizes the current writer.
        if (current.AcValue != saved.Original.AcValue && !PendingRefresh(known, scope))
        {
            if (!await evidence.CanRestoreAsync(Resource, ContextHash(saved), SelectionHash(artifact), StateHash(current.AcValue)).ConfigureAwait(false))
                return OperationResult.Blocked("No current completed index writer authorizes recovery; uncertain or interrupted index output is preserved.");
            await evidence.BeginRestoreAsync(Resource, ContextHash(saved), SelectionHash(artifact), StateHash(current.AcValue)).ConfigureAwait(false);
            known = await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false);
        }
        // Also resumes an interrupted rollback. For example, if an earlier run journaled
        // RestoreIntent and wrote the original back, the first branch is skipped because a refresh
        // is pending, the write below is skipped, and only the refresh and record remain.
        if (!PendingRefresh(known, scope)) return OperationResult.Blocked("No exact current processor idle recovery intent is available.");
        // The pending RestoreIntent row supplies the binding for the final observed-original
        // record.
        var pending = known.Current!;
        current = await ReadOwnedAsync(scope, artifact, saved, evidence).ConfigureAwait(false);
        if (!SameResource(saved.Original, current) || (current.AcValue != saved.Original.AcValue && current.AcValue != 1))
            return OperationResult.Blocked("External state observed before recovery dispatch was preserved.");
        // The journal must be unchanged since the intent was read; this is checked before the
        // write, before activation and before publication.
        await ConfirmCurrentAsync(scope, artifact, saved, known).ConfigureAwait(false);
        if (current.AcValue != saved.Original.AcValue)
        {
            // Writes the original value, passing the current observation as the expected prior
            // state; the check after it requires exactly the original value in an otherwise
            // unchanged observation.
            _controller.WriteAc(saved.Original.AcValue, current);
            current = await RequireExactAsync(scope, artifact, saved, evidence, current with { AcValue = saved.Original.AcValue }).ConfigureAwait(false);
        }
        var refresh = await ReadOwnedAsync(scope, artifact, saved, evidence).ConfigureAwait(false);
        if (!SameResource(saved.Original, refresh) || refresh.AcValue != saved.Original.AcValue)
            throw new InvalidDataException("The recovered processor idle index changed before refresh.");
        await ConfirmCurrentAsync(scope, artifact, saved, known).ConfigureAwait(false);
        await RequireExactAsync(scope, artifact, saved, evidence, refresh).ConfigureAwait(false);
        // Activation runs only when the original plan is still active; otherwise the restored
        // index is left in place and no plan is selected.
        if (refresh.ActiveSchemeGuid == refresh.SchemeGuid)
        {
            var result = _controller.ActivateCurrentScheme(refresh);
            if (result != 0) throw new IOException("Processor idle recovery activation returned status " + result.ToString(CultureInfo.InvariantCulture) + ".");
            await RequireExactAsync(scope, artifact, saved, evidence, refresh).ConfigureAwait(false);
        }
        await ConfirmCurrentAsync(scope, artifact, saved, known).ConfigureAwait(false);
        await RequireExactAsync(scope, artifact, saved, evidence, refresh).ConfigureAwait(false);
        // Completes the restore record with the original state hash; it passes
        // CancellationToken.None, as the journal loads do.
        await scope.RecordObservedOriginalAsync(
            pending.Binding,
            ContextHash(saved),
            SelectionHash(artifact),
            StateHash(saved.Original.AcValue),
            scope.UtcNow,
            CancellationToken.None).ConfigureAwait(false);
        // Releases local preparation only if it belongs to this parent, which allows a new
        // capture.
        CompleteLocal(scope.OriginalBackup);
        return OperationResult.Ok(refresh.ActiveSchemeGuid == refresh.SchemeGuid
            ? "The exact AC original and same-plan refresh were independently verified and recorded; runtime effect is not proved."
            : "The exact AC original was restored and recorded; the different active plan and DC were preserved without activation.");
    }

    /// <summary>
    /// A refresh is pending when the parent is not retired and the latest row is a RestoreIntent
    /// with no observed state. The row before it must also be WriteVerified with the same binding.
    /// </summary>
    private bool PendingRefresh(Known known, IResourceMutationExecutionScope scope) =>
        !_retired.Contains(scope.OriginalBackup) && known.Current is { } last && last.State == ResourceMutationState.RestoreIntent &&
        last.ObservedStateSha256 is null && known.Rows.Length >= 2 &&
        known.Rows[^2] is { } predecessor && predecessor.State == ResourceMutationState.WriteVerified &&
        predecessor.Binding == last.Binding;

    private async ValueTask<Known> ReadKnownAsync(IResourceMutationExecutionScope scope, BackupArtifact artifact, Saved saved)
    {
        // Loads the whole journal and keeps only rows for this parent, this writer and this
        // resource identity.
        var view = await scope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false);
        var rows = view.History.Records.Where(row => row.Binding.OriginalBackup == scope.OriginalBackup &&
            row.Binding.WriterTweakId == Metadata.Id &&
            row.Binding.ResourceSha256 == saved.Original.Context.ResourceIdentitySha256).ToArray();
        // Every kept row must equal the binding this class would build for its mutation id, and
        // all kept rows must share a single mutation id.
        if (rows.Any(row => row.Binding != ExpectedBinding(scope, artifact, saved, row.Binding.MutationId)) ||
            rows.Select(row => row.Binding.MutationId).Distinct().Count() > 1)
            throw new InvalidDataException("Processor idle history differs from its immutable acquired resource descriptor.");
        var last = rows.LastOrDefault();
        // Current is this writer's last row only if no other writer's row for the same resource
        // comes after it; otherwise it is null.
        return new Known(view, rows, last is not null && view.History.Records.LastOrDefault(row => row.Binding.ResourceSha256 == last.Binding.ResourceSha256) == last ? last : null);
    }

    private async ValueTask ConfirmCurrentAsync(IResourceMutationExecutionScope scope, BackupArtifact artifact, Saved saved, Known expected)
    {
        var latest = await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false);
        // Throws if there is no current row, if the current row or journal head differs from the
        // snapshot, or if the parent was retired meanwhile.
        if (expected.Current is null || latest.Current != expected.Current ||
            latest.View.Checkpoint.Head != expected.View.Checkpoint.Head ||
            _retired.Contains(scope.OriginalBackup))
            throw new InvalidDataException("Processor idle recovery history changed before dispatch or publication.");
    }

    private async ValueTask<PowerSettingAcObservation> ReadOwnedAsync(IResourceMutationExecutionScope scope, BackupArtifact artifact,
        Saved saved, BoundResourceMutationEvidence evidence)
    {
        var current = Read();
        // On a foreign value the parent is retired, but the observation is still returned, so each
        // caller applies its own check afterward.
        if (!SameResource(saved.Original, current) || (current.AcValue != saved.Original.AcValue && current.AcValue != 1))
            await RetireConflictAsync(scope, artifact, saved, evidence).ConfigureAwait(false);
        return current;
    }

    /// <summary>
    /// Requires an exact match with the expected observation and clears activation state on any
    /// mismatch.
    /// </summary>
    private async ValueTask<PowerSettingAcObservation> RequireExactAsync(IResourceMutationExecutionScope scope,
        BackupArtifact artifact, Saved saved, BoundResourceMutationEvidence evidence,
        PowerSettingAcObservation expected)
    {
        var current = Read();
        if (current != expected)
        {
            _activated = false;
            _activatedObservation = null;
            // Retirement happens only when the resource, context or AC value differs. For example,
            // a change in only the active plan GUID throws without retiring.
            if (!SameResource(saved.Original, current) || current.AcValue != expected.AcValue)
                await RetireConflictAsync(scope, artifact, saved, evidence).ConfigureAwait(false);
            throw new InvalidDataException("The acquired processor idle observation changed.");
        }
        return current;
    }

    private async ValueTask RetireConflictAsync(IResourceMutationExecutionScope scope, BackupArtifact artifact, Saved saved,
        BoundResourceMutationEvidence evidence)
    {
        // The parent is retired locally first, so later checks fail even if journal invalidation
        // throws.
        _retired.Add(scope.OriginalBackup);
        if (_parent == scope.OriginalBackup)
        {
            _activated = false;
            _activatedObservation = null;
        }
        // An unknown current writer cannot be ours; retire only the latest acquired claim.
        if ((await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false)).Rows.Length > 0)
            await evidence.InvalidateLatestKnownOwnerAsync(Resource).ConfigureAwait(false);
    }

    private void CompleteLocal(BackupReference parent)
    {
        // Releases state only for the parent it belongs to; a rollback for another parent leaves
        // this instance's preparation intact.
        if (_parent != parent) return;
        _applyStarted = false;
        _activated = false;
        _activatedObservation = null;
        _prepared = null;
        _saved = null;
        _evidence = null;
        _parent = null;
    }

    private void RequireController()
    {
        if (_controller is null || _transportUnavailableReason is not null) throw new InvalidOperationException(UnavailabilityReason);
    }

    private PowerSettingAcObservation Read()
    {
        RequireController();
        var observation = _controller!.Observe();
        Validate(observation);
        return observation;
    }

    private static PowerSettingAcObservation Validate(PowerSettingAcObservation? value)
    {
        // Both plan GUIDs, the address GUIDs and all three context hashes must be present, so a
        // partial observation never reaches a comparison.
        if (value is null || value.SchemeGuid == Guid.Empty || value.ActiveSchemeGuid == Guid.Empty ||
            value.SubgroupGuid == Guid.Empty || value.SettingGuid == Guid.Empty || value.Context is not { } context ||
            !Hash(context.ExecutionSidSha256) || !Hash(context.AccountDomainSidSha256) || !Hash(context.ResourceIdentitySha256))
            throw new InvalidDataException("A complete acquired processor idle address, AC/DC indices and context are required.");
        return value;
    }

    private static void RequireSelectedAddress(PowerSettingAcObservation value)
    {
        if (value.SubgroupGuid != ProcessorIdleAcDefinition.ProcessorSubgroup || value.SettingGuid != ProcessorIdleAcDefinition.Setting)
            throw new InvalidDataException("The acquired setting is outside the selected processor idle AC scope.");
    }

    private static bool SameResource(PowerSettingAcObservation original, PowerSettingAcObservation current) =>
        original.SchemeGuid == current.SchemeGuid && original.SubgroupGuid == current.SubgroupGuid && original.SettingGuid == current.SettingGuid &&
        original.Context == current.Context;

    /// <summary>
    /// Accepts exactly 64 characters of digits and uppercase A–F, so 64 lowercase hex characters
    /// are rejected.
    /// </summary>
    private static bool Hash(string? value) => value is { Length: 64 } && value.All(static c => c is (>= '0' and <= '9') or (>= 'A' and <= 'F'));
    private static string Fingerprint(PowerSettingAcObservation value) => BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(value));
    private static string ContextHash(Saved saved) => BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(saved.Original.Context));
    private static string SelectionHash(BackupArtifact artifact) => BoundResourceMutationEvidence.Hash(artifact.PayloadJson);
    /// <summary>
    /// The hash input is a fixed prefix plus the decimal value, for example "ac-index:1" for the
    /// target state.
    /// </summary>
    private static string StateHash(uint value) => BoundResourceMutationEvidence.Hash("ac-index:" + value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// The before-state is always the original value and the after-state is always 1, matching the
    /// spec that Evidence builds.
    /// </summary>
    private static ResourceMutationBinding ExpectedBinding(IResourceMutationExecutionScope scope, BackupArtifact artifact, Saved saved, Guid mutation) =>
        new(mutation, scope.OriginalBackup, "power.disable-processor-idle-ac", saved.Original.Context.ResourceIdentitySha256,
            ContextHash(saved), SelectionHash(artifact), StateHash(saved.Original.AcValue), StateHash(1));

    private static BoundResourceMutationEvidence Evidence(IResourceMutationExecutionScope scope, BackupArtifact artifact, Saved saved) =>
        // Exact external observation confirms the prepared original is now current without pretending
        // a complete applied transaction or inventing activation ownership.
        BoundResourceMutationEvidence.ForVerifiedOriginal(scope, artifact, "power.disable-processor-idle-ac",
            saved.Origin, 1, ContextHash(saved), [new BoundResourceMutationSpec(Resource,
                saved.Original.Context.ResourceIdentitySha256, StateHash(saved.Original.AcValue), StateHash(1))]);

    private static Saved Parse(BackupArtifact artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        // The artifact must have this tweak's id, schema 1, exactly one metadata entry equal to
        // Scope, and a payload of 1 to 4096 characters.
        if (artifact.TweakId != "power.disable-processor-idle-ac" || artifact.SchemaVersion != 1 || artifact.Metadata is not { Count: 1 } metadata
            || metadata.GetValueOrDefault("scope") != Scope || artifact.PayloadJson is not { Length: > 0 and <= 4096 })
            throw new InvalidDataException("Invalid processor idle original identity, schema or scope.");
        try
        {
            using var document = JsonDocument.Parse(artifact.PayloadJson);
            // Exact property sets are checked at each level before deserializing, so missing,
            // extra or duplicate fields are rejected instead of defaulted.
            Fields(document.RootElement, nameof(Saved.Origin), nameof(Saved.Original));
            var original = document.RootElement.GetProperty(nameof(Saved.Original));
            Fields(original, nameof(PowerSettingAcObservation.SchemeGuid), nameof(PowerSettingAcObservation.ActiveSchemeGuid),
                nameof(PowerSettingAcObservation.SubgroupGuid), nameof(PowerSettingAcObservation.SettingGuid),
                nameof(PowerSettingAcObservation.AcValue), nameof(PowerSettingAcObservation.DcValue), nameof(PowerSettingAcObservation.Context));
            Fields(original.GetProperty(nameof(PowerSettingAcObservation.Context)), nameof(PowerSchemeSelectionContext.ExecutionSidSha256),
                nameof(PowerSchemeSelectionContext.AccountDomainSidSha256), nameof(PowerSchemeSelectionContext.ResourceIdentitySha256));
            var saved = JsonSerializer.Deserialize<Saved>(artifact.PayloadJson) ?? throw new InvalidDataException("Missing processor idle original.");
            Validate(saved.Original);
            RequireSelectedAddress(saved.Original);
            // Applies the same ownership rules as capture: a nonempty origin, an original that was
            // the active plan, and a value other than 1.
            if (saved.Origin == Guid.Empty || saved.Original.ActiveSchemeGuid != saved.Original.SchemeGuid || saved.Original.AcValue == 1)
                throw new InvalidDataException("The processor idle original cannot grant this preparation ownership.");
            return saved;
        }
        catch (JsonException failure) { throw new InvalidDataException("The processor idle original could not be parsed.", failure); }
    }

    private static void Fields(JsonElement value, params string[] expected)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Expected a processor idle original object.");
        // Duplicates are detected case-insensitively but membership is checked ordinally, so
        // "Origin" together with "ORIGIN" is ambiguous and a lone "origin" is unknown.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in value.EnumerateObject())
            if (!found.Add(property.Name) || !expected.Contains(property.Name, StringComparer.Ordinal))
                throw new InvalidDataException("Ambiguous or unknown processor idle original fields.");
        // With duplicates and unknown names already rejected, equal counts mean every expected
        // field is present.
        if (found.Count != expected.Length) throw new InvalidDataException("Incomplete processor idle original fields.");
    }

    /// <summary>
    /// The serialized payload; its exact JSON text becomes the selection hash.
    /// </summary>
    private sealed record Saved(Guid Origin, PowerSettingAcObservation Original);
    /// <summary>
    /// A journal snapshot with this writer's filtered rows and the row currently owning the
    /// resource, if there is one.
    /// </summary>
    private sealed record Known(ResourceMutationEvidenceView View, ResourceMutationRecord[] Rows, ResourceMutationRecord? Current);
}
