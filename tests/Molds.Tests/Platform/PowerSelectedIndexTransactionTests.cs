using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Power;
using Molds.Core.Storage;
using Molds.Infrastructure.Storage;
using Molds.Platform.Windows.Power;
using Molds.Platform.Windows.Registry;

namespace Molds.Tests.Platform;

public sealed class PowerSelectedIndexTransactionTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per run; being static, the test and FakeSession see the same scheme.
    /// </summary>
    private static readonly Guid Scheme = Guid.NewGuid();
    private static readonly SelectedPowerIndexDefinition Boost = SelectedPowerIndexDefinitions.Find("power.aggressive-boost-ac")!;
    private readonly string _root = Directory.CreateTempSubdirectory("molds-power-").FullName;
    /// <summary>
    /// AC and DC both start at 1, so any movement of DC shows up in the assertions.
    /// </summary>
    private readonly FakeSession _plan = new(Boost) { Ac = 1, Dc = 1 };

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Status 0 lets the write land and AC becomes 2; status 5 leaves AC untouched, the transaction
    /// rolls back and AC stays 1. DC stays 1 either way.
    /// </summary>
    [Theory]
    [InlineData(0u, TransactionStatus.Succeeded, 2u)]
    [InlineData(5u, TransactionStatus.FailedAndRolledBack, 1u)]
    public async Task Selected_ac_index_is_written_verified_and_restored_without_touching_dc(
        uint writeStatus, TransactionStatus expected, uint acAfterApply)
    {
        _plan.WriteStatus = writeStatus;
        var tweak = new SelectedPowerIndexAcTweak(Boost, new WindowsSelectedPowerIndexController(
            WindowsSelectedPowerSettingAcController.ForTesting(Boost, () => Scheme, _ => _plan)));
        var backups = new FileBackupStore(Path.Combine(_root, "backups"));
        using var journal = new JsonLinesExecutionJournal(Path.Combine(_root, "journal.jsonl"));
        // Restore reuses the same backups, journal and evidence coordinator, so it sees the
        // checkpoints written during apply.
        var evidence = new ResourceMutationEvidenceCoordinator(backups, journal, new AtomicJsonResourceMutationCheckpointStore(_root));

        var report = await new TweakTransactionEngine(backups, journal, resourceEvidence: evidence)
            .ExecuteAsync([tweak], TestSystem.Profile(), new ExecutionOptions { Mode = ExecutionMode.Apply, AdvancedConsent = true });

        Assert.Equal(expected, report.Status);
        Assert.Equal(acAfterApply, _plan.Ac);
        Assert.Equal(1u, _plan.Dc);
        if (expected != TransactionStatus.Succeeded) return;
        _plan.WriteStatus = 0;
        var restore = await new TweakRestoreEngine(backups, journal, resourceEvidence: evidence)
            .RestoreAsync(tweak, TestSystem.Profile(), report.Tweaks.Single().Backup!);
        Assert.Equal(RestoreStatus.Succeeded, restore.Status);
        Assert.Equal(1u, _plan.Ac);
    }

    /// <summary>One active plan holding the selected setting; a write changes only the AC index.</summary>
    private sealed class FakeSession(SelectedPowerIndexDefinition definition) : ISelectedPowerSettingAcSession
    {
        private const string Schemes = @"\REGISTRY\MACHINE\SYSTEM\ControlSet001\Control\Power\User\PowerSchemes";

        public uint Ac { get; set; }
        public uint Dc { get; set; }
        public uint WriteStatus { get; set; }

        public ProcessorIdleAcResourceBinding ReadBinding()
        {
            // The binding's paths nest the scheme, subgroup and setting GUIDs, in "D" format,
            // under the PowerSchemes key.
            var scheme = Schemes + "\\" + Scheme.ToString("D");
            var subgroup = scheme + "\\" + definition.Subgroup.ToString("D");
            return new ProcessorIdleAcResourceBinding(
                new RegistryAccountContextObservation(new string('A', 64), new string('B', 64)),
                new string('C', 64), Schemes, scheme, subgroup, subgroup + "\\" + definition.Setting.ToString("D"));
        }

        public Guid ReadActiveSchemeGuid() => Scheme;

        /// <summary>
        /// Only the AC and DC indices are modelled; the other two fields are always 0.
        /// </summary>
        public PowerSettingIndices ReadSetting() => new(Ac, 0, Dc, 0);

        public uint WriteAc(uint value)
        {
            // A nonzero status leaves Ac unchanged and is returned as the result, as a refused
            // write would be.
            if (WriteStatus == 0) Ac = value;
            return WriteStatus;
        }

        public uint ActivateCurrentScheme() => 0;

        public void Dispose()
        {
        }
    }
}
