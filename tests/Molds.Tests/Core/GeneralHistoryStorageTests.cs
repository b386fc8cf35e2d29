using Molds.Core.Domain;
using Molds.Core.Storage;

namespace Molds.Tests.Core;

/// <summary>The durable sources the General history is built from: restore reports and the journal's backups.</summary>
public sealed class GeneralHistoryStorageTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("molds-history-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static TweakRestoreReport Restore(DateTimeOffset finished) => new()
    {
        RestoreTransactionId = Guid.NewGuid(),
        SourceTransactionId = Guid.NewGuid(),
        TweakId = "test.setting",
        Status = RestoreStatus.Succeeded,
        StartedAtUtc = finished.AddSeconds(-1),
        FinishedAtUtc = finished,
        Message = "Restored.",
    };

    [Fact]
    public async Task Restore_reports_load_newest_first_and_a_damaged_one_is_counted_not_dropped()
    {
        var store = new FileRestoreReportStore(_root);
        var older = Restore(DateTimeOffset.UtcNow.AddMinutes(-5));
        var newer = Restore(DateTimeOffset.UtcNow);
        await store.SaveAsync(older, default);
        await store.SaveAsync(newer, default);
        File.WriteAllText(Path.Combine(_root, $"{Guid.NewGuid():N}.json"), "{ not json");
        File.WriteAllText(Path.Combine(_root, "notes.json"), "{}");

        var scan = await store.LoadAllAsync(default);

        Assert.Equal([newer, older], scan.Reports);
        Assert.Equal(1, scan.UnreadableReportCount);
        Assert.Equal(older, await store.LoadAsync(older.RestoreTransactionId, default));
    }

    [Fact]
    public async Task The_journal_scan_lists_saved_backups_and_reports_an_unreadable_journal_as_a_failure()
    {
        var path = Path.Combine(_root, "journal.jsonl");
        using var journal = new JsonLinesExecutionJournal(path);
        Assert.False((await journal.ScanBackupsAsync(default)).IsPresent);
        var transaction = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        await journal.WriteAsync(new StepRecord(transaction, "test.a", StepStage.Backup, StepOutcome.Succeeded, "Saved.", now), default);
        await journal.WriteAsync(new StepRecord(transaction, "test.b", StepStage.Backup, StepOutcome.Failed, "Not saved.", now), default);
        await journal.WriteAsync(new StepRecord(transaction, "test.a", StepStage.Apply, StepOutcome.Succeeded, "Applied.", now), default);

        var scan = await journal.ScanBackupsAsync(default);

        Assert.True(scan.IsPresent);
        Assert.Null(scan.ReadFailure);
        var backup = Assert.Single(scan.Backups);
        Assert.Equal((transaction, "test.a"), (backup.TransactionId, backup.TweakId));

        File.AppendAllText(path, "{ torn line\n");
        var damaged = await journal.ScanBackupsAsync(default);
        Assert.NotNull(damaged.ReadFailure);
        Assert.Empty(damaged.Backups);
    }
}
