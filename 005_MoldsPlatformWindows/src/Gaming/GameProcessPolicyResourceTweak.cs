/*
 * Manages one supervised game process's priority class or default CPU Set list as a reversible
 * resource: it reads the current value, captures an exact original, writes the target, and later
 * verifies or restores it. Every read goes through the transport's Observe and is normalized, then
 * checked against the fixed process identity and, where one exists, the saved execution context.
 * The expected order is DetectAsync, then CaptureBackupAsync, which stores the artifact in
 * _prepared, then ApplyAsync, VerifyAsync and RollbackAsync. Flags such as _setterEntered,
 * _applyCompleted and _liveEvidence carry state from ApplyAsync into the later calls, and each
 * write is framed by calls on a BoundResourceMutationEvidence built from the same backup and
 * scope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Gaming;

namespace Molds.Platform.Windows.Gaming
{
    internal sealed class GameProcessPolicyResourceTweak :
        IGameProcessPolicyRuntimeParticipant, ITweak, IResourceMutationEvidenceParticipant
    {
        /// <summary>
        /// Key under which this participant's single resource is recorded in every evidence call;
        /// the begin, observe, restore and invalidate calls must all use the same key.
        /// </summary>
        private const string ResourceId = "process-policy";
        /// <summary>
        /// Disallowing unmapped members makes deserialization of a saved original throw when the
        /// payload carries properties the Original record does not declare.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };

        private readonly GameProcessPolicyIdentity _identity;
        private readonly GameProcessPolicyResource _resource;
        private readonly GameProcessPolicyValue _before;
        private readonly GameProcessPolicyValue _target;
        private readonly GameModeCpuSetTopologySummary? _topology;
        private readonly IGameProcessPolicyResourceTransport? _transport;
        private readonly Func<BackupReference, ValueTask>? _publishOriginal;
        /// <summary>
        /// The artifact from CaptureBackupAsync; being non-null also blocks a second capture on
        /// this instance.
        /// </summary>
        private BackupArtifact? _prepared;
        /// <summary>
        /// Parent backup and evidence of the last ApplyAsync that passed publication, kept so
        /// RollbackAsync can take the same-invocation recovery path.
        /// </summary>
        private BackupReference? _liveParent;
        private BoundResourceMutationEvidence? _liveEvidence;
        /// <summary>
        /// Set by the apply setter callback and cleared whenever a read or restore shows the write
        /// can no longer be attributed; VerifyAsync's catch filter and RollbackAsync's live path
        /// depend on it.
        /// </summary>
        private bool _setterEntered;
        private bool _applyStarted;
        private bool _applyCompleted;
        /// <summary>
        /// True only for sessions still in Monitoring; Failed sessions are accepted by the
        /// constructor but can only be rolled back.
        /// </summary>
        private readonly bool _canApply;
        /// <summary>
        /// Unlike _setterEntered, this is never cleared once the apply setter has been entered.
        /// </summary>
        private bool _anyApplySetterEntered;
        public bool ApplySetterEntered => _anyApplySetterEntered;
        public bool SupportsResourceMutationEvidence => _transport is not null;

        /// <summary>
        /// A new instance is built on each access; its Id also acts as the TweakId that Decode
        /// requires, so an artifact made for one resource kind never decodes in the other.
        /// </summary>
        public Molds.Core.Domain.TweakMetadata Metadata => new()
        {
            Id = _resource == GameProcessPolicyResource.Priority
                ? "game.process.priority-policy"
                : "game.process.cpu-set-policy",
            Name = _resource == GameProcessPolicyResource.Priority
                ? "Supervised process priority"
                : "Supervised process CPU Sets",
            Description = "Exact process policy with preserved originals and resource ownership. Native recovery qualification is pending.",
            Classification = Molds.Core.Domain.TweakClassification.Gaming,
            Decision = Molds.Core.Domain.ProductDecision.Advanced,
            Reversibility = Molds.Core.Domain.Reversibility.ComplexRecovery
        };


        internal GameProcessPolicyResourceTweak(
            GameModeProcessSession prepared,
            GameProcessPolicyResource resource,
            IGameProcessPolicyResourceTransport? transport = null,
            Func<BackupReference, ValueTask>? publishOriginal = null)
        {
            ArgumentNullException.ThrowIfNull(prepared);
            // Enum.IsDefined guards against numeric casts to values that are not named members.
            if (!Enum.IsDefined(resource)) throw new InvalidDataException("Unsupported process policy.");
            _resource = resource;
            _transport = transport;
            _publishOriginal = publishOriginal;
            // CPU Set lists are copied, bounded, duplicate-checked and sorted before validation; a
            // priority participant keeps empty lists here.
            var beforeIds = resource == GameProcessPolicyResource.CpuSets
                ? SnapshotIds(prepared.OriginalProcessDefaultCpuSetIds)
                : Array.Empty<uint>();
            var targetIds = resource == GameProcessPolicyResource.CpuSets
                ? SnapshotIds(prepared.AppliedProcessDefaultCpuSetIds)
                : Array.Empty<uint>();
            var normalized = prepared with
            {
                OriginalProcessDefaultCpuSetIds = beforeIds,
                AppliedProcessDefaultCpuSetIds = targetIds
            };
            // For priority, the session is validated as given, so its CPU Set lists are not
            // normalized or bounded here.
            if (resource == GameProcessPolicyResource.Priority) normalized = prepared;
            normalized.Validate();
            _canApply = prepared.State == GameModeProcessSessionState.Monitoring;
            // The process id and start time must both be present; together they pin one process
            // incarnation, so a reused process id with a different start time yields a different
            // identity.
            if ((prepared.State != GameModeProcessSessionState.Monitoring &&
                    prepared.State != GameModeProcessSessionState.Failed) ||
                prepared.ProcessId is not int processId ||
                prepared.ProcessStartTimeUtc is not DateTimeOffset started)
                throw new InvalidDataException("An exact attached process policy is required.");
            // The path is made absolute and the hash uppercased so identities compare by
            // normalized values; Read rejects any observation whose identity differs.
            _identity = new(prepared.SessionId, prepared.DraftSessionId, prepared.ProfileId,
                processId, started, Path.GetFullPath(prepared.ExecutablePath),
                prepared.ExecutableSha256.ToUpperInvariant());
            if (resource == GameProcessPolicyResource.Priority)
            {
                // An unrecorded original class could never be written back, so it is rejected
                // here rather than at restore.
                if (!prepared.HasUnrestoredPriorityPolicy ||
                    prepared.ProcessPriorityAssignmentNotAttempted ||
                    prepared.OriginalProcessPriorityClass is null)
                    throw new InvalidDataException(
                        "The priority original is unavailable or cannot be adopted.");
                _before = new(prepared.OriginalProcessPriorityClass, Array.Empty<uint>());
                _target = new(prepared.AppliedProcessPriorityClass, Array.Empty<uint>());
                _topology = null;
            }
            else
            {
                // A CPU Set participant must have an unrestored policy that was actually
                // attempted, otherwise there is nothing of its own to restore.
                if (!prepared.HasUnrestoredCpuSetPolicy ||
                    prepared.CpuSetAssignmentNotAttempted)
                    throw new InvalidDataException(
                        "The CPU Set original is unavailable or disarmed.");
                _before = new(null, Array.AsReadOnly(beforeIds));
                _target = new(null, Array.AsReadOnly(targetIds));
                // Topology is kept only for CPU Sets, and Decode requires the saved topology to
                // equal it.
                _topology = prepared.CpuSetTopology;
            }
            // Runs both values through the checks later applied to observed values, so material
            // that reads would reject fails at construction; for priority this is what rejects a
            // null or undefined applied class.
            SnapshotValue(_before); SnapshotValue(_target);
        }
        /// <summary>
        /// Copies a CPU Set list into a sorted array, failing if the list is too large, changes
        /// size while enumerated, or repeats an id. Example: [5, 2] becomes [2, 5], while [3, 1, 3]
        /// reports Count 3 but only 2 distinct ids and throws.
        /// </summary>
        private static uint[] SnapshotIds(IReadOnlyList<uint> values)
        {
            ArgumentNullException.ThrowIfNull(values);
            var count = values.Count;
            // The enumeration below is also capped, so a list whose Count disagrees with what it
            // yields cannot grow past 65536 entries.
            if (count is < 0 or > 65536)
                throw new InvalidDataException("CPU Set material exceeds its bound.");
            var actual = new List<uint>();
            foreach (var value in values)
            {
                if (actual.Count == 65536)
                    throw new InvalidDataException(
                        "Actual CPU Set enumeration exceeds its bound.");
                actual.Add(value);
            }
            if (actual.Count != count || actual.Distinct().Count() != actual.Count)
                throw new InvalidDataException("CPU Set material is incomplete or ambiguous.");
            return actual.Order().ToArray();
        }

        /// <summary>
        /// Returns a normalized copy of a value and enforces that it holds only its own resource:
        /// priority needs a defined class and no CPU Sets, CPU Sets need a null priority.
        /// </summary>
        private GameProcessPolicyValue SnapshotValue(GameProcessPolicyValue value)
        {
            ArgumentNullException.ThrowIfNull(value);
            var ids = SnapshotIds(value.CpuSets);
            if (_resource == GameProcessPolicyResource.Priority)
            {
                if (value.Priority is not { } priority ||
                    !Enum.IsDefined(priority) ||
                    ids.Length != 0)
                    throw new InvalidDataException("Priority material is unsupported.");
            }
            else if (value.Priority is not null)
                throw new InvalidDataException("CPU Set material contains another resource.");
            return new(value.Priority, Array.AsReadOnly(ids));
        }

        /// <summary>
        /// Accepts only 64 uppercase hexadecimal characters; lowercase digits are rejected.
        /// </summary>
        private static bool Hash(string? h) => h is { Length: 64 } && h.All(c =>
            c is >= '0' and <= '9' or >= 'A' and <= 'F');
        /// <summary>
        /// Fingerprint of a value as its JSON under these options; DetectAsync's StateFingerprint
        /// and all evidence hashes come from here, so any change to serialization changes every
        /// stored hash.
        /// </summary>
        private static string H(object value) =>
            BoundResourceMutationEvidence.Hash(JsonSerializer.Serialize(value, Json));

        /// <summary>
        /// Observes the live process through the transport and returns it with sorted CPU Sets,
        /// after checking identity and that all three context hashes are well formed.
        /// </summary>
        private GameProcessPolicyObservation Read(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // With no transport the null-coalescing throw fires, so callers never see a null
            // observation.
            var observed = _transport?.Observe(_identity, _resource, token)
                ?? throw new InvalidDataException(
                    "A qualified contextual process transport is unavailable.");
            if (observed.Identity != _identity || observed.Context is not { } context ||
                !Hash(context.ActorSha256) || !Hash(context.BootSha256) ||
                !Hash(context.ObjectSha256))
            { _setterEntered = false; throw new InvalidDataException(
                "The acquired process incarnation or execution context is incomplete."); }
            // Sorting makes the order-sensitive Same comparison work: a transport reporting [7, 4]
            // matches a target of [4, 7].
            var normalized = observed with { Value = SnapshotValue(observed.Value) };
            token.ThrowIfCancellationRequested();
            return normalized;
        }

        private static bool Same(GameProcessPolicyValue a, GameProcessPolicyValue b) =>
            a.Priority == b.Priority && a.CpuSets.SequenceEqual(b.CpuSets);
        /// <summary>
        /// Reads again and requires both the saved execution context and the expected value,
        /// clearing _setterEntered before throwing on mismatch; used before and after each step
        /// that could race with external changes.
        /// </summary>
        private GameProcessPolicyObservation Require(Original saved,
            GameProcessPolicyValue expected, CancellationToken token)
        {
            var observed = Read(token);
            if (observed.Context != saved.Context || !Same(observed.Value, expected))
            {
                _setterEntered = false;
                throw new InvalidDataException("The process context or selected state changed.");
            }
            return observed;
        }

        public ValueTask<Molds.Core.Domain.TweakDetection> DetectAsync(
            Molds.Core.Domain.TweakExecutionContext context, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Only fully checked states reach Read, so a restore-only or transport-less
            // participant never touches the process here.
            if (!_canApply)
                return ValueTask.FromResult(Molds.Core.Domain.TweakDetection.NotApplicable(
                    "An interrupted process participant is restore-only."));
            if (_transport is null)
                return ValueTask.FromResult(Molds.Core.Domain.TweakDetection.NotApplicable(
                    "Native process assignment evidence transport remains unqualified."));
            var observed = Read(token);
            // Target is checked first, so when the original already equals the target the result
            // is AlreadyCompliant rather than Applicable.
            if (Same(observed.Value, _target))
                return ValueTask.FromResult(Molds.Core.Domain.TweakDetection.AlreadyCompliant(
                    "The selected process policy is already present;it is not adopted.",
                    H(observed)));
            // The fingerprint hashes the whole observation, including identity and context, so
            // CaptureBackupAsync and ApplyAsync also detect a context change since detection.
            return Same(observed.Value, _before)
                ? ValueTask.FromResult(Molds.Core.Domain.TweakDetection.Applicable(
                    "The selected original is available;exact backup and resource evidence are required.",
                    H(observed)))
                : ValueTask.FromResult(Molds.Core.Domain.TweakDetection.Blocked(
                    "The selected process original changed."));
        }

        public ValueTask<Molds.Core.Domain.BackupArtifact> CaptureBackupAsync(
            Molds.Core.Domain.TweakExecutionContext context,
            Molds.Core.Domain.TweakDetection detection, CancellationToken token)
        {
            // A capture is allowed once per instance and needs a real transaction id, which
            // becomes the Origin that Decode matches against the scope's original backup.
            if (!_canApply || _prepared is not null || context.TransactionId == Guid.Empty)
                throw new InvalidDataException(
                    "Process preparation cannot be reused or reconstructed for an interrupted participant.");
            var observed = Read(token);
            if (!Same(observed.Value, _before) || H(observed) != detection.StateFingerprint)
                throw new InvalidDataException("The process original changed after detection.");
            // Schema 1 and the OS version and architecture are stored so Decode can refuse the
            // original on another environment.
            var saved = new Original(1, context.TransactionId, _identity, observed.Context,
                _resource, _before, _target, _topology, context.System.OperatingSystemVersion.ToString(),
                context.System.Architecture);
            // A second read confirms the context taken from the first read still holds and the
            // original is unchanged.
            Require(saved, _before, token);
            var artifact = new Molds.Core.Domain.BackupArtifact
            {
                TweakId = Metadata.Id,
                SchemaVersion = 1,
                CapturedAtUtc = context.StartedAtUtc,
                PayloadJson = JsonSerializer.Serialize(saved, Json),
                Metadata = new Dictionary<string, string> { ["contract"] = "exact-process-policy-v1" }
            };
            _prepared = artifact;
            return ValueTask.FromResult(artifact);
        }

        /// <summary>
        /// Parses and cross-checks a backup against this participant: contract metadata, a payload
        /// length of at most 2,000,000 characters, origin equal to the scope's original backup
        /// transaction, identity, resource, hashes, environment, normalized before and target
        /// values and topology.
        /// </summary>
        private Original Decode(Molds.Core.Domain.TweakExecutionContext context,
            Molds.Core.Domain.BackupArtifact artifact, IResourceMutationExecutionScope scope)
        {
            if (artifact.SchemaVersion != 1 || artifact.TweakId != Metadata.Id ||
                artifact.PayloadJson.Length > 2_000_000 || artifact.Metadata.Count != 1 ||
                artifact.Metadata.GetValueOrDefault("contract") != "exact-process-policy-v1")
                throw new InvalidDataException("The process original contract is unsupported.");
            var saved = JsonSerializer.Deserialize<Original>(artifact.PayloadJson, Json)
                ?? throw new InvalidDataException("Missing process original.");
            if (saved.Schema != 1 || saved.Origin == Guid.Empty ||
                saved.Origin != scope.OriginalBackup.TransactionId || saved.Identity != _identity ||
                saved.Resource != _resource || saved.Context is null ||
                !Hash(saved.Context.ActorSha256) || !Hash(saved.Context.BootSha256) ||
                !Hash(saved.Context.ObjectSha256) ||
                saved.Build != context.System.OperatingSystemVersion.ToString() ||
                saved.Architecture != context.System.Architecture ||
                !Same(SnapshotValue(saved.Before), _before) ||
                !Same(SnapshotValue(saved.Target), _target) ||
                saved.Topology != _topology)
                throw new InvalidDataException(
                    "The original belongs to another exact process,policy or execution environment.");
            return saved;
        }

        /// <summary>
        /// Builds the evidence for one resource whose key hashes the boot and object hashes plus
        /// the resource role, with before and target hashed separately; the actor hash is not part
        /// of the key.
        /// </summary>
        private BoundResourceMutationEvidence Evidence(
            Molds.Core.Domain.BackupArtifact artifact, IResourceMutationExecutionScope scope,
            Original saved) =>
            BoundResourceMutationEvidence.ForVerifiedOriginal(
                scope, artifact, Metadata.Id, saved.Origin,
                1, H(saved.Context!), new[]
                {
                    new BoundResourceMutationSpec(ResourceId,
                        H(new { saved.Context!.BootSha256, saved.Context.ObjectSha256,
                            Role = _resource }),
                        H(saved.Before), H(saved.Target))
                });

        public async ValueTask<Molds.Core.Domain.OperationResult> ApplyAsync(
            Molds.Core.Domain.TweakExecutionContext context,
            Molds.Core.Domain.TweakDetection detection, CancellationToken token)
        {
            // _applyStarted is set only after the precondition checks below pass, so a blocked
            // precondition can be retried but anything past publication cannot.
            if (!_canApply || _applyStarted)
                return Molds.Core.Domain.OperationResult.Blocked(
                    "The prepared process assignment cannot be repeated or resumed as a new writer.");
            if (_prepared is not { } artifact || context.ResourceMutations is not { } scope ||
                _publishOriginal is null)
                return Molds.Core.Domain.OperationResult.Blocked(
                    "The exact verified parent backup and Core resource scope are required.");
            var saved = Decode(context, artifact, scope);
            var evidence = Evidence(artifact, scope, saved);
            // Decode and Evidence have already checked the backup; this read and the fingerprint
            // comparison check the live process still matches both the saved context and the
            // detected state.
            Require(saved, _before, token);
            if (H(Read(token)) != detection.StateFingerprint)
                return Molds.Core.Domain.OperationResult.Blocked(
                    "The process original changed before intent.");
            _applyStarted = true;
            // The original must be published and acknowledged before any write; a failure here
            // returns Blocked with only the exception type name, and no setter has run.
            try { await _publishOriginal(scope.OriginalBackup); token.ThrowIfCancellationRequested();
                Require(saved, _before, token); }
            catch (Exception exception)
            { return Molds.Core.Domain.OperationResult.Blocked(
                "Process original publication was not acknowledged before assignment (" +
                exception.GetType().Name + ")."); }
            // Stored only after publication succeeds, so RollbackAsync's same-invocation path
            // needs a published parent.
            _liveEvidence = evidence; _liveParent = scope.OriginalBackup;
            GameProcessPolicyObservation? acquiredOutput = null;
            try
            {
                await evidence.BeginWriteAsync(ResourceId, token);
                // Context and value are re-read around ConfirmHeadAsync so a change between
                // opening the write and the setter aborts before assignment.
                Require(saved, _before, token); await evidence.ConfirmHeadAsync(); Require(saved, _before, token);
                token.ThrowIfCancellationRequested();
                var entered = false;
                // The callback marks the moment the setter is entered and throws if entered twice;
                // the local flag proves entry for this call alone.
                _transport!.Assign(_identity, _resource, saved.Context!, _before, _target, () =>
                {
                    if (entered) throw new InvalidOperationException("A process setter cannot be repeated.");
                    entered = true; _setterEntered = true; _anyApplySetterEntered = true;
                }, token);
                // A process already holding the target without an entered setter is not treated as
                // this participant's write.
                if (!entered) throw new InvalidDataException(
                    "No entered process setter was reported;matching values are not write evidence.");
                // CancellationToken.None ensures that once the setter ran, cancellation cannot
                // skip reading and recording the written state.
                var observed = Require(saved, _target, CancellationToken.None);
                acquiredOutput = observed;
                await evidence.ObserveAppliedAsync(ResourceId, H(observed.Context), BoundResourceMutationEvidence.Hash(artifact.PayloadJson), H(observed.Value));
                _applyCompleted = true;
                return Molds.Core.Domain.OperationResult.Ok(
                    "The selected process assignment and durable resource receipt were verified.");
            }
            catch (Exception failure)
            {
                // On failure, if nothing was observed or the evidence refuses restore authority
                // for the observed output, the latest history decides whether to mark the resource
                // uncertain.
                try { if (acquiredOutput is null || !await evidence.CanRestoreAsync(ResourceId,
                    H(acquiredOutput.Context), BoundResourceMutationEvidence.Hash(artifact.PayloadJson),
                    H(acquiredOutput.Value)).ConfigureAwait(false))
                    {
                        var latest = await scope.LoadLatestAsync(CancellationToken.None)
                            .ConfigureAwait(false);
                        // This anonymous shape must stay identical to the key built in Evidence,
                        // or the record lookups below never match.
                        var resource = H(new { saved.Context!.BootSha256,
                            saved.Context.ObjectSha256, Role = _resource });
                        var ownerBindings = latest.History.Records.Where(record =>
                            record.Binding.OriginalBackup == scope.OriginalBackup &&
                            record.Binding.WriterTweakId == Metadata.Id &&
                            record.Binding.ResourceSha256 == resource).ToArray();
                        // Marks uncertain when this owner has no record, or when the latest record
                        // for the resource is this owner's last binding; when another writer's
                        // record is newer, the history is left alone.
                        if (ownerBindings.Length == 0 ||
                            latest.History.Records.LastOrDefault(record =>
                                record.Binding.ResourceSha256 == resource)?.Binding ==
                            ownerBindings[^1].Binding)
                            await evidence.MarkUncertainAsync(new[] { ResourceId })
                                .ConfigureAwait(false);
                    }
                }
                catch (Exception recovery)
                {
                    // The original failure is rethrown unchanged unless assessing the history
                    // itself failed, in which case both exceptions are surfaced together.
                    throw new AggregateException(
                        "Process assignment failed and its resource history could not be assessed.",
                        failure, recovery);
                }
                throw;
            }
        }

        public async ValueTask<Molds.Core.Domain.OperationResult> VerifyAsync(
            Molds.Core.Domain.TweakExecutionContext context,
            Molds.Core.Domain.TweakDetection detection, CancellationToken token)
        {
            // Verification needs a completed apply from this instance; a fresh instance or a
            // restore-only one fails here.
            if (!_applyCompleted || _prepared is not { } artifact || context.ResourceMutations is not { } scope ||
                _liveEvidence is null)
                return Molds.Core.Domain.OperationResult.Fail(
                    "No completed exact process assignment is available for verification.");
            var saved = Decode(context, artifact, scope);
            try
            {
                // A mismatch in Require clears _setterEntered, so the catch below runs; a failure
                // while _setterEntered is still true, such as from ConfirmHeadAsync after a good
                // read, propagates without invalidation and leaves _applyCompleted set.
                Require(saved, _target, token);
                await _liveEvidence.ConfirmHeadAsync();
                return Molds.Core.Domain.OperationResult.Ok(
                    "The current selected assignment and acknowledged Core receipt remain verified.");
            }
            catch (Exception failure) when (!_setterEntered)
            {
                _applyCompleted = false;
                try { await _liveEvidence.InvalidateLatestKnownOwnerAsync(ResourceId); }
                catch (Exception recovery)
                {
                    throw new AggregateException("Process verification and owner invalidation failed.", failure, recovery);
                }
                throw;
            }
        }

        /// <summary>
        /// Works from the artifact passed in rather than _prepared, so restore-only instances can
        /// recover; each branch below decides from the live value whether to invalidate, merely
        /// observe, or write back.
        /// </summary>
        public async ValueTask<Molds.Core.Domain.OperationResult> RollbackAsync(
            Molds.Core.Domain.TweakExecutionContext context,
            Molds.Core.Domain.BackupArtifact artifact, CancellationToken token)
        {
            if (context.ResourceMutations is not { } scope)
                return Molds.Core.Domain.OperationResult.Blocked(
                    "Core process resource evidence is required for restore.");
            var saved = Decode(context, artifact, scope);
            BoundResourceMutationEvidence evidence = Evidence(artifact, scope, saved);
            var observed = Read(CancellationToken.None);
            // A different context means the process or its environment changed, so the old restore
            // authority is invalidated instead of writing into it.
            if (observed.Context != saved.Context)
            {
                _setterEntered = false;
                _applyCompleted = false;
                await evidence.InvalidateLatestKnownOwnerAsync(ResourceId);
                return Molds.Core.Domain.OperationResult.Blocked(
                    "The process incarnation or execution context changed;old restore authority was invalidated.");
            }
            var selectedOutput = BoundResourceMutationEvidence.Hash(artifact.PayloadJson);
            // The original is already present, so it is recorded as observed without a write, then
            // re-read to confirm it held.
            if (Same(observed.Value, _before))
            {
                _applyCompleted = false;
                await evidence.ObserveCurrentOriginalAsync(ResourceId, H(observed.Context), selectedOutput, H(observed.Value), false);
                Require(saved, _before, CancellationToken.None);
                _setterEntered = false;
                return Molds.Core.Domain.OperationResult.Ok(
                    "The original process policy was independently observed;no restore write was inferred.");
            }
            // A value that is neither original nor target belongs to someone else and is left in
            // place.
            if (!Same(observed.Value, _target))
            { _setterEntered = false; _applyCompleted = false; await evidence.InvalidateLatestKnownOwnerAsync(ResourceId);
                return Molds.Core.Domain.OperationResult.Blocked(
                    "External process policy was preserved;old restore authority was invalidated."); }
            // Restore authority comes either from the evidence history or, failing that, from this
            // instance's own entered setter on the same parent and payload, acknowledged through
            // the live evidence.
            if (await evidence.CanRestoreAsync(ResourceId, H(observed.Context),
                selectedOutput, H(observed.Value)))
            {
                await evidence.BeginRestoreAsync(ResourceId, H(observed.Context), selectedOutput, H(observed.Value));
            }
            else if (_setterEntered && _liveEvidence is { } activeEntry
                && _liveParent == scope.OriginalBackup && _prepared?.PayloadJson == artifact.PayloadJson
                && await activeEntry.AcknowledgeLiveRestoreAsync(ResourceId,
                    H(observed.Context), selectedOutput, H(observed.Value)))
                evidence = activeEntry;
            else return Molds.Core.Domain.OperationResult.Blocked(
                "No completed current owner or same-invocation entered setter authorizes recovery.");
            // Cleared before the write so VerifyAsync cannot report a completed assignment while
            // the original is being restored.
            _applyCompleted = false;
            try {
            await evidence.ConfirmHeadAsync();
            Require(saved, _target, CancellationToken.None);
            var entered = false;
            // Before and target are swapped relative to ApplyAsync; CancellationToken.None
            // prevents cancellation from stopping a restore midway.
            _transport!.Assign(_identity, _resource, saved.Context!, _target, _before, () =>
            {
                if (entered) throw new InvalidOperationException(
                    "A process restore setter cannot be repeated.");
                entered = true;
            }, CancellationToken.None);
            // The restore counts only once a fresh read shows the original under the saved
            // context.
            observed = Require(saved, _before, CancellationToken.None);
            await evidence.ObserveOriginalAsync(ResourceId, H(observed.Context), selectedOutput, H(observed.Value));
            _setterEntered = false;
            return Molds.Core.Domain.OperationResult.Ok(
                "The exact process original and Core recovery receipt were verified.");
            } catch (Exception failure) {
                // Any failure after restore began leaves the resource marked uncertain; if marking
                // fails too, both exceptions are thrown together.
                _setterEntered = false;
                try { await evidence.MarkUncertainAsync(new[]{ResourceId}); }
                catch (Exception recovery)
                { throw new AggregateException("Process recovery and evidence recording failed.", failure, recovery); }
                throw;
            }
        }

        /// <summary>
        /// Serialized backup payload; Decode checks Schema 1 and every field against this instance,
        /// and the JSON options reject extra properties.
        /// </summary>
        private sealed record Original(
            int Schema,
            Guid Origin,
            GameProcessPolicyIdentity Identity,
            GameProcessPolicyContext? Context,
            GameProcessPolicyResource Resource,
            GameProcessPolicyValue Before,
            GameProcessPolicyValue Target,
            GameModeCpuSetTopologySummary? Topology,
            string Build,
            string Architecture);
    }
}
