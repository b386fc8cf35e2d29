using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Privacy;
using Molds.Core.Storage;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Registry;

namespace Molds.Tests.Platform;

public sealed class PrivacyTransactionTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("molds-privacy-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private async Task<(TransactionReport Report, FileBackupStore Backups)> ApplyAsync(ITweak tweak)
    {
        var backups = new FileBackupStore(_root);
        var report = await new TweakTransactionEngine(backups).ExecuteAsync(
            [tweak], TestSystem.Profile(), new ExecutionOptions { Mode = ExecutionMode.Apply, AdvancedConsent = true });
        return (report, backups);
    }

    private static Task<TweakRestoreReport> RestoreAsync(ITweak tweak, FileBackupStore backups, TransactionReport report) =>
        new TweakRestoreEngine(backups).RestoreAsync(tweak, TestSystem.Profile(), report.Tweaks.Single().Backup!).AsTask();

    [Fact]
    public async Task A_grouped_action_owns_only_modules_that_needed_the_change_and_restores_them()
    {
        // pending needs a change from 1 to 0; compliant is already at 0.
        var pending = new Setting("privacy.test-pending", 1, 0);
        var compliant = new Setting("privacy.test-compliant", 0, 0);
        var tweak = new WindowsAdsSuggestionsTweak([pending, compliant]);

        var (report, backups) = await ApplyAsync(tweak);

        Assert.Equal(TransactionStatus.Succeeded, report.Status);
        // compliant.Applied stays 0, so apply is never called for a module that already complies.
        Assert.Equal((0, 0, 0), (pending.Value, compliant.Value, compliant.Applied));
        using (var saved = JsonDocument.Parse((await backups.LoadAndVerifyAsync(report.Tweaks.Single().Backup!, default)).PayloadJson))
        {
            // Only the module that changed is recorded in the grouped backup.
            Assert.Equal(["privacy.test-pending"], saved.RootElement.GetProperty("Components").EnumerateArray()
                .Select(component => component.GetProperty("TweakId").GetString()));
        }

        // compliant is changed after apply; restore must leave it at 5 because the action never
        // owned it, while pending goes back to 1.
        compliant.Value = 5;
        Assert.Equal(RestoreStatus.Succeeded, (await RestoreAsync(tweak, backups, report)).Status);
        Assert.Equal((1, 5), (pending.Value, compliant.Value));
    }

    [Fact]
    public async Task A_module_that_fails_rolls_back_the_modules_changed_before_it()
    {
        var first = new Setting("privacy.test-first", 1, 0);
        // failing writes -1 before it reports failure, so both modules must end at 1 again,
        // including first, which succeeded earlier.
        var failing = new Setting("privacy.test-failing", 1, 0) { FailApply = true };

        var (report, _) = await ApplyAsync(new WindowsBrowserPrivacyTweak([first, failing]));

        Assert.Equal(TransactionStatus.FailedAndRolledBack, report.Status);
        Assert.Equal((1, 1), (first.Value, failing.Value));
    }

    [Fact]
    public async Task The_lockdown_disables_selected_components_and_restores_only_what_it_still_owns()
    {
        // The port starts from the state described in its summary, and every assertion below
        // compares against it.
        var port = new LockdownPort();
        var tweak = WindowsCompatibilityTelemetryLockdownTweak.CreateForTesting(port);

        var (report, backups) = await ApplyAsync(tweak);

        Assert.Equal(TransactionStatus.Succeeded, report.Status);
        Assert.Equal(0, port.DwordOf("policy.ait"));
        Assert.Equal(0, port.DwordOf("policy.event-transcript"));
        // The listener key did not exist, and after apply it is still absent rather than created.
        Assert.False(port.Registry["autologger.diagtrack-listener"].KeyExisted);
        // In this port state 4 means running and 1 stopped, so both services end with start 4 and
        // stopped.
        Assert.Equal((4, 1), port.Services["DiagTrack"]);
        Assert.Equal((4, 1), port.Services["dmwappushservice"]);
        // Both CEIP tasks that were enabled end disabled.
        Assert.False(port.Tasks["task.ceip-consolidator"]);
        Assert.False(port.Tasks["task.bth-sqm"]);

        // Someone else changes one value after Apply; it is preserved, the rest are restored.
        port.Registry["autologger.diaglog"] = (true, Dword(2));
        var restore = await RestoreAsync(tweak, backups, report);

        // The foreign change keeps the restore from reporting Succeeded, and that value stays at
        // 2.
        Assert.NotEqual(RestoreStatus.Succeeded, restore.Status);
        Assert.Equal(2, port.DwordOf("autologger.diaglog"));
        Assert.Equal(1, port.DwordOf("policy.ait"));
        // The event-transcript key did not exist originally, so restore removes it again instead
        // of leaving a 0.
        Assert.False(port.Registry["policy.event-transcript"].KeyExisted);
        // Both services return to their original start and state codes.
        Assert.Equal((2, 4), port.Services["DiagTrack"]);
        Assert.Equal((3, 1), port.Services["dmwappushservice"]);
        Assert.True(port.Tasks["task.ceip-consolidator"]);
        // usb-ceip was already disabled before apply and stays so.
        Assert.False(port.Tasks["task.usb-ceip"]);
    }

    /// <summary>
    /// The machine value always ends as "1" of kind String. The user value becomes "1" only in the
    /// first row, where it existed as "0"; when it is missing or "yes" it is left alone.
    /// </summary>
    [Theory]
    [InlineData(false, null, true, "0", "1")]
    [InlineData(false, null, false, null, null)]
    [InlineData(true, "0", true, "yes", "yes")]
    public async Task The_PowerShell_opt_out_sets_the_overriding_values_and_restores_them_exactly(
        bool machineExisted, string? machineValue, bool userExisted, string? userValue, string? appliedUser)
    {
        var machine = new PowerShellTelemetryEnvironmentValue(machineExisted, machineValue, machineExisted ? "ExpandString" : null);
        var user = new PowerShellTelemetryEnvironmentValue(userExisted, userValue, userExisted ? "String" : null);
        var state = new PowerShellTelemetryOptOutState(machine, user);
        // The setter replaces only the record of the targeted scope.
        var tweak = WindowsPowerShellTelemetryTweak.CreateForTesting(() => state, (isMachine, value) =>
            state = isMachine ? state with { Machine = value } : state with { CurrentUser = value });

        var (report, backups) = await ApplyAsync(tweak);

        Assert.Equal(TransactionStatus.Succeeded, report.Status);
        Assert.Equal(("1", "String"), (state.Machine.Value, state.Machine.RegistryValueKind));
        Assert.Equal(appliedUser, state.CurrentUser.Value);
        Assert.Equal(RestoreStatus.Succeeded, (await RestoreAsync(tweak, backups, report)).Status);
        // Restore brings back existence, value and kind exactly, including the ExpandString
        // machine kind and the values that were missing.
        Assert.Equal(new PowerShellTelemetryOptOutState(machine, user), state);
    }

    private static RegistryValueSnapshot Dword(int value) => new(true, RegistryValueKind.DWord, new(null, value, null, null, null));

    /// <summary>An in-memory module whose value must reach the desired one.</summary>
    private sealed class Setting(string id, int value, int desired) : ITweak, IMutationTargetSource
    {
        public int Value { get; set; } = value;
        /// <summary>
        /// Counts apply calls, so a test can prove a compliant module was skipped.
        /// </summary>
        public int Applied { get; private set; }
        public bool FailApply { get; init; }

        public TweakMetadata Metadata { get; } = new()
        {
            Id = id, Name = id, Description = id, Classification = TweakClassification.Privacy,
            Decision = ProductDecision.Core, Reversibility = Reversibility.Simple, Evidence = ["test"],
        };

        public IReadOnlyCollection<MutationTarget> DescribeMutationTargets(TweakExecutionContext context) =>
            [MutationTarget.RegistryValue("HKCU", @"Software\Test", id)];

        public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken) =>
            ValueTask.FromResult(Value == desired ? TweakDetection.AlreadyCompliant("set") : TweakDetection.Applicable("not set"));

        /// <summary>
        /// The backup holds Value as it stood at capture time, and RollbackAsync reads it back from
        /// there.
        /// </summary>
        public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) =>
            ValueTask.FromResult(new BackupArtifact
            {
                TweakId = id, SchemaVersion = 1, CapturedAtUtc = DateTimeOffset.UtcNow, PayloadJson = JsonSerializer.Serialize(new { Value }),
            });

        public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
        {
            Applied++;
            Value = FailApply ? -1 : desired;
            return ValueTask.FromResult(FailApply ? OperationResult.Fail("refused") : OperationResult.Ok("set"));
        }

        public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) =>
            ValueTask.FromResult(Value == desired ? OperationResult.Ok("set") : OperationResult.Fail("not set"));

        public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
        {
            using var document = JsonDocument.Parse(backup.PayloadJson);
            Value = document.RootElement.GetProperty("Value").GetInt32();
            return ValueTask.FromResult(OperationResult.Ok("restored"));
        }
    }

    /// <summary>
    /// Registry, services and tasks of the lockdown in memory: AIT is enabled, the event transcript
    /// key is missing, DiagLog and one listener log, SQMLogger is already off and the other listener
    /// key is missing; DiagTrack runs automatically, dmwappushservice is manual and stopped; two
    /// CEIP tasks are enabled, one is disabled and KernelCeipTask is not installed.
    /// </summary>
    private sealed class LockdownPort : ICompatibilityTelemetryLockdownPort
    {
        public Dictionary<string, (bool KeyExisted, RegistryValueSnapshot Snapshot)> Registry { get; } = new()
        {
            ["policy.ait"] = (true, Dword(1)),
            ["policy.event-transcript"] = (false, new(false)),
            ["autologger.diaglog"] = (true, Dword(1)),
            ["autologger.sqmlogger"] = (true, Dword(0)),
            ["autologger.diagtrack-listener"] = (false, new(false)),
            ["autologger.diagtrack-autologger-listener"] = (true, Dword(1)),
        };

        public Dictionary<string, (int Start, int State)> Services { get; } = new() { ["DiagTrack"] = (2, 4), ["dmwappushservice"] = (3, 1) };

        public Dictionary<string, bool> Tasks { get; } = new() { ["task.ceip-consolidator"] = true, ["task.usb-ceip"] = false, ["task.bth-sqm"] = true };

        public int? DwordOf(string id) => Registry[id].Snapshot.Value?.DWordValue;

        public CompatibilityTelemetryRegistryState ReadRegistry(CompatibilityTelemetryRegistryState selection) =>
            selection with { KeyExisted = Registry[selection.SurfaceId].KeyExisted, Snapshot = Registry[selection.SurfaceId].Snapshot };

        /// <summary>
        /// Every write marks the key as existing, so restoring a key that was missing depends on
        /// the KeyExisted kept in the original.
        /// </summary>
        public void WriteRegistry(CompatibilityTelemetryRegistryState selection) =>
            Registry[selection.SurfaceId] = (true, PrivacyTransactionTests.Dword(selection.DesiredDword));

        public void RestoreRegistry(CompatibilityTelemetryRegistryState original) =>
            Registry[original.SurfaceId] = (original.KeyExisted, original.Snapshot);

        /// <summary>
        /// Every service is reported as existing, without delayed auto start.
        /// </summary>
        public CompatibilityTelemetryServiceState ReadService(CompatibilityTelemetryServiceState selection) =>
            selection with { Exists = true, StartType = Services[selection.ServiceName].Start, StateCode = Services[selection.ServiceName].State, DelayedAutoStart = new(false) };

        public void SetServiceStart(string serviceName, int startType) => Services[serviceName] = (startType, Services[serviceName].State);

        public void SetServiceRunning(string serviceName, bool running) => Services[serviceName] = (Services[serviceName].Start, running ? 4 : 1);

        public ICompatibilityTelemetryTaskEnabledSession OpenTask(string surfaceId) => new TaskSession(this, surfaceId);

        private sealed class TaskSession(LockdownPort port, string id) : ICompatibilityTelemetryTaskEnabledSession
        {
            public string? QualificationPendingReason => null;

            public CompatibilityTelemetryTaskState Capture(CancellationToken token)
            {
                // An id missing from Tasks is reported as a COMException, not as a disabled task.
                if (!port.Tasks.TryGetValue(id, out var enabled))
                {
                    throw new COMException("The task does not exist.", unchecked((int)0x80070002));
                }

                var surface = CompatibilityTelemetrySurfaceCatalog.All.Single(item => item.Id == id);
                // The Enabled element mirrors the dictionary flag, so the registration XML and the
                // state always agree.
                return new(id, surface.DisplayName, surface.Path, true, enabled)
                {
                    RegistrationXml = $"<Task xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><Settings><Enabled>{(enabled ? "true" : "false")}</Enabled></Settings><Actions><Exec><Command>task.exe</Command></Exec></Actions></Task>",
                };
            }

            public CompatibilityTelemetryTaskState CompareSet(CompatibilityTelemetryTaskState expected, bool enabled, Action setterEntered, CancellationToken token)
            {
                // Signalled before the write, so the caller learns the mutation has begun even if
                // the write fails.
                setterEntered();
                port.Tasks[id] = enabled;
                // Returns a fresh capture, so the caller can check that the write landed.
                return Capture(token);
            }

            public void Dispose()
            {
            }
        }
    }
}
