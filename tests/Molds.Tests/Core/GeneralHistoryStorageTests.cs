using Molds.Core.Domain;
using Molds.Core.Recovery;
using Molds.Core.Storage;

namespace Molds.Tests.Core;

/// <summary>The durable sources the General history is built from: restore reports and the journal's backups.</summary>
public sealed class GeneralHistoryStorageTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, removed in Dispose.
    /// </summary>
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
        // A GUID-named file with broken JSON is counted as unreadable. notes.json is not named
        // like a report, so the count stays at 1.
        File.WriteAllText(Path.Combine(_root, $"{Guid.NewGuid():N}.json"), "{ not json");
        File.WriteAllText(Path.Combine(_root, "notes.json"), "{}");

        var scan = await store.LoadAllAsync(default);

        // The good reports still load, newest first, beside the damaged file.
        Assert.Equal([newer, older], scan.Reports);
        Assert.Equal(1, scan.UnreadableReportCount);
        Assert.Equal(older, await store.LoadAsync(older.RestoreTransactionId, default));
    }

    [Fact]
    public async Task The_journal_scan_lists_saved_backups_and_reports_an_unreadable_journal_as_a_failure()
    {
        var path = Path.Combine(_root, "journal.jsonl");
        using var journal = new JsonLinesExecutionJournal(path);
        // Before the first write the scan reports no journal, not a failure.
        Assert.False((await journal.ScanBackupsAsync(default)).IsPresent);
        var transaction = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        // Only a succeeded Backup step lists a backup. The failed backup of test.b and the Apply
        // step of test.a add nothing.
        await journal.WriteAsync(new StepRecord(transaction, "test.a", StepStage.Backup, StepOutcome.Succeeded, "Saved.", now), default);
        await journal.WriteAsync(new StepRecord(transaction, "test.b", StepStage.Backup, StepOutcome.Failed, "Not saved.", now), default);
        await journal.WriteAsync(new StepRecord(transaction, "test.a", StepStage.Apply, StepOutcome.Succeeded, "Applied.", now), default);

        var scan = await journal.ScanBackupsAsync(default);

        Assert.True(scan.IsPresent);
        Assert.Null(scan.ReadFailure);
        var backup = Assert.Single(scan.Backups);
        Assert.Equal((transaction, "test.a"), (backup.TransactionId, backup.TweakId));

        // One torn trailing line fails the whole scan: ReadFailure is set and no backups are
        // listed, not a partial list.
        File.AppendAllText(path, "{ torn line\n");
        var damaged = await journal.ScanBackupsAsync(default);
        Assert.NotNull(damaged.ReadFailure);
        Assert.Empty(damaged.Backups);
    }

    [Fact]
    public async Task A_report_saved_under_a_former_tweak_id_loads_under_its_current_id()
    {
        var store = new FileRestoreReportStore(_root);
        // LegacyForms yields former spellings of the id; loading maps the stored one back to the
        // current id.
        var saved = Restore(DateTimeOffset.UtcNow) with { TweakId = LegacyTweakIds.LegacyForms("molds.nvidia.disable-ecc")[0] };
        await store.SaveAsync(saved, default);

        var loaded = await store.LoadAsync(saved.RestoreTransactionId, default);

        Assert.Equal("molds.nvidia.disable-ecc", loaded.TweakId);
    }

    [Fact]
    public void A_rolled_back_transaction_reads_as_failed_not_superseded_by_the_owner_of_its_setting()
    {
        const string id = "ui.reduce-windows-animations";
        var now = DateTimeOffset.UtcNow;
        // Both transactions touch the same setting and carry a backup. Only their status and
        // finish time differ.
        TransactionReport Transaction(TransactionStatus status, DateTimeOffset finished)
        {
            var transactionId = Guid.NewGuid();
            return new TransactionReport
            {
                TransactionId = transactionId, Status = status, StartedAtUtc = finished.AddSeconds(-1), FinishedAtUtc = finished,
                RestartRequired = false, Summary = status.ToString(),
                Tweaks = [new TweakExecutionResult
                {
                    TweakId = id, Applicability = Applicability.Applicable, ApplyOutcome = StepOutcome.Succeeded,
                    VerificationOutcome = StepOutcome.Succeeded, RollbackOutcome = StepOutcome.Skipped,
                    Backup = new BackupReference(transactionId, id, "backup.json", new string('A', 64)), Message = "Done.",
                }],
            };
        }
        var applied = Transaction(TransactionStatus.Succeeded, now.AddMinutes(-5));
        var failed = Transaction(TransactionStatus.FailedAndRolledBack, now);

        var records = new GeneralSafeActionHistoryPlanner().Create([applied, failed], []);

        // The later transaction rolled back, so it keeps its failed state, and the earlier apply
        // still reads as Applied.
        Assert.Equal(GeneralSafeActionHistoryState.FailedAndRolledBack, records.Single(r => r.Transaction == failed).State);
        Assert.Equal(GeneralSafeActionHistoryState.Applied, records.Single(r => r.Transaction == applied).State);
    }
}
