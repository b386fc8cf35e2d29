/*
 * Creates a clone of a selected power scheme under a reserved temporary GUID, records that
 * creation as resource-mutation evidence, and can later remove only that unchanged clone.
 * DetectAsync, CaptureBackupAsync, ApplyAsync and VerifyAsync each take a fresh observation
 * through the transport and run it through FreezeSnapshot. CaptureBackupAsync must run before
 * ApplyAsync: it stores the original in _prepared, and ApplyAsync binds that artifact to the
 * evidence scope before it dispatches the duplicate. The _prepared and _applyStarted fields make
 * one instance capture and apply at most once. RollbackAsync works from any supplied artifact and
 * is not limited by those fields.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;

namespace Molds.Platform.Windows.Gaming;

internal sealed class GamePowerPlanCreationTweak : ITweak, IResourceMutationEvidenceParticipant, IGamePowerRecipeRuntimeParticipant
{
    internal const string Id = "game.power.temporary-plan-creation";
    private const string ObjectKind = "game-power-created-plan-v2";
    private const string ResourceId = "created-plan";
    /// <summary>
    /// Upper bound on the serialized length of an observation and of a stored payload;
    /// FreezeSnapshot, Bind and ValidateRecordedCreation all reject anything longer.
    /// </summary>
    private const int MaximumOriginalChars = 8_000_000;
    private readonly Guid _source; private readonly Guid _temporary;
    private readonly IClock _clock;
    /// <summary>
    /// When null, DetectAsync reports not applicable, ApplyAsync is blocked and
    /// SupportsResourceMutationEvidence is false.
    /// </summary>
    private readonly IGamePowerPlanCreationTransport? _transport;
    /// <summary>
    /// Optional callback. ApplyAsync calls it with the original backup reference between two
    /// absence checks.
    /// </summary>
    private readonly Func<BackupReference, ValueTask>? _publishOriginal;
    /// <summary>
    /// Frozen expected original. When it is set, CaptureBackupAsync refuses a live state whose
    /// fingerprint differs from it.
    /// </summary>
    private readonly GamePowerCreationObservation? _preparedBefore;
    /// <summary>
    /// Rejects unmapped JSON members and caps nesting at 24, so frozen copies and decoded payloads
    /// cannot carry extra fields.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, IgnoreReadOnlyProperties = true, MaxDepth = 24 };
    /// <summary>
    /// Set once by CaptureBackupAsync. A second capture throws, and ApplyAsync needs it to be set.
    /// </summary>
    private BackupArtifact? _prepared;
    /// <summary>
    /// Set at the start of ApplyAsync, before any step that can throw, so a failed apply cannot be
    /// retried on this instance.
    /// </summary>
    private bool _applyStarted;
    /// <summary>
    /// Becomes true inside the duplicate dispatch callback, at the moment the transport reports it
    /// entered the setter.
    /// </summary>
    internal bool ApplySetterEntered { get; private set; }
    bool IGamePowerRecipeRuntimeParticipant.ApplySetterEntered => ApplySetterEntered;
    /// <summary>
    /// Becomes true only after the duplicate reply has passed validation, just before the acquired
    /// object is recorded.
    /// </summary>
    internal bool AcquiredCreationObserved { get; private set; }
    bool IGamePowerRecipeRuntimeParticipant.AcquiredCreationObserved => AcquiredCreationObserved;
    public bool SupportsResourceMutationEvidence => _transport is not null;

    public TweakMetadata Metadata { get; } = new()
    {
        Id = Id,
        Name = "Temporary game power-plan creation",
        Description = "Acquired clone creation and delimited recovery; native qualification is pending.",
        Classification = TweakClassification.Experimental,
        Decision = ProductDecision.Advanced,
        Reversibility = Reversibility.ComplexRecovery
    };

    internal GamePowerPlanCreationTweak(Guid source, Guid temporary, IClock clock, IGamePowerPlanCreationTransport? transport = null, Func<BackupReference, ValueTask>? publishOriginal = null, GamePowerCreationObservation? preparedBefore = null)
    {
        // Both GUIDs must be non-empty and differ from each other; otherwise the clone could
        // overwrite or equal its own source.
        if (source == Guid.Empty || temporary == Guid.Empty || source == temporary) throw new ArgumentException("Distinct exact source and temporary scheme identities are required.");
        _source = source; _temporary = temporary;
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _transport = transport;
        _publishOriginal = publishOriginal;
        if (preparedBefore is not null)
        {
            _preparedBefore = FreezeSnapshot(preparedBefore, source, temporary);
            // A prepared recipe must describe the state before creation: no temporary scheme
            // exists and the source is active.
            if (_preparedBefore.Temporary is not null || _preparedBefore.ActiveSchemeGuid != source) throw new InvalidDataException("The prepared power recipe must preserve the selected source and reserved absence.");
        }
    }

    internal static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Json);
    private DateTimeOffset Now => _clock.UtcNow.ToUniversalTime();
    /// <summary>
    /// Serializes with the default serializer options rather than Json and then hashes the result.
    /// Fingerprints and scope keys are built this way.
    /// </summary>
    internal static string H<T>(T value) => BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(value));
    /// <summary>
    /// Accepts exactly 64 uppercase hex characters. A lowercase digest, a 63-character string or
    /// null returns false.
    /// </summary>
    private static bool Hash(string? value) => value?.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
    /// <summary>
    /// Fixed hash that stands for the state where the reserved scheme does not exist; it is the
    /// original state of the single resource entry.
    /// </summary>
    private static string Absent => H("game-created-plan-absent-v1");
    /// <summary>
    /// Applied-state hash: the hash of the content digest expected for a duplicate of the recorded
    /// source.
    /// </summary>
    private static string Present(Original b) => H(Expected(b).ContentSha256);
    private static WindowsGamePowerPolicyController.ExpectedPublicContent Expected(Original b) => WindowsGamePowerPolicyController.ExpectedPublicContent.ForDuplicate(b.Before.Source, b.Before.TemporaryGuid, b.Before.EndedUtc);
    private GamePowerCreationObservation Freeze(GamePowerCreationObservation observation) => FreezeSnapshot(observation, _source, _temporary);
    /// <summary>
    /// Round-trips the observation through JSON, producing a detached copy checked for duplicate
    /// fields and unknown members, then validates it. Every context digest must be well formed, the
    /// GUIDs must match the requested pair, and every nested interval must lie inside the outer
    /// one. For example, a Source.EndedUtc later than the snapshot's EndedUtc throws.
    /// </summary>
    internal static GamePowerCreationObservation FreezeSnapshot(GamePowerCreationObservation observation, Guid source, Guid temporary)
    {
        if (observation is null) throw new InvalidDataException("The acquired power object is missing.");
        var json = JsonSerializer.Serialize(observation, Json);
        if (json.Length > MaximumOriginalChars) throw new InvalidDataException("The complete power original exceeds its declared bound.");
        var snapshot = Decode<GamePowerCreationObservation>(json);
        var context = snapshot.Context;
        if (context is null || !Hash(context.MachineSha256) || !Hash(context.ActorSha256)
            || !Hash(context.BootSha256) || !Hash(context.NamespaceSha256) || !Hash(snapshot.SourceInstanceSha256)
            || snapshot.SourceGuid != source || snapshot.TemporaryGuid != temporary || snapshot.ActiveSchemeGuid == Guid.Empty
            || snapshot.StartedUtc == default || snapshot.EndedUtc < snapshot.StartedUtc || snapshot.Source is null
            || snapshot.Source.SchemeGuid != source || snapshot.Source.StartedUtc < snapshot.StartedUtc || snapshot.Source.EndedUtc > snapshot.EndedUtc)
            throw new InvalidDataException("The power observation has incomplete context, selection or intervals.");
        // The result is discarded. This call matters only through any exception it raises for
        // source content it will not duplicate onto the temporary GUID.
        WindowsGamePowerPolicyController.ExpectedPublicContent.ForDuplicate(snapshot.Source, temporary, snapshot.EndedUtc);
        // A present temporary scheme also needs well-formed instance, security and backing
        // digests, plus public content for the temporary GUID inside the outer interval.
        if (snapshot.Temporary is { } created)
        {
            if (!Hash(created.InstanceSha256) || !Hash(created.SecuritySha256) || !Hash(created.BackingStateSha256) || created.PublicContent is null
                || created.PublicContent.SchemeGuid != temporary || created.PublicContent.StartedUtc < snapshot.StartedUtc || created.PublicContent.EndedUtc > snapshot.EndedUtc)
                throw new InvalidDataException("The acquired temporary object is incomplete.");
            // Same check in the other direction: the temporary content against the source GUID.
            WindowsGamePowerPolicyController.ExpectedPublicContent.ForDuplicate(created.PublicContent, source, snapshot.EndedUtc);
        }
        return snapshot;
    }
    private GamePowerCreationObservation Read(CancellationToken token) => ReadSnapshot(_source, _temporary, _clock, _transport, token);
    /// <summary>
    /// Brackets the transport call with clock reads, and the observation's own interval must fit
    /// between them. With started 10:00:00 and ended 10:00:02, an observation that began at
    /// 09:59:59 is rejected as stale.
    /// </summary>
    internal static GamePowerCreationObservation ReadSnapshot(Guid source, Guid temporary, IClock clock, IGamePowerPlanObservationTransport? transport, CancellationToken token)
    {
        token.ThrowIfCancellationRequested(); var started = clock.UtcNow.ToUniversalTime();
        var raw = transport?.Observe(source, temporary, token) ?? throw new InvalidOperationException("The qualified power observation transport is unavailable.");
        var observation = FreezeSnapshot(raw, source, temporary); token.ThrowIfCancellationRequested();
        var ended = clock.UtcNow.ToUniversalTime(); if (ended < started || observation.StartedUtc < started || observation.EndedUtc > ended) throw new InvalidDataException("The power observation was not acquired during this read."); return observation;
    }
    /// <summary>
    /// Hashes identity, context, selection and content digests but no timestamps, so two reads of
    /// an unchanged state give the same fingerprint. An absent temporary contributes null.
    /// </summary>
    internal static string Fingerprint(GamePowerCreationObservation r) => H(new { c = r.Context, identity = r.SourceGuid, temporary = r.TemporaryGuid, instance = r.SourceInstanceSha256, selected = r.ActiveSchemeGuid, source = r.Source.ContentSha256, temp = r.Temporary is { } v ? new { v.InstanceSha256, v.SecuritySha256, v.BackingStateSha256, public_ = v.PublicContent.ContentSha256 } : null });
    /// <summary>
    /// Compares only context, the two GUIDs, the source instance and the source content. Selection
    /// and the temporary scheme are left out, so callers check those separately.
    /// </summary>
    internal static bool SameSource(GamePowerCreationObservation a, GamePowerCreationObservation b) => a.Context == b.Context && a.SourceGuid == b.SourceGuid && a.TemporaryGuid == b.TemporaryGuid && a.SourceInstanceSha256 == b.SourceInstanceSha256 && a.Source.ContentSha256 == b.Source.ContentSha256;
    /// <summary>
    /// Re-reads live state and requires the same source as the original, no temporary scheme, and
    /// the source still active. Returns the fresh read.
    /// </summary>
    private GamePowerCreationObservation RequireAbsent(Original b, CancellationToken token)
    {
        var now = Read(token);
        if (!SameSource(b.Before, now) || now.Temporary is not null || now.ActiveSchemeGuid != _source) throw new InvalidDataException("The acquired source, selection or reserved absence changed.");
        return now;
    }

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext c, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_transport is null) return ValueTask.FromResult(TweakDetection.NotApplicable("Native temporary-plan creation remains unqualified."));
        var r = Read(token);
        // An existing reserved scheme is never adopted. Detection is blocked unless the reserved
        // GUID is absent and the source is selected.
        return ValueTask.FromResult(r.Temporary is null && r.ActiveSchemeGuid == _source
            ? TweakDetection.Applicable("The exact source and reserved absence were observed.", Fingerprint(r))
            : TweakDetection.Blocked("A reserved scheme already exists or the source is no longer selected; it is not adopted."));
    }
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext c, TweakDetection d, CancellationToken token)
    {
        // Refuses a second capture, a capture after apply has begun, and a context without a
        // transaction id.
        if (_prepared is not null || _applyStarted || c.TransactionId == Guid.Empty)
            throw new InvalidOperationException("This original cannot be reused or reconstructed.");
        // The live state must still have the fingerprint recorded at detection time.
        var r = Read(token); if (r.Temporary is not null || r.ActiveSchemeGuid != _source || Fingerprint(r) != d.StateFingerprint) throw new InvalidDataException("The selected original changed after detection.");
        if (_preparedBefore is not null && Fingerprint(r) != Fingerprint(_preparedBefore)) throw new InvalidDataException("The actual power original differs from the prepared recipe.");
        var b = new Original(1, c.TransactionId, c.System.OperatingSystemVersion.ToString(), c.System.Architecture, r);
        // Checks absence again against the original just built, then stores the payload with a
        // single metadata entry naming the contract. Bind later requires exactly that one entry.
        RequireAbsent(b, token); _prepared = new() { TweakId=Id, SchemaVersion=1, CapturedAtUtc=c.StartedAtUtc, PayloadJson=JsonSerializer.Serialize(b, Json), Metadata=new Dictionary<string,string>{["contract"]=ObjectKind} };
        return ValueTask.FromResult(_prepared);
    }
    /// <summary>
    /// Parses once to run the duplicate-name check, then deserializes with the strict options. A
    /// JsonException becomes InvalidDataException, and a null result is rejected as absent.
    /// </summary>
    internal static T Decode<T>(string json) { try { using var d = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 24 }); Strict<T>(d.RootElement); return JsonSerializer.Deserialize<T>(json, Json) ?? throw new InvalidDataException("The saved power evidence is absent."); } catch (JsonException e) { throw new InvalidDataException("The saved power evidence is malformed.", e); } }
    /// <summary>
    /// Walks every object and array recursively. Property names that repeat, compared
    /// case-insensitively, are rejected at any depth; for example {"a":1,"A":2} throws.
    /// </summary>
    internal static void Strict<T>(JsonElement e) { if (e.ValueKind == JsonValueKind.Object) { var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (var p in e.EnumerateObject()) { if (!names.Add(p.Name)) throw new InvalidDataException("The saved power evidence has duplicate fields."); Strict<T>(p.Value); } } else if (e.ValueKind == JsonValueKind.Array) foreach (var i in e.EnumerateArray()) Strict<T>(i); }

    /// <summary>
    /// Checks the artifact contract and the current OS build and architecture, then refreezes the
    /// stored original against this instance's GUIDs. It returns the evidence for one resource,
    /// keyed by machine, namespace and temporary GUID, that goes from Absent to Present.
    /// </summary>
    private (Original Original, BoundResourceMutationEvidence Evidence) Bind(TweakExecutionContext c, BackupArtifact artifact)
    {
        var scope = c.ResourceMutations ?? throw new InvalidDataException("The verified Core original scope is missing.");
        if (artifact.SchemaVersion != 1 || artifact.TweakId != Id || artifact.PayloadJson.Length > MaximumOriginalChars || artifact.Metadata.Count != 1 || artifact.Metadata.GetValueOrDefault("contract") != ObjectKind) throw new InvalidDataException("The original power contract differs.");
        var b = Decode<Original>(artifact.PayloadJson);
        if (b.Version != 1 || b.Origin == Guid.Empty || b.Build != c.System.OperatingSystemVersion.ToString() || b.Architecture != c.System.Architecture) throw new InvalidDataException("The original power context differs.");
        b = b with { Before = Freeze(b.Before) };
        if (b.Before.Temporary is not null || b.Before.ActiveSchemeGuid != _source) throw new InvalidDataException("The original does not demonstrate the reserved absence.");
        var scopeKey = H(new { b.Before.Context.MachineSha256, b.Before.Context.NamespaceSha256, Temporary = _temporary });
        return (b, BoundResourceMutationEvidence.ForVerifiedOriginal(scope, artifact, Id, b.Origin, 1, H(b.Before.Context), [new(ResourceId, scopeKey, Absent, Present(b)) { AcquiredObjectKind = ObjectKind }]));
    }
    /// <summary>
    /// Serializes only identity and digest fields of a created scheme. The reply and the current
    /// read are compared through this value, and the null-forgiving Temporary access means callers
    /// must already know the scheme exists.
    /// </summary>
    private static ResourceMutationAcquiredObject Object(GamePowerCreationObservation r) => new(ObjectKind, JsonSerializer.Serialize(new Created(1, r.Context, r.SourceGuid, r.TemporaryGuid, r.SourceInstanceSha256, r.Source.ContentSha256, r.Temporary!.InstanceSha256, r.Temporary.SecuritySha256, r.Temporary.BackingStateSha256, r.Temporary.PublicContent.ContentSha256), Json));

    /// <summary>
    /// Accepts a recorded original only if it is this tweak's WriteVerified creation, tied to its
    /// own transaction, OS build and architecture. It then requires the given pre-edit observation
    /// to be exactly the object that creation acquired.
    /// </summary>
    internal static void ValidateRecordedCreation(ResourceMutationRecordedOriginal recorded, GamePowerCreationObservation beforeEdits, SystemProfile system)
    {
        var artifact = recorded.Original; var write = recorded.Write; var dependency = write.Binding.OriginalBackup;
        if (artifact.TweakId != Id || artifact.SchemaVersion != 1 || artifact.PayloadJson.Length > MaximumOriginalChars
            || artifact.Metadata.Count != 1 || artifact.Metadata.GetValueOrDefault("contract") != ObjectKind
            || write.State != ResourceMutationState.WriteVerified || write.Binding.WriterTweakId != Id
            || dependency.TweakId != Id || write.Binding.AcquiredObjectKind != ObjectKind)
            throw new InvalidDataException("The dependency is not the supported completed power creation.");
        var b = Decode<Original>(artifact.PayloadJson);
        if (b.Version != 1 || b.Origin != dependency.TransactionId || b.Build != system.OperatingSystemVersion.ToString() || b.Architecture != system.Architecture) throw new InvalidDataException("The creation dependency belongs to another original or environment.");
        b = b with { Before = FreezeSnapshot(b.Before, beforeEdits.SourceGuid, beforeEdits.TemporaryGuid) };
        // Every binding hash must equal the value recomputed from the stored payload: context,
        // selection (the payload hash), resource key, and the Absent to Present transition.
        if (b.Before.Temporary is not null || b.Before.ActiveSchemeGuid != b.Before.SourceGuid || write.Binding.ContextSha256 != H(b.Before.Context)
            || write.Binding.SelectionSha256 != BoundResourceMutationEvidence.Hash(artifact.PayloadJson) || write.Binding.ResourceSha256 != H(new { b.Before.Context.MachineSha256, b.Before.Context.NamespaceSha256, Temporary = b.Before.TemporaryGuid })
            || write.Binding.OriginalStateSha256 != Absent || write.Binding.AppliedStateSha256 != Present(b)) throw new InvalidDataException("The creation dependency does not match its full recorded original.");
        RequireCreated(b, beforeEdits);
        if (write.AcquiredObject != Object(beforeEdits)) throw new InvalidDataException("The pre-edit object differs from acquired creation output.");
    }
    /// <summary>
    /// The observation must share the original's source, hold a temporary scheme, and have public
    /// content matching the expected duplicate.
    /// </summary>
    private static void RequireCreated(Original b, GamePowerCreationObservation r) { if (!SameSource(b.Before, r) || r.Temporary is null || !Expected(b).Matches(r.Temporary.PublicContent)) throw new InvalidDataException("The created object or complete selected public clone differs."); }
    /// <summary>
    /// Accepts a transport reply only if the setter was entered exactly once, the status is 0, and
    /// CreatedNew matches the requested operation. ErrorType may be null or 1 to 128 ASCII letters,
    /// digits, underscores or backticks.
    /// </summary>
    private GamePowerCreationReply ValidateReply(GamePowerCreationReply reply, Original b, bool creating, GamePowerCreationObservation expectedBefore, int entered, DateTimeOffset dispatchUtc, DateTimeOffset returnedUtc)
    {
        if (reply is null || !reply.SetterEntered || entered != 1 || reply.Status != 0 || reply.CreatedNew != creating
            || reply.ErrorType is { Length: < 1 or > 128 } || reply.ErrorType is not null && reply.ErrorType.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('_' or '`')))
            throw new InvalidDataException("The power API result does not establish the requested operation.");
        var before = Freeze(reply.Before); var after = Freeze(reply.After);
        // The reply's before-read must repeat the expected state, start after that state's read
        // ended and finish before dispatch. The after-read must start at or after dispatch and end
        // by return. With dispatch at 10:00:05, an after-read starting at 10:00:04 is rejected.
        if (dispatchUtc == default || returnedUtc < dispatchUtc || Fingerprint(before) != Fingerprint(expectedBefore) || before.StartedUtc < expectedBefore.EndedUtc
            || before.EndedUtc > dispatchUtc || after.StartedUtc < dispatchUtc || after.EndedUtc > returnedUtc || !SameSource(before, after)
            || before.ActiveSchemeGuid != after.ActiveSchemeGuid)
            throw new InvalidDataException("The retained power result has another identity, state or interval.");
        // Raw duplication evidence is allowed only when creating. Its GUIDs, status and timestamps
        // must agree with the reply, and it lists cleanup errors exactly when the reply reports an
        // error.
        if (reply.RawDuplicateEvidence is { } raw)
        {
            if (!creating || !raw.CallEntered || raw.NativeStatus != reply.Status || raw.RequestedSourceGuid != before.SourceGuid || raw.RequestedDestinationGuid != before.TemporaryGuid || !raw.ReturnedPointerPresent
                || raw.ReturnedBufferGuid != before.TemporaryGuid || raw.ApiErrorType is not null || raw.BufferReadErrorType is not null
                || !raw.IntervalValid || raw.StartedUtc > before.StartedUtc || raw.DispatchUtc > dispatchUtc
                || raw.ReturnedUtc < dispatchUtc || raw.EndedUtc > after.StartedUtc || (raw.CleanupErrorTypes.Count == 0) != (reply.ErrorType is null))
                throw new InvalidDataException("The raw duplication evidence differs from the acquired creation result.");
        }
        // Creation needs no scheme before and the expected clone after. Removal needs a scheme
        // before and none after.
        if (creating)
        {
            if (before.Temporary is not null) throw new InvalidDataException("An existing scheme is not new creation.");
            RequireCreated(b, after);
        }
        else if (after.Temporary is not null || before.Temporary is null) throw new InvalidDataException("The acquired removal output is incomplete.");
        // Returns the reply carrying the frozen copies, not the transport's own objects.
        return reply with { Before = before, After = after };
    }
    public async ValueTask<OperationResult> ApplyAsync(TweakExecutionContext c, TweakDetection d, CancellationToken token)
    {
        if (_applyStarted || _prepared is null || c.ResourceMutations is null || _transport is null) return OperationResult.Blocked("A fresh exact Core original and creation transport are required.");
        // Binding happens only after _applyStarted is set, so a bind failure still uses up this
        // instance.
        _applyStarted = true; var (b, evidence) = Bind(c, _prepared); var selection = HOriginal(c.ResourceMutations.OriginalArtifact); var context = H(b.Before.Context);
        var recorded = false; ResourceMutationAcquiredObject? acquiredOutput = null;
        try {
            RequireAbsent(b, token);
            // Absence is checked before and after publishing the original, so a scheme that
            // appears during publication stops the write.
            if (_publishOriginal is not null) await _publishOriginal(c.ResourceMutations.OriginalBackup).ConfigureAwait(false);
            RequireAbsent(b, token);
            // The write is opened in the evidence before dispatch. A failure from here on leaves a
            // started write that the catch block assesses.
            await evidence.BeginWriteAsync(ResourceId, token).ConfigureAwait(false);
            var before = RequireAbsent(b, token); var entered = 0; DateTimeOffset dispatch = default;
            // The first callback confirms the evidence head and honours cancellation. The second
            // counts dispatches, stamps the dispatch time and marks the setter as entered; a
            // second dispatch throws.
            var reply = _transport.Duplicate(before, () => { evidence.ConfirmHeadAsync().AsTask().GetAwaiter().GetResult(); token.ThrowIfCancellationRequested(); }, () => { if (++entered != 1) throw new InvalidDataException("Duplicate dispatch repeated."); dispatch = Now; ApplySetterEntered = true; }, token);
            try { reply = ValidateReply(reply, b, true, before, entered, dispatch, Now); }
            catch (Exception invalid) when (reply?.RawDuplicateEvidence is not null) { throw new GamePowerCreationTransportException(reply, invalid); }
            AcquiredCreationObserved = true; acquiredOutput = Object(reply.After);
            // Records the acquired object with a success flag that depends on the reply carrying
            // no error. From here on the catch block no longer marks the resource uncertain.
            await evidence.ObserveObjectAsync(ResourceId, context, selection, Present(b), acquiredOutput, reply.ErrorType is null).ConfigureAwait(false); recorded = true;
            // Independent re-read without the caller's token, so a cancellation after recording
            // cannot skip the check that the recorded clone is what exists.
            var current = Read(CancellationToken.None); RequireCreated(b, current);
            if (Object(current) != Object(reply.After) || current.ActiveSchemeGuid != _source) throw new InvalidDataException("The acquired clone changed before independent verification.");
            token.ThrowIfCancellationRequested();
            return reply.ErrorType is null ? OperationResult.Ok("Clone creation was acquired and recorded; it was not activated.") : OperationResult.Fail("Creation output was acquired, but the operation reported failure.");
        } catch (Exception operation) { if (!recorded) try { if (acquiredOutput is null || await evidence.ReadAcquiredObjectAsync(ResourceId, true).ConfigureAwait(false) != acquiredOutput) await evidence.MarkUncertainAsync([ResourceId]).ConfigureAwait(false); } catch (Exception unknown) { throw new AggregateException("Power creation failed and its resource history could not be assessed.", operation, unknown); } throw; }
    }
    private static string HOriginal(BackupArtifact artifact) => BoundResourceMutationEvidence.Hash(artifact.PayloadJson);
    public async ValueTask<OperationResult> VerifyAsync(TweakExecutionContext c, TweakDetection d, CancellationToken token)
    {
        // Verification fails, rather than throwing, when no prepared original or mutation scope
        // exists.
        if (_prepared is null || c.ResourceMutations is null) return OperationResult.Fail("No current creation original exists.");
        var (b, evidence) = Bind(c, _prepared); var current = Read(token); RequireCreated(b, current);
        // Passes only when the recorded acquired object equals the current clone and the source is
        // still the active scheme.
        return await evidence.ReadAcquiredObjectAsync(ResourceId, true).ConfigureAwait(false) == Object(current) && current.ActiveSchemeGuid == _source
            ? OperationResult.Ok("The recorded created object and unchanged active selection were independently verified.")
            : OperationResult.Fail("A current acquired creation owner was not verified.");
    }
    public async ValueTask<OperationResult> RollbackAsync(TweakExecutionContext c, BackupArtifact artifact, CancellationToken token)
    {
        var (b, evidence) = Bind(c, artifact); var context = H(b.Before.Context); var selection = HOriginal(artifact);
        // Rollback reads without the caller's token, so it can still assess state once a request
        // has been cancelled.
        var current = Read(CancellationToken.None); if (!SameSource(b.Before, current)) throw new InvalidDataException("The source or acquired execution context changed.");
        // With the reserved scheme already absent, nothing is removed; the current absent state is
        // recorded. Such a state is rejected if the temporary GUID is still reported as active.
        if (current.Temporary is null) { if (current.ActiveSchemeGuid == _temporary) throw new InvalidDataException("An absent scheme cannot be treated as an active recovered original."); await evidence.ObserveCurrentOriginalAsync(ResourceId, context, selection, Absent, true).ConfigureAwait(false); return OperationResult.Ok("Selected absence observed; no removal was inferred or repeated."); }
        // An active clone is refused here; it has to be deselected first.
        RequireCreated(b, current); if (current.ActiveSchemeGuid == _temporary) throw new InvalidDataException("The active clone must be recovered by its separate selection owner first.");
        // Removal requires a recorded acquired object. A clone that merely matches the expected
        // content but was never recorded is not removed.
        var acquired = await evidence.ReadAcquiredObjectAsync(ResourceId, false).ConfigureAwait(false) ?? throw new InvalidDataException("No acquired creation result is known; current equality cannot adopt it.");
        // Security, backing state and instance must all still equal the recorded object, so a
        // clone changed after creation is left in place.
        var created = Decode<Created>(acquired.PayloadJson); if (acquired.Kind != ObjectKind || created.Version != 1 || acquired != Object(current)) throw new InvalidDataException("The created object, security or backing state changed.");
        // The restore is opened in the evidence before the removal call dispatches.
        await evidence.BeginObjectRestoreAsync(ResourceId, context, selection, Present(b), acquired).ConfigureAwait(false);
        var entered = 0; DateTimeOffset dispatch = default;
        // Runs without cancellation, uses the same single-dispatch guard as creation, and
        // validates the reply as a removal against the state just read.
        var reply = ValidateReply(_transport!.RemoveCreated(current, () => evidence.ConfirmHeadAsync().AsTask().GetAwaiter().GetResult(), () => { if (++entered != 1) throw new InvalidDataException("Removal dispatch repeated."); dispatch = Now; }, CancellationToken.None), b, false, current, entered, dispatch, Now);
        // After removal, the scheme must be gone, the source unchanged, and the active selection
        // identical to the one before removal.
        var final = Read(CancellationToken.None); if (!SameSource(b.Before, final) || final.Temporary is not null || final.ActiveSchemeGuid != current.ActiveSchemeGuid) throw new InvalidDataException("Created-plan removal was not independently verified.");
        await evidence.ObserveOriginalAsync(ResourceId, context, selection, Absent).ConfigureAwait(false);
        return reply.ErrorType is null ? OperationResult.Ok("Only the unchanged acquired inactive clone was removed; active selection was preserved.") : OperationResult.Fail("Selected absence verified, but removal reported failure.");
    }

    /// <summary>
    /// Stored payload: a version, the transaction that captured it, the OS build and architecture,
    /// and the frozen pre-creation observation.
    /// </summary>
    private sealed record Original(int Version, Guid Origin, string Build, string Architecture, GamePowerCreationObservation Before);

    /// <summary>
    /// Acquired-object payload with identity and digests only. Version 1 is the only one
    /// RollbackAsync accepts.
    /// </summary>
    private sealed record Created(int Version, GamePowerCreationContext Context, Guid SourceGuid, Guid TemporaryGuid, string SourceInstanceSha256, string SourceContentSha256, string InstanceSha256, string SecuritySha256, string BackingStateSha256, string PublicContentSha256);
}
