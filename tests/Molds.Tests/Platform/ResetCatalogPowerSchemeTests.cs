using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Storage;
using Molds.Platform.Windows.Power;
using Molds.Platform.Windows.Recovery;

namespace Molds.Tests.Platform;

/// <summary>
/// The Windows default reset of the power scheme selection, wrapped as the reset catalog wraps it,
/// through the transaction and restore engines over an in-memory plan list: the reset selects
/// Balanced (recreating it when missing) and leaves a receipt that reselects the saved plan, unless
/// another plan was selected after the reset.
/// </summary>
public sealed class ResetCatalogPowerSchemeTests : IDisposable
{
    /// <summary>
    /// Two random plans that stand apart from Balanced. The test starts with MoldsPlan active.
    /// </summary>
    private static readonly Guid MoldsPlan = Guid.NewGuid();
    private static readonly Guid OtherPlan = Guid.NewGuid();
    private readonly string _root = Directory.CreateTempSubdirectory("molds-reset-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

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

    [Theory]
    [InlineData(true, false, RestoreStatus.Succeeded)]
    [InlineData(false, false, RestoreStatus.Succeeded)]
    [InlineData(true, true, RestoreStatus.Rejected)]
    public async Task Reset_selects_balanced_and_its_receipt_reselects_the_saved_plan(
        bool balancedInstalled, bool selectedLater, RestoreStatus expected)
    {
        var schemes = new HashSet<Guid> { MoldsPlan, OtherPlan };
        // When Balanced is not installed, the reset has to recreate it through the add delegate
        // before selecting it.
        if (balancedInstalled) schemes.Add(BalancedPowerSchemeSelectionReset.Balanced);
        var active = MoldsPlan;
        var metadata = new TweakMetadata
        {
            Id = "molds.power.performance-plan",
            Name = "MOLDS Performance Power Plan",
            Description = "Selects the MOLDS performance plan.",
            Classification = TweakClassification.HardwareSpecific | TweakClassification.VersionSensitive,
            Decision = ProductDecision.Advanced,
            Reversibility = Reversibility.ComplexRecovery,
        };
        // The delegates are, in order: read the active plan, test whether a plan exists, create a
        // plan, and select a plan. Selecting a missing plan throws IOException, so Balanced must
        // exist before it is selected.
        var power = new BalancedPowerSchemeSelectionReset(metadata, () => active, schemes.Contains,
            scheme => schemes.Add(scheme), scheme => active = schemes.Contains(scheme) ? scheme : throw new IOException("No such plan."));
        // The same object is passed for both parameters. The definition is looked up by metadata
        // id, and the null-forgiving operator assumes a definition exists for it.
        var reset = WindowsDefaultResetTweak.Create(power, power, WindowsDefaultTransportResetDefinitions.Find(metadata.Id)!);
        var backups = new FileBackupStore(Path.Combine(_root, "backups"));
        using var journal = new JsonLinesExecutionJournal(Path.Combine(_root, "journal.jsonl"));

        var report = await new TweakTransactionEngine(backups, journal)
            .ExecuteAsync([reset], System, new ExecutionOptions { Mode = ExecutionMode.Apply, AdvancedConsent = true });

        Assert.Equal(TransactionStatus.Succeeded, report.Status);
        Assert.Equal(BalancedPowerSchemeSelectionReset.Balanced, active);
        // The stored backup must be recognised as a power scheme selection receipt.
        var receipt = await backups.LoadAndVerifyAsync(report.Tweaks.Single().Backup!, CancellationToken.None);
        Assert.True(WindowsDefaultTransportResetDefinitions.IsReceipt(receipt, WindowsDefaultResetTransport.PowerSchemeSelection));
        // Selecting another plan after the reset makes restore reject, and OtherPlan stays active.
        if (selectedLater) active = OtherPlan;

        var restore = await new TweakRestoreEngine(backups, journal).RestoreAsync(reset, System, report.Tweaks.Single().Backup!);

        Assert.Equal(expected, restore.Status);
        Assert.Equal(selectedLater ? OtherPlan : MoldsPlan, active);
    }
}
