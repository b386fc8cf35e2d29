/*
 * Builds the desktop shell's view model: the field initializers set starting text, default
 * selections and one-slot semaphores, and the constructor turns the shell contract into
 * collections, option lists, filtered card views and commands. The constructor runs in a fixed
 * order. It stores the injected services, then wraps the contract's navigation, cards and
 * sections. Next come summaries and metrics, then three filtered views over the single Cards
 * collection, then the commands. Home navigation is selected last. Several selection fields start
 * as placeholder options and are swapped by the constructor for elements of the option arrays it
 * builds.
 */
#pragma warning disable CA1303, CA1305, CA1707, CA1861, CA2000, IDE0032, IDE0060, MOLDS0002, S107, S1313, S2325, S3625, S3628, S6610
using Molds.Application.Presentation;
using Molds.Core.Contracts;
using Molds.Core.Execution;
using Molds.Contracts.Presentation;
using Molds.Desktop.Services;
using Molds.Platform.Windows.Detection;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using System.ComponentModel;

namespace Molds.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    private string _adamWarningDialogTitle = "Important warning";
    private string _adamWarningDialogText = string.Empty;
    private Molds.Platform.Windows.Apps.ApplicationOptimizationLevel _selectedApplicationOptimizationLevel = Molds.Platform.Windows.Apps.ApplicationOptimizationLevel.Balanced;
    private string[] _visibleAppSuiteKeys = Array.Empty<string>();
    private string _appSuiteSearchText = string.Empty;
    /// <summary>
    /// A field initializer cannot touch instance members, so AppSuiteFilterOptions has to be
    /// static, and its first element becomes the starting filter. If that list were empty, indexing
    /// [0] would throw while the type is being constructed.
    /// </summary>
    private SelectionOptionViewModel _selectedAppSuiteFilter = AppSuiteFilterOptions[0];
    private string _appSuiteStatus = string.Empty;
    /// <summary>
    /// Planners and factories are made here with parameterless constructors and are readonly, so
    /// each shell instance keeps the same objects for its whole life.
    /// </summary>
    private readonly Molds.Core.Gaming.GameModeProfilePlanner _gameModeProfilePlanner = new();
    private readonly Molds.Core.Gaming.GameModeProfileDocumentPlanner _gameModeProfileDocumentPlanner = new();
    private readonly Molds.Core.Gaming.GameModeProcessSessionPlanner _gameModeProcessSessionPlanner = new();
    private readonly Molds.Core.Gaming.GameModeRecoveryJournalPlanner _gameModeRecoveryJournalPlanner = new();
    private readonly Molds.Core.Gaming.GameModeSessionEvidenceReportFactory _gameModeSessionEvidenceReportFactory = new();
    private readonly DesktopScanSummaryFactory _scanSummaryFactory = new();
    private readonly OptimizationPlanFactory _optimizationPlanFactory = new();
    private readonly ExecutionExperienceFactory _executionExperienceFactory = new();
    private string _searchText = string.Empty;
    /// <summary>
    /// Status strings start with descriptive text and are shown until an operation writes a new
    /// value.
    /// </summary>
    private string _scanStatus = "Preparing read-only system scan";
    private string _sysMainDetailsSummary = string.Empty;
    private string _generalSearchText = string.Empty;
    /// <summary>
    /// These option objects are only placeholders. The constructor replaces the general, card,
    /// product-area and the four game-mode selections with elements of the option arrays it builds,
    /// so these exact instances do not survive construction.
    /// </summary>
    private SelectionOptionViewModel _selectedGeneralFilter = new("all", "All settings", "");
    private SelectionOptionViewModel _selectedGeneralSort = new("recommended", "Recommended first", "");
    private SelectionOptionViewModel _selectedCardFilter = new("all", "All settings", "");
    private SelectionOptionViewModel _selectedCardSort = new("recommended", "Recommended first", "");
    private string _productAreaSearchText = string.Empty;
    private SelectionOptionViewModel _selectedProductAreaFilter = new("all", "All settings", "");
    private SelectionOptionViewModel _selectedProductAreaSort = new("recommended", "Recommended first", "");
    /// <summary>
    /// The constructor swaps this for the "supervised-baseline" entry from the preset catalog. That
    /// entry also carries a compact description and an icon glyph, which this placeholder lacks.
    /// </summary>
    private SelectionOptionViewModel _selectedGameModePreset = new("supervised-baseline", "Supervised Baseline", "");
    private SelectionOptionViewModel _selectedGameModeCpuSetPolicy = new("windows-managed", "Windows Managed", "");
    private SelectionOptionViewModel _selectedGameModePowerPolicy = new("windows-managed", "Windows Managed", "");
    private SelectionOptionViewModel _selectedGameModeNetworkPolicy = new("windows-managed", "Windows Managed", "");
    private readonly Molds.Application.Gaming.GameModePresentedCheckpointReceipts _gameModePresentedCheckpoints = new();
    /// <summary>
    /// This placeholder status is overwritten in the constructor by the injected collector's
    /// GetStatus(). Field initializers run before the constructor body, so this value is never seen
    /// once construction finishes.
    /// </summary>
    private Molds.Core.Gaming.GameModeFrameTelemetryCollectorStatus _gameModeFrameTelemetryCollectorStatus = new()
    {
        CollectorKind = Molds.Core.Gaming.GameModeFrameTelemetryCollectorKind.PresentMon,
        IsAvailable = false,
        StatusMessage = "PresentMon collector status has not been checked yet."
    };
    private string _gameModeFrameTelemetryProgress = "No frame sample captured for this session.";
    private string _gameModeSetupStatus = "Select the exact game executable to create a safe local profile.";
    /// <summary>
    /// Policy settings are keyed by profile Guid, so a profile has at most one entry.
    /// </summary>
    private readonly Dictionary<Guid, Molds.Core.Gaming.GameModeProfilePolicySettings> _gameModeProfilePolicies = new();
    /// <summary>
    /// Each of these semaphores has an initial and maximum count of 1, so it admits one holder at a
    /// time. A Release with no matching Wait throws SemaphoreFullException. Because there is a
    /// separate gate per kind of work, operations of different kinds do not block one another.
    /// </summary>
    private readonly SemaphoreSlim _gameModeProfileSaveGate = new(1, 1);
    private readonly SemaphoreSlim _gameModePolicySaveGate = new(1, 1);
    private readonly SemaphoreSlim _gameModeProcessSessionSaveGate = new(1, 1);
    private readonly SemaphoreSlim _gameModeRecoveryJournalSaveGate = new(1, 1);
    private readonly SemaphoreSlim _startupScanGate = new(1, 1);
    private readonly SemaphoreSlim _onDemandDetectionGate = new(1, 1);
    private readonly SemaphoreSlim _deferredAuditDetectionGate = new(1, 1);
    private readonly SemaphoreSlim _privacyInfrastructureDeepAuditGate = new(1, 1);
    private readonly SemaphoreSlim _networkDetectionGate = new(1, 1);
    private readonly SemaphoreSlim _advancedMemoryDetectionGate = new(1, 1);
    private readonly SemaphoreSlim _detailedHardwareInventoryGate = new(1, 1);
    private readonly SemaphoreSlim _storageInventoryDetectionGate = new(1, 1);
    private readonly SemaphoreSlim _peripheralInventoryGate = new(1, 1);
    /// <summary>
    /// The startup cache and the on-demand diagnostics are created once and held for the life of
    /// the view model.
    /// </summary>
    private readonly DesktopStartupCache _startupCache = new();
    private readonly OnDemandScanDiagnostics _onDemandDiagnostics = new();
    private IReadOnlyList<TechnicalDetailRowViewModel> _selectedCardTechnicalDetails = Array.Empty<TechnicalDetailRowViewModel>();
    private string _selectedCardTechnicalNote = string.Empty;
    private string _gameModeCompatibilityProgress = "Not checked for this version of the game yet.";
    private readonly Molds.Core.Gaming.GameModePresetBenchmarkPlanner _gameModePresetBenchmarkPlanner = new();
    /// <summary>
    /// The benchmark provider field is typed to the interface but is built here with a concrete
    /// implementation rather than injected through the constructor.
    /// </summary>
    private readonly Molds.Application.Gaming.IGameModeBenchmarkProvider _gameModeBenchmarkProvider = new Molds.Application.Gaming.ManualSceneGameModeBenchmarkProvider();
    private string _gameModePresetBenchmarkMessage = "No smart A/B benchmark is active. MOLDS starts with one warm-up and three measured runs per preset, then requests up to two confirmation runs only when needed.";
    private readonly Molds.Core.Recovery.GeneralSafeActionHistoryPlanner _generalHistoryPlanner = new();
    private readonly GeneralSafeActionRestoreConfirmationFactory _generalRestoreConfirmationFactory = new();
    private string _generalRestoreSearchText = string.Empty;
    private SelectionOptionViewModel _selectedGeneralRestoreFilter = new("all", "All history", "");
    private string _explorerRefreshStatusMessage = string.Empty;

    /// <summary>
    /// The collection has a getter only, so its instance never changes. Only its contents change,
    /// and any binding to it stays attached.
    /// </summary>
    public ObservableCollection<GeneralSafeActionHistoryItemViewModel> GeneralSafeActionHistory { get; } = new();

    /// <summary>
    /// The restore filter options start empty and are assigned through the private setter.
    /// </summary>
    public IReadOnlyList<SelectionOptionViewModel> GeneralRestoreFilterOptions { get; private set; } = Array.Empty<SelectionOptionViewModel>();

    private readonly Molds.Platform.Windows.Gpu.WindowsGpuToolAcquisitionService _gpuToolService = new();
    private readonly Molds.Platform.Windows.Gpu.WindowsGpuRecoveryBundleService _gpuRecoveryBundleService = new();
    private readonly Molds.Platform.Windows.Gpu.WindowsNvidiaOptimizationService _gpuOptimizationService = new();
    private readonly Molds.Platform.Windows.Gpu.WindowsNvidiaProfileService _nvidiaProfileService = new();
    /// <summary>
    /// Tool results use OrdinalIgnoreCase, so keys that differ only in letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, Molds.Platform.Windows.Gpu.GpuToolAcquisitionResult> _gpuToolResults = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _gpuWorkflowSaveGate = new(1, 1);
    private string _gpuLabOperationStatus = "Run Smart Scan before preparing a driver workflow.";
    private string _nvCleanstallToolStatus = "Ready to check, verify and open NVCleanstall.";
    private string _dduToolStatus = "Ready to check, extract and open DDU.";
    private string _gpuOptimizationSearchText = string.Empty;
    private SelectionOptionViewModel _selectedGpuOptimizationFilter = new("all", "Filter", "");
    private SelectionOptionViewModel _selectedGpuOptimizationSort = new("default", "Sort", "");
    /// <summary>
    /// The initial detection value comes from a method called in a field initializer, so that
    /// method must be static.
    /// </summary>
    private Molds.Platform.Windows.Gpu.NvidiaFirstReleaseProfileDetectionResult _nvidiaProfileDetection = CreateInitialNvidiaProfileDetection();
    private string _nvidiaProfileOperationMessage = "The NVIDIA profile state has not been checked on this page yet.";
    private string _gpuOptimizationConfirmationText = string.Empty;
    private readonly SemaphoreSlim _gpuRuntimeRefreshGate = new(1, 1);
    private readonly SemaphoreSlim _nvidiaProfileStatusRefreshGate = new(1, 1);
    private readonly SemaphoreSlim _nvidiaProfileBatchDetectionGate = new(1, 1);

    /// <summary>
    /// Unlike the getter-only collections, the GPU optimization cards collection and its option
    /// lists have private setters and can be replaced as whole objects.
    /// </summary>
    public ObservableCollection<GpuOptimizationCardViewModel> GpuOptimizationCards { get; private set; } = new();

    public IReadOnlyList<SelectionOptionViewModel> GpuOptimizationFilterOptions { get; private set; } = Array.Empty<SelectionOptionViewModel>();

    public IReadOnlyList<SelectionOptionViewModel> GpuOptimizationSortOptions { get; private set; } = Array.Empty<SelectionOptionViewModel>();

    /// <summary>
    /// There are eleven fixed entries. Each one passes an id, a display name, a description, a
    /// source label, a flag and a warning text. Only the two entries whose flag is true carry a
    /// warning text; every other entry passes an empty string.
    /// </summary>
    public IReadOnlyList<MoldsUsefulProgramViewModel> MoldsUsefulPrograms { get; } = new MoldsUsefulProgramViewModel[]
    {
        new("nvidia-profile-inspector", "NVIDIA Profile Inspector", "Opens the verified NVIDIA driver-profile editor managed by MOLDS.", "Profile editor author's GitHub", false, ""),
        new("ddu", "Display Driver Uninstaller (DDU)", "Cleans display-driver packages for a controlled driver reinstall.", "Wagnardsoft", false, ""),
        new("msi-afterburner", "MSI Afterburner", "GPU monitoring, fan curves, clock and voltage tuning.", "MSI website", false, ""),
        new("msi-mode-utility", "MSI Mode Utility", "Inspects and configures Message Signaled Interrupt mode for compatible devices.", "Author's Guru3D thread", true, "MSI Mode Utility is unsigned. MOLDS starts only the exact package its author published (pinned SHA-256), as administrator, when you click. Changing a device's interrupt mode takes effect after a restart and can stop that device from starting; change one device at a time."),
        new("autoruns", "Autoruns (Sysinternals)", "Shows everything configured to start automatically with Windows.", "Microsoft Sysinternals", false, ""),
        new("capframex", "CapFrameX", "Captures frame times, 1% and 0.1% lows to compare your tweaks with real game data.", "CapFrameX website", false, ""),
        new("hwinfo64", "HWiNFO64", "Reads every hardware sensor: temperatures, clocks, power limits and throttling flags.", "HWiNFO website", false, ""),
        new("cru", "Custom Resolution Utility (CRU)", "Adds custom resolutions and refresh rates through the display's EDID overrides.", "Monitor Tests website", false, ""),
        new("adwcleaner", "AdwCleaner", "Scans for adware and potentially unwanted software.", "Malwarebytes", false, ""),
        new("radeon-slimmer", "Radeon Software Slimmer", "Lets AMD users remove optional Radeon software components before installation.", "Slimmer author's GitHub", false, ""),
        new("device-cleanup", "Device Cleanup Tool", "Lists disconnected device instances so old device entries can be reviewed.", "Tool author's website", true, "Device removal can break hardware configuration. MOLDS only starts the tool (its exact package, pinned SHA-256); every removal stays your explicit choice inside it.")
    };

    /// <summary>
    /// The memory and storage page starts on the "all" sub-area.
    /// </summary>
    private string _memoryStorageSubArea = "all";

    public SystemPulseViewModel SystemPulse { get; } = new();

    #region Personalized dashboard
    /// <summary>
    /// The rail source count starts at -1, a value no collection count can take, while the three
    /// rail arrays start empty.
    /// </summary>
    private int _railSourceCount = -1;
    private NavigationItemViewModel[] _railAll = Array.Empty<NavigationItemViewModel>();
    private NavigationItemViewModel[] _railPrimary = Array.Empty<NavigationItemViewModel>();
    private NavigationItemViewModel[] _railTools = Array.Empty<NavigationItemViewModel>();
    #endregion Personalized dashboard
    private string _eliteUnlockFeature = string.Empty;
    /// <summary>
    /// The upgrade tier starts at Elite, and the app update status starts as Checking.
    /// </summary>
    private Molds.Application.Licensing.MoldsTier _upgradeTier = Molds.Application.Licensing.MoldsTier.Elite;
    private string _notificationFilter = "All";
    private Molds.Application.Licensing.MoldsAppUpdateStatus _appUpdateStatus = Molds.Application.Licensing.MoldsAppUpdateStatus.Checking;
    #region NTune features
    /// <summary>
    /// This field is typed to the pipeline interface and is not readonly, so the concrete service
    /// assigned here can be replaced after construction.
    /// </summary>
    private Molds.Platform.Windows.Gpu.INvidiaCleanDriverPipeline _nvidiaCleanDriver = new Molds.Platform.Windows.Gpu.WindowsNvidiaCleanDriverService();
    private Molds.Core.Gpu.NvidiaCleanInstallChoices _nvidiaCleanChoices = Molds.Core.Gpu.NvidiaCleanInstallChoices.Default;
    private string _nvidiaCleanStatus = string.Empty;
    /// <summary>
    /// Both clean-install options start enabled, and the clean-install choices start from the
    /// library's Default value.
    /// </summary>
    private bool _nvidiaCleanAutoRootInstall = true;
    private bool _nvidiaCleanReapplyTweaks = true;
    private string _nvidiaCleanStageDetail = string.Empty;
    #endregion NTune features
    #region Data load wiring

    /// <summary>
    /// This flag starts true, so page activity begins in the dirty state.
    /// </summary>
    private bool _pageActivityDirty = true;
    /// <summary>
    /// The default play-boost settings go through Normalize() before they are stored, so the stored
    /// starting value is the normalized form.
    /// </summary>
    private Molds.Core.Gaming.PlayBoostSettings _playBoostSettings = Molds.Core.Gaming.PlayBoostSettings.Default.Normalize();
    /// <summary>
    /// Entries are value tuples, and these compare both fields. A process id that shows up again
    /// under a different name is therefore a separate entry, and the name comparison is
    /// case-sensitive.
    /// </summary>
    private readonly HashSet<(int ProcessId, string Name)> _autoBoostHandled = new();
    private string _autoBoostStatus = string.Empty;

    /// <summary>
    /// There are three play-boost modes. Their values are "Competitive", "Balanced" and "Custom",
    /// and the third argument is a short subtitle.
    /// </summary>
    public IReadOnlyList<SelectionOptionViewModel> PlayBoostModes { get; } = new SelectionOptionViewModel[]
    {
        new("Competitive", "Competitive Esports", "Max FPS & Lowest Input Lag"),
        new("Balanced", "Balanced Gaming", "Cooler & Quiet"),
        new("Custom", "Custom Profile", "Your own switches")
    };

    private string _preFlightStatus = string.Empty;
    /// <summary>
    /// Pre-flight reads are keyed case-insensitively, so card ids that differ only in letter case
    /// share a slot.
    /// </summary>
    private readonly Dictionary<string, Molds.Contracts.Presentation.TweakCardContract> _preFlightReads = new(StringComparer.OrdinalIgnoreCase);
    private string _profileVaultStatus = string.Empty;

    private string _profileApplyProgress = string.Empty;

    /// <summary>
    /// The delegate is settable so another picker can be plugged in. It defaults to a method group
    /// used in a property initializer, which makes that method static.
    /// </summary>
    public Func<string, string?> PickProfileSavePath { get; set; } = DefaultPickProfileSavePath;

    public Func<string?> PickProfileOpenPath { get; set; } = DefaultPickProfileOpenPath;
    /// <summary>
    /// The two request editors are getter-only and are created once with the shell.
    /// </summary>
    public QosNetworkControlStoredMappingsRequestEditorViewModel QosNetworkControlStoredMappingsRequestEditor { get; } = new();
    private string _restoreAllStatus = string.Empty;

    private string _globalSearchText = string.Empty;

    private IReadOnlyList<GlobalSearchResultViewModel> _globalSearchResults = Array.Empty<GlobalSearchResultViewModel>();

    public SmbClientCacheRequestEditorViewModel SmbClientCacheRequestEditor { get; } = new SmbClientCacheRequestEditorViewModel();

    private string _supportReceiptExportStatus = string.Empty;

    private string _toastMessage = string.Empty;
    #endregion Data load wiring

    /// <summary>
    /// Every argument except the last three is required. The constructor checks shell and eleven of
    /// the services for null directly, and hands the rest to Initialize helpers. The optional
    /// reviews may be null, and so may the account factory.
    /// </summary>
    public ShellViewModel(
        Molds.Contracts.Presentation.DesktopShellContract shell,
        DesktopShellCatalog shellCatalog,
        WindowsSystemDetector systemDetector,
        IReadOnlyList<ITweak> tweaks,
        Molds.Application.Experiments.Network.INetworkEeeBenchmarkRunner networkEeeBenchmarkRunner,
        IGameExecutablePicker gameExecutablePicker,
        Molds.Platform.Windows.Gaming.WindowsGameExecutableInspector gameExecutableInspector,
        Molds.Application.Gaming.IGameModeProfileStore gameModeProfileStore,
        Molds.Application.Gaming.IGameModeProcessSessionRunner gameModeProcessSessionRunner,
        Molds.Application.Gaming.IGameModeFrameTelemetryCollector gameModeFrameTelemetryCollector,
        Molds.Application.Gaming.IGameModeCompatibilityCheckRunner gameModeCompatibilityCheckRunner,
        TweakTransactionEngine generalActionTransactionEngine,
        TweakRestoreEngine generalActionRestoreEngine,
        IBackupStore generalActionBackupStore,
        ITransactionReportStore transactionReportStore,
        IRestoreReportStore restoreReportStore,
        IGeneralSafeActionOperationGate generalActionOperationGate,
        Molds.Application.Gpu.INvidiaSelectedGamePowerReader nvidiaSelectedGamePowerReader,
        Molds.Application.Networking.DnsClientCacheRepairCoordinator dnsClientCacheRepair,
        Molds.Core.Devices.IInterruptModerationConfigurationObservationReader interruptModerationReader,
        Func<CancellationToken, ValueTask<Molds.Core.Recovery.GeneralSafeActionJournalScan>> generalHistoryJournalReader,
        InstalledPowerPlanReviewViewModel? powerPlanReview = null,
        ObsConfigurationReviewViewModel? obsConfigurationReview = null,
        Func<AccountViewModel>? accountFactory = null)
    {
        // Set before anything below can read Account (the card filters read the tier), so the
        // first account is the licensed one the composition root hands in.
        AccountFactory = accountFactory;
        // The contract's Validate() runs before any of its members are read, so a contract that
        // fails validation stops construction before any state is built from it.
        ArgumentNullException.ThrowIfNull(shell);
        shell.Validate();
        // The power plan and OBS reviews are stored as given and can stay null.
        PowerPlanReview = powerPlanReview;
        ObsConfigurationReview = obsConfigurationReview;
        // Each required dependency throws ArgumentNullException with its own parameter name, so
        // the exception names exactly which argument was missing.
        _shellCatalog = shellCatalog ?? throw new ArgumentNullException(nameof(shellCatalog));
        _systemDetector = systemDetector ?? throw new ArgumentNullException(nameof(systemDetector));
        _tweaks = tweaks ?? throw new ArgumentNullException(nameof(tweaks));
        _generalHistoryJournalReader = generalHistoryJournalReader ?? throw new ArgumentNullException(nameof(generalHistoryJournalReader));
        _networkEeeBenchmarkRunner = networkEeeBenchmarkRunner ?? throw new ArgumentNullException(nameof(networkEeeBenchmarkRunner));
        _gameExecutablePicker = gameExecutablePicker ?? throw new ArgumentNullException(nameof(gameExecutablePicker));
        _gameExecutableInspector = gameExecutableInspector ?? throw new ArgumentNullException(nameof(gameExecutableInspector));
        _gameModeProfileStore = gameModeProfileStore ?? throw new ArgumentNullException(nameof(gameModeProfileStore));
        _gameModeProcessSessionRunner = gameModeProcessSessionRunner ?? throw new ArgumentNullException(nameof(gameModeProcessSessionRunner));
        _gameModeFrameTelemetryCollector = gameModeFrameTelemetryCollector ?? throw new ArgumentNullException(nameof(gameModeFrameTelemetryCollector));
        _gameModeCompatibilityCheckRunner = gameModeCompatibilityCheckRunner ?? throw new ArgumentNullException(nameof(gameModeCompatibilityCheckRunner));
        // The six transaction, restore, backup, report and gate services go as one group into
        // InitializeGeneralSafeActions instead of being checked here.
        InitializeGeneralSafeActions(generalActionTransactionEngine, generalActionRestoreEngine, generalActionBackupStore, transactionReportStore, restoreReportStore, generalActionOperationGate);
        // This runs after the collector has been null-checked and stored, and it replaces the
        // placeholder status with the collector's real one.
        _gameModeFrameTelemetryCollectorStatus = _gameModeFrameTelemetryCollector.GetStatus();
        _systemOverview = shell.SystemOverview;
        // The GPU lab is initialized from the contract's GpuLab section, and only after that are
        // its Elite commands gated.
        InitializeGpuLab(shell.GpuLab);
        GateEliteGpuLabCommands();
        InitializeNvidiaSelectedGamePowerInspection(nvidiaSelectedGamePowerReader);
        InitializeDnsClientCacheRepair(dnsClientCacheRepair);
        InitializeInterruptModerationInspection(interruptModerationReader);

        ProductName = shell.ProductName;
        VersionLabel = shell.VersionLabel;
        Branding = shell.Branding;
        // Navigation and Cards wrap the contract items one to one, in contract order.
        Navigation = new ObservableCollection<NavigationItemViewModel>(shell.Navigation.Select(item => new NavigationItemViewModel(item)));
        Cards = new ObservableCollection<TweakCardViewModel>(shell.TweakCards.Select(item => new TweakCardViewModel(item)));
        // ToDictionary throws ArgumentException on a duplicate key. With OrdinalIgnoreCase, two
        // cards with ids "Foo" and "foo" make construction fail.
        _cardsById = Cards.ToDictionary(card => card.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var card in Cards)
        {
            // Every card's required tier is registered by id in a registry reached through its
            // type name.
            MoldsTweakTierRegistry.Register(card.Id, card.RequiredTier);
        }

        // OrderBy is stable. Two sections with SortOrder 2 therefore keep the order they had in
        // the contract, and both come after a section with SortOrder 1.
        GeneralSections = new ObservableCollection<GeneralSectionViewModel>(
            shell.GeneralSections
                .OrderBy(section => section.SortOrder)
                .Select(section => new GeneralSectionViewModel(section)));
        // Product-area sections are grouped by PageCategory first, and SortOrder only orders
        // sections inside the same category.
        ProductAreaSections = new ObservableCollection<ProductAreaSectionViewModel>(
            shell.ProductAreaSections
                .OrderBy(section => section.PageCategory)
                .ThenBy(section => section.SortOrder)
                .Select(section => new ProductAreaSectionViewModel(section)));

        GameModeFoundation = shell.GameModeFoundation;
        GameModeProfiles = new ObservableCollection<Molds.Core.Gaming.GameModeProfile>();
        // Preset options follow the catalog's definition order. Each one gets a compact
        // description and an icon glyph looked up by its id.
        GameModePresetOptions = Molds.Core.Gaming.GameModePresetCatalog.CreateDefinitions()
            .Select(definition => new SelectionOptionViewModel(
                definition.Id,
                definition.Label,
                GetCompactGameModePresetDescription(definition.Id),
                GetGameModePresetIconGlyph(definition.Id)))
            .ToArray();
        // First() throws InvalidOperationException unless the catalog defines
        // "supervised-baseline". The match is Ordinal, so a differently cased id would not count.
        _selectedGameModePreset = GameModePresetOptions.First(option => option.Value.Equals("supervised-baseline", StringComparison.Ordinal));

        // For the CPU set, power and network policies, each has two options. Index 0 is
        // "windows-managed" and becomes the starting choice, and the second option is labelled
        // experimental.
        GameModeCpuSetPolicyOptions = new SelectionOptionViewModel[]
        {
            new("windows-managed", "Windows Managed", ""),
            new("prefer-performance", "Prefer Performance Cores · Experimental", "")
        };
        _selectedGameModeCpuSetPolicy = GameModeCpuSetPolicyOptions[0];
        GameModePowerPolicyOptions = new SelectionOptionViewModel[]
        {
            new("windows-managed", "Windows Managed", ""),
            new("molds-performance-ac", "MOLDS Performance (AC) · Experimental", "")
        };
        _selectedGameModePowerPolicy = GameModePowerPolicyOptions[0];
        GameModeNetworkPolicyOptions = new SelectionOptionViewModel[]
        {
            new("windows-managed", "Windows Managed", ""),
            new("molds-game-traffic-priority", "MOLDS Game Traffic Priority · Experimental", "")
        };
        _selectedGameModeNetworkPolicy = GameModeNetworkPolicyOptions[0];

        // There are nine filter values, and "all" at index 0 is the starting filter.
        GeneralFilterOptions = new SelectionOptionViewModel[]
        {
            new("all", "All settings", ""),
            new("available", "Available on this PC", ""),
            new("active", "Active", ""),
            new("owned", "Changed by MOLDS", ""),
            new("recommended", "Recommended", ""),
            new("optional", "Optional", ""),
            new("advanced", "Advanced", ""),
            new("experimental", "Experimental", ""),
            new("warnings", "Warnings", "")
        };
        // There are four sort values, and "recommended" at index 0 is the starting sort.
        GeneralSortOptions = new SelectionOptionViewModel[]
        {
            new("recommended", "Recommended first", ""),
            new("category", "By category", ""),
            new("name", "Name A-Z", ""),
            new("risk", "Highest risk first", "")
        };
        // The card and product-area pages reuse the same arrays as the general page, so every
        // page's index 0 is the same option object.
        CardFilterOptions = GeneralFilterOptions;
        CardSortOptions = GeneralSortOptions;
        ProductAreaFilterOptions = GeneralFilterOptions;
        ProductAreaSortOptions = GeneralSortOptions;
        _selectedGeneralFilter = GeneralFilterOptions[0];
        _selectedGeneralSort = GeneralSortOptions[0];
        _selectedCardFilter = CardFilterOptions[0];
        _selectedCardSort = CardSortOptions[0];
        _selectedProductAreaFilter = ProductAreaFilterOptions[0];
        _selectedProductAreaSort = ProductAreaSortOptions[0];

        // Any pending network EEE recovery state is applied before the summary and plan below are
        // built from the cards.
        ApplyPendingNetworkEeeRecoveryState();
        // The summary and plan are built from the card contracts as they arrived in the shell
        // contract. The plan is stamped with the current UTC time at construction.
        _scanSummary = _scanSummaryFactory.Create(Cards.Select(card => card.Contract), null, false);
        _optimizationPlan = _optimizationPlanFactory.Create(Cards.Select(card => card.Contract), DateTimeOffset.UtcNow);
        _executionExperience = _executionExperienceFactory.CreateIdlePreview("Optimization execution preview");
        // Both metric collections are created before RefreshSystemMetrics and
        // RefreshSmartSystemMetrics run.
        SystemMetrics = new ObservableCollection<SystemMetricViewModel>();
        SmartSystemMetrics = new ObservableCollection<SystemMetricViewModel>();
        RefreshSystemMetrics();
        RefreshSmartSystemMetrics();
        RefreshGeneralSectionCounts();
        RefreshProductAreaSectionCounts();

        // The three views wrap the same Cards collection. Each has its own filter and sort, so
        // narrowing one page leaves the others unchanged, while all of them show the same card
        // objects.
        CardsView = new ListCollectionView(Cards);
        CardsView.Filter = FilterCard;
        if (CardsView is ListCollectionView cardsListView)
        {
            // PropertyGroupDescription looks up the property by its string name. If
            // AdamSectionLabel were renamed, the grouping would quietly yield no groups instead of
            // failing to compile.
            cardsListView.GroupDescriptions.Add(new PropertyGroupDescription("AdamSectionLabel"));
        }

        GeneralCardsView = new ListCollectionView(Cards);
        GeneralCardsView.Filter = FilterGeneralCard;
        ProductAreaCardsView = new ListCollectionView(Cards);
        ProductAreaCardsView.Filter = FilterProductAreaCard;
        // The page sync and page activity hooks are attached after all three views exist and
        // before the first sorts are applied.
        AttachCardPageSync();
        AttachPageActivity();
        ApplyCardSort();
        ApplyGeneralSort();
        ApplyProductAreaSort();

        // Commands wrap methods or lambdas. Where a second delegate is passed, it decides whether
        // the command can execute.
        NavigateCommand = new RelayCommand(Navigate);
        OpenWorkspaceCommand = new RelayCommand(OpenWorkspace);
        OpenDetailsCommand = new RelayCommand(OpenDetails);
        CloseDetailsCommand = new RelayCommand(_ =>
        {
            IsDetailsTechnicalInventoryExpanded = false;
            IsDetailsOpen = false;
        });
        // The async commands discard their Task with "_ =". A fault therefore stays on that Task
        // and does not reach the command's caller. Rescan reuses InitializeAsync and is allowed
        // only while CanStartScan is true.
        RescanCommand = new RelayCommand(_ => _ = InitializeAsync(), _ => CanStartScan);
        OpenPlanCommand = new RelayCommand(_ => NavigateToCategory(UiCategory.Dashboard));
        OpenBenchmarksCommand = new RelayCommand(_ => NavigateToCategory(UiCategory.Benchmarks));
        OpenRestoreCommand = new RelayCommand(_ => NavigateToCategory(UiCategory.Restore));
        // A preview can start only while no execution is running and the execution overlay is
        // closed.
        PreviewExecutionCommand = new RelayCommand(
            _ => _ = PreviewExecutionAsync(),
            _ => !IsExecutionRunning && !IsExecutionOverlayOpen);
        CloseExecutionCommand = new RelayCommand(_ => CloseExecutionOverlay(), _ => CanCloseExecution);
        RequestNetworkEeeBenchmarkCommand = new RelayCommand(RequestNetworkEeeBenchmark, CanRequestNetworkEeeBenchmark);
        // Confirming needs the consent prompt open, no live benchmark running, and a runner whose
        // UnavailableReason is null. Cancel needs only the first two.
        ConfirmNetworkEeeBenchmarkCommand = new RelayCommand(
            _ => _ = RunNetworkEeeBenchmarkAsync(),
            _ => IsBenchmarkConsentOpen && !IsLiveBenchmarkRunning && _networkEeeBenchmarkRunner.UnavailableReason is null);
        CancelNetworkEeeBenchmarkCommand = new RelayCommand(
            _ => IsBenchmarkConsentOpen = false,
            _ => IsBenchmarkConsentOpen && !IsLiveBenchmarkRunning);
        SelectGeneralSectionCommand = new RelayCommand(SelectGeneralSection);
        SelectProductAreaSectionCommand = new RelayCommand(SelectProductAreaSection);
        ToggleUserMenuCommand = new RelayCommand(_ => IsUserMenuOpen = !IsUserMenuOpen);
        CloseUserMenuCommand = new RelayCommand(_ => IsUserMenuOpen = false);
        OpenSettingsFromUserMenuCommand = new RelayCommand(_ =>
        {
            IsUserMenuOpen = false;
            NavigateToCategory(UiCategory.Settings);
        });
        OpenSmartDetectionFromUserMenuCommand = new RelayCommand(_ =>
        {
            IsUserMenuOpen = false;
            NavigateToCategory(UiCategory.Home);
        });

        // Adding a profile is blocked by any of five busy states: setup, a running process
        // session, pending recovery, an active preset benchmark, or a running compatibility check.
        AddGameProfileCommand = new RelayCommand(
            _ => _ = AddGameProfileAsync(),
            _ => !IsGameModeSetupBusy
                && !IsGameModeProcessSessionRunning
                && !HasPendingGameModeRecovery
                && !IsGameModePresetBenchmarkActive
                && !IsGameModeCompatibilityCheckRunning);
        // Removal adds one condition to those five guards: a profile must be selected.
        RemoveGameProfileCommand = new RelayCommand(
            _ => _ = RemoveSelectedGameProfileAsync(),
            _ => SelectedGameProfile is not null
                && !IsGameModeSetupBusy
                && !IsGameModeProcessSessionRunning
                && !HasPendingGameModeRecovery
                && !IsGameModePresetBenchmarkActive
                && !IsGameModeCompatibilityCheckRunning);
        ConfirmGameModeIdentityCommand = new RelayCommand(
            _ => _ = ConfirmSelectedGameIdentityAsync(),
            _ => CanConfirmSelectedGameIdentity);
        // Preparing a session also needs the selected profile's identity to be current and its
        // compatibility to allow a session.
        PrepareGameModeSessionCommand = new RelayCommand(
            _ => _ = PrepareGameModeSessionAsync(),
            _ => SelectedGameProfile is not null
                && IsSelectedGameModeIdentityCurrent
                && IsGameModeSessionCompatibilityAllowed
                && !IsGameModeSetupBusy
                && !IsGameModeProcessSessionRunning
                && !HasPendingGameModeRecovery
                && !IsGameModePresetBenchmarkActive
                && !IsGameModeCompatibilityCheckRunning);
        // Starting a session needs a prepared session draft. The active-benchmark block is lifted
        // only when a benchmark draft has been prepared for the next step, so a benchmark can move
        // ahead run by run.
        StartGameModeProcessSessionCommand = new RelayCommand(
            _ => _ = StartGameModeProcessSessionAsync(),
            _ => _gameModeSessionDraft is not null
                && IsGameModeSessionCompatibilityAllowed
                && !IsGameModeSetupBusy
                && !IsGameModeProcessSessionRunning
                && !IsGameModeCompatibilityCheckRunning
                && !HasPendingGameModeRecovery
                && (!IsGameModePresetBenchmarkActive || HasPreparedGameModePresetBenchmarkDraftForNextStep));
        CancelGameModeProcessSessionCommand = new RelayCommand(
            _ => CancelGameModeProcessSession(),
            _ => IsGameModeProcessSessionRunning);
        RecoverGameModeSessionCommand = new RelayCommand(
            _ => _ = RecoverGameModeSessionAsync(),
            _ => CanAttemptGameModeRecovery);
        // Capturing and cancelling frame telemetry follow their own flags rather than the session
        // guards.
        CaptureGameModeFrameTelemetryCommand = new RelayCommand(
            _ => StartGameModeFrameTelemetryCapture(),
            _ => CanCaptureGameModeFrameTelemetry);
        CancelGameModeFrameTelemetryCommand = new RelayCommand(
            _ => CancelGameModeFrameTelemetry(),
            _ => IsGameModeFrameTelemetryRunning);
        // The compatibility and preset benchmark commands are created by their own helpers, after
        // the session commands.
        InitializeGameModeCompatibilityCommands();
        InitializeGameModePresetBenchmarkCommands();

        // FirstOrDefault gives null when the contract has no sections, so both selections can
        // start empty.
        SelectedGeneralSection = GeneralSections.FirstOrDefault();
        SelectedProductAreaSection = ProductAreaSections.FirstOrDefault();
        // First() throws unless the shell contract carries a navigation item for the Home
        // category, so that entry is a precondition of constructing the shell; it is set last so
        // any selection side effects see every collection, view and command already built.
        SelectedNavigation = Navigation.First(item => item.Category == UiCategory.Home);
    }
}
