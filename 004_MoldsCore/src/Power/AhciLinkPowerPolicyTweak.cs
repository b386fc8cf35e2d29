/*
 * Sets the AC index of the AHCI link power setting in the active power plan to 0, leaving DC, plan
 * selection and resource context untouched, and can later restore the saved AC index. Callers run
 * DetectAsync, CaptureBackupAsync, ApplyAsync and VerifyAsync in that order on one instance, which
 * share per-transaction state through private fields; RollbackAsync takes a backup artifact and
 * can run without those earlier calls. Each step re-reads the setting through the controller and
 * compares the result with an expected observation. Intents, applied states and restores are
 * recorded in the resource-mutation journal supplied by the execution context. A mismatch found by
 * RequireExpectedAsync retires the backup parent and invalidates the journal owner instead of
 * writing.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Security.Cryptography;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;

namespace Molds.Core.Power;

public sealed class AhciLinkPowerPolicyTweak : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Resource key passed to every journal call; ledger rows and the evidence resource list are
    /// keyed by it, so changing it would stop existing ledger rows from matching.
    /// </summary>
    private const string Resource = "AC";
    /// <summary>
    /// Written as the only metadata entry of each backup; Parse rejects any artifact whose metadata
    /// is not exactly this one pair.
    /// </summary>
    private const string Scope = "selected-active-plan-ahci-ac-index";
    private readonly IContextBoundPowerSettingAcController? _controller;
    /// <summary>
    /// When non-null, even if empty or whitespace, every public operation is blocked; only the
    /// message falls back to the default text.
    /// </summary>
    private readonly string? _transportUnavailableReason;
    /// <summary>
    /// The per-transaction state below is filled by CaptureBackupAsync and ApplyAsync, read by
    /// VerifyAsync and RollbackAsync, and cleared together by Retire.
    /// </summary>
    private BackupArtifact? _prepared;
    private Saved? _saved;
    private BoundResourceMutationEvidence? _evidence;
    /// <summary>
    /// _attempted becomes true just before the AC write is dispatched and stays true until Retire,
    /// so a failed or unresolved Apply blocks any new capture; _activationVerified is true only
    /// after a successful activation and final observation.
    /// </summary>
    private bool _attempted, _activationVerified;
    /// <summary>
    /// Original-backup reference of the scope Apply ran under; Verify requires the same parent, and
    /// RetireIfLocal retires only when it is unset or equal.
    /// </summary>
    private BackupReference? _parent;
    private PowerSettingAcObservation? _activatedObservation;
    /// <summary>
    /// In-memory record of a live restore acknowledged by Rollback, letting a repeated Rollback
    /// with the same parent, artifact and ledger owner resume with the same evidence object.
    /// </summary>
    private PendingLiveRefresh? _pendingLiveRefresh;
    /// <summary>
    /// Parents that hit an unexpected resource change; entries are only ever added, so for this
    /// instance's lifetime a retired parent blocks Apply, Verify and the writing path of Rollback.
    /// </summary>
    private readonly HashSet<BackupReference> _retiredParents;

    public AhciLinkPowerPolicyTweak(
        IContextBoundPowerSettingAcController? controller = null,
        string? transportUnavailableReason = null)
    {
        _controller = controller;
        _transportUnavailableReason = transportUnavailableReason;
        _retiredParents = [];
        // The Id literal is repeated in ExpectedBinding, Evidence and Parse; all four must stay
        // equal or backups and journal rows will be rejected.
        Metadata = new TweakMetadata
        {
            Id = "storage.disable-ahci-link-power-management-ac",
            Name = "Disable AHCI link power management on AC",
            Description = "Requests no AHCI link power management on AC in the active plan. Can increase power use and thermals; DC policy is preserved. Hardware effect and performance benefit are not verified.",
            Classification = TweakClassification.HardwareSpecific | TweakClassification.Experimental,
            Decision = ProductDecision.Advanced,
            Reversibility = Reversibility.ComplexRecovery,
            RequiresRestart = false,
            Evidence = [
                "https://learn.microsoft.com/en-us/windows-hardware/customize/power-settings/disk-settings-link-power-management-mode---hipm-dipm",
                "https://learn.microsoft.com/en-us/windows-hardware/customize/power-settings/disk-settings",
                "Selected documented AC index0 only;not NVMe/APST,firmware,mechanical parking or every HIPM/DIPM control. Native AHCI/driver/device applicability and effective physical state remain unqualified.",
                "Uses acquired resource context and the existing verified-backup/resource journal. GUID/equal indices do not prove identity or ownership. Native dispatch,refresh/lifecycle,exact recovery and cross-writer coverage remain unqualified;production Apply stays unavailable."
            ]
        };
    }
    private string UnavailabilityReason =>
        string.IsNullOrWhiteSpace(_transportUnavailableReason)
            ? "AHCI AC policy needs a qualified native setting/context transport,storage consumer and exact recovery. No plan or device will be changed."
            : _transportUnavailableReason!;
    /// <summary>
    /// Reports evidence participation from the controller and transport reason alone; it does not
    /// check the activation interface, which Detect, Capture, Apply and Verify also require.
    /// </summary>
    public bool SupportsResourceMutationEvidence => _controller != null && _transportUnavailableReason == null;
    public TweakMetadata Metadata { get; }

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Detection needs the activation-capable controller, not just the base one, because Apply
        // must refresh the plan after writing.
        if (_transportUnavailableReason != null ||
            _controller is not IContextBoundAhciAcActivationController)
            return ValueTask.FromResult(TweakDetection.Blocked(UnavailabilityReason));
        if (AhciLinkPowerPolicyDefinition.NoSataReason(context.System) is { } noSata)
            return ValueTask.FromResult(TweakDetection.NotApplicable(noSata));
        PowerSettingAcObservation value;
        // Read also validates the observation and throws InvalidDataException for an incomplete
        // one; only the not-stored case maps to NotApplicable.
        try { value = Read(); }
        catch (PowerSettingAcNotStoredException)
        { return ValueTask.FromResult(TweakDetection.NotApplicable("The active plan stores no explicit AHCI link power AC index; MOLDS does not create one.")); }
        token.ThrowIfCancellationRequested();
        // The observation can address a plan other than the active one; changing an inactive plan
        // is refused rather than switching the selection.
        if (value.ActiveSchemeGuid != value.SchemeGuid)
            return ValueTask.FromResult(TweakDetection.Blocked("The selected AHCI plan is not active; no selection will be changed."));
        // The fingerprint covers the whole serialized observation, so CaptureBackupAsync can later
        // prove that nothing, including DC or context, changed since detection.
        return ValueTask.FromResult(value.AcValue == 0
            ? TweakDetection.AlreadyCompliant("Selected AHCI AC index is 0; effective hardware behavior is not verified.",
                Fingerprint(value))
            : TweakDetection.Applicable("Selected AHCI AC index differs from 0; DC configuration will be preserved.",
                Fingerprint(value)));
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context,
        TweakDetection detection, CancellationToken token)
    {
        // With no pending attempt, stale state from a retired or abandoned run is cleared; with
        // one, that state is kept so the throw below leaves it available to Rollback's live path.
        if (!_attempted)
        {
            _prepared = null;
            _saved = null;
            _evidence = null;
            _activationVerified = false;
            _activatedObservation = null;
            _pendingLiveRefresh = null;
            _parent = null;
        }
        token.ThrowIfCancellationRequested();
        RequireController();
        if (_controller is not IContextBoundAhciAcActivationController)
            throw new InvalidOperationException(
                "AHCI AC policy needs a qualified native setting/context transport,storage consumer and exact recovery. No plan or device will be changed.");
        if (_attempted)
            throw new InvalidOperationException("Resolve the attempted AHCI operation before preparing another original.");
        // The transaction id becomes Saved.Origin, which Apply and Verify match against their own
        // context and which Parse requires to be nonempty.
        if (context.TransactionId == Guid.Empty) throw new InvalidDataException("A nonempty transaction is required.");
        var original = Read();
        token.ThrowIfCancellationRequested();
        // Each test rejects a different unusable original: an inactive plan, an AC index already
        // 0, a detection that was not Applicable or came from another observation, and a setting
        // that changed between the two reads.
        if (original.ActiveSchemeGuid != original.SchemeGuid ||
            original.AcValue == 0 || detection.Applicability != Applicability.Applicable ||
            detection.StateFingerprint != Fingerprint(original) || Read() != original)
            throw new InvalidDataException("The original does not match a fresh complete AHCI detection.");
        token.ThrowIfCancellationRequested();
        // SelectionHash hashes the serialized payload, so the artifact's exact JSON becomes part
        // of every journal binding for this operation.
        var saved = new Saved(context.TransactionId, original);
        var artifact = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = context.StartedAtUtc,
            PayloadJson = JsonSerializer.Serialize(saved),
            Metadata = new ReadOnlyDictionary<string, string>(
                new Dictionary<string, string>(StringComparer.Ordinal) { ["scope"] = Scope })
        };
        // Fields are assigned only after the artifact is built, so a throw above leaves no
        // half-prepared state.
        _saved = saved;
        _prepared = artifact;
        return ValueTask.FromResult(artifact);
    }

    public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context,
        TweakDetection detection, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_transportUnavailableReason != null ||
            _controller is not IContextBoundAhciAcActivationController activation)
            return OperationResult.Blocked(UnavailabilityReason);
        // Apply runs once per preparation: it needs an unused capture from this same transaction,
        // a journal scope, and a parent not retired by an earlier conflict.
        if (_attempted || _prepared == null || _saved == null ||
            _saved.Origin != context.TransactionId || context.ResourceMutations == null ||
            _retiredParents.Contains(context.ResourceMutations.OriginalBackup))
            return OperationResult.Blocked("Unused AHCI preparation and its verified durable parent are required.");
        var artifact = _prepared; var saved = _saved;
        var scope = context.ResourceMutations;
        // Built from the scope, artifact, origin and context hash, plus a single AC entry that
        // goes from the original state hash to the hash of 0.
        var evidence = Evidence(scope, artifact, saved);
        // A fresh read must equal the captured original exactly before any journal entry is made;
        // this check throws without retiring the parent.
        RequireCurrent(saved.Original);
        if (detection.Applicability != Applicability.Applicable ||
            detection.StateFingerprint != Fingerprint(saved.Original))
            return OperationResult.Blocked("The requested detection is not the prepared original.");
        // Evidence and parent are stored before the write so that the catch block and a later
        // Rollback can find the live journal binding.
        _evidence = evidence; _parent = scope.OriginalBackup;
        _activationVerified = false; _activatedObservation = null;
        var indexRecorded = false; var acquiredOutput = false;
        try
        {
            // The journal intent for the AC resource is written first; the reads and head
            // confirmation that follow must all pass before the device write is dispatched.
            await evidence.BeginWriteAsync(Resource, token).ConfigureAwait(false);
            await RequireExpectedAsync(scope, artifact, saved, evidence, saved.Original)
                .ConfigureAwait(false);
            await RequireExpectedAsync(scope, artifact, saved, evidence, saved.Original)
                .ConfigureAwait(false);
            await evidence.ConfirmHeadAsync().ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Set before WriteAc so that, even if the write throws, the attempt stays recorded and
            // Capture refuses a new original until Rollback retires it.
            _attempted = true;
            // The write receives the target index 0 together with the observation expected before
            // it.
            _controller.WriteAc(0, saved.Original);
            // Only AC may change: Applied keeps DC, both plan GUIDs and the context from the
            // original, so any other difference retires the parent.
            await RequireExpectedAsync(scope, artifact, saved, evidence, Applied(saved))
                .ConfigureAwait(false);
            // acquiredOutput marks that index 0 was observed; indexRecorded marks that the journal
            // holds the applied state, after which the catch block no longer marks the history
            // uncertain.
            acquiredOutput = true;
            await evidence.ObserveAppliedAsync(Resource, ContextHash(saved), SelectionHash(artifact),
                StateHash(0)).ConfigureAwait(false);
            indexRecorded = true;
            token.ThrowIfCancellationRequested();
            await RequireExpectedAsync(scope, artifact, saved, evidence, Applied(saved))
                .ConfigureAwait(false);
            await evidence.ConfirmHeadAsync().ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Reactivating the already-active plan is the refresh step; only status 0 counts as
            // success, so status 5 throws an IOException whose message ends "status 5.".
            var status = activation.ActivateCurrentScheme(Applied(saved));
            if (status != 0) throw new IOException(
                "AHCI same-plan activation returned status " +
                status.ToString(CultureInfo.InvariantCulture) + ".");
            await RequireExpectedAsync(scope, artifact, saved, evidence, Applied(saved))
                .ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            await evidence.ConfirmHeadAsync().ConfigureAwait(false);
            // Verify depends on these two fields; they are set only on this fully successful path
            // and cleared on any exception.
            _activationVerified = true; _activatedObservation = Applied(saved);
            return OperationResult.Ok("Selected AHCI AC index0 was recorded, same-plan activation returned success and the complete observation was independently verified; physical link behavior is not verified.");
        }
        catch (Exception operation)
        {
            _activationVerified = false; _activatedObservation = null;
            // A retired parent already had its journal owner invalidated by RetireConflictAsync,
            // and a recorded applied state already describes the write, so both cases skip this
            // resolution.
            if (!indexRecorded && !_retiredParents.Contains(scope.OriginalBackup))
            {
                try {
                    var known = await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false);
                    // Only a ledger whose current row for this binding is still the Intent row is
                    // marked uncertain, because that row cannot show whether the write took
                    // effect.
                    if (!(acquiredOutput && known.Current?.State == ResourceMutationState.WriteVerified) &&
                        known.Current?.State == ResourceMutationState.Intent)
                        await evidence.MarkUncertainAsync([Resource]).ConfigureAwait(false); }
                catch (Exception uncertain) { throw new AggregateException(
                    "AHCI operation and evidence resolution failed.", operation, uncertain); }
            }
            throw;
        }
    }

    public async ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context,
        TweakDetection detection, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_transportUnavailableReason != null ||
            _controller is not IContextBoundAhciAcActivationController)
            return OperationResult.Blocked(UnavailabilityReason);
        // Verification applies only right after a successful Apply on this instance, in the same
        // transaction and under the same parent.
        if (!_attempted || !_activationVerified || _activatedObservation == null ||
            _saved == null || _saved.Origin != context.TransactionId || _evidence == null ||
            _prepared == null || context.ResourceMutations == null ||
            _parent != context.ResourceMutations.OriginalBackup ||
            _retiredParents.Contains(context.ResourceMutations.OriginalBackup)) return OperationResult.Blocked(
                "A completed AHCI same-plan activation in this prepared transaction is required.");
        var activated = _activatedObservation;
        var scope = context.ResourceMutations;
        Evidence(scope, _prepared, _saved);
        await RequireExpectedAsync(scope, _prepared, _saved, _evidence, activated).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // The journal must still show a completed owner whose state is index 0 under this exact
        // context and selection; otherwise the result is Fail rather than Blocked.
        if (!await _evidence.CanRestoreAsync(Resource, ContextHash(_saved), SelectionHash(_prepared),
                 StateHash(0)).ConfigureAwait(false))
            return OperationResult.Fail("No completed current AHCI resource owner could be verified.");
        // Reading again after the journal query confirms the setting did not change while the
        // query ran.
        await RequireExpectedAsync(scope, _prepared, _saved, _evidence, activated).ConfigureAwait(false);
        await _evidence.ConfirmHeadAsync().ConfigureAwait(false); token.ThrowIfCancellationRequested();
        return OperationResult.Ok("Selected AC, unchanged DC/selection/context and completed same-plan activation verified; physical link behavior is not verified.");
    }

    public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context,
        BackupArtifact artifact, CancellationToken token)
    {
        // Rollback needs only the base controller; the activation interface is optional here and
        // only decides whether a refresh is attempted.
        if (_controller == null || _transportUnavailableReason != null)
            return OperationResult.Blocked(UnavailabilityReason);
        // Parse is strict, so an edited or foreign artifact throws InvalidDataException before the
        // setting is read.
        var saved = Parse(artifact);
        var scope = context.ResourceMutations;
        if (scope == null) return OperationResult.Blocked("AHCI recovery requires its verified durable parent.");
        var evidence = Evidence(scope, artifact, saved);
        // When the controller implements the selection interface, it receives the saved plan GUID
        // before any Read in this method.
        if (_controller is IPowerSettingAcObservationSelection selection)
            selection.BindObservationScheme(saved.Original.SchemeGuid);
        // True when this instance prepared this exact artifact and recorded the same parent in
        // Apply.
        var ownsLocal = _parent == scope.OriginalBackup && _prepared != null &&
            ResourceMutationExecutionScope.SameArtifact(artifact, _prepared);
        var current = Read();
        // Only the original index and 0 are states this operation could leave. With original 3, a
        // current value of 3 or 0 is accepted; 1, or a different plan, setting or context, retires
        // the parent without writing.
        if (!SameResource(saved.Original, current) ||
            (current.AcValue != saved.Original.AcValue && current.AcValue != 0))
        { await RetireConflictAsync(scope, artifact, saved, evidence).ConfigureAwait(false);
          return OperationResult.Blocked("The acquired AHCI resource or owned AC index changed externally; the current resource was preserved."); }
        var known = await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false);
        // True when a journal restore intent was begun earlier but its outcome was never recorded,
        // so recovery has to resume it.
        var hasPendingPublication = PendingDurableRefresh(known);
        var retainedRefresh = _pendingLiveRefresh;
        // A retained live refresh applies only to the same parent and artifact, and only while the
        // journal's current owner is still the row it was created for.
        var hasRetainedLiveRefresh = retainedRefresh != null &&
            retainedRefresh.Parent == scope.OriginalBackup &&
            ResourceMutationExecutionScope.SameArtifact(retainedRefresh.Artifact, artifact) &&
            retainedRefresh.Owner == known.Current &&
            !_retiredParents.Contains(scope.OriginalBackup);
        // Nothing to write: the setting already holds the original and no restore is half done.
        if (current.AcValue == saved.Original.AcValue && !hasPendingPublication &&
            !hasRetainedLiveRefresh)
        {
            // With an activation controller, an Intent or Uncertain head may mean a refresh never
            // completed, so only the instance holding local evidence for this artifact and parent
            // may accept the original as done.
            bool uncertainHistory = _controller is IContextBoundAhciAcActivationController &&
                known.Current?.State is ResourceMutationState.Intent or ResourceMutationState.Uncertain;
            if (uncertainHistory && (!ownsLocal || _evidence == null))
                return OperationResult.Blocked("An uncertain AHCI history does not prove completion of a prior recovery refresh.");
            RequireCurrent(current);
            await evidence.ObserveCurrentOriginalAsync(Resource, ContextHash(saved),
                SelectionHash(artifact), StateHash(saved.Original.AcValue),
                false).ConfigureAwait(false);
            RequireCurrent(current);
            RetireIfLocal(scope.OriginalBackup, artifact);
            return OperationResult.Ok("The selected original index was independently observed without writing or claiming activation ownership.");
        }
        // Past this point a write or refresh is needed, which a retired parent forbids.
        if (_retiredParents.Contains(scope.OriginalBackup))
            return OperationResult.Blocked("This acquired AHCI owner was retired.");
        if (!hasPendingPublication && !hasRetainedLiveRefresh)
        {
            // Durable path: the journal shows a completed owner at the current state, so a restore
            // intent is recorded and must then read back as a pending refresh.
            if (await evidence.CanRestoreAsync(Resource, ContextHash(saved), SelectionHash(artifact),
                    StateHash(current.AcValue)).ConfigureAwait(false))
            {
                await evidence.BeginRestoreAsync(Resource, ContextHash(saved),
                        SelectionHash(artifact), StateHash(current.AcValue)).ConfigureAwait(false);
                known = await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false);
                hasPendingPublication = PendingDurableRefresh(known);
                if (!hasPendingPublication)
                    throw new InvalidDataException(
                        "The AHCI recovery intent is not the current completed writer.");
            }
            else
            {
                // Fallback path: when no completed owner exists, only live evidence from this
                // instance's own attempt on the same artifact can acknowledge a restore.
                var liveEvidence = _attempted && _prepared != null &&
                    ResourceMutationExecutionScope.SameArtifact(artifact, _prepared) ? _evidence : null;
                if (liveEvidence == null || !await liveEvidence.AcknowledgeLiveRestoreAsync(Resource,
                        ContextHash(saved), SelectionHash(artifact), StateHash(current.AcValue))
                    .ConfigureAwait(false))
                    return OperationResult.Blocked("No current completed owner or acknowledged live attempt exists;uncertain state was preserved.");
                known = await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false);
                if (known.Current?.State is not (
                    ResourceMutationState.Intent or ResourceMutationState.Uncertain))
                    throw new InvalidDataException(
                        "The retained live AHCI ledger is not the current entered setter.");
                evidence = liveEvidence;
                // Kept in memory so that, after a failure below, a later Rollback can reuse this
                // evidence instead of acknowledging again.
                _pendingLiveRefresh = new PendingLiveRefresh(scope.OriginalBackup, artifact,
                    liveEvidence, known.Current);
                hasRetainedLiveRefresh = true;
            }
        }
        else if (hasRetainedLiveRefresh)
            evidence = _pendingLiveRefresh!.Evidence;
        // The journal head and owner must match the snapshot in known before each dispatch; the
        // check repeats around the write and the activation.
        await ConfirmKnownAsync(scope, artifact, saved, known).ConfigureAwait(false);
        if (ownsLocal) { _activationVerified = false; _activatedObservation = null; }
        current = await RequireExpectedAsync(scope, artifact, saved, evidence, current).ConfigureAwait(false);
        // Writes only when needed; on a resumed restore the index may already be the original,
        // leaving only the refresh below.
        if (current.AcValue != saved.Original.AcValue)
        {
            await RequireExpectedAsync(scope, artifact, saved, evidence, current).ConfigureAwait(false);
            await ConfirmKnownAsync(scope, artifact, saved, known).ConfigureAwait(false);
            // The expected prior value is current, which the read above proved, and the expected
            // result differs from it only in AC.
            _controller.WriteAc(saved.Original.AcValue, current);
            current = await RequireExpectedAsync(scope, artifact, saved, evidence,
                    current with { AcValue = saved.Original.AcValue })
                .ConfigureAwait(false);
        }
        await RequireExpectedAsync(scope, artifact, saved, evidence, current).ConfigureAwait(false);
        await ConfirmKnownAsync(scope, artifact, saved, known).ConfigureAwait(false);
        var refreshed = false;
        // Refreshes only when the observed plan is the active one; otherwise the restore finishes
        // without activation, which selects the second result message.
        if (_controller is IContextBoundAhciAcActivationController activation &&
            current.ActiveSchemeGuid == current.SchemeGuid)
        {
            var status = activation.ActivateCurrentScheme(current);
            if (status != 0) throw new IOException(
                "AHCI recovery activation returned status " + status.ToString(CultureInfo.InvariantCulture) + ".");
            await RequireExpectedAsync(scope, artifact, saved, evidence, current).ConfigureAwait(false);
            refreshed = true;
        }
        await RequireExpectedAsync(scope, artifact, saved, evidence, current).ConfigureAwait(false);
        await ConfirmKnownAsync(scope, artifact, saved, known).ConfigureAwait(false);
        // The original state is recorded under the binding of the current ledger owner, which
        // ConfirmKnownAsync has just proved non-null, using the scope's clock.
        await scope.RecordObservedOriginalAsync(known.Current!.Binding, ContextHash(saved),
            SelectionHash(artifact), StateHash(saved.Original.AcValue), scope.UtcNow,
            default).ConfigureAwait(false);
        RequireCurrent(current); RetireIfLocal(scope.OriginalBackup, artifact);
        return OperationResult.Ok(refreshed
            ? "Selected AC original and same-plan refresh were independently verified and recorded; current DC and selection were preserved. Physical link state is not verified."
            : "Selected AC original restored and verified; current DC and active selection were preserved without activation or a physical-state claim.");
    }

    /// <summary>
    /// For example, rows ending [WriteVerified(b), RestoreIntent(b, no observed hash)] are pending;
    /// a RestoreIntent that is the only row, or follows a row with another binding, is not.
    /// </summary>
    private static bool PendingDurableRefresh(Known known) =>
        known.Current is
        { State: ResourceMutationState.RestoreIntent, ObservedStateSha256: null } intent &&
        known.Rows.Length >= 2 && known.Rows[^2] is
        { State: ResourceMutationState.WriteVerified } prior &&
        prior.Binding == intent.Binding;
    private async ValueTask<Known> ReadKnownAsync(IResourceMutationExecutionScope scope,
        BackupArtifact artifact, Saved saved)
    {
        var history = await scope.LoadLatestAsync(default).ConfigureAwait(false);
        // Keeps rows of this parent, tweak id and resource identity; each must carry exactly the
        // binding this artifact implies, and all must share one mutation id.
        var rows = history.History.Records.Where(row => row.Binding.OriginalBackup == scope.OriginalBackup &&
                row.Binding.WriterTweakId == Metadata.Id &&
                row.Binding.ResourceSha256 == saved.Original.Context.ResourceIdentitySha256).ToArray();
        if (rows.Any(row => row.Binding != ExpectedBinding(scope, artifact, saved, row.Binding.MutationId)) ||
            rows.Select(row => row.Binding.MutationId).Distinct().Count() > 1)
            throw new InvalidDataException("AHCI history differs from its exact immutable resource binding.");
        var last = rows.LastOrDefault();
        // The last kept row counts as current only if no later row for the same resource hash,
        // from any writer or parent, follows it in the whole history; otherwise Current is null.
        var current = last != null && history.History.Records.LastOrDefault(
            row => row.Binding.ResourceSha256 == last.Binding.ResourceSha256) == last ? last : null;
        return new Known(history, rows, current);
    }
    private async ValueTask ConfirmKnownAsync(IResourceMutationExecutionScope scope,
        BackupArtifact artifact, Saved saved, Known expected)
    {
        var current = await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false);
        // Throws if the snapshot had no owner, the owner or journal head has moved, or the parent
        // was retired since the snapshot.
        if (expected.Current == null || current.Current != expected.Current ||
            current.View.Checkpoint.Head != expected.View.Checkpoint.Head ||
            _retiredParents.Contains(scope.OriginalBackup))
            throw new InvalidDataException(
                "AHCI current resource owner or journal head changed before dispatch or completion.");
    }
    private async ValueTask<PowerSettingAcObservation> RequireExpectedAsync(
        IResourceMutationExecutionScope scope, BackupArtifact artifact, Saved saved,
        BoundResourceMutationEvidence evidence, PowerSettingAcObservation expected)
    {
        var current = Read();
        if (current != expected)
        {
            // Any difference in index, DC, plan selection or context retires the parent and
            // invalidates its journal owner before throwing, so no later write happens under it.
            await RetireConflictAsync(scope, artifact, saved, evidence).ConfigureAwait(false);
            throw new InvalidDataException("The acquired AHCI indices, selection or context changed.");
        }
        return current;
    }
    private async ValueTask RetireConflictAsync(IResourceMutationExecutionScope scope,
        BackupArtifact artifact, Saved saved, BoundResourceMutationEvidence evidence)
    {
        // Local state is retired first; the journal owner is invalidated only when this binding
        // already has rows, since with none there is no owner to revoke.
        _retiredParents.Add(scope.OriginalBackup); RetireIfLocal(scope.OriginalBackup, artifact);
        if ((await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false)).Rows.Length != 0)
            await evidence.InvalidateLatestKnownOwnerAsync(Resource).ConfigureAwait(false);
    }
    /// <summary>
    /// Every field except the mutation id comes from the artifact and scope, so ReadKnownAsync can
    /// rebuild the binding for each row and compare it whole.
    /// </summary>
    private static ResourceMutationBinding ExpectedBinding(IResourceMutationExecutionScope scope,
        BackupArtifact artifact, Saved saved, Guid mutation) => new(mutation, scope.OriginalBackup,
        "storage.disable-ahci-link-power-management-ac", saved.Original.Context.ResourceIdentitySha256,
        ContextHash(saved), SelectionHash(artifact), StateHash(saved.Original.AcValue), StateHash(0));
    private void RetireIfLocal(BackupReference parent, BackupArtifact artifact)
    {
        // Retires only state that belongs to this artifact; an artifact from another instance or
        // parent leaves this instance's preparation untouched.
        if (_prepared != null && ResourceMutationExecutionScope.SameArtifact(artifact, _prepared) &&
            (_parent == null || _parent == parent)) Retire();
    }
    /// <summary>
    /// Resets all per-operation state; _retiredParents is kept.
    /// </summary>
    private void Retire() { _attempted = false; _prepared = null; _saved = null; _evidence = null;
        _activationVerified = false; _activatedObservation = null;
        _pendingLiveRefresh = null; _parent = null; }
    private void RequireController() { if (_controller == null || _transportUnavailableReason != null)
            throw new InvalidOperationException(UnavailabilityReason); }
    /// <summary>
    /// Every observation passes Validate, so callers compare only well-formed values.
    /// </summary>
    private PowerSettingAcObservation Read() { RequireController(); var v=_controller!.Observe(); Validate(v); return v; }
    private static void Validate(PowerSettingAcObservation? value)
    { if (value is { Context: { } c } && value.SchemeGuid != Guid.Empty &&
        value.ActiveSchemeGuid != Guid.Empty &&
        value.SubgroupGuid == AhciLinkPowerPolicyDefinition.DiskSubgroup &&
        value.SettingGuid == AhciLinkPowerPolicyDefinition.Setting && Hash(c.ExecutionSidSha256) &&
        Hash(c.AccountDomainSidSha256) && Hash(c.ResourceIdentitySha256)) return;
      throw new InvalidDataException("Complete acquired AHCI address,selection,indices and resource context are required."); }
    private void RequireCurrent(PowerSettingAcObservation expected) { if (Read() != expected)
            throw new InvalidDataException("The acquired AHCI indices,selection or context changed."); }
    /// <summary>
    /// AC, DC and the active-plan GUID are not compared, so Rollback can accept a changed index or
    /// selection and judge the index separately.
    /// </summary>
    private static bool SameResource(PowerSettingAcObservation original,
        PowerSettingAcObservation current) => original.SchemeGuid == current.SchemeGuid &&
        original.SubgroupGuid == current.SubgroupGuid && original.SettingGuid == current.SettingGuid &&
        original.Context == current.Context;
    /// <summary>
    /// Accepts exactly 64 characters made of digits and uppercase A to F; lowercase hex of the same
    /// length fails.
    /// </summary>
    private static bool Hash(string? s) => s is { Length: 64 } && s.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
    /// <summary>
    /// The expected post-write observation: the original with only AC set to 0.
    /// </summary>
    private static PowerSettingAcObservation Applied(Saved saved) => saved.Original with { AcValue = 0 };
    /// <summary>
    /// Hashes the full JSON form, so every property of the observation contributes.
    /// </summary>
    private static string Fingerprint(PowerSettingAcObservation value) => BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(value));
    private static string ContextHash(Saved saved) => BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(saved.Original.Context));
    private static string SelectionHash(BackupArtifact artifact) => BoundResourceMutationEvidence.Hash(artifact.PayloadJson);
    /// <summary>
    /// For example, index 3 is hashed as the text "ac-index:3"; the invariant culture keeps the
    /// digits the same under any locale.
    /// </summary>
    private static string StateHash(uint value) => BoundResourceMutationEvidence.Hash("ac-index:" + value.ToString(CultureInfo.InvariantCulture));
    private static BoundResourceMutationEvidence Evidence(IResourceMutationExecutionScope scope, BackupArtifact artifact, Saved saved) =>
        BoundResourceMutationEvidence.ForVerifiedOriginal(scope, artifact, "storage.disable-ahci-link-power-management-ac",
            saved.Origin, 1, ContextHash(saved),
            [new(Resource, saved.Original.Context.ResourceIdentitySha256, StateHash(saved.Original.AcValue), StateHash(0))]);
    private static Saved Parse(BackupArtifact artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        // Identity checks run first: tweak id, schema 1, exactly one metadata pair named scope
        // with this Scope value, and a payload of 1 to 4096 characters.
        if (artifact.TweakId != "storage.disable-ahci-link-power-management-ac" || artifact.SchemaVersion != 1 ||
            artifact.Metadata is not { Count: 1 } || artifact.Metadata.GetValueOrDefault("scope") != Scope ||
            artifact.PayloadJson is not { Length: > 0 and <= 4096 })
            throw new InvalidDataException("Invalid AHCI original identity,schema or scope.");
        try {
            using var document = JsonDocument.Parse(artifact.PayloadJson);
            // Property names are checked before deserializing, so missing, extra or case-variant
            // fields are rejected rather than defaulted or ignored.
            Fields(document.RootElement, "Origin", "Original"); var original = document.RootElement.GetProperty("Original");
            Fields(original, "SchemeGuid", "ActiveSchemeGuid", "SubgroupGuid", "SettingGuid",
                "AcValue", "DcValue", "Context"); Fields(original.GetProperty("Context"), "ExecutionSidSha256", "AccountDomainSidSha256", "ResourceIdentitySha256");
            var value = JsonSerializer.Deserialize<Saved>(artifact.PayloadJson) ?? throw new InvalidDataException("Missing AHCI original."); Validate(value.Original);
            // A stored original must come from the active plan with a nonzero index, the same
            // conditions Capture enforces.
            if (value.Origin == Guid.Empty || value.Original.ActiveSchemeGuid != value.Original.SchemeGuid || value.Original.AcValue == 0)
                throw new InvalidDataException("AHCI original cannot grant this operation ownership."); return value;
        } catch (JsonException exception) { throw new InvalidDataException("AHCI original could not be parsed.", exception); }
    }
    private static void Fields(JsonElement value, params string[] expected)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Expected an AHCI original object.");
        // Names are collected case-insensitively, so "acvalue" beside "AcValue" counts as a
        // duplicate, while membership is checked case-sensitively; once duplicates and unknowns
        // are excluded, the count check catches missing names.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in value.EnumerateObject())
            if (!names.Add(property.Name) || !expected.Contains(property.Name, StringComparer.Ordinal)) throw new InvalidDataException("Ambiguous or unknown AHCI original fields.");
        if (names.Count != expected.Length) throw new InvalidDataException("Incomplete AHCI original fields.");
    }
    /// <summary>
    /// Restore state acknowledged through live evidence, tied to the parent, artifact and the
    /// ledger row that owned the resource when it was created.
    /// </summary>
    private sealed record PendingLiveRefresh(BackupReference Parent, BackupArtifact Artifact,
        BoundResourceMutationEvidence Evidence, ResourceMutationRecord Owner);
    /// <summary>
    /// Journal snapshot: the full view with its head, this binding's rows in order, and the row
    /// that currently owns the resource, if any.
    /// </summary>
    private sealed record Known(ResourceMutationEvidenceView View,
        ResourceMutationRecord[] Rows, ResourceMutationRecord? Current);
    /// <summary>
    /// Backup payload holding the transaction id and the full original observation; serialized into
    /// the artifact and read back by Parse.
    /// </summary>
    private sealed record Saved(Guid Origin, PowerSettingAcObservation Original);
}
