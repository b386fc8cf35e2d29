/*
 * Records and checks a tamper-evident history of one writer's registry key changes, so that
 * restoring a key is allowed only when that history proves the write belongs to this writer and
 * was verified. The constructor ties the instance to one acquired original backup and computes an
 * original and a desired snapshot per key path. The write path is BeforeWriteAsync, then the
 * registry write, then AfterWriteAsync, with MarkUncertainAsync for a write whose outcome is
 * unknown. The restore path is CanRestoreAsync, then BeforeRestoreAsync, then the write, then
 * ObserveOriginalAsync. Each recorded step saves its returned reference in `_acknowledged`, and
 * the next step requires the evidence head to still equal it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Holds per-instance state keyed by key path with ordinal comparison: the pending write binding,
/// the binding cleared for restore, the paths whose ownership was retired, and the last evidence
/// reference this instance acknowledged.
/// </summary>
internal sealed class MoldsRegistryResourceEvidence
{
    private readonly IResourceMutationExecutionScope _scope;
    private readonly string _writer, _environment, _selection;
    private readonly Dictionary<string, MoldsDynamicRegistryKeySnapshot> _original, _desired;
    private readonly Dictionary<string, ResourceMutationBinding> _applying = new(StringComparer.Ordinal), _restoring = new(StringComparer.Ordinal);
    private readonly HashSet<string> _retired = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ResourceMutationReference> _acknowledged = new(StringComparer.Ordinal);
    internal bool CanWrite { get; }
    /// <summary>
    /// Duplicate KeyPath values in `originals` make ToDictionary throw, so each path has exactly
    /// one original and one desired snapshot.
    /// </summary>
    internal MoldsRegistryResourceEvidence(IResourceMutationExecutionScope scope, string writer, BackupArtifact acquired, Guid origin, string environment, string selection, IReadOnlyList<MoldsDynamicRegistryKeySnapshot> originals, Func<MoldsDynamicRegistryKeySnapshot, MoldsDynamicRegistryKeySnapshot> desired)
    {
        // Both sides are reduced to ArtifactHash, so the acquired backup must match the writer's
        // entry field for field, regardless of metadata order.
        if (ArtifactHash(FindOriginal(scope, writer)) != ArtifactHash(acquired)) throw new InvalidDataException("The selected child original differs from the verified parent.");
        _scope = scope; _writer = writer; _environment = environment ?? ""; _selection = selection;
        // Writing is enabled only if `origin` is a non-empty transaction id equal to the scope's
        // original backup and `environment` is non-null; otherwise every write and restore check
        // refuses or returns false.
        CanWrite = origin != Guid.Empty && origin == scope.OriginalBackup.TransactionId && environment != null;
        _original = originals.ToDictionary(key => key.KeyPath, StringComparer.Ordinal);
        _desired = originals.ToDictionary(key => key.KeyPath, desired, StringComparer.Ordinal);
    }
    /// <summary>
    /// Produces an uppercase hexadecimal SHA-256 of the UTF-8 bytes, so equal strings always give
    /// equal digests.
    /// </summary>
    internal static string Hash(string material) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    internal static string Material(MoldsDynamicRegistryKeySnapshot key) => Hash(JsonSerializer.Serialize(key));
    /// <summary>
    /// Metadata pairs are sorted by key before serializing, so two backups whose metadata differs
    /// only in order hash the same.
    /// </summary>
    internal static string ArtifactHash(BackupArtifact backup) => Hash(JsonSerializer.Serialize(new { backup.TweakId, backup.SchemaVersion, backup.CapturedAtUtc, backup.PayloadJson, Metadata = backup.Metadata.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray() }));
    /// <summary>
    /// Returns the scope's original artifact directly when it belongs to `writer`. Otherwise it
    /// treats the artifact as a schema-1 composite and picks the writer's child after checking the
    /// whole child list.
    /// </summary>
    internal static BackupArtifact FindOriginal(IResourceMutationExecutionScope scope, string writer)
    {
        var backup = scope.OriginalArtifact;
        if (backup.TweakId == writer) return backup;
        if (backup.SchemaVersion != 1) throw new InvalidDataException("Unsupported composite original schema.");
        using var document = JsonDocument.Parse(backup.PayloadJson);
        MoldsRegistryBundleTweak.RequireFields(document.RootElement, "Children");
        var children = document.RootElement.GetProperty("Children");
        // The Children array must hold 1 to 256 entries.
        if (children.ValueKind != JsonValueKind.Array || children.GetArrayLength() is < 1 or > 256) throw new InvalidDataException("The acquired child selection is incomplete.");
        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var child in children.EnumerateArray())
        {
            MoldsRegistryBundleTweak.RequireFields(child, "TweakId", "Backup");
            var identity = child.GetProperty("TweakId");
            // Child ids must be non-blank strings and unique ignoring case, so the ordinal lookup
            // at the end cannot match two children.
            if (identity.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(identity.GetString()) || !identities.Add(identity.GetString()!)) throw new InvalidDataException("The acquired child identity is ambiguous.");
            var value = child.GetProperty("Backup");
            MoldsRegistryBundleTweak.RequireFields(value, "TweakId", "SchemaVersion", "CapturedAtUtc", "PayloadJson", "Metadata");
            // A child's inner backup must carry the same TweakId as its wrapper entry.
            if (value.GetProperty("TweakId").ValueKind != JsonValueKind.String || value.GetProperty("TweakId").GetString() != identity.GetString()) throw new InvalidDataException("The acquired child backup belongs to another writer.");
            var metadata = value.GetProperty("Metadata");
            if (metadata.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Child metadata is missing.");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Metadata names must be unique ignoring case, and every value must be a string.
            foreach (var property in metadata.EnumerateObject()) { if (!names.Add(property.Name) || property.Value.ValueKind != JsonValueKind.String) throw new InvalidDataException("Child metadata is ambiguous."); }
        }
        return (JsonSerializer.Deserialize<MoldsCompositeBackup>(backup.PayloadJson) ?? throw new InvalidDataException("The acquired composite is missing.")).Children.SingleOrDefault(child => child.TweakId == writer)?.Backup ?? throw new InvalidDataException("The writer is not in the acquired parent original.");
    }
    /// <summary>
    /// The resource identity is hashed from the upper-cased key path and value name, so paths that
    /// differ only in case share one identity; Single throws unless the original snapshot holds
    /// exactly one value.
    /// </summary>
    private string Resource(string path) => Hash("REGISTRY:HKLM:SYSTEM_SHARED:" + path.ToUpperInvariant() + "\\" + _original[path].Values.Single().ValueName.ToUpperInvariant());
    private bool Changed(string path) => Material(_original[path]) != Material(_desired[path]);
    /// <summary>
    /// A binding fixes the mutation id, backup, writer, resource, hashed environment and selection,
    /// and the original and desired content digests; KnownAsync compares stored rows against it.
    /// </summary>
    private ResourceMutationBinding Binding(string path, Guid mutation) => new(mutation, _scope.OriginalBackup, _writer, Resource(path), Hash(_environment), Hash(_selection), Material(_original[path]), Material(_desired[path]));
    internal async ValueTask BeforeWriteAsync(string path, CancellationToken token)
    {
        // Each path gets one write attempt per instance, and only when writing is enabled and the
        // desired content differs from the original.
        if (!CanWrite || !Changed(path) || _applying.ContainsKey(path)) throw new InvalidDataException("No fresh changed-resource binding exists for this write.");
        // The binding is stored before the intent is recorded, so MarkUncertainAsync can still
        // report it if recording fails or the write is interrupted.
        var binding = Binding(path, Guid.NewGuid()); _applying.Add(path, binding);
        _acknowledged[path] = (await _scope.RecordIntentAsync(binding, _scope.UtcNow, token).ConfigureAwait(false)).Reference;
    }
    internal async ValueTask ConfirmHeadAsync(string path)
    {
        var view = await _scope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false);
        // Throws if nothing was acknowledged for the path, or if any other record has moved the
        // evidence head since this instance's last acknowledged record.
        if (!_acknowledged.TryGetValue(path, out var acknowledged) || view.Checkpoint.Head != acknowledged) throw new InvalidDataException("The evidence head changed after the acknowledged resource intent.");
    }
    internal async ValueTask AfterWriteAsync(string path, MoldsDynamicRegistryKeySnapshot actual, string environment, string selection)
    {
        // The caller's independently read content, environment and selection must equal the
        // desired content and the values given at construction.
        if (_environment != environment || _selection != selection || Material(actual) != Material(_desired[path])) throw new InvalidDataException("Independent applied content/context/selection is unverified.");
        await ConfirmHeadAsync(path).ConfigureAwait(false);
        _acknowledged[path] = (await _scope.RecordObservedAppliedAsync(_applying[path], Hash(environment), Hash(selection), Material(actual), _scope.UtcNow, CancellationToken.None).ConfigureAwait(false)).Reference;
    }
    internal async ValueTask MarkUncertainAsync(string path)
    {
        // Does nothing for a path that never reached BeforeWriteAsync.
        if (_applying.TryGetValue(path, out var binding)) await _scope.RecordUncertainAsync(binding, _scope.UtcNow, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns this writer's history rows for the resource under the same original backup, in
    /// history order. It throws if any row's binding differs from one rebuilt with that row's own
    /// mutation id, or if the rows span more than one mutation id.
    /// </summary>
    private async ValueTask<IReadOnlyList<ResourceMutationRecord>> KnownAsync(string path)
    {
        var latest = await _scope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false);
        var rows = latest.History.Records.Where(row => row.Binding.OriginalBackup == _scope.OriginalBackup && row.Binding.WriterTweakId == _writer && row.Binding.ResourceSha256 == Resource(path)).ToArray();
        if (rows.Any(row => row.Binding != Binding(path, row.Binding.MutationId)) || rows.Select(row => row.Binding.MutationId).Distinct().Count() > 1) throw new InvalidDataException("The resource receipt differs from the acquired child binding.");
        return rows;
    }
    internal async ValueTask<bool> CanRestoreAsync(string path, MoldsDynamicRegistryKeySnapshot current, string environment, string selection)
    {
        if (!CanWrite || !Changed(path) || _retired.Contains(path)) return false;
        var rows = await KnownAsync(path).ConfigureAwait(false);
        // Restore requires a WriteVerified row; an intent without a verified write returns false.
        var written = rows.SingleOrDefault(row => row.State == ResourceMutationState.WriteVerified);
        if (written == null) return false;
        var evidence = await _scope.AssessRestoreAsync(ResourceMutationEvidencePolicy.Reference(written), written.Binding, Hash(environment), Hash(selection), Material(current), CancellationToken.None).ConfigureAwait(false);
        if (evidence.Kind == ResourceRestoreEvidenceKind.VerifiedWriteEvidence) { _restoring[path] = written.Binding; return true; }
        // When the history shows a later or in-flight operation, or a binding mismatch, the owner
        // is retired so this instance cannot restore the key later.
        if (evidence.Kind is ResourceRestoreEvidenceKind.LaterOrInFlightOperation or ResourceRestoreEvidenceKind.BindingMismatch) await InvalidateLatestKnownOwnerAsync(path).ConfigureAwait(false);
        return false;
    }
    internal async ValueTask InvalidateLatestKnownOwnerAsync(string path)
    {
        // The path is marked retired locally before any evidence is read, so a throw further down
        // still blocks BeforeRestoreAsync.
        _retired.Add(path); _restoring.Remove(path);
        var rows = await KnownAsync(path).ConfigureAwait(false);
        if (rows.Count == 0) throw new InvalidDataException("No acquired resource attempt exists to invalidate.");
        var latest = rows[^1];
        var view = await _scope.LoadLatestAsync(CancellationToken.None).ConfigureAwait(false);
        // The newest row for this resource across all writers and backups must be this writer's
        // newest row; otherwise another owner has written since.
        if (view.History.Records.Last(row => row.Binding.ResourceSha256 == latest.Binding.ResourceSha256).Binding != latest.Binding) throw new InvalidDataException("An older observation cannot invalidate a newer resource owner.");
        // Restores and retirements already in progress or finished are left as they are.
        if (latest.State is ResourceMutationState.RestoreIntent or ResourceMutationState.RestoreVerified or ResourceMutationState.OwnershipRetired) return;
        // The head just loaded is adopted as acknowledged, then reloaded and compared by
        // ConfirmHeadAsync, so a head that moves between the two loads aborts before the
        // retirement is recorded.
        _acknowledged[path] = view.Checkpoint.Head ?? throw new InvalidDataException("The acquired resource history has no acknowledged head.");
        await ConfirmHeadAsync(path).ConfigureAwait(false);
        _acknowledged[path] = (await _scope.RecordOwnershipRetiredAsync(latest.Binding, _scope.UtcNow, CancellationToken.None).ConfigureAwait(false)).Reference;
    }
    internal async ValueTask BeforeRestoreAsync(string path)
    {
        if (_retired.Contains(path)) throw new InvalidDataException("The acquired resource owner was retired.");
        // Indexing `_restoring` throws unless CanRestoreAsync returned true for this path.
        _acknowledged[path] = (await _scope.RecordRestoreIntentAsync(_restoring[path], _scope.UtcNow, CancellationToken.None).ConfigureAwait(false)).Reference;
    }
    internal async ValueTask ObserveOriginalAsync(string path, MoldsDynamicRegistryKeySnapshot actual, string environment, string selection)
    {
        // Paths that this instance cannot write, or whose desired content equals the original,
        // record nothing.
        if (!CanWrite || !Changed(path)) return;
        if (_environment != environment || _selection != selection || Material(actual) != Material(_original[path])) throw new InvalidDataException("Independent original content/context/selection is unverified.");
        var rows = await KnownAsync(path).ConfigureAwait(false);
        // Nothing is recorded when the path has no history or the restore is already verified;
        // otherwise the observation is attached to the newest binding.
        if (rows.Count == 0 || rows[^1].State == ResourceMutationState.RestoreVerified) return;
        await _scope.RecordObservedOriginalAsync(rows[^1].Binding, Hash(environment), Hash(selection), Material(actual), _scope.UtcNow, CancellationToken.None).ConfigureAwait(false);
    }
}
