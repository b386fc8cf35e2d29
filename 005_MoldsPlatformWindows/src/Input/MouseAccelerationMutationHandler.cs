/*
 * Drives one mouse acceleration change, or a reset to the 6/10/1 Windows default, across four
 * separately tracked resources: the live tuple read and written through the store, and three
 * string values under Control Panel\Mouse. DetectAsync fingerprints a read frame.
 * CaptureBackupAsync turns the same frame into a schema 2 artifact and parses it back into Saved.
 * ApplyAsync then writes each changed resource in Ids order, fencing each write with evidence and
 * reading it back, and VerifyAsync and RollbackAsync reuse that artifact and evidence. Instance
 * fields carry preparation from capture to Apply within one transaction, and RestoreHistorical
 * handles schema 1 artifacts.
 */
using System.Globalization;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Input;

/// <summary>
/// Four separately acquired resources: the live mouse tuple plus three stored string preferences
/// (<c>MouseSpeed</c>, <c>MouseThreshold1</c> and <c>MouseThreshold2</c>), each written, read back
/// and restored on its own.
/// </summary>
internal sealed class MouseAccelerationMutationHandler : ITweak, IResourceMutationEvidenceParticipant
{
    /// <summary>
    /// Same native store as CreateNative, but reset is true, so the desired tuple becomes 6/10/1
    /// and the stored targets become its decimal strings.
    /// </summary>
    internal static MouseAccelerationMutationHandler CreateNativeWindowsDefaultReset(TweakMetadata metadata)
        => new(metadata, MouseAccelerationMutationStore.CreateNative(), false, true);

    /// <summary>
    /// Parsed, validated form of a schema 2 artifact. Origin is the transaction recorded in its
    /// metadata, and each later step compares against these values rather than rereading the
    /// artifact.
    /// </summary>
    private sealed record Saved(
        Guid Origin,
        CurrentUserRegistryPreferenceContext Context,
        MouseAccelerationCallerObservation Caller,
        MouseAccelerationState Logical,
        CurrentUserRegistryStringPreferenceState Persistent)
    {
        /// <summary>
        /// Assigned by Evidence; ObserveNegativeAsync throws if it is still null, so Evidence must
        /// run before any negative observation.
        /// </summary>
        internal IResourceMutationExecutionScope? Scope { get; set; }
    }
    /// <summary>
    /// Serves both as the resource id of the live tuple and as the payload property name that
    /// Configuration writes and Parse requires.
    /// </summary>
    private const string LogicalId = "Logical";
    /// <summary>
    /// Written into every artifact's metadata; Parse rejects any artifact whose contract or scope
    /// value differs from these constants.
    /// </summary>
    private const string Contract = "spi-explicit-persist-v1";
    private const string Scope = "MouseAccelerationSpiAndPersistent";
    private const string Pending = "The logical mouse tuple and three stored preferences have separate acquisition and recovery paths. Native caller/lifetime and combined Apply/Restore qualification are pending. No mouse setting was changed.";
    /// <summary>
    /// Order matters: ApplyAsync writes in this order, rollback walks it reversed, and Skip(1)
    /// elsewhere assumes Logical is first.
    /// </summary>
    private static readonly string[] Ids = ["Logical", "MouseSpeed", "MouseThreshold1", "MouseThreshold2"];
    private static readonly MouseAccelerationState Disabled = new(0, 0, 0);
    /// <summary>
    /// An existing String value of "0". It is the stored target in disabled mode and fills the
    /// unused stored argument whenever the Logical resource is written.
    /// </summary>
    private static readonly RegistryValueSnapshot Zero = ExactRegistryValueStore.CreateExistingSnapshot(RegistryValueKind.String, "0");
    private static readonly MouseAccelerationState WindowsDefault = new(6, 10, 1);
    private readonly MouseAccelerationMutationStore _store;
    /// <summary>
    /// True only for the testing factory, which makes Qualified true regardless of the native
    /// qualification.
    /// </summary>
    private readonly bool _synthetic;
    private readonly bool _reset;
    private readonly MouseAccelerationState _desiredLogical;
    /// <summary>
    /// Set only by a successful CaptureBackupAsync and used by Apply, Verify and the live fallback
    /// in Rollback.
    /// </summary>
    private BackupArtifact? _artifact;
    private Saved? _saved;
    /// <summary>
    /// Apply requires its transaction to equal this value and the saved origin.
    /// </summary>
    private Guid _preparedTransaction;
    /// <summary>
    /// Detection fingerprint accepted at capture; Apply and Verify refuse a detection with any
    /// other fingerprint.
    /// </summary>
    private string? _fingerprint;
    /// <summary>
    /// _available is a one-shot flag for the next Apply. _attempted is set once a write has begun
    /// and blocks a new capture until rollback clears it. _completed marks an Apply whose final
    /// read matched the desired state.
    /// </summary>
    private bool _available, _attempted, _completed;
    /// <summary>
    /// Evidence bound by the last Apply, kept so Verify can confirm its head and Rollback can fall
    /// back on it.
    /// </summary>
    private BoundResourceMutationEvidence? _liveEvidence;
    /// <summary>
    /// Ids whose write was read back as desired in this instance and have not yet been restored or
    /// found external.
    /// </summary>
    private readonly HashSet<string> _acquiredOutputs = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-artifact sets of ids that may no longer be restored, keyed by an artifact hash and held
    /// only in this instance.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _retirements = new(StringComparer.Ordinal);

    private MouseAccelerationMutationHandler(TweakMetadata metadata, MouseAccelerationMutationStore store, bool synthetic, bool reset = false)
    {
        Metadata = metadata;
        _store = store;
        _synthetic = synthetic;
        _reset = reset;
        // Reset mode targets the Windows default tuple; otherwise every field is zero.
        _desiredLogical = reset ? WindowsDefault : Disabled;
    }

    internal static MouseAccelerationMutationHandler CreateNative(TweakMetadata metadata)
        => new(metadata, MouseAccelerationMutationStore.CreateNative(), false);

    /// <summary>
    /// Builds the store from caller-supplied delegates and marks the handler synthetic, so it is
    /// treated as qualified.
    /// </summary>
    internal static MouseAccelerationMutationHandler CreateForTesting(
        TweakMetadata metadata,
        MouseAccelerationNativeStateReader reader,
        Action<MouseAccelerationState> setLogical,
        Action<CurrentUserRegistryPreferenceContext, string, RegistryValueSnapshot> writePersistent,
        bool windowsDefaultReset = false)
        => new(metadata, new(reader, setLogical, writePersistent), true, windowsDefaultReset);

    /// <summary>
    /// A native handler works only while MouseTransport is null; otherwise each entry point blocks
    /// with Pending or throws it.
    /// </summary>
    private bool Qualified => _synthetic || Molds.Platform.Windows.Qualification.NativeFamilyQualifications.MouseTransport is null;
    public bool SupportsResourceMutationEvidence => Qualified;
    internal bool IsWindowsDefaultReset => _reset;
    public TweakMetadata Metadata { get; }

    /// <summary>
    /// Compliant only when all four resource states equal the desired ones. The fingerprint covers
    /// configuration, registry context and caller, so a later capture detects a change in any of
    /// them.
    /// </summary>
    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!Qualified) { return ValueTask.FromResult(TweakDetection.Blocked(Pending)); }
        var frame = Read(context, token);
        if (_reset)
        {
            return ValueTask.FromResult(IsDesired(frame)
                ? TweakDetection.AlreadyCompliant("The Windows default mouse tuple (6/10/1) and its three stored values are in place.", Fingerprint(frame))
                : TweakDetection.Applicable("The live tuple or stored mouse values differ from the Windows default (6/10/1).", Fingerprint(frame)));
        }
        return ValueTask.FromResult(IsDesired(frame)
            ? TweakDetection.AlreadyCompliant("The requested live tuple and three stored preferences are already disabled. Raw-input applications may ignore these settings.", Fingerprint(frame))
            : TweakDetection.Applicable("The live tuple or selected stored preferences differ from the requested disabled state. These are separate resources; no FPS or latency improvement is claimed.", Fingerprint(frame)));
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        // An attempted Apply must be rolled back before a new original can replace the one it
        // depends on.
        if (_attempted) { throw new InvalidOperationException("Resolve the attempted mouse resources before acquiring a new original."); }
        // Clears preparation before any check, so a capture that throws leaves nothing Apply could
        // use.
        _available = false; _completed = false; _artifact = null; _saved = null; _fingerprint = null;
        token.ThrowIfCancellationRequested(); DemandQualified();
        if (context.TransactionId == Guid.Empty || detection.Applicability != Applicability.Applicable) { throw new InvalidDataException("An applicable mouse detection and nonempty transaction are required."); }
        var frame = Read(context, token);
        // Comparing the fingerprint again catches a changed value, account context or caller
        // between detection and backup.
        if (IsDesired(frame) || detection.StateFingerprint != Fingerprint(frame)) { throw new InvalidDataException("The complete mouse state or caller changed before backup."); }
        // Parse later demands exactly these seven keys, plus the three reset keys in reset mode,
        // with no extras.
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["scope"] = Scope,
            ["registry-context"] = frame.Context.Serialize(),
            ["mouse-caller"] = JsonSerializer.Serialize(frame.Caller),
            ["mouse-origin-transaction"] = context.TransactionId.ToString("D"),
            ["mouse-observation-start"] = frame.StartedAtUtc.ToString("o", CultureInfo.InvariantCulture),
            ["mouse-observation-end"] = frame.CompletedAtUtc.ToString("o", CultureInfo.InvariantCulture),
            ["mouse-contract"] = Contract
        };
        if (_reset)
        {
            // Parse accepts a reset artifact only with its three extra reset keys and an exact key
            // count, so these entries must match those names.
            foreach (var item in WindowsDefaultTransportResetDefinitions.ReceiptMetadata(WindowsDefaultResetTransport.MouseAcceleration, Summary(frame))) { metadata.Add(item.Key, item.Value); }
        }
        // Parse requires schema 2, a zero UTC offset on CapturedAtUtc and a payload of at most
        // 1,048,576 characters.
        var artifact = new BackupArtifact
        {
            TweakId = Metadata.Id,
            SchemaVersion = 2,
            CapturedAtUtc = context.StartedAtUtc,
            PayloadJson = Configuration(frame.Logical, frame.Persistent),
            Metadata = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(metadata)
        };
        // Round-tripping through Parse validates the artifact before it is kept, and Apply works
        // from the same Saved that Rollback would parse.
        var saved = Parse(artifact, Metadata.Id, _reset); token.ThrowIfCancellationRequested();
        // Preparation is committed only after every check has passed.
        _artifact = artifact; _saved = saved; _preparedTransaction = context.TransactionId; _fingerprint = detection.StateFingerprint; _available = true;
        return ValueTask.FromResult(artifact);
    }

    public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        // The flag is consumed before any check, so a blocked or failed Apply needs a fresh
        // capture.
        bool available = _available;
        _available = false;
        token.ThrowIfCancellationRequested();
        if (!Qualified) { return OperationResult.Blocked(Pending); }
        // Apply proceeds only from an unused preparation in the same transaction, with the
        // fingerprint captured at backup and a resource mutation scope.
        if (!available || _attempted || _artifact is not { } artifact
            || _saved is not { } saved || context.TransactionId != _preparedTransaction || context.TransactionId != saved.Origin
            || detection.Applicability != Applicability.Applicable || detection.StateFingerprint != _fingerprint
            || context.ResourceMutations is not { } scope)
        { return OperationResult.Blocked("Unused preparation and its verified durable original are required for the four mouse resources."); }
        // Binding the evidence also stores the scope in saved, which ObserveNegativeAsync needs.
        var evidence = Evidence(scope, artifact, saved);
        var before = Read(context, token, saved);
        // The live frame must still equal the saved original exactly before any evidence is
        // declared.
        if (!SameConfiguration(before, saved)) { return OperationResult.Blocked("The live or stored mouse original changed before intent; no writer was entered."); }
        // Kept before any write so Rollback can use it even if Apply throws.
        _liveEvidence = evidence;
        // Ids whose write has been declared but not yet recorded as applied; the catch block
        // inspects only these.
        var pending = new HashSet<string>(StringComparer.Ordinal);
        // Running expectation: after each acquired resource it takes that resource's desired
        // value, so the next check allows earlier writes and nothing else.
        var expectedLogical = saved.Logical;
        var expectedPersistent = saved.Persistent;
        string? id = null;
        try
        {
            // Only ids whose original differs from the desired state are written. For example,
            // with an original tuple 0/0/0 in disabled mode, Logical is skipped and only stored
            // values not already an existing "0" string are written.
            foreach (var item in Changed(saved))
            {
                id = item;
                token.ThrowIfCancellationRequested();
                // _attempted is set before the evidence call, so even a failed declaration blocks
                // a new capture until rollback.
                _attempted = true; pending.Add(id);
                // The declaration is fenced before any native write and is head-confirmed.
                await evidence.BeginWriteAsync(id, token).ConfigureAwait(false);
                await evidence.ConfirmHeadAsync().ConfigureAwait(false);
                // Reread after the declaration. The whole frame, not just this id, must still
                // match the running expectation.
                var frame = Read(context, token, saved);
                if (Configuration(frame.Logical, frame.Persistent) != Configuration(expectedLogical, expectedPersistent))
                {
                    await ObserveNegativeAsync(evidence, artifact, saved, frame).ConfigureAwait(false);
                    throw new InvalidDataException("The complete acquired mouse frame changed before dispatch.");
                }
                // The store receives the current frame and the desired tuple. For a stored id it
                // gets that id's desired snapshot, and for Logical it gets Zero as filler.
                _store.Write(id, frame, _desiredLogical, id == LogicalId ? Zero : DesiredStored(id), token);
                // No token here, so a write that may already have happened is always read back
                // rather than cancelled.
                var after = Read(context, CancellationToken.None, saved);
                if (State(after, id) != DesiredState(id))
                {
                    await ObserveNegativeAsync(evidence, artifact, saved, after).ConfigureAwait(false);
                    throw new InvalidDataException("The entered mouse setter has no matching acquired output.");
                }
                // Recorded as acquired, published as applied, then removed from pending, so a
                // later failure does not mark this id uncertain.
                _acquiredOutputs.Add(id);
                await evidence.ObserveAppliedAsync(id, ContextHash(saved), Selection(artifact), DesiredState(id)).ConfigureAwait(false);
                pending.Remove(id);
                if (id == LogicalId) { expectedLogical = _desiredLogical; }
                else { expectedPersistent = Replace(expectedPersistent, id, DesiredStored(id)); }
                // Rechecks the other resources, catching an outside change to one of them during
                // this write.
                if (Configuration(after.Logical, after.Persistent) != Configuration(expectedLogical, expectedPersistent))
                {
                    await ObserveNegativeAsync(evidence, artifact, saved, after).ConfigureAwait(false);
                    throw new InvalidDataException("A separate mouse resource changed during the entered update.");
                }
            }
            token.ThrowIfCancellationRequested();
            var frameFinal = Read(context, token, saved);
            if (!IsDesired(frameFinal)) { await ObserveNegativeAsync(evidence, artifact, saved, frameFinal).ConfigureAwait(false); throw new InvalidDataException("The final mouse configuration differs from the requested resources."); }
            _completed = true;
            return OperationResult.Ok(_reset ? "The live mouse tuple and three stored values were reset to the Windows default (6/10/1) and read back." : "The live mouse tuple and three stored preferences were independently acquired in the requested state.");
        }
        catch (Exception error)
        {
            try
            {
                foreach (var y in pending) { id = y; if (!_acquiredOutputs.Contains(id) || !await evidence.CanRestoreAsync(id, ContextHash(saved), Selection(artifact), DesiredState(id)).ConfigureAwait(false)) { await evidence.MarkUncertainAsync([id]).ConfigureAwait(false); } }
            }
            catch (Exception evidenceError) { throw new AggregateException("Mouse operation and evidence persistence failed.", error, evidenceError); }
            throw;
        }
    }

    public async ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!Qualified) { return OperationResult.Blocked(Pending); }
        // Verification requires a normally completed Apply from this same transaction and the
        // detection fingerprint accepted at capture.
        if (!_attempted || !_completed || _artifact is not { } artifact || _saved is not { } saved || saved.Origin != context.TransactionId
            || detection.StateFingerprint != _fingerprint || context.ResourceMutations is not { } scope)
        { return OperationResult.Blocked("Verification requires the normally completed compound mouse Apply and its exact parent."); }
        var evidence = Evidence(scope, artifact, saved);
        var frame = Read(context, token, saved);
        if (!IsDesired(frame))
        {
            await ObserveNegativeAsync(evidence, artifact, saved, frame).ConfigureAwait(false);
            return OperationResult.Fail("An acquired live or stored mouse conflict was preserved; verification is incomplete.");
        }
        // Each changed resource must still have a current owner able to restore it from its
        // desired state.
        foreach (var id in Changed(saved)) { if (!await evidence.CanRestoreAsync(id, ContextHash(saved), Selection(artifact), DesiredState(id)).ConfigureAwait(false)) { return OperationResult.Fail("A changed mouse resource has no completed current owner."); } }
        // A second read after confirming the live evidence head makes sure the state still holds
        // once the evidence is settled.
        if (_liveEvidence is not null) { await _liveEvidence.ConfirmHeadAsync().ConfigureAwait(false); }
        frame = Read(context, token, saved);
        if (!IsDesired(frame))
        {
            await ObserveNegativeAsync(evidence, artifact, saved, frame).ConfigureAwait(false);
            return OperationResult.Fail("The final independent mouse read contradicted the requested state.");
        }
        return OperationResult.Ok("The exact live tuple and selected stored values were verified separately; physical input effect and object lifetime are not inferred.");
    }

    public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact artifact, CancellationToken token)
    {
        // Schema 1 artifacts use the older parser and RestoreHistorical; a reset handler refuses
        // them because they are not reset receipts.
        if (artifact.SchemaVersion == 1)
        {
            var previous = WindowsMouseAccelerationTweak.ParseBackup(artifact, Metadata.Id);
            if (_reset)
            { return OperationResult.Blocked("A historical mouse original is not a Windows default reset receipt; nothing was changed."); }
            return Qualified ? RestoreHistorical(context, previous) : OperationResult.Blocked(Pending);
        }
        // Parsed before the qualification check, so an invalid artifact throws even when the
        // handler is blocked.
        var saved = Parse(artifact, Metadata.Id, _reset);
        if (!Qualified) { return OperationResult.Blocked(Pending); }
        if (context.ResourceMutations is not { } scope) { return OperationResult.Blocked("Mouse recovery requires its verified durable original scope."); }
        var evidence = Evidence(scope, artifact, saved);
        var failures = new List<Exception>();
        // Starting evidence for resources already back at their original or changed from outside;
        // a failure here is collected and recovery still runs.
        var negative = Read(context, CancellationToken.None, saved);
        try { await ObserveNegativeAsync(evidence, artifact, saved, negative).ConfigureAwait(false); }
        catch (Exception error) { failures.Add(error); }
        // Logical must previously precede every setter. Restore in the reverse order.
        foreach (var id in Changed(saved).Reverse())
        {
            // Defaults to evidence bound to this artifact and switches to the live Apply evidence
            // only in the fallback below.
            var recovery = evidence;
            try
            {
                // Each id is reread and observed separately, so one resource failing does not stop
                // the others.
                var current = Read(context, CancellationToken.None, saved);
                await ObserveNegativeAsync(evidence, artifact, saved, current).ConfigureAwait(false);
                var acquired = State(current, id);
                var original = OriginalState(saved, id);
                if (acquired == original) { continue; }
                // Only a value still equal to this handler's desired state, and not retired for
                // this artifact, may be overwritten; anything else is preserved.
                if (acquired != DesiredState(id) || Retired(artifact).Contains(id))
                {
                    throw new InvalidDataException("An external or retired mouse resource was preserved.");
                }
                // Restore is declared through the bound evidence when it still recognises this id
                // as restorable from the current state.
                if (await evidence.CanRestoreAsync(id, ContextHash(saved), Selection(artifact), acquired).ConfigureAwait(false))
                {
                    await evidence.BeginRestoreAsync(id, ContextHash(saved), Selection(artifact), acquired).ConfigureAwait(false);
                }
                else
                {
                    var live = _liveEvidence;
                    // The fallback applies only to an output this instance acquired and read back,
                    // for the same verified original it captured, and only if the live evidence
                    // acknowledges the restore.
                    if (!(live is not null && _acquiredOutputs.Contains(id) && _artifact is not null
                        && BoundResourceMutationEvidence.MatchesVerifiedOriginal(scope, _artifact, Metadata.Id, saved.Origin, 2)
                        && await live.AcknowledgeLiveRestoreAsync(id, ContextHash(saved), Selection(artifact), acquired).ConfigureAwait(false)))
                    { throw new InvalidDataException("No completed owner or retained returned-and-read-back output permits this mouse recovery."); }
                    recovery = live;
                }
                // The chosen evidence head is confirmed before the write.
                await recovery.ConfirmHeadAsync().ConfigureAwait(false);
                // Writes the saved tuple and, for a stored id, its saved snapshot; Zero is filler
                // for Logical.
                _store.Write(id, current, saved.Logical, id == LogicalId ? Zero : Value(saved.Persistent, id), CancellationToken.None);
                var frame = Read(context, CancellationToken.None, saved);
                if (State(frame, id) != original) { await ObserveNegativeAsync(evidence, artifact, saved, frame).ConfigureAwait(false); throw new InvalidDataException("The selected original mouse resource was contradicted by readback."); }
                // Once the original is confirmed, the id leaves the acquired set and is retired
                // for this artifact, so it cannot be restored again.
                await recovery.ObserveOriginalAsync(id, ContextHash(saved), Selection(artifact), original).ConfigureAwait(false);
                _acquiredOutputs.Remove(id);
                Retired(artifact).Add(id);
            }
            catch (Exception restoreError)
            {
                // The failed id is marked uncertain through the same evidence. If that marking
                // also fails, one combined error is recorded instead of two, and the loop always
                // moves on to the next id.
                try { await recovery.MarkUncertainAsync([id]).ConfigureAwait(false); } catch (Exception evidenceError) { failures.Add(new AggregateException("Mouse recovery and evidence publication failed.", restoreError, evidenceError)); continue; }
                failures.Add(restoreError);
            }
        }
        MouseAccelerationNativeState final;
        // A failed final read or observation makes the result unverified instead of throwing.
        try { final = Read(context, CancellationToken.None, saved); await ObserveNegativeAsync(evidence, artifact, saved, final).ConfigureAwait(false); }
        catch (Exception error) { return OperationResult.Fail("The independent final mouse read or evidence publication failed (" + error.GetType().Name + "); recovery is unverified."); }
        // Success needs no recorded failures and a frame equal to the saved original for the tuple
        // and all three stored values, changed or not.
        if (failures.Count != 0 || !SameSelectedOriginal(final, saved))
        {
            return OperationResult.Fail("Mouse recovery is incomplete; independent known resources were attempted and external or uncertain state was preserved.");
        }
        // Preparation is cleared only when the artifact this instance captured matches the
        // verified original just recovered, so rolling back another artifact leaves the pending
        // state intact.
        if (_artifact is not null && BoundResourceMutationEvidence.MatchesVerifiedOriginal(scope, _artifact, Metadata.Id, saved.Origin, 2))
        { _attempted = false; _completed = false; _available = false; _artifact = null; _saved = null; _liveEvidence = null; _acquiredOutputs.Clear(); }
        return OperationResult.Ok("The saved live tuple and three selected value/type/absence states were independently verified. Empty key containers may remain; ACLs, metadata and physical caller lifetime are outside this recovery.");
    }

    /// <summary>
    /// Restores only a v1 original. A setting that matches neither the saved nor the written value
    /// is preserved and reported instead of being overwritten.
    /// </summary>
    private OperationResult RestoreHistorical(
        TweakExecutionContext context,
        MouseAccelerationState previous)
    {
        // Each stored target is the decimal text of the saved tuple. For example, a previous tuple
        // of 6/10/1 yields MouseSpeed "1", MouseThreshold1 "6" and MouseThreshold2 "10".
        Dictionary<string, (MouseAccelerationState Logical, RegistryValueSnapshot Stored)> targets = new(StringComparer.Ordinal)
        {
            [LogicalId] = (previous, Zero),
            ["MouseSpeed"] = (previous, Decimal(previous.AccelerationLevel)),
            ["MouseThreshold1"] = (previous, Decimal(previous.Threshold1)),
            ["MouseThreshold2"] = (previous, Decimal(previous.Threshold2))
        };
        // The same hashing as State, so targets compare directly with read states.
        string Target(string id) => id == LogicalId
            ? LogicalHash(previous)
            : BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(targets[id].Stored));
        // No Saved is passed, so only build and architecture are checked; Frame() then pins
        // account context and caller to this first read.
        var initial = Read(context, CancellationToken.None);
        if (Ids.All(id => State(initial, id) == Target(id)))
        { return OperationResult.Ok("The historical tuple and the stored values Windows keeps for it are already present; no write was required."); }
        // Nothing is written if any resource holds a value that is neither the historical target
        // nor this handler's written state.
        if (Ids.Any(id => State(initial, id) != Target(id) && State(initial, id) != DesiredState(id)))
        { return OperationResult.Fail("The mouse settings no longer match the state MOLDS wrote; the external values were preserved and nothing was written."); }
        MouseAccelerationNativeState Frame()
        {
            var frame = Read(context, CancellationToken.None);
            if (frame.Context != initial.Context || frame.Caller != initial.Caller)
            { throw new InvalidDataException("The acquired mouse account or caller changed during historical recovery."); }
            return frame;
        }
        try
        {
            // Stored values before the API tuple.
            foreach (var id in Enumerable.Reverse(Ids))
            {
                var frame = Frame();
                // An already restored resource is skipped, so repeating recovery after a partial
                // run writes only what remains.
                if (State(frame, id) == Target(id)) { continue; }
                if (State(frame, id) != DesiredState(id))
                { return OperationResult.Fail("A mouse setting changed during historical recovery; it was preserved and recovery is incomplete."); }
                _store.Write(id, frame, targets[id].Logical, targets[id].Stored, CancellationToken.None);
                if (State(Frame(), id) != Target(id))
                { return OperationResult.Fail("Historical mouse recovery readback contradicted the saved tuple; recovery is incomplete."); }
            }
            var final = Frame();
            return Ids.All(id => State(final, id) == Target(id))
                ? OperationResult.Ok("The historical tuple and its three stored decimal values were restored and verified. Stored types from before the historical change were not acquired.")
                : OperationResult.Fail("The independent final mouse read contradicted the historical recovery.");
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException or Win32Exception)
        {
            return OperationResult.Fail("Historical mouse recovery stopped (" + error.GetType().Name +
                "); completed values were kept and the rest was preserved.");
        }
    }

    /// <summary>
    /// Invariant culture keeps the text plain, for example 10 becomes "10".
    /// </summary>
    private static RegistryValueSnapshot Decimal(int value) => ExactRegistryValueStore.CreateExistingSnapshot(RegistryValueKind.String,
        value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Any changed resource no longer in its desired state is retired and dropped from the acquired
    /// set. If it is back at its original, that is recorded; otherwise the latest known owner is
    /// invalidated only when history holds a record from this writer for this original and
    /// resource. Failures are collected and thrown together after every id has been processed.
    /// </summary>
    private async ValueTask ObserveNegativeAsync(
        BoundResourceMutationEvidence evidence,
        BackupArtifact artifact,
        Saved saved,
        MouseAccelerationNativeState frame)
    {
        // Requires Evidence to have run for this Saved.
        var scope = saved.Scope ?? throw new InvalidDataException("The verified mouse resource scope is missing.");
        var failures = new List<Exception>();
        foreach (var id in Changed(saved))
        {
            var acquired = State(frame, id);
            var original = OriginalState(saved, id);
            if (acquired == DesiredState(id) && acquired != original) { continue; }
            Retired(artifact).Add(id); _acquiredOutputs.Remove(id);
            try
            {
                if (acquired == original)
                {
                    await evidence.ObserveCurrentOriginalAsync(id, ContextHash(saved), Selection(artifact), original, true).ConfigureAwait(false);
                    continue;
                }
                var records = (await scope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false)).History.Records;
                var resource = Specs(saved).Single(spec => spec.Id == id).ResourceSha256;
                if (records.Any(row => row.Binding.OriginalBackup == scope.OriginalBackup
                    && row.Binding.WriterTweakId == Metadata.Id && row.Binding.ResourceSha256 == resource))
                { await evidence.InvalidateLatestKnownOwnerAsync(id).ConfigureAwait(false); }
            }
            catch (Exception error) { failures.Add(error); }
        }
        if (failures.Count != 0)
        { throw new AggregateException("Acquired negative mouse evidence could not be fully preserved.", failures); }
    }

    /// <summary>
    /// Binds evidence to the verified original for schema 2, this account context and caller, and
    /// the specs of the changed ids only.
    /// </summary>
    private BoundResourceMutationEvidence Evidence(IResourceMutationExecutionScope scope, BackupArtifact artifact, Saved saved)
    {
        saved.Scope = scope;
        return BoundResourceMutationEvidence.ForVerifiedOriginal(scope, artifact, Metadata.Id, saved.Origin, 2, ContextHash(saved), Specs(saved));
    }

    /// <summary>
    /// Resource identity depends on the account context: the tuple hashes with the context hash,
    /// and each stored value hashes with transport, machine, view, SID, key path and name, so the
    /// same name under another account is a separate resource.
    /// </summary>
    private IReadOnlyList<BoundResourceMutationSpec> Specs(Saved saved) => Changed(saved).Select(id => new BoundResourceMutationSpec(id, BoundResourceMutationEvidence.Hash(
        id == LogicalId
        ? "SPI_GETMOUSE|" + ContextHash(saved)
        : $"HKCU|{saved.Context.Transport}|{saved.Context.Machine}|{saved.Context.View}|{saved.Context.InteractiveSid}|Control Panel\\Mouse|{id}"),
        OriginalState(saved, id), DesiredState(id))).ToArray();

    private HashSet<string> Retired(BackupArtifact artifact)
    {
        // Metadata pairs are sorted ordinally before hashing, so equal artifacts share one
        // retirement set whatever their dictionary order.
        var key = BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(new { artifact.TweakId, artifact.SchemaVersion, artifact.CapturedAtUtc, artifact.PayloadJson, Metadata = artifact.Metadata.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => new { pair.Key, pair.Value }).ToArray() }));
        if (!_retirements.TryGetValue(key, out var result)) { _retirements.Add(key, result = new(StringComparer.Ordinal)); }
        return result;
    }

    /// <summary>
    /// Every read must match the running build and architecture. When Saved is given, the registry
    /// context and caller must also equal the saved ones, otherwise the read throws.
    /// </summary>
    private MouseAccelerationNativeState Read(TweakExecutionContext context, CancellationToken token, Saved? expected = null)
    {
        var frame = _store.Read(token);
        if (!frame.Context.MatchesBuild(context.System.OperatingSystemVersion)
            || !string.Equals(context.System.Architecture, frame.Context.Architecture, StringComparison.OrdinalIgnoreCase)
            || expected is not null && (frame.Context != expected.Context || frame.Caller != expected.Caller))
        { throw new InvalidDataException("The acquired mouse account/session/view, caller observation, build or architecture differs from this operation."); }
        return frame;
    }

    private void DemandQualified()
    {
        if (!Qualified) { throw new InvalidOperationException(Pending); }
    }

    /// <summary>
    /// The fixed property order makes the serialized text comparable as a string. This is also the
    /// payload shape that Parse reads back.
    /// </summary>
    private static string Configuration(MouseAccelerationState logical, CurrentUserRegistryStringPreferenceState persistent) => JsonSerializer.Serialize(new { Logical = new { logical.Threshold1, logical.Threshold2, logical.AccelerationLevel }, Persistent = persistent });
    private static bool SameConfiguration(MouseAccelerationNativeState frame, Saved saved) => Configuration(frame.Logical, frame.Persistent) == Configuration(saved.Logical, saved.Persistent);
    /// <summary>
    /// Skip(1) drops Logical, which is compared by tuple equality instead.
    /// </summary>
    private static bool SameSelectedOriginal(MouseAccelerationNativeState frame, Saved saved)
        => frame.Logical == saved.Logical && Ids.Skip(1).All(id => State(frame, id) == OriginalState(saved, id));

    private bool IsDesired(MouseAccelerationNativeState frame) => Ids.All(id => State(frame, id) == DesiredState(id));
    /// <summary>
    /// Includes context and caller as well as values, so any of them changing alters the
    /// fingerprint.
    /// </summary>
    private static string Fingerprint(MouseAccelerationNativeState frame) => BoundResourceMutationEvidence.Hash(Configuration(frame.Logical, frame.Persistent) + frame.Context.Serialize() + JsonSerializer.Serialize(frame.Caller));
    private static string ContextHash(Saved saved) => BoundResourceMutationEvidence.Hash(saved.Context.Serialize() + JsonSerializer.Serialize(saved.Caller));
    /// <summary>
    /// Ties evidence records to this exact payload.
    /// </summary>
    private static string Selection(BackupArtifact artifact) => BoundResourceMutationEvidence.Hash(artifact.PayloadJson);
    /// <summary>
    /// Stored values compare by hashing their serialized snapshot, so kind and existence count as
    /// well as text.
    /// </summary>
    private static string State(MouseAccelerationNativeState frame, string id) => id == LogicalId ? LogicalHash(frame.Logical) : BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(Value(frame.Persistent, id)));
    private static string OriginalState(Saved saved, string id) => id == LogicalId ? LogicalHash(saved.Logical) : BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(Value(saved.Persistent, id)));
    private string DesiredState(string id) => id == LogicalId ? LogicalHash(_desiredLogical) : BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(DesiredStored(id)));
    /// <summary>
    /// In reset mode each stored id maps to the decimal of its default field, for example
    /// MouseThreshold1 to "6", and an unknown id throws. In disabled mode every id maps to Zero;
    /// callers never pass Logical here.
    /// </summary>
    private RegistryValueSnapshot DesiredStored(string id) => _reset ? id switch
    {
        "MouseSpeed" => Decimal(WindowsDefault.AccelerationLevel),
        "MouseThreshold1" => Decimal(WindowsDefault.Threshold1),
        "MouseThreshold2" => Decimal(WindowsDefault.Threshold2),
        _ => throw new InvalidDataException("The mouse resource is outside its fixed selection.")
    } : Zero;

    /// <summary>
    /// For example: thresholds 6/10, acceleration 1; MouseSpeed "1", and so on. A value that exists
    /// but has no string text prints "set", and a missing one prints "absent".
    /// </summary>
    private static string Summary(MouseAccelerationNativeState frame)
        => $"thresholds {frame.Logical.Threshold1}/{frame.Logical.Threshold2}, acceleration {frame.Logical.AccelerationLevel}; " +
            string.Join(", ", Ids.Skip(1).Select(id => Value(frame.Persistent, id) is { Existed: true, Value.StringValue: { } text }
                ? id + " \"" + text + "\""
                : id + " " + (Value(frame.Persistent, id).Existed ? "set" : "absent")));

    private static string LogicalHash(MouseAccelerationState value) => BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(new { value.Threshold1, value.Threshold2, value.AccelerationLevel }));
    // Only resources whose concrete original and desired states differ form the compound command.
    private IEnumerable<string> Changed(Saved saved) => Ids.Where(id => OriginalState(saved, id) != DesiredState(id));

    /// <summary>
    /// Single throws unless the state holds exactly one key and exactly one value with that name.
    /// </summary>
    internal static RegistryValueSnapshot Value(CurrentUserRegistryStringPreferenceState state, string id)
        => state.Keys.Single().Values.Single(value => value.ValueName == id).Snapshot;

    /// <summary>
    /// Returns a frozen copy with only the named value swapped. The key counts as existing if it
    /// already did or the new snapshot exists.
    /// </summary>
    internal static CurrentUserRegistryStringPreferenceState Replace(
        CurrentUserRegistryStringPreferenceState state,
        string id,
        RegistryValueSnapshot snapshot)
    {
        return MouseAccelerationNativeStateReader.FreezePersistent(
            new CurrentUserRegistryStringPreferenceState([new(
                "Control Panel\\Mouse",
                state.Keys.Single().KeyExisted || snapshot.Existed,
                state.Keys.Single().Values.Select(value => value.ValueName == id
                    ? new CurrentUserRegistryStringValueState(value.ValueName, snapshot) : value)
                    .ToArray())]));
    }

    /// <summary>
    /// Rejects any artifact that is not exactly the shape CaptureBackupAsync writes, before any of
    /// its content is trusted.
    /// </summary>
    private static Saved Parse(BackupArtifact artifact, string id, bool reset = false)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        string[] metadataFields = [.. new[] { "scope", "registry-context", "mouse-caller", "mouse-origin-transaction", "mouse-observation-start", "mouse-observation-end", "mouse-contract" }, .. reset ? new[] { "operation", "reset-transport", "reset-saved-summary" } : []];
        if (artifact.TweakId != id || artifact.SchemaVersion != 2 || artifact.CapturedAtUtc.Offset != TimeSpan.Zero
            || string.IsNullOrWhiteSpace(artifact.PayloadJson) || artifact.PayloadJson.Length > 1_048_576 || artifact.Metadata is null)
        { throw new InvalidDataException("The exact compound mouse original envelope is invalid."); }
        // A reset handler accepts only reset receipts, and a change handler accepts only
        // non-receipts.
        if (reset != WindowsDefaultTransportResetDefinitions.IsReceipt(artifact, WindowsDefaultResetTransport.MouseAcceleration))
        { throw new InvalidDataException("The mouse receipt is not the expected change or Windows default reset."); }
        // The key count must equal the expected list, so an extra key fails even when all required
        // ones are present.
        if (artifact.Metadata.Count != metadataFields.Length || !metadataFields.All(artifact.Metadata.ContainsKey) || artifact.Metadata["scope"] != Scope || artifact.Metadata["mouse-contract"] != Contract
            || !Guid.TryParseExact(artifact.Metadata["mouse-origin-transaction"], "D", out var origin) || origin == Guid.Empty)
        { throw new InvalidDataException("The compound mouse context/origin contract is incomplete or unsupported."); }
        // The caller JSON must hold exactly WindowStationName and DesktopName before it is
        // deserialized and validated.
        var context = CurrentUserRegistryPreferenceContext.Parse(artifact.Metadata["registry-context"]); using var callerDoc = JsonDocument.Parse(artifact.Metadata["mouse-caller"]); RequireFields(callerDoc.RootElement, "WindowStationName", "DesktopName"); var caller = callerDoc.RootElement.Deserialize<MouseAccelerationCallerObservation>() ?? throw new InvalidDataException("The mouse caller observation is missing."); caller.Validate();
        // Both times must be round-trip UTC text, and the end may not precede the start.
        if (!Utc(artifact.Metadata["mouse-observation-start"], out var start) || !Utc(artifact.Metadata["mouse-observation-end"], out var end) || end < start)
        { throw new InvalidDataException("The compound mouse observation interval is invalid."); }
        using var doc = JsonDocument.Parse(artifact.PayloadJson);
        RequireFields(doc.RootElement, LogicalId, "Persistent"); var l = doc.RootElement.GetProperty(LogicalId); RequireFields(l, "Threshold1", "Threshold2", "AccelerationLevel");
        int h = l.GetProperty("Threshold1").GetInt32(), v = l.GetProperty("Threshold2").GetInt32(), a = l.GetProperty("AccelerationLevel").GetInt32();
        // Thresholds must be nonnegative and the acceleration level between 0 and 2, so a level of
        // 3 is rejected.
        if (h < 0 || v < 0 || a < 0 || a > 2) { throw new InvalidDataException("The mouse logical original is outside its API range."); }
        // The stored part is parsed against the three named values under Control Panel\Mouse and
        // frozen like live reads, so comparisons with read frames line up.
        CurrentUserRegistryStringPreferenceState persistent = new CurrentUserRegistryStringPreferenceGroupStore([new CurrentUserRegistryStringPreferenceTarget("Control Panel\\Mouse", "MouseSpeed", "0"), new CurrentUserRegistryStringPreferenceTarget("Control Panel\\Mouse", "MouseThreshold1", "0"), new CurrentUserRegistryStringPreferenceTarget("Control Panel\\Mouse", "MouseThreshold2", "0")]).Parse(doc.RootElement.GetProperty("Persistent").GetRawText()); persistent = MouseAccelerationNativeStateReader.FreezePersistent(persistent);
        return new(origin, context, caller, new(h, v, a), persistent);
    }

    /// <summary>
    /// An offset other than zero, such as +02:00, fails even if the text parses.
    /// </summary>
    private static bool Utc(string text, out DateTimeOffset value) => DateTimeOffset.TryParseExact(text, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value) && value.Offset == TimeSpan.Zero;
    /// <summary>
    /// Names must match exactly, each at most once, and the final count must equal the required
    /// list, so a missing, extra or repeated field throws.
    /// </summary>
    private static void RequireFields(JsonElement value, params string[] names) { if (value.ValueKind != JsonValueKind.Object) { throw new InvalidDataException("A mouse original object is incomplete."); } var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (var property in value.EnumerateObject()) { if (!names.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name)) { throw new InvalidDataException("A mouse original has additional or duplicate fields."); } } if (seen.Count != names.Length) { throw new InvalidDataException("A mouse original has missing fields."); } }
}
