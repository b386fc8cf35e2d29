using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Storage;
using Molds.Platform.Windows.Processes;
using Molds.Platform.Windows.Recipes;
using Molds.Platform.Windows.Registry;

namespace Molds.Tests.Platform;

/// <summary>
/// Recipe tweaks through the transaction and restore engines, over in-memory ports: what is
/// applied, what verification reads back, and that restore returns the saved original but keeps a
/// newer external change.
/// </summary>
public sealed class RecipesTransactionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory under the
    /// temp path.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "molds-recipes-" + Guid.NewGuid().ToString("N"));
    private readonly JsonLinesExecutionJournal _journal;
    private readonly FileBackupStore _backups;

    public RecipesTransactionTests()
    {
        Directory.CreateDirectory(_root);
        _journal = new JsonLinesExecutionJournal(Path.Combine(_root, "journal.jsonl"));
        _backups = new FileBackupStore(Path.Combine(_root, "Backups"));
    }

    public void Dispose()
    {
        // The journal is disposed first so its file is closed before the directory is deleted.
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

    private static readonly ExecutionOptions Apply = new() { Mode = ExecutionMode.Apply, AdvancedConsent = true };

    private async Task<RestoreStatus> ApplyThenRestoreAsync(ITweak tweak, Action afterApply)
    {
        // Apply must succeed before restore is attempted. afterApply runs between the two to check
        // the applied state and, optionally, to make an external change.
        var report = await new TweakTransactionEngine(_backups, _journal).ExecuteAsync([tweak], System, Apply);
        Assert.Equal(TransactionStatus.Succeeded, report.Status);
        afterApply();
        var restore = await new TweakRestoreEngine(_backups, _journal).RestoreAsync(tweak, System, report.Tweaks[0].Backup!);
        return restore.Status;
    }

    [Theory]
    [InlineData(false, RestoreStatus.Succeeded, 1, 30)]
    [InlineData(true, RestoreStatus.Rejected, 2, 40)]
    public async Task Hibernation_off_restores_the_exact_reservation_unless_hibernation_was_turned_on_again(
        bool reEnabledExternally, RestoreStatus expected, int type, int percent)
    {
        // Hibernation starts on, with reservation type 1 and 30 percent. A successful restore must
        // bring back exactly (1, 1, 30).
        var port = new HibernationPort { Enabled = 1, Type = 1, Percent = 30 };
        var metadata = new TweakMetadata
        {
            Id = "molds.power.disable-hibernation",
            Name = "Disable Hibernation",
            Description = "Turns hibernation off.",
            Classification = TweakClassification.AdvancedRecovery,
            Decision = ProductDecision.Advanced,
            Reversibility = Reversibility.Simple,
        };
        var tweak = new MoldsHibernationReservationTweak(metadata, port, () => null, new MoldsHibernationTweak(metadata));

        var status = await ApplyThenRestoreAsync(tweak, () =>
        {
            Assert.Equal(["off"], port.Commands);
            // An external re-enable rewrites the reservation to type 2 and 40 percent. Restore
            // must then reject and leave (1, 2, 40) in place. The fake completes synchronously, so
            // the ValueTask is discarded.
            if (reEnabledExternally) _ = port.ReserveAsync(true, default);
        });

        Assert.Equal(expected, status);
        Assert.Equal((1, type, percent), (port.Enabled, port.Type, port.Percent));
    }

    [Theory]
    [InlineData(null, RestoreStatus.Succeeded, 2)]
    [InlineData(24, RestoreStatus.Rejected, 24)]
    public async Task Scheduling_preset_is_written_read_back_and_restored_only_over_its_own_value(
        int? externalValue, RestoreStatus expected, int final)
    {
        // The original value is 2 and apply writes 38. Restore copies the saved DWORD back only
        // when the current value is still 38.
        var value = 2;
        RegistryValueSnapshot Snapshot(int data) => new(true, RegistryValueKind.DWord, new RegistryCapturedValue(null, data, null, null, null));
        MoldsRegistryBundleState State() => new([new MoldsRegistryKeyState(MoldsRegistryHive.LocalMachine,
            @"SYSTEM\CurrentControlSet\Control\PriorityControl", true, [new MoldsRegistryValueState("Win32PrioritySeparation", Snapshot(value))])]);
        // These delegates are, in order: capture, context, apply (always writes 38) and restore
        // (writes the saved original's DWORD).
        var io = new MoldsRegistryBundleIo(
            _ => State(),
            () => "machine|10.0|RegistryDefault64|S-1-5-18|HKLM",
            (_, _) => value = 38,
            (original, _, _) => value = original.Keys[0].Values[0].Snapshot.Value!.DWordValue!.Value);

        var status = await ApplyThenRestoreAsync(MoldsParityTweakCatalog.ProcessScheduling(io), () =>
        {
            Assert.Equal(38, value);
            // An external write of 24 replaces the applied 38, so restore rejects and 24 survives.
            if (externalValue is { } changed) value = changed;
        });

        Assert.Equal(expected, status);
        Assert.Equal(final, value);
    }

    [Theory]
    [InlineData(null, RestoreStatus.Succeeded, 3)]
    [InlineData(2, RestoreStatus.Rejected, 2)]
    public async Task Service_startup_bundle_disables_existing_members_and_restores_only_its_own_change(
        int? externalStart, RestoreStatus expected, int final)
    {
        // The lfsvc key starts at Start 3. Disabling writes 4, and restore writes 3 back unless
        // something else changed it.
        var backend = new ServiceBackend(@"SYSTEM\CurrentControlSet\Services\lfsvc", 3);
        var tweak = MoldsParityTweakCatalog.ServiceStart("molds.services.location", "Location service", "Sets lfsvc startup to Disabled.", ["lfsvc"], backend);

        var status = await ApplyThenRestoreAsync(tweak, () =>
        {
            Assert.Equal(4, backend.Start);
            if (externalStart is { } changed) backend.Start = changed;
        });

        Assert.Equal(expected, status);
        Assert.Equal(final, backend.Start);
    }

    [Fact]
    public void Parity_catalog_creates_distinct_valid_controls()
    {
        var tweaks = MoldsParityTweakCatalog.CreateAll();

        Assert.All(tweaks, tweak => tweak.Metadata.Validate());
        // Ids must stay unique even when compared without regard to case.
        Assert.Equal(tweaks.Count, tweaks.Select(tweak => tweak.Metadata.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.Contains(tweaks, tweak => tweak.Metadata.Id == "molds.power.performance-plan");
        Assert.Contains(tweaks, tweak => tweak.Metadata.Id == "molds.radeon.service-amdlog");
    }

    /// <summary>The three Power values; powercfg /hibernate on rewrites the reservation defaults.</summary>
    private sealed class HibernationPort : IHibernationReservationPort
    {
        public int Enabled { get; set; }
        public int Type { get; set; }
        public int Percent { get; set; }
        public List<string> Commands { get; } = [];

        private static RegistryValueSnapshot Dword(int value) =>
            new(true, RegistryValueKind.DWord, new RegistryCapturedValue(null, value, null, null, null));

        public string ReadContext() => "machine|10.0|RegistryDefault64|S-1-5-18|HKLM";

        public HibernationReservationState Read() => new(Dword(Enabled), Dword(Type), Dword(Percent));

        public ValueTask<WindowsCommandResult> ReserveAsync(bool enable, CancellationToken token)
        {
            Commands.Add(enable ? "on" : "off");
            Enabled = enable ? 1 : 0;
            // Only enabling rewrites the reservation, and turning off leaves type and percent
            // untouched.
            if (enable) (Type, Percent) = (2, 40);
            return ValueTask.FromResult(new WindowsCommandResult(0, string.Empty, string.Empty));
        }

        public void RestoreSetting(string valueName, RegistryValueSnapshot original)
        {
            // Any value name other than HiberFileType is treated as the percent value.
            if (valueName == "HiberFileType") Type = original.Value!.DWordValue!.Value;
            else Percent = original.Value!.DWordValue!.Value;
        }

        /// <summary>
        /// Available space is long.MaxValue, so any capacity check sees room.
        /// </summary>
        public (long Available, ulong Total) ReadCapacity() => (long.MaxValue, 16UL << 30);
    }

    /// <summary>One service key with a Start DWORD.</summary>
    private sealed class ServiceBackend(string path, int start) : IMoldsServiceRegistryBackend, IMoldsServiceRegistryKey
    {
        public int Start { get; set; } = start;

        public string ReadContext() => "test-services";

        public MoldsDynamicRegistryKeySnapshot Read(string selected)
        {
            // The tweak must read only the configured service path.
            Assert.Equal(path, selected);
            return Read();
        }

        public MoldsDynamicRegistryKeySnapshot Read() => new(path, true,
            [new MoldsRegistryValueState("Start", new RegistryValueSnapshot(true, RegistryValueKind.DWord, new RegistryCapturedValue(null, Start, null, null, null)))]);

        /// <summary>
        /// Every name opens this single key.
        /// </summary>
        public IMoldsServiceRegistryKey OpenExisting(string selected) => this;

        public void WriteStart(int value) => Start = value;

        public void RestoreStart(RegistryValueSnapshot original) => Start = original.Value!.DWordValue!.Value;

        public void Flush() { }

        public void Dispose() { }
    }
}
