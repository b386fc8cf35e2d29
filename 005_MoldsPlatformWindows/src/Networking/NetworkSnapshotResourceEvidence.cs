/*
 * Records and checks per-resource mutation evidence for one Network tweak writer against a
 * verified original backup. Writes go through a ledger and reads go through the execution scope.
 * The constructor refuses any artifact that is not the scope's exact original, then hashes the
 * context and payload JSON so every binding carries them. Most operations call ReadAsync to get
 * this writer's records for one resource, then act only if this writer's last record is still the
 * newest on that resource. A retirement set, which SelectAcquiredConflictRetirements can share
 * between instances, blocks later verification and restore of retired ids. BeginRestoreAsync must
 * succeed before ConfirmRestoreHeadAsync.
 */
using System.IO;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
namespace Molds.Platform.Windows.Networking;
internal sealed class NetworkSnapshotResourceEvidence
{
    private readonly IResourceMutationExecutionScope _scope; private readonly string _writer, _context, _selection;
    private readonly Dictionary<string, BoundResourceMutationSpec> _specs;
    private readonly BoundResourceMutationEvidence _ledger;
    /// <summary>
    /// Ids whose conflict was retired. When the set comes from SelectAcquiredConflictRetirements,
    /// every instance built from an equal original sees the same set, so a retirement made through
    /// one blocks CanVerifyCompletedAsync and BeginRestoreAsync on the others. _restoreHead holds
    /// the checkpoint head accepted by the last successful BeginRestoreAsync.
    /// </summary>
    private readonly HashSet<string> _acquiredConflictRetirements; private ResourceMutationReference? _restoreHead;
    /// <summary>
    /// Set before the ledger write starts, so it stays true even if BeginWriteAsync then fails.
    /// </summary>
    internal bool HasDispatchedIntent { get; private set; }
    internal NetworkSnapshotResourceEvidence(IResourceMutationExecutionScope scope, BackupArtifact artifact,
        string writer, Guid origin, string context, IReadOnlyList<BoundResourceMutationSpec> specs,
        int expectedSchemaVersion = 2,
        HashSet<string>? acquiredConflictRetirements = null)
    {
        ArgumentNullException.ThrowIfNull(scope); ArgumentNullException.ThrowIfNull(artifact);
        // Schema 2 is accepted for any writer. Schema 3 is accepted only for the two named writers
        // whose metadata declares the opaque-identity-v1 contract, so schema 3 with another
        // writer, or any other schema number, throws below.
        var legacyEee = expectedSchemaVersion == 2;
        var eee = expectedSchemaVersion == 3 &&
            writer is "experiment.network-eee.eee-enabled" or "experiment.network-eee.eee-disabled" &&
            artifact.Metadata is not null &&
            artifact.Metadata.GetValueOrDefault("eeeResourceContract") == "opaque-identity-v1";
        // Besides the schema rule, the artifact, the scope's backup and the origin must all name
        // the same writer and transaction, and the artifact must equal the scope's original field
        // by field.
        if (!(legacyEee || eee) || artifact.TweakId != writer || artifact.SchemaVersion != expectedSchemaVersion ||
            origin == Guid.Empty || scope.OriginalBackup.TransactionId != origin ||
            scope.OriginalBackup.TweakId != writer || !SameArtifact(artifact, scope.OriginalArtifact))
        { throw new InvalidDataException("The Network original is not the exact verified parent/schema contract."); }
        // Context and payload are kept only as hashes, and every binding built by Binding and
        // every ledger call carries these two values.
        _scope = scope; _writer = writer; _context = Hash(context); _selection = Hash(artifact.PayloadJson);
        _specs = specs.ToDictionary(s => s.Id, StringComparer.Ordinal);
        _ledger = new(scope, writer, _context, _selection, specs);
        _acquiredConflictRetirements = acquiredConflictRetirements ??
            new HashSet<string>(StringComparer.Ordinal);
    }
    /// <summary>
    /// True only when the scope shares this instance's original backup and the artifact equals both
    /// scopes' original artifacts.
    /// </summary>
    internal bool MatchesVerifiedParent(IResourceMutationExecutionScope scope, BackupArtifact artifact) =>
        scope.OriginalBackup == _scope.OriginalBackup &&
        SameArtifact(artifact, scope.OriginalArtifact) && SameArtifact(artifact, _scope.OriginalArtifact);
    internal static string Hash(string material) => BoundResourceMutationEvidence.Hash(material);
    /// <summary>
    /// Field-by-field equality. The capture time must match exactly, including its offset. The
    /// metadata must have the same count, with every key mapped to the same value, so an artifact
    /// lacking metadata never compares equal.
    /// </summary>
    private static bool SameArtifact(BackupArtifact left, BackupArtifact right) =>
        left.TweakId == right.TweakId && left.SchemaVersion == right.SchemaVersion &&
        left.CapturedAtUtc.EqualsExact(right.CapturedAtUtc) && left.PayloadJson == right.PayloadJson &&
        left.Metadata is not null && right.Metadata is not null &&
        left.Metadata.Count == right.Metadata.Count && left.Metadata.All(pair =>
            right.Metadata.TryGetValue(pair.Key, out var value) && value == pair.Value);
    /// <summary>
    /// Copies the metadata into a new ordinal dictionary, so the stored artifact does not share a
    /// dictionary with the caller's.
    /// </summary>
    internal static BackupArtifact Freeze(BackupArtifact artifact) =>
        artifact with { Metadata = artifact.Metadata.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal) };
    /// <summary>
    /// Returns the set already registered for an equal artifact, so repeated calls with equal
    /// artifacts get the same set object. Otherwise it appends a frozen copy paired with a new
    /// empty set and returns that set, mutating the list in place.
    /// </summary>
    internal static HashSet<string> SelectAcquiredConflictRetirements(
        List<(BackupArtifact Artifact, HashSet<string> Retirements)> originals,
        BackupArtifact artifact)
    {
        ArgumentNullException.ThrowIfNull(originals);
        ArgumentNullException.ThrowIfNull(artifact);
        foreach (var (original, existing) in originals)
        { if (SameArtifact(original, artifact)) return existing; }
        var retirements = new HashSet<string>(StringComparer.Ordinal);
        originals.Add((Freeze(artifact), retirements)); return retirements;
    }
    internal ValueTask IntentAsync(string id, CancellationToken token) { HasDispatchedIntent = true; return _ledger.BeginWriteAsync(id, token); }
    internal ValueTask ConfirmHeadAsync() => _ledger.ConfirmHeadAsync();
    internal ValueTask AppliedAsync(string id, string state) => _ledger.ObserveAppliedAsync(id, _context, _selection, state);
    internal async ValueTask UncertainAsync(string id)
    {
        var (view, own) = await ReadAsync(id).ConfigureAwait(false);
        // Marks uncertain only when this writer has records and the newest record on the resource,
        // from any writer, has the same binding as this writer's last one. If another writer wrote
        // later, nothing is recorded.
        if (own.Length == 0 || view.History.Records.LastOrDefault(record =>
            record.Binding.ResourceSha256 == own[^1].Binding.ResourceSha256)?.Binding != own[^1].Binding) return;
        await _ledger.MarkUncertainAsync([id]).ConfigureAwait(false);
    }
    internal async ValueTask RecordFailedCompletionAsync(string id, string acquiredState)
    {
        if (!_specs.TryGetValue(id, out var spec) || acquiredState != spec.AppliedSha256)
        { throw new InvalidDataException("Failed Network completion has no acquired declared output."); }
        // If the ledger still allows a restore for the applied state, the evidence is usable and
        // nothing more is recorded.
        if (await _ledger.CanRestoreAsync(id, _context, _selection, acquiredState).ConfigureAwait(false)) return;
        var (view, own) = await ReadAsync(id).ConfigureAwait(false);
        // If another binding is now newest on the resource, this writer's claim is left alone.
        // With no own records, UncertainAsync also returns without writing.
        if (own.Length > 0 && view.History.Records.LastOrDefault(record =>
            record.Binding.ResourceSha256 == spec.ResourceSha256)?.Binding != own[^1].Binding) return;
        await UncertainAsync(id).ConfigureAwait(false);
    }
    internal async ValueTask<bool> CanVerifyCompletedAsync(string id, string state)
    {
        // A retired id, an unknown id or a state other than the declared applied hash never
        // verifies as completed.
        if (_acquiredConflictRetirements.Contains(id) || !_specs.TryGetValue(id, out var spec) ||
            state != spec.AppliedSha256)
        { return false; }
        var (view, own) = await ReadAsync(id).ConfigureAwait(false);
        var write = own.LastOrDefault();
        if (write?.State != ResourceMutationState.WriteVerified || view.History.Records.LastOrDefault(r =>
            r.Binding.ResourceSha256 == spec.ResourceSha256) != write) return false;
        // The write must still be the newest record on the resource, and the scope must classify
        // it as verified write evidence.
        if ((await _scope.AssessRestoreAsync(ResourceMutationEvidencePolicy.Reference(write),
            write.Binding, _context, _selection, state, CancellationToken.None).ConfigureAwait(false)).Kind != ResourceRestoreEvidenceKind.VerifiedWriteEvidence)
        { return false; }
        // Reads again after the assessment and repeats the retirement and newest-record checks, so
        // a retirement or a new record that arrived meanwhile makes the result false.
        var (latest, current) = await ReadAsync(id).ConfigureAwait(false);
        return !_acquiredConflictRetirements.Contains(id) &&
            current.LastOrDefault() == write &&
            latest.History.Records.LastOrDefault(r =>
                r.Binding.ResourceSha256 == spec.ResourceSha256) == write;
    }
    private ResourceMutationBinding Binding(string id, Guid mutation)
    {
        if (!_specs.TryGetValue(id, out var spec)) throw new InvalidDataException("Network resource is outside the acquired intent.");
        return new(mutation, _scope.OriginalBackup, _writer, spec.ResourceSha256, _context, _selection,
            spec.OriginalSha256, spec.AppliedSha256);
    }
    private async ValueTask<(ResourceMutationEvidenceView View, ResourceMutationRecord[] Own)> ReadAsync(string id)
    {
        // The fresh mutation id only supplies the spec's resource hash for the filter below and is
        // otherwise ignored.
        var binding = Binding(id, Guid.NewGuid());
        var view = await _scope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false);
        var matching = view.History.Records.Where(r => r.Binding.OriginalBackup == _scope.OriginalBackup &&
            r.Binding.WriterTweakId == _writer && r.Binding.ResourceSha256 == binding.ResourceSha256).ToArray();
        // Every kept record must carry exactly the binding the spec implies, apart from its own
        // mutation id, and all kept records must share one mutation id. Anything else throws
        // instead of returning mixed history.
        if (matching.Any(r => r.Binding != Binding(id, r.Binding.MutationId)) ||
            matching.Select(r => r.Binding.MutationId).Distinct().Count() > 1)
        { throw new InvalidDataException("Network history differs from the immutable acquired descriptor."); }
        return (view, matching);
    }
    internal async ValueTask<bool> BeginRestoreAsync(string id, string state, bool liveAttempt)
    {
        if (_acquiredConflictRetirements.Contains(id) || !_specs.TryGetValue(id, out var spec) ||
            state != spec.AppliedSha256)
        { return false; }
        // Ledger path: writes the restore intent, and the readback must show it both as this
        // writer's last record and as the checkpoint head before that head is saved.
        if (await _ledger.CanRestoreAsync(id, _context, _selection, state).ConfigureAwait(false))
        {
            await _ledger.BeginRestoreAsync(id, _context, _selection, state).ConfigureAwait(false);
            await _ledger.ConfirmHeadAsync().ConfigureAwait(false);
            var (readback, owned) = await ReadAsync(id).ConfigureAwait(false);
            if (owned.Length == 0 || owned[^1].State != ResourceMutationState.RestoreIntent ||
                readback.Checkpoint.Head != ResourceMutationEvidencePolicy.Reference(owned[^1])) return false;
            _restoreHead = readback.Checkpoint.Head; return true;
        }
        // Without a ledger-approved restore, only a live attempt may continue, and only from an
        // Intent or Uncertain last record.
        if (!liveAttempt) return false;
        var (view, own) = await ReadAsync(id).ConfigureAwait(false);
        if (own.Length == 0 ||
            own[^1].State is not (ResourceMutationState.Intent or ResourceMutationState.Uncertain))
        { return false; }
        var mutation = own[0].Binding.MutationId;
        // Refuses when any record after this writer's first one on the same resource came from a
        // different mutation. For example, if the own first record is at sequence 5 and a foreign
        // mutation is at sequence 7, this returns false.
        if (view.History.Records.Any(r => r.Sequence > own[0].Sequence &&
            r.Binding.ResourceSha256 == spec.ResourceSha256 && r.Binding.MutationId != mutation))
        { return false; }
        var latest = await _scope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false);
        // A second load must show the same checkpoint head, so any append between the two loads
        // refuses the restore.
        if (latest.Checkpoint.Head != view.Checkpoint.Head) return false;
        _restoreHead = latest.Checkpoint.Head; return true;
    }
    internal async ValueTask ConfirmRestoreHeadAsync()
    {
        var latest = await _scope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false);
        // Throws when BeginRestoreAsync never succeeded or the history head moved after it.
        if (_restoreHead is null || latest.Checkpoint.Head != _restoreHead)
        {
            throw new InvalidDataException(
                "Resource history changed during Network restore readback; no restore writer was dispatched.");
        }
    }
    internal async ValueTask OriginalAsync(string id, string state)
    {
        if (!_specs.TryGetValue(id, out var spec) || state != spec.OriginalSha256)
        { throw new InvalidDataException("The selected Network original was not independently observed."); }
        var ownerOwnership = await ReadAsync(id).ConfigureAwait(false);
        var own = ownerOwnership.Own;
        // Nothing is recorded when this writer never wrote the resource or its restore is already
        // verified.
        if (own.Length == 0 || own[^1].State == ResourceMutationState.RestoreVerified) return;
        await _scope.RecordObservedOriginalAsync(own[^1].Binding, _context, _selection, state, _scope.UtcNow, CancellationToken.None).ConfigureAwait(false);
    }
    internal async ValueTask ExternalAsync(string id)
    {
        var (view, own) = await ReadAsync(id).ConfigureAwait(false);
        // An external change downgrades to uncertain only a verified write that is still the
        // newest record on the resource.
        if (own.Length > 0 && own[^1].State == ResourceMutationState.WriteVerified &&
            view.History.Records.LastOrDefault(r => r.Binding.ResourceSha256 == own[^1].Binding.ResourceSha256)?.Binding == own[^1].Binding)
        {
            await _scope.RecordUncertainAsync(own[^1].Binding, _scope.UtcNow, CancellationToken.None).ConfigureAwait(false);
        }
    }
    internal async ValueTask RetireAcquiredConflictAsync(string id)
    {
        if (!_specs.ContainsKey(id)) throw new InvalidDataException("Network conflict is outside the acquired resource selection.");
        // The retirement is added before the history read, so it holds even if the read throws. If
        // there are no own records, the ledger is not touched.
        _acquiredConflictRetirements.Add(id);
        if ((await ReadAsync(id).ConfigureAwait(false)).Own.Length == 0) return;
        await _ledger.InvalidateLatestKnownOwnerAsync(id).ConfigureAwait(false);
    }
}
