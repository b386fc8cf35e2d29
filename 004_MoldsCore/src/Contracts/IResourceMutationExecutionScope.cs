using Molds.Core.Domain;

namespace Molds.Core.Contracts;

/// <summary>
/// Durable resource-evidence scope the transaction engine attaches to a tweak's execution context
/// (<see cref="TweakExecutionContext.ResourceMutations"/>). It is bound to the exact verified parent
/// backup of that tweak, and every record call is checked against that backup and the declared
/// writers before it reaches the evidence journal.
/// </summary>
public interface IResourceMutationExecutionScope
{
    /// <summary>
    /// The backup this scope is bound to; every record call is checked against it.
    /// </summary>
    BackupReference OriginalBackup { get; }

    BackupArtifact OriginalArtifact { get; }

    DateTimeOffset UtcNow { get; }

    /// <summary>
    /// Returns the current evidence view, which later record calls are checked against.
    /// </summary>
    ValueTask<ResourceMutationEvidenceView> LoadLatestAsync(CancellationToken token);

    /// <summary>
    /// Returns the completed original recorded for the given write.
    /// </summary>
    ValueTask<ResourceMutationRecordedOriginal> ReadCurrentCompletedOriginalAsync(
        ResourceMutationReference write, CancellationToken token);

    ValueTask<ResourceMutationReceipt> RecordIntentAsync(
        ResourceMutationBinding binding, DateTimeOffset utc, CancellationToken token);

    ValueTask<ResourceMutationReceipt> RecordRestoreIntentAsync(
        ResourceMutationBinding binding, DateTimeOffset utc, CancellationToken token);

    ValueTask<ResourceMutationReceipt> RecordUncertainAsync(
        ResourceMutationBinding binding, DateTimeOffset utc, CancellationToken token);

    ValueTask<ResourceMutationReceipt> RecordOwnershipRetiredAsync(
        ResourceMutationBinding binding, DateTimeOffset utc, CancellationToken token);

    /// <summary>
    /// The three digests identify the context, the selection and the observed state the record is
    /// tied to.
    /// </summary>
    ValueTask<ResourceMutationReceipt> RecordObservedAppliedAsync(
        ResourceMutationBinding binding, string contextSha256, string selectionSha256,
        string observedStateSha256, DateTimeOffset utc, CancellationToken token);

    ValueTask<ResourceMutationReceipt> RecordObservedOriginalAsync(
        ResourceMutationBinding binding, string contextSha256, string selectionSha256,
        string observedStateSha256, DateTimeOffset utc, CancellationToken token);

    ValueTask<ResourceMutationReceipt> RecordObservedIncompleteWriteAsync(
        ResourceMutationBinding binding, string context, string selection, string observed,
        DateTimeOffset utc, CancellationToken token);

    /// <summary>
    /// Takes the reference of the incomplete write that this restore intent answers.
    /// </summary>
    ValueTask<ResourceMutationReceipt> RecordIncompleteRestoreIntentAsync(
        ResourceMutationBinding binding, ResourceMutationReference observedWrite,
        string context, string selection, string observed, DateTimeOffset utc, CancellationToken token);

    /// <summary>
    /// Returns an assessment, not a receipt; the digests are those of the state the restore would
    /// start from.
    /// </summary>
    ValueTask<ResourceRestoreEvidenceAssessment> AssessRestoreAsync(
        ResourceMutationReference write, ResourceMutationBinding binding, string contextSha256,
        string selectionSha256, string observedStateSha256, CancellationToken token);

    /// <summary>
    /// completed tells whether the acquired object was observed after a completed write.
    /// </summary>
    ValueTask<ResourceMutationReceipt> RecordObservedObjectAsync(
        ResourceMutationBinding binding, string context, string selection, string observed,
        ResourceMutationAcquiredObject acquiredObject, bool completed, DateTimeOffset utc, CancellationToken token);

    ValueTask<ResourceMutationReceipt> RecordObjectRestoreIntentAsync(
        ResourceMutationBinding binding, ResourceMutationReference write, string context, string selection,
        string observed, ResourceMutationAcquiredObject currentObject, DateTimeOffset utc, CancellationToken token);
}
