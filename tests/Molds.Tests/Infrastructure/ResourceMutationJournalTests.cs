using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Storage;
using Molds.Infrastructure.Storage;

namespace Molds.Tests.Infrastructure;

public sealed class ResourceMutationJournalTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("molds-journal-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task Evidence_appended_through_the_journal_and_checkpoint_reads_back_after_a_restart()
    {
        // A backup store that can only verify its one fixed reference; saving anything new throws.
        var backups = new OneBackup();
        // Five different digits make each hash distinct, so swapping any two would not go
        // unnoticed.
        var binding = new ResourceMutationBinding(Guid.NewGuid(), backups.Reference, "writer-tweak",
            Hash('1'), Hash('2'), Hash('3'), Hash('4'), Hash('5'));
        var journalPath = Path.Combine(_directory, "journal.jsonl");
        var at = DateTimeOffset.UtcNow.AddMinutes(-1);
        // The first journal is disposed before reopening, so the reload sees only what reached the
        // file.
        using (var journal = new JsonLinesExecutionJournal(journalPath))
        {
            var evidence = new ResourceMutationEvidenceCoordinator(backups, journal,
                new AtomicJsonResourceMutationCheckpointStore(_directory));
            await evidence.RecordIntentAsync(binding, at, CancellationToken.None);
            await evidence.RecordUncertainAsync(binding, at, CancellationToken.None);
            // A plain step record in the same file must not show up in the mutation history.
            await journal.WriteAsync(new StepRecord(Guid.NewGuid(), "other", StepStage.Apply, StepOutcome.Succeeded, "plain step", at), CancellationToken.None);
        }

        using var reopened = new JsonLinesExecutionJournal(journalPath);
        var view = await new ResourceMutationEvidenceCoordinator(backups, reopened,
            new AtomicJsonResourceMutationCheckpointStore(_directory)).LoadLatestAsync(CancellationToken.None);

        Assert.Equal([ResourceMutationState.Intent, ResourceMutationState.Uncertain], view.History.Records.Select(r => r.State));
        // One checkpoint revision for each recorded state: intent, then uncertain.
        Assert.Equal(2, view.Checkpoint.Revision);
        // A writer still holding the superseded head is refused rather than forking the chain.
        var first = ResourceMutationEvidencePolicy.Reference(view.History.Records[0]);
        await Assert.ThrowsAsync<InvalidDataException>(() => reopened.AppendResourceAsync(
            new ResourceMutationRequest(binding, ResourceMutationState.OriginalVerified, at), first, CancellationToken.None).AsTask());
    }

    /// <summary>
    /// 64 repeated digits have the length of a hex SHA-256 string.
    /// </summary>
    private static string Hash(char digit) => new(digit, 64);

    private sealed class OneBackup : IBackupStore
    {
        private static readonly Guid Transaction = Guid.NewGuid();

        /// <summary>
        /// The relative path is the transaction folder followed by the tweak id file.
        /// </summary>
        public BackupReference Reference { get; } = new(Transaction, "writer-tweak",
            Path.Combine(Transaction.ToString("N"), "writer-tweak.json"), new string('A', 64));

        public ValueTask<BackupReference> SaveAsync(Guid transactionId, BackupArtifact artifact, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public ValueTask<BackupArtifact> LoadAndVerifyAsync(BackupReference reference, CancellationToken cancellationToken) =>
            ValueTask.FromResult(new BackupArtifact
            {
                TweakId = reference.TweakId,
                SchemaVersion = 1,
                CapturedAtUtc = DateTimeOffset.UtcNow,
                PayloadJson = "{}",
            });
    }
}
