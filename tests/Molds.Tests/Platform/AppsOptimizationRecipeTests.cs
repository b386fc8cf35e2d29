using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Platform.Windows.Apps;

namespace Molds.Tests.Platform;

/// <summary>
/// The application optimization job through its registry/service ports: what is captured, applied,
/// verified and restored, and what recovery leaves alone.
/// </summary>
public sealed class AppsOptimizationRecipeTests
{
    private const string Id = "apps.test-recipe";
    private const string Key = @"SOFTWARE\Policies\Test";

    private int _value = 1;
    private int? _serviceStart = 2;
    private bool _serviceRunning = true;

    private static ApplicationOptimizationDefinition Definition => new()
    {
        Id = Id,
        DisplayName = "Optimize Test",
        Description = "Test application.",
        InstallEvidencePaths = [],
        ProcessNames = [],
        RegistryTargets = [new(RegistryHive.LocalMachine, Key, "Telemetry", 0, ApplicationOptimizationLevel.Balanced)],
        ServiceTargets = [new("TestUpdater", ApplicationOptimizationLevel.Aggressive)],
        Evidence = [],
        BalancedSummary = "b",
        AggressiveSummary = "a",
        MaximumSummary = "m",
        MaximumWarning = "w",
    };

    private WindowsApplicationOptimizationTweak Tweak() => new(
        Definition,
        (level, _) => new ApplicationOptimizationBackup
        {
            ApplicationId = Id,
            Level = level,
            Registry = [new ApplicationRegistrySnapshot
            {
                Hive = RegistryHive.LocalMachine, KeyPath = Key, ValueName = "Telemetry", DesiredValue = 0,
                Existed = true, Kind = RegistryValueKind.DWord, IntegerValue = _value,
            }],
            Services = level >= ApplicationOptimizationLevel.Aggressive
                ? [new ApplicationServiceSnapshot
                {
                    ServiceName = "TestUpdater", StartValueExisted = _serviceStart.HasValue,
                    StartValue = _serviceStart ?? 3, WasRunning = _serviceRunning,
                }]
                : [],
            Tasks = [],
            Quarantine = [],
        },
        snapshot => _value == snapshot.IntegerValue,
        snapshot => _value == snapshot.DesiredValue,
        snapshot => _value = snapshot.DesiredValue,
        snapshot => _value = checked((int)snapshot.IntegerValue!.Value),
        new ApplicationServiceOperations(
            _ => _serviceStart,
            _ => _serviceRunning,
            (_, start) => _serviceStart = start,
            service => _serviceStart = service.StartValue,
            (_, running) => _serviceRunning = running,
            (_, running) => _serviceRunning == running));

    private static TweakExecutionContext Context(Guid transaction) => new(
        transaction,
        DateTimeOffset.UtcNow,
        new SystemProfile
        {
            OperatingSystem = "Windows", OperatingSystemVersion = new Version(10, 0, 22631), Architecture = "X64",
            IsElevated = true, CpuName = "cpu", LogicalProcessorCount = 8, PhysicalMemoryBytes = 1UL << 34,
        },
        new Dictionary<string, string> { [ApplicationOptimizationContext.LevelProperty] = "Aggressive" });

    private async Task<(WindowsApplicationOptimizationTweak Tweak, BackupArtifact Backup)> ApplyAsync(Guid transaction)
    {
        var tweak = Tweak();
        var context = Context(transaction);
        var detection = TweakDetection.Applicable("pending");
        var backup = await tweak.CaptureBackupAsync(context, detection, CancellationToken.None);
        Assert.True((await tweak.ApplyAsync(context, detection, CancellationToken.None)).Success);
        return (tweak, backup);
    }

    [Fact]
    public async Task The_selected_level_is_applied_verified_and_restored_to_its_captured_original()
    {
        var transaction = Guid.NewGuid();
        var (tweak, backup) = await ApplyAsync(transaction);

        Assert.Equal((0, 4, false), (_value, _serviceStart!.Value, _serviceRunning));
        Assert.True((await tweak.VerifyAsync(Context(transaction), TweakDetection.Applicable("x"), CancellationToken.None)).Success);

        var restored = await tweak.RollbackAsync(Context(transaction), backup, CancellationToken.None);

        Assert.True(restored.Success, restored.Message);
        Assert.Equal((1, 2, true), (_value, _serviceStart!.Value, _serviceRunning));
    }

    [Fact]
    public async Task A_value_changed_by_someone_else_after_apply_is_kept_and_reported()
    {
        var transaction = Guid.NewGuid();
        var (tweak, backup) = await ApplyAsync(transaction);
        _value = 7;

        var restored = await tweak.RollbackAsync(Context(Guid.NewGuid()), backup, CancellationToken.None);

        Assert.False(restored.Success);
        Assert.Contains("Preserved external changes: 1", restored.Message);
        Assert.Equal(7, _value);
        Assert.Equal(2, _serviceStart);
    }

    [Theory]
    [InlineData(2, true, 2, true, false, true, "AlreadyOriginal", 0)]
    [InlineData(4, false, 3, true, false, true, "ExternalStatePreserved", 0)]
    [InlineData(2, true, 3, false, true, true, "ExternalStatePreserved", 0)]
    [InlineData(2, true, 4, false, false, false, "VerificationFailed", 1)]
    public void A_service_is_restored_only_from_the_state_apply_left_behind(
        int captured, bool wasRunning, int currentStart, bool currentRunning, bool compareBeforeRestore,
        bool writerWorks, string expected, int expectedWrites)
    {
        var start = currentStart;
        var running = currentRunning;
        var writes = 0;

        var outcome = WindowsApplicationOptimizationTweak.RestoreCapturedService(
            new ApplicationServiceSnapshot { ServiceName = "Svc", StartValueExisted = true, StartValue = captured, WasRunning = wasRunning },
            compareBeforeRestore,
            _ => start,
            _ => running,
            service => { writes++; if (writerWorks) start = service.StartValue; },
            (_, value) => running = value,
            (_, value) => running == value);

        Assert.Equal(Enum.Parse<ApplicationServiceRestoreOutcome>(expected), outcome);
        Assert.Equal(expectedWrites, writes);
    }

    [Fact]
    public void The_service_read_audit_sees_native_absence_refused_by_the_runtime_route()
    {
        var tick = DateTimeOffset.UnixEpoch;

        var audit = WindowsApplicationOptimizationTweak.ObserveServiceRuntimeReadOnly(
            "Svc",
            _ => throw new System.ComponentModel.Win32Exception(1060),
            _ => throw new InvalidOperationException("The service is not installed."),
            _ => (1060, string.Empty),
            () => tick = tick.AddTicks(1));

        Assert.Equal(("Failed", "NativeAbsenceObservedAndRejectedByRuntime"), (audit.Runtime.Status, audit.Status));
    }
}
