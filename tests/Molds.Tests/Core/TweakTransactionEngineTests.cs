using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Storage;

namespace Molds.Tests.Core;

public sealed class TweakTransactionEngineTests : IDisposable
{
    /// <summary>
    /// A unique root per test instance keeps journals and backups of parallel tests apart.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "molds-engine-" + Guid.NewGuid().ToString("N"));
    private readonly JsonLinesExecutionJournal _journal;
    private readonly FileBackupStore _backups;
    private readonly List<string> _rollbacks = [];

    public TweakTransactionEngineTests()
    {
        Directory.CreateDirectory(_root);
        _journal = new JsonLinesExecutionJournal(Path.Combine(_root, "journal.jsonl"));
        _backups = new FileBackupStore(Path.Combine(_root, "Backups"));
    }

    public void Dispose()
    {
        // The journal is disposed first so its file is released before the directory is deleted.
        _journal.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private static readonly SystemProfile System = new()
    {
        OperatingSystem = "Windows 11",
        OperatingSystemVersion = new Version(10, 0, 26100),
        Architecture = "x64",
        IsElevated = true,
        CpuName = "Test CPU",
        LogicalProcessorCount = 8,
        PhysicalMemoryBytes = 16UL << 30,
    };

    private static readonly ExecutionOptions Apply = new() { Mode = ExecutionMode.Apply };

    private TweakTransactionEngine Engine(ITweakExecutionAuthorizer? authorizer = null) =>
        new(_backups, _journal, authorizer: authorizer);

    [Fact]
    public async Task Applies_verifies_backs_up_and_journals_each_step()
    {
        // 1 differs from Target 7, so detection reports Applicable.
        var tweak = new SettingTweak("test.setting-a", _rollbacks) { Value = 1 };

        var report = await Engine().ExecuteAsync([tweak], System, Apply);

        Assert.Equal(TransactionStatus.Succeeded, report.Status);
        Assert.Equal(SettingTweak.Target, tweak.Value);
        var result = Assert.Single(report.Tweaks);
        Assert.Equal(StepOutcome.Succeeded, result.VerificationOutcome);
        // The backup payload holds the value before apply, 1, not the applied 7.
        Assert.Equal("{\"Value\":1}", (await _backups.LoadAndVerifyAsync(result.Backup!, default)).PayloadJson);
        // Each timeline step is written as exactly one journal line.
        Assert.Equal(report.Timeline.Count, File.ReadAllLines(Path.Combine(_root, "journal.jsonl")).Length);
        Assert.Contains(report.Timeline, step => step.Stage == StepStage.Commit);
    }

    [Fact]
    public async Task Failed_verification_restores_every_applied_tweak_in_reverse_order()
    {
        var first = new SettingTweak("test.setting-a", _rollbacks) { Value = 1 };
        // The second tweak fails verification after both were applied. Both are restored, second
        // first, back to 1 and 2.
        var second = new SettingTweak("test.setting-b", _rollbacks) { Value = 2, FailVerification = true };

        var report = await Engine().ExecuteAsync([first, second], System, Apply);

        Assert.Equal(TransactionStatus.FailedAndRolledBack, report.Status);
        Assert.Equal((1, 2), (first.Value, second.Value));
        Assert.Equal(["test.setting-b", "test.setting-a"], _rollbacks);
        Assert.All(report.Tweaks, result => Assert.Equal(StepOutcome.Succeeded, result.RollbackOutcome));
    }

    [Fact]
    public async Task Cancellation_after_a_change_restores_it()
    {
        using var cancellation = new CancellationTokenSource();
        var first = new SettingTweak("test.setting-a", _rollbacks) { Value = 1 };
        // OnApply cancels after the value is already set. The change made by that same call must
        // still be rolled back, along with the first tweak.
        var second = new SettingTweak("test.setting-b", _rollbacks) { Value = 2, OnApply = cancellation.Cancel };

        var report = await Engine().ExecuteAsync([first, second], System, Apply, cancellation.Token);

        Assert.Equal(TransactionStatus.CancelledAndRolledBack, report.Status);
        Assert.Equal((1, 2), (first.Value, second.Value));
    }

    [Fact]
    public async Task Authorizer_denial_rejects_before_anything_is_read_or_changed()
    {
        var tweak = new SettingTweak("test.setting-a", _rollbacks) { Value = 1 };

        // Detections stays 0, which proves denial comes before DetectAsync. No backup is taken and
        // the denial message reaches the summary.
        var report = await Engine(new DenyAll()).ExecuteAsync([tweak], System, Apply);

        Assert.Equal(TransactionStatus.Rejected, report.Status);
        Assert.Equal((1, 0), (tweak.Value, tweak.Detections));
        Assert.Null(Assert.Single(report.Tweaks).Backup);
        Assert.Contains("Licence required.", report.Summary);
    }

    [Fact]
    public async Task Restore_engine_returns_the_saved_original_from_the_backup()
    {
        var tweak = new SettingTweak("test.setting-a", _rollbacks) { Value = 1 };
        var report = await Engine().ExecuteAsync([tweak], System, Apply);

        // Restores from the backup reference of the committed transaction, taking the value from 7
        // back to 1.
        var restore = await new TweakRestoreEngine(_backups, _journal)
            .RestoreAsync(tweak, System, report.Tweaks[0].Backup!);

        Assert.Equal(RestoreStatus.Succeeded, restore.Status);
        Assert.Equal(1, tweak.Value);
    }

    private sealed class DenyAll : ITweakExecutionAuthorizer
    {
        public TweakExecutionAuthorization Authorize(TweakMetadata metadata) =>
            TweakExecutionAuthorization.Deny("Licence required.");
    }

    /// <summary>One in-memory integer setting; the backup payload is its value before apply.</summary>
    private sealed class SettingTweak(string id, List<string> rollbacks) : ITweak
    {
        public const int Target = 7;

        public int Value { get; set; }
        public int Detections { get; private set; }
        public bool FailVerification { get; init; }
        public Action? OnApply { get; init; }

        public TweakMetadata Metadata { get; } = new()
        {
            Id = id,
            Name = id,
            Description = "Test setting.",
            Classification = TweakClassification.SafeAndDocumented,
            Decision = ProductDecision.Core,
            Reversibility = Reversibility.Simple,
        };

        public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
        {
            Detections++;
            return ValueTask.FromResult(Value == Target
                ? TweakDetection.AlreadyCompliant("Already set.")
                : TweakDetection.Applicable("Differs."));
        }

        public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) =>
            ValueTask.FromResult(new BackupArtifact
            {
                TweakId = id,
                SchemaVersion = 1,
                CapturedAtUtc = context.StartedAtUtc,
                PayloadJson = JsonSerializer.Serialize(new { Value }),
            });

        public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
        {
            // The value changes before the hook and the cancellation check. A cancel raised here
            // therefore leaves a change the engine must undo.
            Value = Target;
            OnApply?.Invoke();
            cancellationToken.ThrowIfCancellationRequested();
            return ValueTask.FromResult(OperationResult.Ok("Applied."));
        }

        public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) =>
            ValueTask.FromResult(Value == Target && !FailVerification
                ? OperationResult.Ok("Verified.")
                : OperationResult.Fail("Not verified."));

        public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
        {
            // Records restore order in the shared list so tests can check it is reversed.
            rollbacks.Add(id);
            Value = JsonDocument.Parse(backup.PayloadJson).RootElement.GetProperty("Value").GetInt32();
            return ValueTask.FromResult(OperationResult.Ok("Restored."));
        }
    }
}
