/*
 * Holds records for checkpoints over a resource mutation journal, and for requests that bind a
 * mutation to its backup and state hashes. A checkpoint checks its own shape, and
 * ValidateSuccessor checks that it comes exactly one revision after the previous checkpoint, with
 * the same identity and journal. Optional properties are left out of JSON when null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Molds.Core.Domain;

public sealed record ResourceMutationCheckpoint(int SchemaVersion, Guid CheckpointId, long Revision, ResourceMutationReference Head, DateTimeOffset PersistedAtUtc)
{
    public void Validate()
    {
        // The head hash must be 64 uppercase hex characters, the head sequence must equal the
        // revision, and the time must be UTC and after the Unix epoch.
        if (SchemaVersion != 1 || CheckpointId == Guid.Empty || Revision < 1 || Head is null || Head.JournalId == Guid.Empty || Head.Sequence != Revision || Head.Sha256 is not { Length: 64 } || !Head.Sha256.All(static c => c is >= '0' and <= '9' or >= 'A' and <= 'F') || PersistedAtUtc <= DateTimeOffset.UnixEpoch || PersistedAtUtc.Offset != TimeSpan.Zero)
        {
            throw new InvalidDataException("Resource checkpoint identity, head or time is invalid.");
        }
    }

    public void ValidateSuccessor(ResourceMutationCheckpoint? previous)
    {
        Validate();
        previous?.Validate();
        // With no previous checkpoint the revision must be 1; a previous revision 4 requires 5,
        // and the time may not go backwards.
        if (Revision != (previous?.Revision ?? 0) + 1 || previous is not null && (CheckpointId != previous.CheckpointId || Head.JournalId != previous.Head.JournalId || PersistedAtUtc < previous.PersistedAtUtc))
        {
            throw new InvalidDataException("Resource checkpoint is not the exact next revision.");
        }
    }
}

/// <summary>
/// This view never authorizes a mutation: MutationAuthorized is constant false.
/// </summary>
public sealed record ResourceMutationEvidenceView(ResourceMutationCheckpoint Checkpoint, ResourceMutationJournalSnapshot History) { public bool MutationAuthorized => false; }

public sealed record ResourceMutationBinding(
    Guid MutationId,
    BackupReference OriginalBackup,
    string WriterTweakId,
    string ResourceSha256,
    string ContextSha256,
    string SelectionSha256,
    string OriginalStateSha256,
    string AppliedStateSha256)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AcquiredObjectKind { get; init; }
}

public sealed record ResourceMutationAcquiredObject(string Kind, string PayloadJson);

public sealed record ResourceMutationRequest(
    ResourceMutationBinding Binding,
    ResourceMutationState State,
    DateTimeOffset RecordedAtUtc)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ObservedStateSha256 { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ResourceMutationAcquiredObject? AcquiredObject { get; init; }
}
