/*
 * Records write-ahead evidence for disabling and restoring the selected compatibility-telemetry
 * scheduled tasks within one resource-mutation scope. The constructor checks the acquired backup
 * against the scope's verified original. It keeps the original task states by surface id, together
 * with hashes of the execution context and of the whole selection. A disable runs BeforeWriteAsync
 * to record intent, then AfterWriteAsync, where the readback must show the task disabled and the
 * log head must still be the acknowledged intent. A restore runs BeforeRestoreAsync, which goes
 * through CanRestoreAsync, and then ObserveOriginalAsync. MarkUncertainAsync records an uncertain
 * outcome when a task's last logged step was left open.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Privacy;
using Molds.Platform.Windows.Recipes;

namespace Molds.Platform.Windows.Privacy;

internal sealed class CompatibilityTelemetryTaskResourceEvidence
{
    private const string TweakId = "privacy.disable-compatibility-telemetry";

    private readonly IResourceMutationExecutionScope _scope;
    private readonly Dictionary<string, CompatibilityTelemetryTaskState> _original;
    /// <summary>
    /// Keyed by surface id and filled once per instance, so a second BeforeWriteAsync for the same
    /// task throws.
    /// </summary>
    private readonly Dictionary<string, ResourceMutationBinding> _applying = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ResourceMutationBinding> _restoring = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the receipt of each task's latest recorded step; ConfirmHeadAsync requires that the
    /// log head equals this receipt.
    /// </summary>
    private readonly Dictionary<string, ResourceMutationReference> _acknowledged = new(StringComparer.Ordinal);
    private readonly string _context;
    private readonly string _selection;

    internal CompatibilityTelemetryTaskResourceEvidence(
        IResourceMutationExecutionScope scope,
        BackupArtifact acquired)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(acquired);
        // The backup and the artifact must both belong to this tweak, and the acquired artifact
        // must hash the same as the scope's original artifact.
        if (scope.OriginalBackup.TweakId != TweakId ||
            scope.OriginalArtifact.TweakId != TweakId ||
            MoldsRegistryResourceEvidence.ArtifactHash(scope.OriginalArtifact) != MoldsRegistryResourceEvidence.ArtifactHash(acquired))
            throw new InvalidDataException("The acquired task original differs from the verified parent backup.");
        var lockdown = CompatibilityTelemetryLockdownBackupValidator.Parse(acquired);
        var cv = CompatibilityTelemetryExecutionContext.Read(acquired);
        _scope = scope;
        _original = lockdown.Tasks.ToDictionary(t => t.SurfaceId, StringComparer.Ordinal);
        // When there is no context the field becomes empty, but HasAcquiredContext is then false,
        // so RequireContext rejects every call.
        _context = cv?.Context ?? "";
        // This is true only for schema version 2 with a context whose origin transaction is the
        // scope's backup transaction.
        HasAcquiredContext =
            acquired.SchemaVersion == 2 &&
            cv.HasValue &&
            cv.Value.OriginTransactionId == scope.OriginalBackup.TransactionId;
        // Tasks are sorted by id before hashing, so their order in the backup does not change the
        // selection hash that every binding and record carries.
        _selection = Hash(JsonSerializer.Serialize(
            lockdown.Tasks.OrderBy(t => t.SurfaceId, StringComparer.Ordinal)
                .Select(t => new { id = t.SurfaceId, target = MutationTarget.ScheduledTask(t.TaskPath).Identity })));
    }

    internal bool HasAcquiredContext { get; }

    private static string Hash(string value) => MoldsRegistryResourceEvidence.Hash(value);

    /// <summary>
    /// Hashes existence, Enabled and the normalized XML together. With applied set, an existing
    /// task hashes as disabled. For example, an original that exists and is enabled gives the same
    /// hash that AfterWriteAsync computes from a correct disabled readback.
    /// </summary>
    internal static string Material(CompatibilityTelemetryTaskState task, bool applied = false)
    {
        var xml = CompatibilityTelemetryTaskDefinition.ObservedDefinition(task);
        return Hash(JsonSerializer.Serialize(new
        {
            exists = task.Exists,
            enabled = applied && task.Exists ? false : task.Enabled,
            xml
        }));
    }

    private CompatibilityTelemetryTaskState Original(string id) =>
        _original.TryGetValue(id, out var state) ? state : throw new InvalidDataException("Task resource is outside the acquired selection.");

    private void RequireContext(string context)
    {
        if (!HasAcquiredContext || _context != context)
            throw new InvalidDataException("Task resource has no matching acquired execution context.");
    }

    private static void RequireSelected(CompatibilityTelemetryTaskState current, CompatibilityTelemetryTaskState original)
    {
        if (current.SurfaceId != original.SurfaceId || !string.Equals(current.TaskPath, original.TaskPath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Task observation belongs to another selected resource.");
    }

    internal void ValidateObservation(CompatibilityTelemetryTaskState current, string context)
    {
        RequireContext(context);
        RequireSelected(current, Original(current.SurfaceId));
        CompatibilityTelemetryTaskDefinition.RequireObserved(current);
    }

    /// <summary>
    /// Every field comes from the acquired original, not from the current observation, so
    /// rebuilding a binding with the same mutation id gives an equal binding, which KnownAsync
    /// depends on.
    /// </summary>
    private ResourceMutationBinding Binding(string id, Guid mutation) =>
        new(
            mutation,
            _scope.OriginalBackup,
            TweakId,
            Hash(MutationTarget.ScheduledTask(Original(id).TaskPath).Identity),
            Hash(_context),
            _selection,
            Material(Original(id)),
            Material(Original(id), true));

    internal async ValueTask BeforeWriteAsync(CompatibilityTelemetryTaskState task, string context, CancellationToken token)
    {
        RequireContext(context);
        var original = Original(task.SurfaceId);
        RequireSelected(task, original);
        // Only a task that existed and was enabled originally, and whose readback still matches
        // that original, can be written, and only once per instance.
        if (!original.Exists || original.Enabled != true || !CompatibilityTelemetryTaskDefinition.MatchesOriginal(task, original) || _applying.ContainsKey(task.SurfaceId))
            throw new InvalidDataException("No fresh changed task resource can be bound to this write.");
        var binding = Binding(task.SurfaceId, Guid.NewGuid());
        // The entry is added before the intent is recorded, so it remains if recording throws, and
        // a later call for the same task is refused.
        _applying.Add(task.SurfaceId, binding);
        var receipt = await _scope.RecordIntentAsync(binding, _scope.UtcNow, token).ConfigureAwait(false);
        _acknowledged[task.SurfaceId] = receipt.Reference;
    }

    internal async ValueTask ConfirmHeadAsync(string id, string context)
    {
        RequireContext(context);
        var latest = await _scope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false);
        // If no receipt is acknowledged for the task the call throws, and any record appended
        // after that receipt also makes the head differ.
        if (!_acknowledged.TryGetValue(id, out var expected) || latest.Checkpoint.Head != expected)
            throw new InvalidDataException("The resource head differs from the acknowledged task intent.");
    }

    internal async ValueTask AfterWriteAsync(CompatibilityTelemetryTaskState current, string context)
    {
        RequireContext(context);
        var original = Original(current.SurfaceId);
        RequireSelected(current, original);
        // The readback must keep the same definition, still exist and be disabled.
        if (!CompatibilityTelemetryTaskDefinition.MatchesApplied(current, original))
            throw new InvalidDataException("Independent task readback does not match the requested selected change.");
        await ConfirmHeadAsync(current.SurfaceId, context).ConfigureAwait(false);
        var receipt = await _scope.RecordObservedAppliedAsync(
            _applying[current.SurfaceId],
            Hash(context),
            _selection,
            Material(current),
            _scope.UtcNow,
            CancellationToken.None).ConfigureAwait(false);
        _acknowledged[current.SurfaceId] = receipt.Reference;
    }

    internal async ValueTask MarkUncertainAsync(string id)
    {
        // Returns without action when this task has no acknowledged step or no applying or
        // restoring binding; the applying binding is checked first.
        if (!_acknowledged.ContainsKey(id) ||
            (!_applying.TryGetValue(id, out var binding) && !_restoring.TryGetValue(id, out binding)))
            return;
        var history = await KnownAsync(id).ConfigureAwait(false);
        // Uncertainty is recorded only when the last logged step is still open: an intent, a
        // verified write or a restore intent.
        if (history.Count > 0 && history[^1].State is ResourceMutationState.Intent or ResourceMutationState.WriteVerified or ResourceMutationState.RestoreIntent)
            await _scope.RecordUncertainAsync(binding, _scope.UtcNow, CancellationToken.None).ConfigureAwait(false);
    }

    private async ValueTask<IReadOnlyList<ResourceMutationRecord>> KnownAsync(string id)
    {
        // The new mutation id only fills the binding; the resource hash used for filtering does
        // not depend on it.
        var binding = Binding(id, Guid.NewGuid());
        var history = (await _scope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false)).History.Records
            .Where(row => row.Binding.OriginalBackup == _scope.OriginalBackup &&
                row.Binding.WriterTweakId == TweakId &&
                row.Binding.ResourceSha256 == binding.ResourceSha256)
            .ToArray();
        // Each matching record must equal the binding rebuilt from its own mutation id, and all of
        // them must share one id, so foreign or altered history throws.
        if (history.Any(row => row.Binding != Binding(id, row.Binding.MutationId)) || history.Select(row => row.Binding.MutationId).Distinct().Count() > 1)
            throw new InvalidDataException("Task history differs from the immutable acquired binding.");
        return history;
    }

    internal async ValueTask<bool> CanRestoreAsync(CompatibilityTelemetryTaskState current, string context)
    {
        RequireContext(context);
        var original = Original(current.SurfaceId);
        RequireSelected(current, original);
        // A task that was not both present and enabled at acquisition was never written, so there
        // is nothing to restore.
        if (!original.Exists || original.Enabled != true)
            return false;
        var history = await KnownAsync(current.SurfaceId).ConfigureAwait(false);
        // SingleOrDefault throws InvalidOperationException if more than one verified write is
        // logged.
        var written = history.SingleOrDefault(row => row.State == ResourceMutationState.WriteVerified);
        if (written is null)
            return false;
        var assessment = await _scope.AssessRestoreAsync(
            ResourceMutationEvidencePolicy.Reference(written),
            written.Binding,
            Hash(context),
            _selection,
            Material(current),
            CancellationToken.None).ConfigureAwait(false);
        // The restore binding is kept only when the scope classifies the evidence as a verified
        // write.
        if (assessment.Kind != ResourceRestoreEvidenceKind.VerifiedWriteEvidence)
            return false;
        _restoring[current.SurfaceId] = written.Binding;
        return true;
    }

    internal async ValueTask BeforeRestoreAsync(CompatibilityTelemetryTaskState current, string context)
    {
        // Runs every check again and fills _restoring, which the following indexer relies on.
        if (!await CanRestoreAsync(current, context).ConfigureAwait(false))
            throw new InvalidDataException("No current completed task owner authorizes this resource recovery.");
        var receipt = await _scope.RecordRestoreIntentAsync(_restoring[current.SurfaceId], _scope.UtcNow, CancellationToken.None).ConfigureAwait(false);
        _acknowledged[current.SurfaceId] = receipt.Reference;
    }

    internal async ValueTask ObserveOriginalAsync(CompatibilityTelemetryTaskState current, string context)
    {
        RequireContext(context);
        var original = Original(current.SurfaceId);
        RequireSelected(current, original);
        // The readback must equal the original, including its Enabled value, before the restore is
        // recorded.
        if (!CompatibilityTelemetryTaskDefinition.MatchesOriginal(current, original))
            throw new InvalidDataException("Independent task readback differs from its acquired original.");
        if (!_restoring.TryGetValue(current.SurfaceId, out var binding))
            throw new InvalidDataException("No acknowledged selected task restore intent exists.");
        await ConfirmHeadAsync(current.SurfaceId, context).ConfigureAwait(false);
        await _scope.RecordObservedOriginalAsync(binding, Hash(context), _selection, Material(current), _scope.UtcNow, CancellationToken.None).ConfigureAwait(false);
    }
}
