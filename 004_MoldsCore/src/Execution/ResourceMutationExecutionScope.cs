/*
 * Validates a parent backup reference and its verified artifact against a root tweak, keeps a
 * frozen copy of the artifact, and builds the set of writer ids that may record evidence: the root
 * id plus any ids the tweak declares. Each evidence call then checks its binding against that
 * backup and writer set and forwards the call to the shared coordinator. The recording calls also
 * raise a flag, and HasDispatchedOrUncertainEvidence combines it with the coordinator's
 * indeterminate state. The constructor throws on any invalid input, so a scope that exists has
 * passed all of these checks.
 */
using System.Collections.ObjectModel;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Core.Execution;

internal sealed class ResourceMutationExecutionScope : IResourceMutationExecutionScope
{
    private readonly ResourceMutationEvidenceCoordinator _coordinator;
    private readonly HashSet<string> _writers;
    private readonly IClock _clock;
    /// <summary>
    /// Stays 0 until a recording call passes its binding check, then becomes 1. It is an int so
    /// that Volatile.Read and Volatile.Write can be used on it.
    /// </summary>
    private int _evidenceDispatchAttempted;
    /// <summary>
    /// True once any recording call has got past Check, or when the coordinator reports an
    /// indeterminate dispatch.
    /// </summary>
    internal bool HasDispatchedOrUncertainEvidence =>
        Volatile.Read(ref _evidenceDispatchAttempted) != 0 || _coordinator.HasIndeterminateDispatch;
    public BackupReference OriginalBackup { get; }
    public BackupArtifact OriginalArtifact { get; }
    /// <summary>
    /// Always false, so the scope itself never grants a mutation.
    /// </summary>
    public bool MutationAuthorized => false;
    /// <summary>
    /// Converts the clock's value to a zero offset, so callers always receive UTC.
    /// </summary>
    public DateTimeOffset UtcNow => _clock.UtcNow.ToUniversalTime();

    internal ResourceMutationExecutionScope(
        ResourceMutationEvidenceCoordinator coordinator, ITweak root,
        BackupReference reference, BackupArtifact verified, IClock clock)
    {
        _coordinator = coordinator;
        _clock = clock;
        // The path must equal Path.Combine of the transaction id in "N" format (32 hex digits, no
        // hyphens) and "<tweakId>.json". Sha256 must be exactly 64 uppercase hex characters, so a
        // lowercase digest is rejected.
        if (reference.TransactionId == Guid.Empty || reference.TweakId != root.Metadata.Id ||
            verified.TweakId != reference.TweakId ||
            reference.RelativePath != Path.Combine(reference.TransactionId.ToString("N"), reference.TweakId + ".json") ||
            reference.Sha256 is not { Length: 64 } || reference.Sha256.Any(c => !char.IsAsciiHexDigitUpper(c)))
            throw new InvalidDataException("Resource scope must retain the actual parent backup identity.");
        OriginalBackup = reference;
        // Copies the verified artifact so that later changes to the caller's metadata dictionary
        // cannot alter the retained original.
        OriginalArtifact = Snapshot(verified);
        var declared = SnapshotDeclaredWriters(root);
        // The root id comes first, so it is always an allowed writer and is validated by the same
        // rules as the declared ids.
        var canonical = new[] { root.Metadata.Id }.Concat(declared).ToArray();
        // Each id must be 2 to 64 characters long, start with an ASCII letter or digit, and
        // otherwise use only letters, digits, '-', '.' and '_'. Ids that differ only in case, such
        // as "ab" and "AB", count as duplicates and are rejected.
        if (declared.Length > 256 ||
            canonical.Any(id => string.IsNullOrWhiteSpace(id) || id.Length is < 2 or > 64 ||
                !char.IsAsciiLetterOrDigit(id[0]) ||
                id.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_')) ||
            canonical.Distinct(StringComparer.OrdinalIgnoreCase).Count() != canonical.Length)
            throw new InvalidDataException("Resource writers must be distinct canonical declared identities.");
        // Lookup is ordinal, and case-insensitive duplicates were already rejected, so a binding's
        // writer id must match its declared casing exactly.
        _writers = canonical.ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Takes one pass over the declared writers and checks it against the collection's own Count,
    /// so a collection that changes during the read is rejected.
    /// </summary>
    private static string[] SnapshotDeclaredWriters(ITweak root)
    {
        // A tweak that does not declare writers adds none, and only its own id can write.
        if (root is not IResourceMutationWriterSource source) return [];
        var first = source.DescribeResourceMutationWriters()
            ?? throw new InvalidDataException("Resource writer declaration is missing.");
        // Count is read before enumerating and compared afterwards. For example, a Count of 3 with
        // only 2 yielded items throws below.
        var count = first.Count;
        if (count is < 0 or > 256) throw new InvalidDataException("Resource writer declaration exceeds its bound.");
        var snapshot = new List<string>();
        using var enumerator = first.GetEnumerator();
        while (enumerator.MoveNext())
        {
            // Stops at 256 items, so an enumeration that yields more than its Count, or never
            // ends, cannot grow the list without limit.
            if (snapshot.Count == 256)
                throw new InvalidDataException("Actual resource writer enumeration exceeds its bound.");
            snapshot.Add(enumerator.Current);
        }
        if (snapshot.Count != count)
            throw new InvalidDataException("Resource writer declaration is incomplete or changed during acquisition.");
        return snapshot.ToArray();
    }

    /// <summary>
    /// Requires a positive schema version, non-null metadata, and a payload that parses as JSON.
    /// </summary>
    internal static BackupArtifact Snapshot(BackupArtifact original)
    {
        ArgumentNullException.ThrowIfNull(original);
        if (original.SchemaVersion <= 0 || original.Metadata is null)
            throw new InvalidDataException("Resource original is incomplete.");
        // The payload is parsed only to check that it is valid JSON; the parsed document is
        // disposed at once.
        using var _ = System.Text.Json.JsonDocument.Parse(original.PayloadJson);
        // Copies the metadata into a new ordinal dictionary owned by the snapshot.
        var snapshot = original.Metadata.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        if (snapshot.Any(p => p.Key is null || p.Value is null))
            throw new InvalidDataException("Resource original metadata is incomplete.");
        // The with-expression keeps every other field and swaps in a read-only wrapper over the
        // private copy.
        return original with { Metadata = new ReadOnlyDictionary<string, string>(snapshot) };
    }

    /// <summary>
    /// EqualsExact also requires equal offsets, so the same instant stored with a different offset
    /// does not match. With equal counts, requiring every captured pair to exist in the verified
    /// metadata makes the two sets of pairs identical.
    /// </summary>
    internal static bool SameArtifact(BackupArtifact captured, BackupArtifact verified) =>
        captured.TweakId == verified.TweakId &&
        captured.SchemaVersion == verified.SchemaVersion &&
        captured.CapturedAtUtc.EqualsExact(verified.CapturedAtUtc) &&
        captured.PayloadJson == verified.PayloadJson &&
        verified.Metadata is not null && captured.Metadata.Count == verified.Metadata.Count &&
        captured.Metadata.All(pair => verified.Metadata.TryGetValue(pair.Key, out var value) && value == pair.Value);

    /// <summary>
    /// Rejects a binding that targets a different parent backup or a writer id missing from the
    /// writer set.
    /// </summary>
    private void Check(ResourceMutationBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        if (binding.OriginalBackup != OriginalBackup || !_writers.Contains(binding.WriterTweakId))
            throw new InvalidDataException("Resource evidence belongs to another parent backup or undeclared writer.");
    }

    /// <summary>
    /// Read-only calls pass straight through without a binding check and leave the dispatch flag
    /// unchanged.
    /// </summary>
    public ValueTask<ResourceMutationEvidenceView> LoadLatestAsync(CancellationToken token) =>
        _coordinator.LoadLatestAsync(token);
    public ValueTask<ResourceMutationRecordedOriginal> ReadCurrentCompletedOriginalAsync(
        ResourceMutationReference write,
        CancellationToken token) =>
        _coordinator.ReadCurrentCompletedOriginalAsync(write, token);
    public ValueTask<ResourceMutationReceipt> RecordIntentAsync(ResourceMutationBinding binding, DateTimeOffset utc, CancellationToken token)
    {
        // The flag is set after Check succeeds but before the coordinator runs, so a coordinator
        // call that throws or never completes still counts as dispatched.
        Check(binding); Volatile.Write(ref _evidenceDispatchAttempted, 1);
        return _coordinator.RecordIntentAsync(binding, utc, token);
    }
    public ValueTask<ResourceMutationReceipt> RecordRestoreIntentAsync(ResourceMutationBinding binding, DateTimeOffset utc, CancellationToken token)
    {
        Check(binding); Volatile.Write(ref _evidenceDispatchAttempted, 1);
        return _coordinator.RecordRestoreIntentAsync(binding, utc, token);
    }
    public ValueTask<ResourceMutationReceipt> RecordUncertainAsync(ResourceMutationBinding binding, DateTimeOffset utc, CancellationToken token)
    {
        Check(binding); Volatile.Write(ref _evidenceDispatchAttempted, 1);
        return _coordinator.RecordUncertainAsync(binding, utc, token);
    }
    public ValueTask<ResourceMutationReceipt> RecordOwnershipRetiredAsync(ResourceMutationBinding binding, DateTimeOffset utc, CancellationToken token)
    {
        Check(binding); Volatile.Write(ref _evidenceDispatchAttempted, 1);
        return _coordinator.RecordOwnershipRetiredAsync(binding, utc, token);
    }
    public ValueTask<ResourceMutationReceipt> RecordObservedAppliedAsync(ResourceMutationBinding binding, string contextSha256, string selectionSha256, string observedStateSha256, DateTimeOffset utc, CancellationToken token)
    {
        Check(binding); Volatile.Write(ref _evidenceDispatchAttempted, 1);
        return _coordinator.RecordObservedAppliedAsync(binding, contextSha256, selectionSha256, observedStateSha256, utc, token);
    }
    public ValueTask<ResourceMutationReceipt> RecordObservedOriginalAsync(ResourceMutationBinding binding, string contextSha256, string selectionSha256, string observedStateSha256, DateTimeOffset utc, CancellationToken token)
    {
        Check(binding); Volatile.Write(ref _evidenceDispatchAttempted, 1);
        return _coordinator.RecordObservedOriginalAsync(binding, contextSha256, selectionSha256, observedStateSha256, utc, token);
    }
    public ValueTask<ResourceMutationReceipt> RecordObservedIncompleteWriteAsync(
        ResourceMutationBinding binding,
        string context,
        string selection,
        string observed,
        DateTimeOffset utc,
        CancellationToken token)
    {
        Check(binding); Volatile.Write(ref _evidenceDispatchAttempted, 1);
        return _coordinator.RecordObservedIncompleteWriteAsync(binding, context, selection, observed, utc, token);
    }
    public ValueTask<ResourceMutationReceipt> RecordIncompleteRestoreIntentAsync(
        ResourceMutationBinding binding,
        ResourceMutationReference observedWrite,
        string context,
        string selection,
        string observed,
        DateTimeOffset utc,
        CancellationToken token)
    {
        Check(binding); Volatile.Write(ref _evidenceDispatchAttempted, 1);
        return _coordinator.RecordIncompleteRestoreIntentAsync(
            binding, observedWrite, context, selection, observed, utc, token);
    }
    public ValueTask<ResourceRestoreEvidenceAssessment> AssessRestoreAsync(
        ResourceMutationReference write,
        ResourceMutationBinding binding,
        string contextSha256,
        string selectionSha256,
        string observedStateSha256,
        CancellationToken token)
    {
        // Assessment checks the binding but does not set the dispatch flag, because it records
        // nothing.
        Check(binding);
        return _coordinator.AssessRestoreAsync(
            write, binding, contextSha256, selectionSha256, observedStateSha256, token);
    }

    public ValueTask<ResourceMutationReceipt> RecordObservedObjectAsync(
        ResourceMutationBinding binding, string context, string selection, string observed,
        ResourceMutationAcquiredObject acquiredObject, bool completed,
        DateTimeOffset utc, CancellationToken token)
    {
        // The completed argument goes to the coordinator unchanged; the scope sets the same flag
        // whatever its value.
        Check(binding); Volatile.Write(ref _evidenceDispatchAttempted, 1);
        return _coordinator.RecordObservedObjectAsync(
            binding, context, selection, observed, acquiredObject, completed, utc, token);
    }

    public ValueTask<ResourceMutationReceipt> RecordObjectRestoreIntentAsync(
        ResourceMutationBinding binding,
        ResourceMutationReference write,
        string context, string selection, string observed,
        ResourceMutationAcquiredObject currentObject,
        DateTimeOffset utc, CancellationToken token)
    {
        // The write reference and the current object are not checked here; only the binding goes
        // through Check.
        Check(binding); Volatile.Write(ref _evidenceDispatchAttempted, 1);
        return _coordinator.RecordObjectRestoreIntentAsync(
            binding, write, context, selection, observed, currentObject, utc, token);
    }
}
