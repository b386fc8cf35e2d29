using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Storage;
using Molds.Infrastructure.Storage;

namespace Molds.Tests.Core;

public sealed class BoundResourceMutationEvidenceTests : IDisposable
{
    private const string Id = "value";
    private readonly string _directory = Directory.CreateTempSubdirectory("molds-bound-evidence-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task An_original_is_recorded_only_after_a_restore_intent_was_recorded()
    {
        var backups = new OneBackup();
        using var journal = new JsonLinesExecutionJournal(Path.Combine(_directory, "journal.jsonl"));
        var scope = new CoordinatorScope(new ResourceMutationEvidenceCoordinator(backups, journal,
            new AtomicJsonResourceMutationCheckpointStore(_directory)), backups.Reference);
        var evidence = new BoundResourceMutationEvidence(scope, "writer-tweak", Hash('4'), Hash('5'),
            [new BoundResourceMutationSpec(Id, Hash('1'), Hash('2'), Hash('3'))]);
        await evidence.BeginWriteAsync(Id, CancellationToken.None);
        await evidence.ObserveAppliedAsync(Id, Hash('4'), Hash('5'), Hash('3'));

        // The public check alone records nothing, so it cannot stand in for a restore intent.
        Assert.True(await evidence.CanRestoreAsync(Id, Hash('4'), Hash('5'), Hash('3')));
        await Assert.ThrowsAsync<InvalidDataException>(() => evidence.ObserveOriginalAsync(Id, Hash('4'), Hash('5'), Hash('2')).AsTask());
        // Nor does a restore intent whose recording failed.
        scope.RefuseRestoreIntent = true;
        await Assert.ThrowsAsync<IOException>(() => evidence.BeginRestoreAsync(Id, Hash('4'), Hash('5'), Hash('3')).AsTask());
        await Assert.ThrowsAsync<InvalidDataException>(() => evidence.ObserveOriginalAsync(Id, Hash('4'), Hash('5'), Hash('2')).AsTask());
        scope.RefuseRestoreIntent = false;
        await evidence.BeginRestoreAsync(Id, Hash('4'), Hash('5'), Hash('3'));
        await evidence.ObserveOriginalAsync(Id, Hash('4'), Hash('5'), Hash('2'));

        var view = await scope.LoadLatestAsync(CancellationToken.None);
        Assert.Equal([ResourceMutationState.Intent, ResourceMutationState.WriteVerified,
            ResourceMutationState.RestoreIntent, ResourceMutationState.OriginalVerified], view.History.Records.Select(r => r.State));
    }

    private static string Hash(char digit) => new(digit, 64);

    /// <summary>A scope over one coordinator whose restore intent can be refused before it is stored.</summary>
    private sealed class CoordinatorScope(ResourceMutationEvidenceCoordinator coordinator, BackupReference reference)
        : IResourceMutationExecutionScope
    {
        public bool RefuseRestoreIntent { get; set; }
        public BackupReference OriginalBackup => reference;
        public BackupArtifact OriginalArtifact => OneBackup.Artifact(reference);
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

        public ValueTask<ResourceMutationEvidenceView> LoadLatestAsync(CancellationToken token) => coordinator.LoadLatestAsync(token);
        public ValueTask<ResourceMutationRecordedOriginal> ReadCurrentCompletedOriginalAsync(ResourceMutationReference write, CancellationToken token) =>
            coordinator.ReadCurrentCompletedOriginalAsync(write, token);
        public ValueTask<ResourceMutationReceipt> RecordIntentAsync(ResourceMutationBinding binding, DateTimeOffset utc, CancellationToken token) =>
            coordinator.RecordIntentAsync(binding, utc, token);
        public ValueTask<ResourceMutationReceipt> RecordRestoreIntentAsync(ResourceMutationBinding binding, DateTimeOffset utc, CancellationToken token) =>
            RefuseRestoreIntent ? throw new IOException("The restore intent was not stored.") : coordinator.RecordRestoreIntentAsync(binding, utc, token);
        public ValueTask<ResourceMutationReceipt> RecordUncertainAsync(ResourceMutationBinding binding, DateTimeOffset utc, CancellationToken token) =>
            coordinator.RecordUncertainAsync(binding, utc, token);
        public ValueTask<ResourceMutationReceipt> RecordOwnershipRetiredAsync(ResourceMutationBinding binding, DateTimeOffset utc, CancellationToken token) =>
            coordinator.RecordOwnershipRetiredAsync(binding, utc, token);
        public ValueTask<ResourceMutationReceipt> RecordObservedAppliedAsync(ResourceMutationBinding binding, string contextSha256, string selectionSha256, string observedStateSha256, DateTimeOffset utc, CancellationToken token) =>
            coordinator.RecordObservedAppliedAsync(binding, contextSha256, selectionSha256, observedStateSha256, utc, token);
        public ValueTask<ResourceMutationReceipt> RecordObservedOriginalAsync(ResourceMutationBinding binding, string contextSha256, string selectionSha256, string observedStateSha256, DateTimeOffset utc, CancellationToken token) =>
            coordinator.RecordObservedOriginalAsync(binding, contextSha256, selectionSha256, observedStateSha256, utc, token);
        public ValueTask<ResourceMutationReceipt> RecordObservedIncompleteWriteAsync(ResourceMutationBinding binding, string context, string selection, string observed, DateTimeOffset utc, CancellationToken token) =>
            coordinator.RecordObservedIncompleteWriteAsync(binding, context, selection, observed, utc, token);
        public ValueTask<ResourceMutationReceipt> RecordIncompleteRestoreIntentAsync(ResourceMutationBinding binding, ResourceMutationReference observedWrite, string context, string selection, string observed, DateTimeOffset utc, CancellationToken token) =>
            coordinator.RecordIncompleteRestoreIntentAsync(binding, observedWrite, context, selection, observed, utc, token);
        public ValueTask<ResourceRestoreEvidenceAssessment> AssessRestoreAsync(ResourceMutationReference write, ResourceMutationBinding binding, string contextSha256, string selectionSha256, string observedStateSha256, CancellationToken token) =>
            coordinator.AssessRestoreAsync(write, binding, contextSha256, selectionSha256, observedStateSha256, token);
        public ValueTask<ResourceMutationReceipt> RecordObservedObjectAsync(ResourceMutationBinding binding, string context, string selection, string observed, ResourceMutationAcquiredObject acquiredObject, bool completed, DateTimeOffset utc, CancellationToken token) =>
            coordinator.RecordObservedObjectAsync(binding, context, selection, observed, acquiredObject, completed, utc, token);
        public ValueTask<ResourceMutationReceipt> RecordObjectRestoreIntentAsync(ResourceMutationBinding binding, ResourceMutationReference write, string context, string selection, string observed, ResourceMutationAcquiredObject currentObject, DateTimeOffset utc, CancellationToken token) =>
            coordinator.RecordObjectRestoreIntentAsync(binding, write, context, selection, observed, currentObject, utc, token);
    }

    private sealed class OneBackup : IBackupStore
    {
        private static readonly Guid Transaction = Guid.NewGuid();
        private static readonly DateTimeOffset Captured = DateTimeOffset.UtcNow;

        public BackupReference Reference { get; } = new(Transaction, "writer-tweak",
            Path.Combine(Transaction.ToString("N"), "writer-tweak.json"), new string('A', 64));

        public static BackupArtifact Artifact(BackupReference reference) => new()
        {
            TweakId = reference.TweakId,
            SchemaVersion = 1,
            CapturedAtUtc = Captured,
            PayloadJson = "{}",
        };

        public ValueTask<BackupReference> SaveAsync(Guid transactionId, BackupArtifact artifact, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public ValueTask<BackupArtifact> LoadAndVerifyAsync(BackupReference reference, CancellationToken cancellationToken) =>
            ValueTask.FromResult(Artifact(reference));
    }
}
