using System.Diagnostics;
using Molds.Application.Gaming;
using Molds.Application.Licensing;
using Molds.Application.Networking;
using Molds.Application.Presentation;
using Molds.Contracts.Presentation;
using Molds.Core.Storage;
using Molds.Desktop.Bios;
using Molds.Desktop.Services;
using Molds.Desktop.ViewModels;
using Molds.Desktop.ViewModels.Bios;
using Molds.Infrastructure.Gaming;
using Molds.Infrastructure.Storage;
using Molds.Platform.Windows.Apps;
using Molds.Platform.Windows.Benchmarking;
using Molds.Platform.Windows.Catalog;
using Molds.Platform.Windows.Detection;
using Molds.Platform.Windows.Gaming;
using Molds.Platform.Windows.Gpu;
using Molds.Platform.Windows.Licensing;
using Molds.Platform.Windows.Networking;
using Molds.Platform.Windows.Power;
using Molds.Platform.Windows.Tools;

namespace Molds.Desktop.Composition;

/// <summary>
/// The single place where the production object graph is assembled.
/// </summary>
public static class DesktopCompositionRoot
{
    /// <summary>Name of the cross-process lock every General, Game Mode and network transaction takes.</summary>
    private const string OperationGateFileName = "general-safe-action.lock";

    /// <summary>
    /// Creates the shell with the real services: the application data layout and the durable
    /// stores under it, the transaction and restore engines behind the licensed execution
    /// authorizer, the tweak catalog and system detector, the licence service behind the account,
    /// Game Mode, network, BIOS, Play boost and useful-program services.
    /// </summary>
    public static ShellViewModel CreateShellViewModel()
    {
        var layoutProvider = new DefaultApplicationDataLayoutProvider();
        layoutProvider.EnsureUserStorage();
        layoutProvider.EnsureMachineStorage();
        var layout = layoutProvider.GetLayout();

        // Licensing: one vault and one hardware signature for the account and the authorizer, so
        // what the Account page shows and what the engines allow come from the same certificate.
        var vault = new LicenseVaultStore(hwidDigest: () => MoldsHardwareId.ComputeCurrent().Digest);
        var licence = new MoldsLicenseService(
            new AccountProfileStore(),
            vault,
            MoldsHardwareId.ComputeCurrent,
            MoldsHardwareId.ComputeFresh,
            LicenseTrustAnchors.ForProduct,
            persistClockGuard: true);
        // The required tier of a control is read at execution time from the registry the shell
        // fills from its cards, so a Premium or Elite control runs only with a verified licence.
        var authorizer = new MoldsLicensedExecutionAuthorizer(
            MoldsTweakTierRegistry.RequiredTier,
            vault,
            MoldsHardwareId.ComputeCurrent,
            LicenseTrustAnchors.ForProduct);

        // Durable execution state: backups, the journal, reports and the operation gate.
        var backups = new FileBackupStore(layout.BackupsDirectory);
        var journal = new JsonLinesExecutionJournal(layout.JournalPath);
        var transactionReports = new FileTransactionReportStore(layout.TransactionsDirectory);
        // Restore reports sit below the transactions directory, apart from the transaction
        // reports, whose scan would otherwise count them as unreadable.
        var restoreReports = new FileRestoreReportStore(Path.Combine(layout.TransactionsDirectory, "Restores"));
        var operationGate = new FileGeneralSafeActionOperationGate(Path.Combine(layout.RecoveryDirectory, OperationGateFileName));
        var (transactions, restores) = GeneralActionEngineComposition.Create(
            backups,
            journal,
            layout.TransactionsDirectory,
            authorizer: authorizer);

        var systemDetector = new WindowsSystemDetector();
        var tweaks = new WindowsTweakCatalog().CreateAll();
        var shellCatalog = new DesktopShellCatalog();
        var shell = shellCatalog.Create(tweaks.Select(tweak => tweak.Metadata));

        // Game Mode: profiles under the layout, the supervised session runner on the shared
        // engines, and the compatibility check beside the frame telemetry collector.
        var gameExecutableInspector = new WindowsGameExecutableInspector();
        var frameTelemetryCollector = new WindowsPresentMonFrameTelemetryCollector();
        var sessionRunner = WindowsGameModeProcessSessionRunner.CreateSupervised(
            new GameModeProcessPolicyTransactions(transactions, restores, transactionReports, restoreReports, operationGate),
            cancellationToken => systemDetector.DetectFast(cancellationToken));

        var dnsClientCacheRepair = new DnsClientCacheRepairCoordinator(
            new WindowsDnsClientCacheRepairPort(),
            journal,
            transactionReports,
            operationGate);

        var obsReader = new WindowsObsConfigurationReviewReader();
        var viewModel = new ShellViewModel(
            shell,
            shellCatalog,
            systemDetector,
            tweaks,
            new WindowsNetworkEeeBenchmarkRunner(layout.UserRoot, layout.MachineRoot),
            new WindowsGameExecutablePicker(),
            gameExecutableInspector,
            new AtomicJsonGameModeProfileStore(layoutProvider),
            sessionRunner,
            frameTelemetryCollector,
            new WindowsGameModeCompatibilityCheckRunner(gameExecutableInspector, frameTelemetryCollector),
            transactions,
            restores,
            backups,
            transactionReports,
            restoreReports,
            operationGate,
            new WindowsNvidiaSelectedGamePowerReader(),
            dnsClientCacheRepair,
            new WindowsInterruptModerationConfigurationObservationReader(),
            journal.ScanBackupsAsync,
            new InstalledPowerPlanReviewViewModel(
                new InstalledPowerPlanReviewCoordinator(sourcePath => new WindowsExternalPowerPlanInspector(sourcePath)),
                PickPowerPlanSource),
            new ObsConfigurationReviewViewModel(new ObsConfigurationReviewCoordinator(
                (_, includeLocaleRequirements, cancellationToken) =>
                    obsReader.ObserveStandard(includeLocaleRequirements, cancellationToken))),
            () => new AccountViewModel(licence.Profiles, licence));

        viewModel.UsefulProgramLauncher = new WindowsUsefulProgramService();
        viewModel.NvidiaInstallerAssistant = RunNvidiaInstallerAssistantAsync;
        viewModel.ConfigurePlayBoosts(
            new PlayBoostEngine(
                new WindowsPlayBoostRegistryPort(),
                new FilePlayBoostJournalStore(Path.Combine(layout.WorkflowStateDirectory, "play-boosts.journal.json")),
                new WindowsPlayBoostPowerPort(),
                new WindowsPlayBoostProcessPort()),
            Path.Combine(layout.SettingsDirectory, "play-boosts.json"));

        var biosProfiles = new ShellProfileSource();
        viewModel.ConfigureBiosWorkspace(new BiosWorkspaceViewModel(DesktopBiosServices.Create(biosProfiles)), biosProfiles);
        return viewModel;
    }

    /// <summary>Asks for the .pow file the installed power plans are compared with.</summary>
    private static string? PickPowerPlanSource()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a power plan to review",
            Filter = "Power plans (*.pow)|*.pow",
            CheckFileExists = true,
            Multiselect = false
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Runs the wizard assistant beside NVIDIA's installer and ends it when that installer exits,
    /// so the shell, which awaits the assistant after the installer, never waits on a wizard that
    /// is no longer there.
    /// </summary>
    private static async Task RunNvidiaInstallerAssistantAsync(int installerProcessId, CancellationToken cancellationToken)
    {
        Process installer;
        try
        {
            installer = Process.GetProcessById(installerProcessId);
        }
        catch (ArgumentException)
        {
            // The installer has already exited: there is no wizard to drive.
            return;
        }

        using (installer)
        using (var installerRunning = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            var assistant = NvidiaInstallerWizardAssistant.RunAsync(installerProcessId, installerRunning.Token);
            await Task.WhenAny(assistant, installer.WaitForExitAsync(installerRunning.Token)).ConfigureAwait(false);
            installerRunning.Cancel();
            await assistant.ConfigureAwait(false);
        }
    }
}
