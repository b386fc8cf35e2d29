/*
 * Defines the records for a resource mutation journal and its restore reporting. Each record
 * carries a schema version, journal id, sequence, optional previous SHA-256 string, binding, state
 * and timestamp. Reference, receipt and recorded-original types pair a record with its id,
 * sequence and hash, or with a backup. Snapshots and evidence assessments are read-only views that
 * never authorize a mutation.
 */
using Microsoft.Win32.SafeHandles;
using System.Text.Json;
using System.Security.Cryptography;

namespace Molds.Core.Domain;

public sealed record ResourceMutationRecord(
    int SchemaVersion,
    Guid JournalId,
    int Sequence,
    string? PreviousSha256,
    ResourceMutationBinding Binding,
    ResourceMutationState State,
    DateTimeOffset RecordedAtUtc)
{
    /// <summary>
    /// Left out of the JSON when null, so a record without an observed state is written without
    /// this property.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ObservedStateSha256 { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ResourceMutationAcquiredObject? AcquiredObject { get; init; }
}

public sealed record ResourceMutationReference(Guid JournalId, int Sequence, string Sha256);
public sealed record ResourceMutationReceipt(ResourceMutationReference Reference, ResourceMutationRecord Record);
public sealed record ResourceMutationRecordedOriginal(ResourceMutationRecord Write, BackupArtifact Original);

public sealed class ResourceMutationJournalSnapshot
{
    internal ResourceMutationJournalSnapshot(
        IEnumerable<ResourceMutationRecord> records,
        ResourceMutationReference? head)
    {
        // ToArray enumerates the source once and copies it, so later changes to the source
        // collection do not alter Records.
        Records = Array.AsReadOnly(records.ToArray());
        Head = head;
    }

    public IReadOnlyList<ResourceMutationRecord> Records { get; }
    public ResourceMutationReference? Head { get; }
    /// <summary>
    /// Always false: a snapshot only reports journal contents and grants no permission to mutate.
    /// </summary>
    public bool MutationAuthorized => false;
}

public sealed record ResourceRestoreEvidenceAssessment(ResourceRestoreEvidenceKind Kind)
{
    /// <summary>
    /// Always false, like the snapshot: an assessment only classifies evidence.
    /// </summary>
    public bool MutationAuthorized => false;
}

public sealed record TweakRestoreReport
{
    public required Guid RestoreTransactionId { get; init; }
    public required Guid SourceTransactionId { get; init; }
    public required string TweakId { get; init; }
    public required RestoreStatus Status { get; init; }
    public required DateTimeOffset StartedAtUtc { get; init; }
    public required DateTimeOffset FinishedAtUtc { get; init; }
    public required string Message { get; init; }
}
