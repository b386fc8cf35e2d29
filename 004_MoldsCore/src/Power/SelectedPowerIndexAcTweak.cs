/*
 * Drives one power-setting AC index of the active plan through a controller. DetectAsync
 * classifies the live observation. CaptureBackupAsync turns a fresh Applicable detection into a
 * JSON backup of the original observation. ApplyAsync writes the target index and reactivates the
 * same plan, VerifyAsync rechecks that outcome, and RollbackAsync writes the saved original back.
 * Each read goes through Read, which validates the observation, and each mutating step is
 * bracketed by evidence calls (intent, head confirmation, applied observation, restore intent,
 * recorded original) against the transaction's resource-mutation scope. Instance fields carry
 * state between these calls in order, and a drifting observation can retire the owning backup,
 * which blocks later verification and recovery for it.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;

namespace Molds.Core.Power;

// One AC index of the active power plan through the family-qualified Native selected
// index transport. The AC index applies while the PC runs on AC power; the DC companion
// is left untouched.
public sealed class SelectedPowerIndexAcTweak : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Single resource key used in every evidence call and in the one spec built by Evidence, so
    /// all intent, applied, uncertain and restore rows for this class share it.
    /// </summary>
    private const string Resource = "AC";

    private readonly SelectedPowerIndexDefinition _definition;
    /// <summary>
    /// A null controller, or any non-null transport reason, makes each public operation return
    /// Blocked; CaptureBackupAsync throws through RequireController instead.
    /// </summary>
    private readonly IContextBoundSelectedPowerIndexController? _controller;
    private readonly string? _transportUnavailableReason;
    /// <summary>
    /// Original-backup references whose ownership was retired after a conflicting observation.
    /// Entries are only added, and membership blocks PendingRefresh, ConfirmCurrentAsync,
    /// VerifyAsync and the write path of RollbackAsync for that backup.
    /// </summary>
    private readonly HashSet<BackupReference> _retired = new();
    /// <summary>
    /// Set together with _saved by CaptureBackupAsync and consumed once by ApplyAsync; both are
    /// cleared by CompleteLocal or by the reset at the start of the next capture.
    /// </summary>
    private BackupArtifact? _prepared;
    private Saved? _saved;
    private BoundResourceMutationEvidence? _evidence;
    /// <summary>
    /// OriginalBackup of the scope under which ApplyAsync started; CompleteLocal and
    /// RetireConflictAsync only touch local activation state when their backup equals this one.
    /// </summary>
    private BackupReference? _parent;
    /// <summary>
    /// Set once ApplyAsync passes its checks and left set even if the apply fails, so
    /// CaptureBackupAsync refuses a new original until a rollback for the same parent reaches
    /// CompleteLocal.
    /// </summary>
    private bool _applyStarted;
    /// <summary>
    /// Set only at the very end of a successful ApplyAsync, together with the observation that
    /// VerifyAsync later compares against the live read.
    /// </summary>
    private bool _activated;
    private PowerSettingAcObservation? _activatedObservation;

    public SelectedPowerIndexAcTweak(
        SelectedPowerIndexDefinition definition,
        IContextBoundSelectedPowerIndexController? controller = null,
        string? transportUnavailableReason = null)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        _controller = controller;
        _transportUnavailableReason = transportUnavailableReason;
    }

    private string Scope => _definition.Scope;

    /// <summary>
    /// A whitespace-only transport reason still blocks (the checks test for null), but the message
    /// then falls back to the definition's pending reason.
    /// </summary>
    private string UnavailabilityReason =>
        string.IsNullOrWhiteSpace(_transportUnavailableReason)
            ? _definition.NativePendingReason
            : _transportUnavailableReason!;

    /// <summary>
    /// Mirrors the availability check used by every public operation.
    /// </summary>
    public bool SupportsResourceMutationEvidence =>
        _controller is not null && _transportUnavailableReason is null;

    public SelectedPowerIndexDefinition Definition => _definition;

    /// <summary>
    /// Built anew on each access; its Id becomes the artifact's TweakId and the writer id that
    /// ReadKnownAsync filters history rows by.
    /// </summary>
    public TweakMetadata Metadata => new()
    {
        Id = _definition.Id,
        Name = _definition.Name,
        Description = _definition.Description,
        Classification = TweakClassification.HardwareSpecific | TweakClassification.Experimental,
        Decision = ProductDecision.Advanced,
        Reversibility = Reversibility.ComplexRecovery,
        RequiresRestart = false,
        Evidence =
        [
            _definition.EvidenceUrl,
            "https://learn.microsoft.com/en-us/windows/win32/api/powersetting/nf-powersetting-powerwriteacvalueindex",
            "https://learn.microsoft.com/en-us/windows/win32/api/powersetting/nf-powersetting-powersetactivescheme",
            "MOLDS v3 catalog recipe: the AC index of the active plan only. DC, other plans, firmware and services are unchanged; the benefit depends on hardware and is not measured.",
            "When the active plan inherits this index (hidden processor settings often are not stored), the inherited effective value is the saved original; Restore writes it back, so the effective AC value matches and the plan keeps it as an explicit value.",
            "Reuses the Native family-qualified selected AC power-index transport (familyqual11792): durable original, intent before the write, readback, same-plan refresh and owned exact recovery.",
        ],
    };

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Checks run in a fixed order: availability, eligibility, range, read, address, active
        // plan, then value comparison; the first refusal wins.
        if (_controller is null || _transportUnavailableReason is not null)
        {
            return ValueTask.FromResult(TweakDetection.Blocked(UnavailabilityReason));
        }

        // The eligibility delegate returns null when the system qualifies; any non-null string is
        // the not-applicable reason.
        var eligibilityReason = _definition.Eligibility?.Invoke(context.System);
        if (eligibilityReason is not null)
        {
            return ValueTask.FromResult(TweakDetection.NotApplicable(eligibilityReason));
        }

        PowerSettingAcObservation observation;
        // The range check runs before any read, so a target outside the reported range is refused
        // without touching the plan.
        var rangeRefusal = RangeRefusal();
        if (rangeRefusal is not null) return ValueTask.FromResult(TweakDetection.NotApplicable(rangeRefusal));
        // Only the two specific observation exceptions become NotApplicable; any other failure
        // from the controller propagates to the caller.
        try { observation = Read(); }
        catch (PowerSettingAcNotStoredException)
        {
            return ValueTask.FromResult(TweakDetection.NotApplicable("The active plan stores no explicit " + _definition.Label + "; MOLDS does not create one."));
        }
        catch (PowerSettingAcEffectiveMismatchException)
        {
            return ValueTask.FromResult(TweakDetection.NotApplicable("Windows applies a different " + _definition.Label + " than the active plan stores (a processor or driver range or overlay applies); MOLDS does not change it."));
        }
        // A subgroup or setting outside the definition throws instead of returning a result.
        RequireSelectedAddress(observation);
        token.ThrowIfCancellationRequested();
        // An observation of a plan other than the active one is blocked rather than treated as
        // applicable.
        if (observation.SchemeGuid != observation.ActiveSchemeGuid)
        {
            return ValueTask.FromResult(TweakDetection.Blocked("The selected plan is not currently active; no selection will be changed."));
        }
        // The fingerprint hashes the whole observation, so CaptureBackupAsync and ApplyAsync can
        // prove nothing changed since detection. Example: stored AC 1 with target 0 is Applicable;
        // stored 0 is AlreadyCompliant.
        return ValueTask.FromResult(observation.AcValue == _definition.AcValue
            ? TweakDetection.AlreadyCompliant(_definition.Label + " is " + _definition.KnownState + "; effective behavior is not measured.", Fingerprint(observation))
            : TweakDetection.Applicable(_definition.Label + " differs from " + _definition.KnownState + "; DC is preserved.", Fingerprint(observation)));
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        // When no apply is in progress, all preparation state is cleared before any check, so a
        // capture that throws leaves no stale preparation for ApplyAsync to use.
        if (!_applyStarted)
        {
            _prepared = null;
            _saved = null;
            _evidence = null;
            _parent = null;
            _activated = false;
            _activatedObservation = null;
        }

        token.ThrowIfCancellationRequested();
        RequireController();
        // With an apply entered, the earlier reset is skipped and the existing preparation is kept
        // for its rollback.
        if (_applyStarted)
        {
            throw new InvalidOperationException("Resolve the entered selected AC index preparation before acquiring another original.");
        }
        // The transaction id becomes Saved.Origin, which ApplyAsync and VerifyAsync match against
        // their context and Parse requires to be nonempty.
        if (context.TransactionId == Guid.Empty)
        {
            throw new InvalidDataException("A nonempty selected AC index transaction is required.");
        }

        var current = Read();
        RequireSelectedAddress(current);
        token.ThrowIfCancellationRequested();
        // The original must be the active plan, not already at the target, backed by an Applicable
        // detection with the same fingerprint, and equal to a second immediate read, which rejects
        // a value that is still moving.
        if (current.ActiveSchemeGuid != current.SchemeGuid ||
            current.AcValue == _definition.AcValue ||
            detection.Applicability != Applicability.Applicable ||
            detection.StateFingerprint != Fingerprint(current) ||
            Read() != current)
        {
            throw new InvalidDataException("The selected AC index original is not a fresh, stable active-plan detection.");
        }

        token.ThrowIfCancellationRequested();
        var saved = new Saved(context.TransactionId, current);
        // Parse later demands exactly this "scope" entry, plus the receipt entries for a
        // Windows-default reset, for four entries in total; Add throws if a receipt key repeats
        // one already present.
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal) { ["scope"] = Scope };
        if (_definition.IsWindowsDefaultReset)
        {
            foreach (var entry in WindowsDefaultTransportResetDefinitions.ReceiptMetadata(
                         WindowsDefaultResetTransport.PowerAcIndex,
                         _definition.Label + " " + current.AcValue.ToString(CultureInfo.InvariantCulture) +
                         " in the active plan (DC " + current.DcValue.ToString(CultureInfo.InvariantCulture) + " unchanged)"))
            {
                parameters.Add(entry.Key, entry.Value);
            }
        }
        // PayloadJson is the serialized Saved; SelectionHash hashes this exact text, so every
        // evidence binding depends on the payload staying byte-identical.
        var artifact = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 1,
            CapturedAtUtc = context.StartedAtUtc,
            PayloadJson = JsonSerializer.Serialize(saved),
            Metadata = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(parameters),
        };
        // Stored only after the artifact is fully built, so any earlier throw leaves both fields
        // null from the reset.
        _saved = saved;
        _prepared = artifact;
        return ValueTask.FromResult(artifact);
    }

    public async ValueTask<OperationResult> ApplyAsync(
        TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_controller is null || _transportUnavailableReason is not null)
        {
            return OperationResult.Blocked(UnavailabilityReason);
        }
        // The preparation is single-use and must come from the same transaction, and a
        // resource-mutation scope must be present; otherwise the call is blocked before any state
        // changes.
        if (_applyStarted ||
            _prepared is not { } artifact ||
            _saved is not { } saved ||
            saved.Origin != context.TransactionId ||
            context.ResourceMutations is not { } scope)
        {
            return OperationResult.Blocked("Unused selected AC index preparation and its exact verified durable parent are required.");
        }

        // Built before the detection checks; every later evidence call in this method goes through
        // this binding of scope, artifact and saved original.
        var evidence = Evidence(scope, artifact, saved);
        if (detection.Applicability != Applicability.Applicable ||
            detection.StateFingerprint != Fingerprint(saved.Original))
        {
            return OperationResult.Blocked("The detection does not match the prepared selected AC index original.");
        }
        // The live plan must still equal the saved original before any evidence is written.
        if (Read() != saved.Original)
        {
            return OperationResult.Blocked("The prepared selected AC index observation changed before dispatch.");
        }

        // From here on the apply counts as entered; on failure _applyStarted stays true, so
        // recovery must go through RollbackAsync.
        _applyStarted = true;
        _activated = false;
        _activatedObservation = null;
        _evidence = evidence;
        _parent = scope.OriginalBackup;
        var setterEntered = false;
        var indexRecorded = false;
        PowerSettingAcObservation? acquiredOutput = null;
        try
        {
            // Intent is recorded before the write, and the live state is re-read on both sides of
            // the head confirmation so the head is confirmed over an unchanged original.
            await evidence.BeginWriteAsync(Resource, token).ConfigureAwait(false);
            await RequireExactAsync(scope, artifact, saved, evidence, saved.Original).ConfigureAwait(false);
            await evidence.ConfirmHeadAsync().ConfigureAwait(false);
            await RequireExactAsync(scope, artifact, saved, evidence, saved.Original).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();

            // Set before WriteAc so that a write which throws midway is still treated by the catch
            // block as possibly having reached the plan.
            setterEntered = true;
            _controller.WriteAc(_definition.AcValue, saved.Original);
            // The readback must equal the original with only AcValue changed; a moved DC value,
            // scheme or context fails here.
            acquiredOutput = await RequireExactAsync(
                scope, artifact, saved, evidence, saved.Original with { AcValue = _definition.AcValue }).ConfigureAwait(false);
            // Once the applied state is recorded, the catch block no longer marks the resource
            // uncertain for a later failure.
            await evidence.ObserveAppliedAsync(
                Resource,
                ContextHash(saved),
                SelectionHash(artifact),
                StateHash(acquiredOutput.AcValue)).ConfigureAwait(false);
            indexRecorded = true;
            token.ThrowIfCancellationRequested();

            // ReadOwnedAsync retires a foreign value but still returns it, so the value is checked
            // again here before activation.
            var expected = await ReadOwnedAsync(scope, artifact, saved, evidence).ConfigureAwait(false);
            if (expected.AcValue != _definition.AcValue)
            {
                await RetireConflictAsync(scope, artifact, saved, evidence).ConfigureAwait(false);
                throw new InvalidDataException("The acquired AC index changed before same-plan activation.");
            }
            // A change of active plan alone throws without retiring ownership, since the written
            // index itself is still the target.
            if (expected.ActiveSchemeGuid != expected.SchemeGuid)
            {
                throw new InvalidDataException("The same selected plan is no longer active with the applied AC index.");
            }
            await evidence.ConfirmHeadAsync().ConfigureAwait(false);
            await RequireExactAsync(scope, artifact, saved, evidence, expected).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();

            // A status of 0 is success; any other value becomes an IOException after the index was
            // already recorded.
            var status = _controller.ActivateCurrentScheme(expected);
            if (status != 0)
            {
                throw new IOException("Selected AC index activation returned status " + status.ToString(CultureInfo.InvariantCulture) + ".");
            }
            await RequireExactAsync(scope, artifact, saved, evidence, expected).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            await evidence.ConfirmHeadAsync().ConfigureAwait(false);
            // Set last, so VerifyAsync only ever sees an apply whose activation and final readback
            // both succeeded.
            _activatedObservation = expected;
            _activated = true;
            return OperationResult.Ok("The selected AC index was recorded, same-plan activation returned success and the complete observation was independently verified; runtime effect is not verified.");
        }
        catch (Exception operation)
        {
            // If the write may have run but was not yet recorded as applied, the latest history
            // row is read and the resource is marked uncertain while it is still at Intent. A
            // failure in that evidence step is combined with the original failure; otherwise the
            // original exception is rethrown unchanged.
            _activated = false;
            _activatedObservation = null;
            if (!indexRecorded && setterEntered)
            {
                try
                {
                    var known = await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false);
                    // The first condition never blocks here, because a current row of
                    // WriteVerified cannot also match Intent. Only the Intent state
                    // leads to marking the resource uncertain.
                    if (!(known.Current is { State: ResourceMutationState.WriteVerified } && acquiredOutput is not null) &&
                        known.Current is { State: ResourceMutationState.Intent })
                    {
                        await evidence.MarkUncertainAsync([Resource]).ConfigureAwait(false);
                    }
                }
                catch (Exception evidenceFailure)
                {
                    throw new AggregateException(
                        "Selected AC index operation and evidence resolution failed.",
                        operation,
                        evidenceFailure);
                }
            }
            throw;
        }
    }

    public async ValueTask<OperationResult> VerifyAsync(
        TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_controller is null || _transportUnavailableReason is not null)
        {
            return OperationResult.Blocked(UnavailabilityReason);
        }
        // Verification needs a completed activation from this transaction under the same parent
        // backup; anything else is blocked without reading the plan.
        if (!_activated ||
            _activatedObservation is not { } expected ||
            _saved is not { } saved ||
            _prepared is not { } artifact ||
            saved.Origin != context.TransactionId ||
            _evidence is not { } evidence ||
            context.ResourceMutations is not { } scope ||
            _parent != scope.OriginalBackup)
        {
            return OperationResult.Blocked("This transaction has no completed same-plan activation to verify.");
        }
        // Rebuilds the evidence binding from the current scope and discards it; the instance kept
        // from ApplyAsync is used below.
        _ = Evidence(scope, artifact, saved);

        // The latest history row for this resource must still be WriteVerified and the backup must
        // not be retired; otherwise activation is cleared and verification fails.
        var before = await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false);
        if (before.Current?.State != ResourceMutationState.WriteVerified ||
            _retired.Contains(scope.OriginalBackup))
        {
            _activated = false;
            return OperationResult.Fail("The completed selected AC index index is no longer the current resource owner.");
        }
        // The live observation must equal the one captured after activation; a mismatch clears
        // activation, may retire ownership, and throws.
        await RequireExactAsync(scope, artifact, saved, evidence, expected).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // History is read again after the live read; a new row or a moved checkpoint head in
        // between fails verification.
        var after = await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false);
        if (after.Current != before.Current || after.View.Checkpoint.Head != before.View.Checkpoint.Head)
        {
            _activated = false;
            return OperationResult.Fail("Selected AC index resource history changed during verification.");
        }
        token.ThrowIfCancellationRequested();
        return OperationResult.Ok("Index, acquired context, unchanged DC and completed same-plan activation were verified; effective idle state is not measured.");
    }

    public async ValueTask<OperationResult> RollbackAsync(
        TweakExecutionContext context, BackupArtifact artifact, CancellationToken token)
    {
        if (_controller is null || _transportUnavailableReason is not null)
        {
            return OperationResult.Blocked(UnavailabilityReason);
        }
        // The saved original comes from the artifact alone, so rollback does not depend on _saved
        // from this instance.
        var saved = Parse(artifact);
        if (context.ResourceMutations is not { } scope)
        {
            return OperationResult.Blocked("Selected AC index recovery requires its exact verified durable parent.");
        }
        var evidence = Evidence(scope, artifact, saved);
        // A controller that supports it is pointed at the saved scheme, so observations read the
        // original plan even when another plan is now active.
        if (_controller is IPowerSettingAcObservationSelection selection)
        {
            selection.BindObservationScheme(saved.Original.SchemeGuid);
        }
        // Local activation is cleared only when this rollback is for the backup that ApplyAsync
        // used.
        if (_parent == scope.OriginalBackup)
        {
            _activated = false;
            _activatedObservation = null;
        }
        var current = await ReadOwnedAsync(scope, artifact, saved, evidence).ConfigureAwait(false);
        // Only the original and the target are accepted. Example: original 1, target 0, live 2
        // means a foreign value, so ReadOwnedAsync retires ownership and the value is left as
        // found.
        if (!SameResource(saved.Original, current) ||
            (current.AcValue != saved.Original.AcValue && current.AcValue != _definition.AcValue))
        {
            return OperationResult.Blocked("The acquired external AC index or resource context was preserved.");
        }

        var known = await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false);
        // Already at the original with no restore in flight: the observation is recorded without
        // writing or activating, and local state is released.
        if (current.AcValue == saved.Original.AcValue && !PendingRefresh(known, scope))
        {
            await RequireExactAsync(scope, artifact, saved, evidence, current).ConfigureAwait(false);
            await evidence.ObserveCurrentOriginalAsync(
                Resource,
                ContextHash(saved),
                SelectionHash(artifact),
                StateHash(current.AcValue)).ConfigureAwait(false);
            CompleteLocal(scope.OriginalBackup);
            return OperationResult.Ok("The original AC index was independently observed without writing or inventing activation ownership; runtime effect is not proved.");
        }
        if (_retired.Contains(scope.OriginalBackup))
        {
            return OperationResult.Blocked("The acquired selected AC index owner was retired.");
        }
        // Still at the target: evidence must authorize recovery, then a restore intent is recorded
        // and the history reloaded so PendingRefresh can see it.
        if (current.AcValue != saved.Original.AcValue && !PendingRefresh(known, scope))
        {
            if (!await evidence.CanRestoreAsync(
                    Resource, ContextHash(saved), SelectionHash(artifact), StateHash(current.AcValue)).ConfigureAwait(false))
            {
                return OperationResult.Blocked("No current completed index writer authorizes recovery; uncertain or interrupted index output is preserved.");
            }
            await evidence.BeginRestoreAsync(
                Resource,
                ContextHash(saved),
                SelectionHash(artifact),
                StateHash(current.AcValue)).ConfigureAwait(false);
            known = await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false);
        }
        // Both the fresh and the resumed restore converge here; a live value equal to the original
        // with a pending restore intent also continues past this point.
        if (!PendingRefresh(known, scope) || known.Current is not { } pending)
        {
            return OperationResult.Blocked("No exact current selected AC index recovery intent is available.");
        }

        // Re-read just before dispatch, because the history calls above give the plan time to
        // change.
        current = await ReadOwnedAsync(scope, artifact, saved, evidence).ConfigureAwait(false);
        if (!SameResource(saved.Original, current) ||
            (current.AcValue != saved.Original.AcValue && current.AcValue != _definition.AcValue))
        {
            return OperationResult.Blocked("External state observed before recovery dispatch was preserved.");
        }
        // The history must be exactly as it was when the restore intent was seen, both before the
        // write and again before publication.
        await ConfirmCurrentAsync(scope, artifact, saved, known).ConfigureAwait(false);
        // The write is skipped when the original is already in place, as in a resumed restore
        // whose earlier write landed.
        if (current.AcValue != saved.Original.AcValue)
        {
            _controller.WriteAc(saved.Original.AcValue, current);
            current = await RequireExactAsync(
                scope, artifact, saved, evidence, current with { AcValue = saved.Original.AcValue }).ConfigureAwait(false);
        }
        var refresh = await ReadOwnedAsync(scope, artifact, saved, evidence).ConfigureAwait(false);
        if (!SameResource(saved.Original, refresh) || refresh.AcValue != saved.Original.AcValue)
        {
            throw new InvalidDataException("The recovered selected AC index index changed before refresh.");
        }
        await ConfirmCurrentAsync(scope, artifact, saved, known).ConfigureAwait(false);
        await RequireExactAsync(scope, artifact, saved, evidence, refresh).ConfigureAwait(false);
        // Only the saved plan is ever activated; if another plan is active, the value is restored
        // without changing the active selection.
        if (refresh.ActiveSchemeGuid == refresh.SchemeGuid)
        {
            var status = _controller.ActivateCurrentScheme(refresh);
            if (status != 0)
            {
                throw new IOException("Selected AC index recovery activation returned status " + status.ToString(CultureInfo.InvariantCulture) + ".");
            }
            await RequireExactAsync(scope, artifact, saved, evidence, refresh).ConfigureAwait(false);
        }
        await ConfirmCurrentAsync(scope, artifact, saved, known).ConfigureAwait(false);
        await RequireExactAsync(scope, artifact, saved, evidence, refresh).ConfigureAwait(false);
        // RollbackAsync does not consult its token, and publication of the recovered original runs
        // with CancellationToken.None under the pending restore's binding.
        await scope.RecordObservedOriginalAsync(
            pending.Binding,
            ContextHash(saved),
            SelectionHash(artifact),
            StateHash(saved.Original.AcValue),
            scope.UtcNow,
            CancellationToken.None).ConfigureAwait(false);
        CompleteLocal(scope.OriginalBackup);
        return OperationResult.Ok(refresh.ActiveSchemeGuid == refresh.SchemeGuid
            ? "The exact AC original and same-plan refresh were independently verified and recorded; runtime effect is not proved."
            : "The exact AC original was restored and recorded; the different active plan and DC were preserved without activation.");
    }

    /// <summary>
    /// True when the backup is not retired, the current row is a RestoreIntent without an observed
    /// state hash, and the row before it is WriteVerified with the same binding. Example: rows
    /// Intent, WriteVerified, RestoreIntent give true; a lone WriteVerified gives false.
    /// </summary>
    private bool PendingRefresh(Known known, IResourceMutationExecutionScope scope) =>
        !_retired.Contains(scope.OriginalBackup) &&
        known.Current is { State: ResourceMutationState.RestoreIntent, ObservedStateSha256: null } restore &&
        known.Rows.Length >= 2 &&
        known.Rows[^2] is { State: ResourceMutationState.WriteVerified } correlatedOutput &&
        correlatedOutput.Binding == restore.Binding;

    private async ValueTask<Known> ReadKnownAsync(
        IResourceMutationExecutionScope scope, BackupArtifact artifact, Saved saved)
    {
        // Loads history without cancellation and keeps only rows for this backup, this tweak id
        // and the saved resource identity.
        var view = await scope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false);
        var rows = view.History.Records
            .Where(row =>
                row.Binding.OriginalBackup == scope.OriginalBackup &&
                row.Binding.WriterTweakId == Metadata.Id &&
                row.Binding.ResourceSha256 ==
                    saved.Original.Context.ResourceIdentitySha256)
            .ToArray();
        // Each kept row must equal the binding rebuilt from the saved original and definition for
        // its own mutation id, and all rows must share one mutation id.
        if (rows.Any(row => row.Binding != ExpectedBinding(
                    scope, artifact, saved, row.Binding.MutationId)) ||
            rows.Select(row => row.Binding.MutationId).Distinct().Count() > 1)
        {
            throw new InvalidDataException("Selected AC index history differs from its immutable acquired resource descriptor.");
        }
        // Current is the latest kept row only if no row of any writer for the same resource comes
        // after it; otherwise Current is null.
        var latest = rows.LastOrDefault();
        return new Known(
            view,
            rows,
            latest is not null && view.History.Records.LastOrDefault(row =>
                row.Binding.ResourceSha256 ==
                    latest.Binding.ResourceSha256) == latest
                ? latest
                : null);
    }

    private async ValueTask ConfirmCurrentAsync(
        IResourceMutationExecutionScope scope,
        BackupArtifact artifact,
        Saved saved,
        Known expected)
    {
        // Throws when there was no current row to begin with, the current row or checkpoint head
        // moved, or the backup was retired meanwhile.
        var current = await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false);
        if (expected.Current is null ||
            current.Current != expected.Current ||
            current.View.Checkpoint.Head != expected.View.Checkpoint.Head ||
            _retired.Contains(scope.OriginalBackup))
        {
            throw new InvalidDataException("Selected AC index recovery history changed before dispatch or publication.");
        }
    }

    private async ValueTask<PowerSettingAcObservation> ReadOwnedAsync(
        IResourceMutationExecutionScope scope,
        BackupArtifact artifact,
        Saved saved,
        BoundResourceMutationEvidence evidence)
    {
        // Retires ownership on a foreign resource or a value that is neither the original nor the
        // target, but returns the read either way so callers choose their own outcome.
        var current = Read();
        if (!SameResource(saved.Original, current) ||
            (current.AcValue != saved.Original.AcValue && current.AcValue != _definition.AcValue))
        {
            await RetireConflictAsync(scope, artifact, saved, evidence).ConfigureAwait(false);
        }
        return current;
    }

    private async ValueTask<PowerSettingAcObservation> RequireExactAsync(
        IResourceMutationExecutionScope scope,
        BackupArtifact artifact,
        Saved saved,
        BoundResourceMutationEvidence evidence,
        PowerSettingAcObservation expected)
    {
        // Any difference from the expected observation clears local activation and throws.
        // Ownership is retired only when the resource or AC value differs, so a change of DC value
        // or active plan alone throws without retiring.
        var current = Read();
        if (current != expected)
        {
            _activated = false;
            _activatedObservation = null;
            if (!SameResource(saved.Original, current) || current.AcValue != expected.AcValue)
            {
                await RetireConflictAsync(scope, artifact, saved, evidence).ConfigureAwait(false);
            }
            throw new InvalidDataException("The acquired selected AC index observation changed.");
        }
        return current;
    }

    private async ValueTask RetireConflictAsync(
        IResourceMutationExecutionScope scope,
        BackupArtifact artifact,
        Saved saved,
        BoundResourceMutationEvidence evidence)
    {
        // Added before the history read, so later checks block this backup even if invalidation
        // throws; the latest owner row is invalidated only when this backup has rows at all.
        _retired.Add(scope.OriginalBackup);
        if (_parent == scope.OriginalBackup)
        {
            _activated = false;
            _activatedObservation = null;
        }
        var known = await ReadKnownAsync(scope, artifact, saved).ConfigureAwait(false);
        if (known.Rows.Length > 0)
        {
            await evidence.InvalidateLatestKnownOwnerAsync(Resource).ConfigureAwait(false);
        }
    }

    private void CompleteLocal(BackupReference parent)
    {
        // A rollback for a different parent leaves this instance's preparation and activation
        // untouched.
        if (_parent != parent)
        {
            return;
        }
        _applyStarted = false;
        _activated = false;
        _activatedObservation = null;
        _prepared = null;
        _saved = null;
        _evidence = null;
        _parent = null;
    }

    private string? RangeRefusal()
    {
        // The range comes from an optional controller capability; IO, data and Win32 failures
        // count as no range, while other exceptions propagate.
        if (_controller is not IPowerSettingRangeSource source) return null;
        (uint Minimum, uint Maximum)? range;
        try { range = source.ReadRange(); }
        catch (Exception failure) when (failure is IOException or InvalidDataException or Win32Exception) { return null; }
        // Bounds are inclusive. Example: a range of 0 to 100 refuses a target of 101 and allows
        // 100.
        if (range is { } observed && (_definition.AcValue < observed.Minimum || _definition.AcValue > observed.Maximum))
        {
            return $"Windows limits {_definition.Label} to {observed.Minimum.ToString(CultureInfo.InvariantCulture)}–{observed.Maximum.ToString(CultureInfo.InvariantCulture)} on this PC (processor or driver range), so {_definition.KnownState} cannot be set.";
        }
        return null;
    }

    private void RequireController()
    {
        if (_controller is null || _transportUnavailableReason is not null)
        {
            throw new InvalidOperationException(UnavailabilityReason);
        }
    }

    private PowerSettingAcObservation Read()
    {
        RequireController();
        // Every observation passes Validate, so callers never handle a partial address or context.
        var observation = _controller!.Observe();
        Validate(observation);
        return observation;
    }

    private static void Validate(PowerSettingAcObservation? value)
    {
        // All four GUIDs must be nonempty and each context hash must be 64 uppercase hex
        // characters.
        if (value is null || value.SchemeGuid == Guid.Empty || value.ActiveSchemeGuid == Guid.Empty ||
            value.SubgroupGuid == Guid.Empty || value.SettingGuid == Guid.Empty ||
            value.Context is not { } context || !Hash(context.ExecutionSidSha256) ||
            !Hash(context.AccountDomainSidSha256) || !Hash(context.ResourceIdentitySha256))
        {
            throw new InvalidDataException("A complete acquired selected AC index address, AC/DC indices and context are required.");
        }
    }

    private void RequireSelectedAddress(PowerSettingAcObservation value)
    {
        if (value.SubgroupGuid != _definition.Subgroup || value.SettingGuid != _definition.Setting)
        {
            throw new InvalidDataException("The acquired setting is outside the selected AC index scope.");
        }
    }

    private static bool SameResource(PowerSettingAcObservation original, PowerSettingAcObservation current) =>
        original.SchemeGuid == current.SchemeGuid && original.SubgroupGuid == current.SubgroupGuid &&
        original.SettingGuid == current.SettingGuid && original.Context == current.Context;

    /// <summary>
    /// Accepts only uppercase hex digits; a lowercase digest is rejected.
    /// </summary>
    private static bool Hash(string? value) =>
        value is { Length: 64 } && value.All(static c =>
            c is >= 'A' and <= 'F' or >= '0' and <= '9');

    /// <summary>
    /// Hashes the full serialized observation, so any change of GUID, AC or DC value, or context
    /// changes the fingerprint.
    /// </summary>
    private static string Fingerprint(PowerSettingAcObservation value) =>
        BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(value));

    private static string ContextHash(Saved saved) =>
        BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(saved.Original.Context));

    private static string SelectionHash(BackupArtifact artifact) =>
        BoundResourceMutationEvidence.Hash(artifact.PayloadJson);

    /// <summary>
    /// The prefix separates index states from other hashed text; for example, value 1 is hashed as
    /// "ac-index:1".
    /// </summary>
    private static string StateHash(uint value) =>
        BoundResourceMutationEvidence.Hash("ac-index:" + value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Every field except the mutation id comes from the saved original and the definition, which
    /// is what lets ReadKnownAsync check each row independently.
    /// </summary>
    private ResourceMutationBinding ExpectedBinding(
        IResourceMutationExecutionScope scope,
        BackupArtifact artifact,
        Saved saved,
        Guid mutation) =>
        new(mutation, scope.OriginalBackup, _definition.Id, saved.Original.Context.ResourceIdentitySha256,
            ContextHash(saved), SelectionHash(artifact), StateHash(saved.Original.AcValue), StateHash(_definition.AcValue));

    /// <summary>
    /// Declares one resource spec whose expected transition runs from the original's state hash to
    /// the target's.
    /// </summary>
    private BoundResourceMutationEvidence Evidence(
        IResourceMutationExecutionScope scope, BackupArtifact artifact, Saved saved) =>
        BoundResourceMutationEvidence.ForVerifiedOriginal(
            scope, artifact, _definition.Id, saved.Origin, 1, ContextHash(saved),
            [new BoundResourceMutationSpec(
                Resource,
                saved.Original.Context.ResourceIdentitySha256,
                StateHash(saved.Original.AcValue),
                StateHash(_definition.AcValue))]);

    private Saved Parse(BackupArtifact artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        // Metadata must hold four entries for a Windows-default reset and one otherwise, agree
        // with the receipt check, and carry a payload of 1 to 4096 characters.
        if (artifact.TweakId != _definition.Id || artifact.SchemaVersion != 1 ||
            artifact.Metadata is not { } metadata || metadata.Count != (_definition.IsWindowsDefaultReset ? 4 : 1) ||
            metadata.GetValueOrDefault("scope") != Scope ||
            _definition.IsWindowsDefaultReset != WindowsDefaultTransportResetDefinitions.IsReceipt(artifact, WindowsDefaultResetTransport.PowerAcIndex) ||
            artifact.PayloadJson is not { Length: > 0 and <= 4096 })
        {
            throw new InvalidDataException("Invalid selected AC index original identity, schema or scope.");
        }

        try
        {
            using var document = JsonDocument.Parse(artifact.PayloadJson);
            // Field sets are checked at each level before deserializing, so an unknown, missing or
            // repeated name fails instead of being ignored or defaulted.
            Fields(document.RootElement, nameof(Saved.Origin), nameof(Saved.Original));
            var original = document.RootElement.GetProperty(nameof(Saved.Original));
            Fields(
                original,
                nameof(PowerSettingAcObservation.SchemeGuid),
                nameof(PowerSettingAcObservation.ActiveSchemeGuid),
                nameof(PowerSettingAcObservation.SubgroupGuid),
                nameof(PowerSettingAcObservation.SettingGuid),
                nameof(PowerSettingAcObservation.AcValue),
                nameof(PowerSettingAcObservation.DcValue),
                nameof(PowerSettingAcObservation.Context));
            Fields(
                original.GetProperty(nameof(PowerSettingAcObservation.Context)),
                nameof(PowerSchemeSelectionContext.ExecutionSidSha256),
                nameof(PowerSchemeSelectionContext.AccountDomainSidSha256),
                nameof(PowerSchemeSelectionContext.ResourceIdentitySha256));
            var saved = JsonSerializer.Deserialize<Saved>(artifact.PayloadJson) ??
                        throw new InvalidDataException("Missing selected AC index original.");
            Validate(saved.Original);
            RequireSelectedAddress(saved.Original);
            // Repeats the capture rules: a nonempty transaction, a plan that was active when
            // saved, and an original not already equal to the target.
            if (saved.Origin == Guid.Empty ||
                saved.Original.ActiveSchemeGuid != saved.Original.SchemeGuid ||
                saved.Original.AcValue == _definition.AcValue)
            {
                throw new InvalidDataException("The selected AC index original cannot grant this preparation ownership.");
            }
            return saved;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The selected AC index original could not be parsed.", exception);
        }
    }

    private static void Fields(JsonElement value, params string[] expected)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Expected a selected AC index original object.");
        }
        // Duplicates are detected case-insensitively while membership is checked ordinally, so
        // "origin" is rejected as unknown, and "Origin" next to "origin" fails as a duplicate.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in value.EnumerateObject())
        {
            if (!names.Add(property.Name) || !expected.Contains(property.Name, StringComparer.Ordinal))
            {
                throw new InvalidDataException("Ambiguous or unknown selected AC index original fields.");
            }
        }
        // After the loop all names are distinct and known, so a count equal to the expected length
        // means every expected field is present.
        if (names.Count != expected.Length)
        {
            throw new InvalidDataException("Incomplete selected AC index original fields.");
        }
    }

    /// <summary>
    /// Its serialized form is the backup payload, and Parse holds it to exactly these two fields.
    /// </summary>
    private sealed record Saved(Guid Origin, PowerSettingAcObservation Original);

    /// <summary>
    /// Snapshot of one history load: the view, this backup's rows in history order, and the current
    /// row, which is null when there are none or another writer's row for the resource is newer.
    /// </summary>
    private sealed record Known(
        ResourceMutationEvidenceView View,
        ResourceMutationRecord[] Rows,
        ResourceMutationRecord? Current);
}
