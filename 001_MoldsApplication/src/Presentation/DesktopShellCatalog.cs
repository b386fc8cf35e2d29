/*
 * Builds the desktop shell's presentation contracts from tweak metadata and an optional scanned
 * system profile. Create turns each metadata entry into a card through the card factory, drops
 * hidden variants, rewrites one experiment card and sorts the rest, then adds fixed navigation,
 * section, branding and game-mode lists and a GPU lab from the GPU factory. The system overview
 * reads the profile's hardware lists and its string Capabilities dictionary; GetCapability turns a
 * missing or blank key into "Unknown", and KnownValue, JoinNonEmpty, Values and Fact drop blank
 * pieces, so absent data leaves text out instead of showing empty labels. Graphics adapters go
 * through SummaryGraphicsDevices and a vendor-ranking sort before most summaries use them.
 * Contracts are validated where they are built, and the finished shell and overview are validated
 * once more.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Molds.Contracts.Presentation;
using Molds.Core.Domain;

namespace Molds.Application.Presentation;

public sealed class DesktopShellCatalog
{
    public const string ProductName = "MOLDS Tweaks Suite";
    public const string VersionLabel = "v0.85 Preview";

    /// <summary>
    /// _cardFactory converts metadata into cards inside Create. _gpuLabFactory serves both Create
    /// and CreateGpuLab, so one injected factory gives the same GPU lab on both paths.
    /// </summary>
    private readonly TweakCardContractFactory _cardFactory;
    private readonly GpuLabContractFactory _gpuLabFactory;

    /// <summary>
    /// Both factories are optional so callers can supply their own. A null argument falls back to a
    /// new default instance, which means neither field is null once construction finishes.
    /// </summary>
    public DesktopShellCatalog(
        TweakCardContractFactory? cardFactory = null,
        GpuLabContractFactory? gpuLabFactory = null)
    {
        _cardFactory = cardFactory ?? new TweakCardContractFactory();
        _gpuLabFactory = gpuLabFactory ?? new GpuLabContractFactory();
    }

    /// <summary>
    /// Throws on null metadata before any work starts. A null systemProfile is allowed and flows
    /// into both the system overview and the GPU lab, which then build their waiting or empty
    /// forms.
    /// </summary>
    public DesktopShellContract Create(IEnumerable<TweakMetadata> metadata, SystemProfile? systemProfile = null)
    {
        ArgumentNullException.ThrowIfNull(metadata);

        // Hidden variants are filtered on the converted card's Id, so every metadata item still
        // passes through the card factory first. NormalizeExperimentCard runs after the filter and
        // before sorting, which lets a retitled card sort under its new Title. Cards sort by
        // Category's default ordering, then by Title ignoring case, so "alpha" and "Beta" in one
        // category come out in that order.
        var cards = metadata
            .Select(item => _cardFactory.Create(item))
            .Where(item => !IsHiddenInternalVariant(item.Id))
            .Select(NormalizeExperimentCard)
            .OrderBy(item => item.Category)
            .ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // SystemOverview and GpuLab both read the same possibly null profile, so the overview and
        // the GPU lab describe one scan. Navigation, sections, branding and game mode are fixed
        // lists that do not depend on the input.
        var shell = new DesktopShellContract
        {
            ProductName = ProductName,
            VersionLabel = VersionLabel,
            Branding = CreateBranding(),
            Navigation = CreateNavigation(),
            TweakCards = cards,
            SystemOverview = CreateSystemOverview(systemProfile),
            GeneralSections = CreateGeneralSections(),
            ProductAreaSections = CreateProductAreaSections(),
            GpuLab = _gpuLabFactory.Create(systemProfile),
            GameModeFoundation = CreateGameModeFoundation()
        };
        // Runs after every part has been assigned. Each part was already validated by its own
        // builder, so this call checks the assembled shell as a whole.
        shell.Validate();
        return shell;
    }

    /// <summary>
    /// The asset paths use the component resource form inside the Molds.Desktop assembly, so they
    /// resolve only where that assembly's brand assets are packaged. The safe-area percentages are
    /// passed through unchanged and checked by Validate.
    /// </summary>
    public DesktopBrandingContract CreateBranding()
    {
        var branding = new DesktopBrandingContract
        {
            TitleBarAsset = "/Molds.Desktop;component/Assets/Brand/molds-mark-titlebar.png",
            SidebarAsset = "/Molds.Desktop;component/Assets/Brand/molds-mark-sidebar.png",
            HeroAsset = "/Molds.Desktop;component/Assets/Brand/molds-mark-hero.png",
            ApplicationIconAsset = "/Molds.Desktop;component/Assets/Brand/molds-app.ico",
            PreserveAspectRatio = true,
            TitleBarSafeAreaPercent = 14,
            SidebarSafeAreaPercent = 11,
            HeroSafeAreaPercent = 18
        };
        branding.Validate();
        return branding;
    }

    /// <summary>
    /// Holds 26 entries. The 19 public pages pass true for the last argument and show in the
    /// sidebar; the seven ids ending in "-internal" pass false, which keeps them routable as
    /// navigation items while hiding them from the sidebar. Each entry passes true for implemented,
    /// and each one is validated as Item builds it.
    /// </summary>
    public IReadOnlyList<NavigationItemContract> CreateNavigation() =>
    [
        Item("home", UiCategory.Home, "Home", "\uE80F", "System overview, scan status, and primary MOLDS actions.", true, true),
        Item("game-optimization", UiCategory.GameMode, "Game Optimization", "\uE7FC", "Per-game optimization, supervised sessions, measurements, and automatic recovery.", true, true),
        Item("basic", UiCategory.Basic, "Basic", "\uE713", "Gaming, responsiveness, background apps, maintenance, and convenience.", true, true),
        Item("privacy", UiCategory.Privacy, "Privacy", "\uE72E", "Telemetry, personalization, search, app permissions, and privacy controls.", true, true),
        Item("power", UiCategory.Power, "Power", "\uE945", "Windows power behavior, timer policy, USB, and storage power controls.", true, true),
        Item("network", UiCategory.Network, "Network", "\uE839", "Adapter, TCP/IP, network feature, and game-traffic controls.", true, true),
        Item("advanced", UiCategory.Advanced, "Advanced", "\uE90F", "Memory, process scheduling, devices, and advanced system controls.", true, true),
        Item("nvidia", UiCategory.Nvidia, "NVIDIA", "\uE7F4", "NVIDIA driver, latency, power, profile, and diagnostic controls.", true, true),
        Item("radeon", UiCategory.Radeon, "Radeon", "\uE7F4", "AMD Radeon driver, latency, power, and service controls.", true, true),
        Item("mitigations", UiCategory.Mitigations, "Mitigations", "\uEA18", "Security-performance trade-offs and Windows mitigation controls.", true, true),
        Item("services", UiCategory.Services, "Services", "\uE90F", "Service startup controls with explicit feature and recovery trade-offs.", true, true),
        Item("apps", UiCategory.Apps, "Apps", "\uE71D", "Browser and app updaters, background activity and app policies. Each change says what it does and how to undo it.", true, true),
        Item("bios", UiCategory.Bios, "BIOS", "\uE7E8", "Firmware compatibility scan and hardware-gated BIOS controls.", true, true),
        Item("cleanup", UiCategory.Cleanup, "Cleanup", "\uE74D", "Audited cleanup actions with explicit scope.", true, true),
        Item("useful-programs", UiCategory.UsefulPrograms, "Useful Programs", "\uE8A7", "Trusted diagnostic and tuning utilities.", true, true),
        Item("appearance", UiCategory.Appearance, "Appearance", "\uE790", "Windows appearance, File Explorer, and context-menu controls.", true, true),
        Item("profiles", UiCategory.Profiles, "Profiles", "\uE77B", "Reusable MOLDS configuration profiles.", true, true),
        Item("notifications", UiCategory.Notifications, "Notifications", "\uE7F4", "MOLDS notices and operation notifications.", true, true),
        Item("account", UiCategory.Account, "Account", "\uE77B", "Local development account and future licensing state.", true, true),
        Item("dashboard-internal", UiCategory.Dashboard, "Dashboard", "\uE80F", "This PC and the changes MOLDS made on it.", true, false),
        Item("general-internal", UiCategory.General, "General", "\uE7C3", "Every connected setting in one library.", true, false),
        Item("hardware-internal", UiCategory.Hardware, "Hardware", "\uE950", "Hardware inventory: what MOLDS detected on this PC, with the tools and controls for each part.", true, false),
        Item("debloat-internal", UiCategory.Debloat, "Startup & cleanup", "\uE74D", "Cleanup, startup and app removal controls. Each one opens only when its check, backup and restore are ready.", true, false),
        Item("benchmarks-internal", UiCategory.Benchmarks, "Benchmarks", "\uE9D2", "Automatic experiments and evidence reports.", true, false),
        Item("restore-internal", UiCategory.Restore, "Restore", "\uE777", "Transaction history and exact-state recovery.", true, false),
        Item("settings-internal", UiCategory.Settings, "Settings", "\uE713", "Application settings.", true, false)
    ];

    /// <summary>
    /// The five sections use SortOrder 0 to 4, matching their list position, and each uses the same
    /// text for Title and ShortTitle.
    /// </summary>
    public IReadOnlyList<GeneralSectionContract> CreateGeneralSections() =>
    [
        GeneralSectionItem(GeneralSection.Core, "Core", "Core", "Essential Windows and gaming behavior.", "\uE950", 0),
        GeneralSectionItem(GeneralSection.Privacy, "Privacy", "Privacy", "App permissions, personalization, diagnostic experiences, and background data access.", "\uE72E", 1),
        GeneralSectionItem(GeneralSection.QualityOfLife, "Quality of Life", "Quality of Life", "File Explorer, taskbar, accessibility and everyday Windows preferences.", "\uE8D7", 2),
        GeneralSectionItem(
            GeneralSection.Apps,
            "Apps",
            "Apps",
            "Background activity of specific apps, with reversible cleanup. Startup apps are managed separately.",
            "\uE71D",
            3),
        GeneralSectionItem(
            GeneralSection.PowerPlan,
            "Power Plan",
            "Power Plan",
            "Performance power plans for laptops and desktops, with their heat and battery trade-offs stated.",
            "\uE945",
            4)
    ];

    /// <summary>
    /// SortOrder restarts at 0 inside each PageCategory, so it only orders sections that share a
    /// page; the Hardware, Startup &amp; cleanup, Network and Advanced groups each count from zero
    /// on their own.
    /// </summary>
    public IReadOnlyList<ProductAreaSectionContract> CreateProductAreaSections() =>
    [
        // Hardware (5)
        ProductAreaSectionItem(
            UiCategory.Hardware,
            ProductAreaSection.HardwareGpu,
            "GPU",
            "GPU",
            "Detected adapters, verified driver reinstall, recovery evidence, and measured per-game profile policy.",
            "\uE7F4",
            0),
        ProductAreaSectionItem(
            UiCategory.Hardware,
            ProductAreaSection.HardwareCpu,
            "CPU",
            "CPU",
            "Processor topology, scheduling policy, core behavior, and measured power trade-offs.",
            "\uE950",
            1),
        ProductAreaSectionItem(
            UiCategory.Hardware,
            ProductAreaSection.HardwareMemory,
            "Memory",
            "Memory",
            "Memory inventory, pressure, standby behavior, and latency experiments.",
            "\uE968",
            2),
        ProductAreaSectionItem(
            UiCategory.Hardware,
            ProductAreaSection.HardwarePeripherals,
            "Peripherals",
            "Peripherals",
            "Mouse, keyboard, controllers, USB devices, and interruption behavior.",
            "\uE765",
            3),
        ProductAreaSectionItem(
            UiCategory.Hardware,
            ProductAreaSection.HardwareStorage,
            "Storage",
            "Storage",
            "NVMe, TRIM, write policy, indexing, and storage-device health context.",
            "\uEDA2",
            4),

        // Startup & cleanup (4)
        ProductAreaSectionItem(
            UiCategory.Debloat,
            ProductAreaSection.DebloatSystemCleaner,
            "System Cleaner",
            "Cleaner",
            "Preview controlled cleanup targets before deleting temporary data.",
            "\uE74D",
            0),
        ProductAreaSectionItem(
            UiCategory.Debloat,
            ProductAreaSection.DebloatServices,
            "Services",
            "Services",
            "Service startup presets with explicit feature and recovery limits.",
            "\uE90F",
            1),
        ProductAreaSectionItem(
            UiCategory.Debloat,
            ProductAreaSection.DebloatAutoruns,
            "Autoruns",
            "Autoruns",
            "Startup applications, scheduled launch points, and reversible recommendations.",
            "\uE7B8",
            2),
        ProductAreaSectionItem(
            UiCategory.Debloat,
            ProductAreaSection.DebloatUninstall,
            "Uninstall",
            "Uninstall",
            "Application review with dependency, package, and restore information.",
            "\uE71D",
            3),

        // Network (4)
        ProductAreaSectionItem(
            UiCategory.Network,
            ProductAreaSection.NetworkTweaks,
            "Tweaks",
            "Tweaks",
            "Supported TCP and adapter-independent settings with exact current-state detection.",
            "\uE839",
            0),
        ProductAreaSectionItem(
            UiCategory.Network,
            ProductAreaSection.NetworkAdapterTuner,
            "Adapter Tuner",
            "Adapter Tuner",
            "Tune the exact active physical adapter with hardware-aware verification.",
            "\uE968",
            1),
        ProductAreaSectionItem(
            UiCategory.Network,
            ProductAreaSection.NetworkBufferbloat,
            "Bufferbloat",
            "Bufferbloat",
            "Measure loaded latency before recommending queue or router changes.",
            "\uE9D2",
            2),
        ProductAreaSectionItem(
            UiCategory.Network,
            ProductAreaSection.NetworkPriority,
            "Network Priority",
            "Priority",
            "Temporary per-game traffic policy with session-bound restore.",
            "\uE7FC",
            3),

        // Advanced (6)
        ProductAreaSectionItem(
            UiCategory.Advanced,
            ProductAreaSection.AdvancedDevices,
            "Devices",
            "Devices",
            "Advanced device power, interrupt, and driver behavior with compatibility checks.",
            "\uE7F8",
            0),
        ProductAreaSectionItem(
            UiCategory.Advanced,
            ProductAreaSection.AdvancedMsiMode,
            "MSI Mode",
            "MSI Mode",
            "Interrupt-mode inventory and device-specific MSI or MSI-X review.",
            "\uE950",
            1),
        ProductAreaSectionItem(
            UiCategory.Advanced,
            ProductAreaSection.AdvancedSecurity,
            "Security",
            "Security",
            "VBS, Memory Integrity, mitigations, and security-performance trade-offs.",
            "\uEA18",
            2),
        ProductAreaSectionItem(
            UiCategory.Advanced,
            ProductAreaSection.AdvancedTimersAndBcd,
            "Timers & BCD",
            "Timers & BCD",
            "Timer resolution, Dynamic Tick, platform clock, TSC, and boot-policy experiments.",
            "\uE916",
            3),
        ProductAreaSectionItem(
            UiCategory.Advanced,
            ProductAreaSection.AdvancedScheduler,
            "Scheduler",
            "Scheduler",
            "MMCSS, priorities, affinities, and hybrid-CPU session policy.",
            "\uE950",
            4),
        ProductAreaSectionItem(
            UiCategory.Advanced,
            ProductAreaSection.AdvancedExperimental,
            "Experimental",
            "Experimental",
            "High-impact or hardware-dependent options requiring explicit informed consent.",
            "\uE7BA",
            5),
    ];

    /// <summary>
    /// Returns a fixed description of five session features with static status and policy labels;
    /// nothing here reads the system or any session state. IsPreviewOnly is set to true. Each
    /// feature is validated as it is built and the whole contract once more before it is returned.
    /// </summary>
    public GameModeFoundationContract CreateGameModeFoundation()
    {
        var contract = new GameModeFoundationContract
        {
            Features =
            [
                GameModeFeatureItem(
                    "process",
                    "Profiles & Exact Process Session",
                    "Store exact executable identity plus one per-game preset, snapshot the selected bundle into a safe draft, wait for the process, bind the verified PID, and observe exit.",
                    "\uE7BA",
                    "Profiles persisted · journal connected"),
                GameModeFeatureItem(
                    "cpu",
                    "Hybrid CPU Session Policy",
                    "Capture exact priority and process-default CPU Set baselines, apply at most Above Normal plus an optional performance-class preference, and restore both on exit, cancellation, failure, or recovery.",
                    "\uE950",
                    "Active · supervised"),
                GameModeFeatureItem(
                    "latency",
                    "Timer & Latency Session",
                    "Acquire a temporary timer request in MOLDS after exact process verification and release it when supervision ends. Higher timer precision in the external game is not verified.",
                    "\uE916",
                    "Active · MOLDS request"),
                GameModeFeatureItem(
                    "power",
                    "Game Power Session",
                    "Create a temporary AC-only clone of the active power plan, verify supported targets, and restore the original plan plus delete the clone on every terminal path.",
                    "\uE83E",
                    "Active · experimental"),
                GameModeFeatureItem(
                    "network",
                    "Network Game Session",
                    "Create one session-owned Local Computer Policy-based QoS rule for the exact game executable, verify TCP/UDP DSCP marking intent, and explicitly delete the persistent-until-cleanup rule on exit, cancellation, failure, or recovery.",
                    "\uE7FC",
                    "Active · experimental")
            ],
            DetectedGameLabel = "No game selected",
            SessionStateLabel = "Session inactive · no supervised process",
            CpuPolicyLabel = "Process priority armed · optional Prefer Performance Cores CPU Sets remain explicit",
            TimerPolicyLabel = "MOLDS timer request armed · exact-process lifetime · game effect unverified",
            NetworkPolicyLabel = "Temporary exact-path Local Computer QoS policy armed · explicit opt-in only",
            RestorePolicyLabel = "Timer release, exact priority/CPU Set restore, temporary QoS-policy deletion, original power-plan restore, and temporary-plan deletion are required before completion",
            IsPreviewOnly = true
        };
        contract.Validate();
        return contract;
    }

    /// <summary>
    /// Delegates to the same factory Create uses, so a standalone GPU lab matches the one inside a
    /// full shell for the same profile.
    /// </summary>
    public GpuLabContract CreateGpuLab(SystemProfile? profile)
        => _gpuLabFactory.Create(profile);

    /// <summary>
    /// Produces either a waiting overview for a null profile or a fully detected one. Both paths
    /// share the "network" adapter chosen below with the detection items, spec cards and spec rows,
    /// so every view names the same adapter.
    /// </summary>
    public SystemOverviewContract CreateSystemOverview(SystemProfile? profile)
    {
        // Only the text fields, detection items and spec cards are filled on this path.
        // PeripheralsItem, SpecRows, GraphicsAdapters and the three pills keep the contract's
        // defaults, and this object is returned without a Validate call.
        if (profile is null)
            return new SystemOverviewContract
            {
                OperatingSystem = "Waiting for system scan",
                Cpu = "Waiting for system scan",
                Gpu = "Waiting for system scan",
                Memory = "Waiting for system scan",
                Storage = "Waiting for system scan",
                Network = "Waiting for system scan",
                Elevation = "Not checked",
                DetectionItems = CreateWaitingDetectionItems(),
                SpecCards = CreateWaitingSpecCards()
            };

        var gpu = BuildGpuSummary(profile);
        var storage = BuildStorageSummary(profile);
        // Only adapters whose OperationalStatus is "Up", compared ignoring case, are considered.
        // Tweak candidates sort before others, then faster links win. For example, an Up candidate
        // at 1 Gbps is chosen over an Up non-candidate at 2.5 Gbps. With no Up adapter the result
        // is null.
        var activeAdapter = profile.NetworkAdapters
            .Where(adapter => adapter.OperationalStatus.Equals("Up", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(adapter => adapter.IsTweakCandidate)
            .ThenByDescending(adapter => adapter.SpeedBitsPerSecond)
            .FirstOrDefault();
        // FormatSpeed turns a non-positive speed into "Unknown speed", so this summary always
        // carries a speed part. The spec cards and rows omit the speed instead.
        var networkValue = activeAdapter is null
            ? "No active network adapter reported"
            : $"{activeAdapter.Name} · {FormatSpeed(activeAdapter.SpeedBitsPerSecond)}";
        var cpu = BuildCpuSummary(profile);
        var memory = BuildMemorySummary(profile);

        // Every derived list is built from the same profile and the same activeAdapter, so the
        // overview, detection items, cards and rows cannot disagree about which adapter is active.
        var overview = new SystemOverviewContract
        {
            OperatingSystem = $"{profile.OperatingSystem} · {profile.Architecture}",
            Cpu = cpu,
            Gpu = gpu,
            Memory = memory,
            Storage = storage,
            Network = networkValue,
            Elevation = profile.IsElevated ? "Administrator" : "Standard user",
            DetectionItems = CreateDetectionItems(profile, activeAdapter),
            PeripheralsItem = CreatePeripheralsItem(profile),
            SpecCards = CreateOverviewSpecCards(profile, activeAdapter),
            SpecRows = CreateOverviewSpecRows(profile, activeAdapter),
            GraphicsAdapters = CreateDetectedGraphicsAdapters(profile),
            CpuPill = CreateCpuPill(profile),
            MemoryPill = CreateMemoryPill(profile),
            StoragePill = CreateStoragePill(profile),
            // Set only on the profile path, together with every derived field, so that Validate
            // sees a complete overview.
            IsDetected = true
        };
        overview.Validate();
        return overview;
    }

    /// <summary>
    /// Returns null when the profile carries no PeripheralProbeStatus marker, a "Partial detection"
    /// item when the status is anything but "Succeeded" (compared ignoring case), and otherwise an
    /// item that counts and lists input devices.
    /// </summary>
    internal static SystemDetectionItemContract? CreatePeripheralsItem(SystemProfile profile)
    {
        // A non-probe profile (unit tests, simulators) carries no marker — stay silent rather
        // than announce a scan that never happened.
        if (!profile.Capabilities.TryGetValue("PeripheralProbeStatus", out var probeStatus))
            return null;
        if (!probeStatus.Equals("Succeeded", StringComparison.OrdinalIgnoreCase))
            return DetectionItem(
                "peripherals",
                "Peripherals",
                "Mice and keyboards could not be read",
                "\uE765",
                "Partial detection");

        // Kind is compared exactly and case-sensitively, so only "Mouse" and "Keyboard" are
        // counted. With two mice and one keyboard the summary reads "2 pointing devices · 1
        // keyboard"; with none of either it falls back to the no-device text.
        var mice = profile.InputDevices.Count(device => device.Kind == "Mouse");
        var keyboards = profile.InputDevices.Count(device => device.Kind == "Keyboard");
        var summary = mice + keyboards == 0
            ? "No mouse or keyboard reported"
            : $"{mice} pointing {(mice == 1 ? "device" : "devices")} · {keyboards} {(keyboards == 1 ? "keyboard" : "keyboards")}";
        // Identical entries (same Kind, Name and Connection) collapse into one fact; a group of
        // three gets the suffix " · 3 entries". Mice sort first, then by connection and name
        // ignoring case, and at most 12 groups are kept. The query is lazy and runs when WithFacts
        // copies it into an array.
        var facts = profile.InputDevices
            .GroupBy(device => (device.Kind, device.Name, device.Connection))
            .OrderBy(group => group.Key.Kind == "Mouse" ? 0 : 1)
            .ThenBy(group => group.Key.Connection, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.Key.Name, StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .Select(group => Fact(
                group.Key.Kind == "Mouse" ? "Pointing device" : "Keyboard",
                group.Key.Name + " · " + group.Key.Connection
                + (group.Count() > 1 ? $" · {group.Count()} entries" : string.Empty)));
        // The status label states that the list comes from Windows, and WithFacts drops any null
        // facts before validating the copy.
        return WithFacts(DetectionItem("peripherals", "Peripherals", summary, "\uE765", "As listed by Windows"), facts);
    }

    /// <summary>
    /// Uses the same nine ids that CreateDetectionItems returns, in a different order, so a
    /// consumer keyed on id can swap the placeholders for real items.
    /// </summary>
    private static IReadOnlyList<SystemDetectionItemContract> CreateWaitingDetectionItems() =>
    [
        DetectionItem("windows", "Windows Build & Account", "Waiting for read-only scan", "\uE770"),
        DetectionItem("device", "Device Type", "Waiting for read-only scan", "\uE7F8"),
        DetectionItem("gpu", "Graphics", "Waiting for read-only scan", "\uE7FB"),
        DetectionItem("cpu", "Processor", "Waiting for read-only scan", "\uE950"),
        DetectionItem("firmware", "Motherboard & BIOS", "Waiting for read-only scan", "\uE7E8"),
        DetectionItem("memory", "Memory", "Waiting for read-only scan", "\uE968"),
        DetectionItem("storage", "Storage", "Waiting for read-only scan", "\uEDA2"),
        DetectionItem("network", "Network", "Waiting for read-only scan", "\uE839"),
        DetectionItem("power-security", "Power & Security", "Waiting for read-only scan", "\uEA18")
    ];

    /// <summary>
    /// Probe statuses come from capability strings. smartProbe feeds the device, processor and
    /// memory items and storageProbe feeds the storage item. The firmware status is read twice:
    /// once as a ProbeState for the headline text and once as a flag for the status label.
    /// </summary>
    private static IReadOnlyList<SystemDetectionItemContract> CreateDetectionItems(
        SystemProfile profile,
        NetworkAdapterProfile? activeNetwork)
    {
        // GetCapability returns "Unknown" for a missing or blank key, which ReadProbeState maps to
        // NotRequested, so a profile without probe markers shows no status label on these items.
        var smartProbe = ReadProbeState(GetCapability(profile, "SmartSystemProbeStatus"));
        var storageProbe = ReadProbeState(GetCapability(profile, "StorageProbeStatus"));
        // True for any status other than "Unknown" or "Succeeded" (compared ignoring case), so
        // "Deferred" also shows "Partial detection" on the firmware item, while ReadProbeState
        // maps the same value to Checking for the headline text.
        var firmwareProbeStatus = GetCapability(profile, "FirmwareProbeStatus");
        var firmwareProbe = !firmwareProbeStatus.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            && !firmwareProbeStatus.Equals("Succeeded", StringComparison.OrdinalIgnoreCase);
        var windows = profile.OperatingSystem;
        var device = CreateDeviceItem(profile, smartProbe);
        var graphics = BuildGraphicsValue(profile);
        var cpuDetail = CreateProcessorItem(profile, smartProbe);
        var memoryDetail = CreateMemoryItem(profile, smartProbe);
        var storageDetail = CreateStorageItem(profile, storageProbe);
        // The probe state only changes the text when Firmware is null: "not read yet" while the
        // probe is deferred, otherwise "details unavailable".
        var firmware = BuildFirmwareValue(profile, ReadProbeState(firmwareProbeStatus));
        var firmwareDetail = WithFacts(
            DetectionItem(
                "firmware",
                "Motherboard & BIOS",
                firmware,
                "\uE7E8",
                firmwareProbe ? "Partial detection" : null),
            FirmwareFacts(profile));
        var windowsDetail = WithFacts(DetectionItem("windows", "Windows Build & Account", windows, "\uE770", "Read-only"), WindowsFacts(profile));
        var network = CreateNetworkItem(activeNetwork);
        var power = CreatePowerSecurityItem(profile);

        // Fixes the display order: device, processor, graphics, memory, storage, firmware,
        // Windows, network, then power and security. The graphics item gets "Hybrid graphics" as
        // its status when ResolveGraphicsStatus finds two or more vendor families.
        return
        [
            device,
            cpuDetail,
            WithFacts(
                DetectionItem(
                    "gpu",
                    "Graphics",
                    graphics,
                    "\uE7FB",
                    ResolveGraphicsStatus(profile)),
                GraphicsFacts(profile)),
            memoryDetail,
            storageDetail,
            firmwareDetail,
            windowsDetail,
            network,
            power
        ];
    }

    /// <summary>
    /// Builds six cards, each with a headline, a detail line and an optional secondary line. Every
    /// piece goes through JoinNonEmpty, so a value the scan did not report leaves its part out
    /// rather than printing a placeholder, and SpecCard replaces a blank headline with "Not
    /// reported".
    /// </summary>
    internal static IReadOnlyList<OverviewSpecCardContract> CreateOverviewSpecCards(
        SystemProfile profile,
        NetworkAdapterProfile? activeNetwork)
    {
        var processor = profile.ProcessorTopology;
        var physicalCores = processor?.PhysicalCoreCount ?? 0;
        // With 24 physical cores, 8 performance and 16 efficiency the text is "24 Cores (8P +
        // 16E)". If either hybrid count is missing it is "24 Cores". A zero, negative or missing
        // physical count gives null, so the cores part is dropped.
        var cores = physicalCores <= 0
            ? null
            : (processor?.PerformanceCoreCount is int performanceCores
                && processor.EfficiencyCoreCount is int efficiencyCores
                ? $"{physicalCores} Cores ({performanceCores}P + {efficiencyCores}E)"
                : $"{physicalCores} Cores");
        // Falls back to the profile's own logical count when the topology gives none, and a count
        // of zero or less drops the threads part.
        var logicalProcessors = processor?.LogicalProcessorCount ?? profile.LogicalProcessorCount;
        var threads = logicalProcessors > 0 ? $"{logicalProcessors} Threads" : null;
        // Megahertz are divided by 1000 and formatted with the invariant culture and "0.0#": 4700
        // becomes "4.7 GHz" and 4000 becomes "4.0 GHz", so at least one decimal is always shown.
        var clock = processor?.MaximumClockMegahertz is > 0U
            ? (processor.MaximumClockMegahertz.Value / 1000d).ToString("0.0#", CultureInfo.InvariantCulture) + " GHz"
            : null;

        var orderedAdapters = OrderedGraphicsAdapters(profile);
        // Uses the highest-ranked adapter from OrderedGraphicsAdapters. The public version from
        // NvidiaPublicDriverVersion is preferred, and the raw DriverVersion is used when none can
        // be derived. A blank driver version gives no detail line.
        var driver = orderedAdapters.Length == 0 || string.IsNullOrWhiteSpace(orderedAdapters[0].DriverVersion)
            ? null
            : "Driver " + (NvidiaPublicDriverVersion(orderedAdapters[0]) ?? orderedAdapters[0].DriverVersion);
        // Names up to two further adapters as the secondary line. With four adapters A, B, C, D it
        // reads "+ B + C", and D is not shown on this card.
        var additional = orderedAdapters.Length > 1
            ? "+ " + string.Join(" + ", orderedAdapters.Skip(1).Take(2).Select(adapter => adapter.Name.Trim()))
            : null;

        // The installed-module sum is used when modules are listed, otherwise the operating
        // system's physical memory figure. The two can differ, which is why CreateMemoryItem
        // reports the latter separately as usable memory.
        var modules = profile.MemoryModules;
        var capacity = modules.Count > 0
            ? modules.Aggregate(0UL, static (total, module) => total + module.CapacityBytes)
            : profile.PhysicalMemoryBytes;
        var types = modules.Select(static module => module.MemoryType).OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // All non-zero configured speeds come before any rated speed, so rated is used only when
        // no module reports a configured speed. The cast to uint? makes an empty sequence give
        // null instead of 0. Example: configured [0, 5600] and rated [6000] gives 5600.
        var reportedSpeed = modules.Select(static module => module.ConfiguredSpeedMegatransfers).OfType<uint>().Where(static speed => speed != 0)
            .Concat(modules.Select(static module => module.RatedSpeedMegatransfers).OfType<uint>().Where(static speed => speed != 0))
            .Cast<uint?>().FirstOrDefault();
        // Groups modules by exact size, largest first. Two 16 GiB modules and one 8 GiB module
        // give "2 × 16 GB + 1 × 8 GB".
        var moduleDetail = modules.Count == 0 ? null : string.Join(
            " + ",
            modules.GroupBy(static module => module.CapacityBytes)
                .OrderByDescending(static group => group.Key)
                .Select(static group => $"{group.Count()} × {FormatBytes(group.Key)}"));
        // Makers are trimmed, blanks removed and duplicates merged ignoring case. The card shows
        // them only when one or two distinct makers remain, so a mixed set of three or more is
        // left out.
        var makers = modules.Select(static module => module.Manufacturer).OfType<string>()
            .Select(static maker => maker.Trim()).Where(static maker => maker.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        var firmware = profile.Firmware;
        // ShortVendorName strips company suffixes and KnownValue with a null marker only drops
        // blank products. CollapseRepeatedModelCode then shortens doubled model codes. Either half
        // may be missing, and a null Firmware gives a null name.
        var motherboardName = firmware is null ? null : JoinNonEmpty(
            " ",
            ShortVendorName(firmware.MotherboardManufacturer),
            KnownValue(firmware.MotherboardProduct, null) is { } product ? CollapseRepeatedModelCode(product) : null);
        var board = motherboardName;
        var secureBootValue = OnOff(GetCapability(profile, "SecureBootConfigured"));
        var secureBoot = secureBootValue is null ? null : "Secure Boot " + secureBootValue;
        // Produces "BIOS <version> (<boot mode> · Secure Boot On)". The parentheses are omitted
        // when both boot mode and Secure Boot are unknown, and the whole detail is null when the
        // BIOS version is blank.
        var biosDetail = firmware is null || string.IsNullOrWhiteSpace(firmware.BiosVersion)
            ? null
            : JoinNonEmpty(
                " ",
                "BIOS " + firmware.BiosVersion.Trim(),
                JoinNonEmpty(" · ", firmware.BootMode, secureBoot) is { Length: > 0 } biosParts
                    ? "(" + biosParts + ")"
                    : null);

        // The system disk sorts first, then disks by number, so disks[0] is the system disk when
        // one is flagged and otherwise the lowest-numbered disk.
        var disks = profile.StorageDisks
            .OrderByDescending(static disk => disk.IsSystem)
            .ThenBy(static disk => disk.Number)
            .ToArray();
        var systemDisk = disks.FirstOrDefault();
        // A volume flagged as the system volume wins. Without one, the first volume on the chosen
        // disk is used, and the free-space part is dropped when neither exists.
        var systemVolume = profile.StorageVolumes.FirstOrDefault(static volume => volume.IsSystemVolume)
            ?? (systemDisk is null ? null : profile.StorageVolumes.FirstOrDefault(volume => volume.DiskNumber == systemDisk.Number));
        // With no disks the headline comes from BuildStorageSummary, which tells a scan still
        // running from one that failed or found nothing.
        var storage = systemDisk is null ? BuildStorageSummary(profile) : JoinNonEmpty(
            " ",
            FormatStorageBytes(systemDisk.SizeBytes),
            StorageTypeLabel(systemDisk));
        var storageDetail = systemDisk is null ? null : JoinNonEmpty(
            " · ",
            systemVolume is null ? null : FormatStorageBytes(systemVolume.SizeRemainingBytes) + " free",
            StorageHealthLabel(systemDisk.HealthStatus));
        // Counts the other disks: three disks give "+ 2 more drives" and two give "+ 1 more
        // drive".
        var storageMore = disks.Length > 1 ? $"+ {disks.Length - 1} more drive{(disks.Length == 2 ? string.Empty : "s")}" : null;

        var releaseBuild = profile.OperatingSystemVersion.Build;
        // The build number is appended only when it is positive, so a profile without version data
        // shows just the operating system name.
        var systemSpec = releaseBuild > 0
            ? $"{profile.OperatingSystem} (Build {releaseBuild})"
            : profile.OperatingSystem;
        // Unlike the overview's network summary, the speed in parentheses is left off entirely
        // when the adapter reports no positive speed.
        var networkSpec = activeNetwork is null
            ? "No active network adapter reported"
            : activeNetwork.SpeedBitsPerSecond > 0
                ? activeNetwork.Name + " (" + FormatSpeed(activeNetwork.SpeedBitsPerSecond) + ")"
                : activeNetwork.Name;

        // The headline fallbacks tell the cases apart: no adapters, firmware not yet read, and
        // firmware read without a motherboard model. Those states otherwise show as blank text.
        return
        [
            SpecCard(
                "processor",
                "Processor",
                "\uE950",
                profile.CpuName.Trim(),
                JoinNonEmpty(" · ", cores, threads, clock)),
            SpecCard(
                "graphics",
                "Graphics",
                "\uE7F4",
                orderedAdapters.Length == 0 ? "No graphics adapter reported" : orderedAdapters[0].Name.Trim(),
                driver,
                additional),
            SpecCard(
                "memory",
                "Memory",
                "\uE964",
                JoinNonEmpty(
                    " · ",
                    JoinNonEmpty(" ", FormatBytes(capacity), types.Length == 1 ? types[0] : null),
                    reportedSpeed is { } ? $"{reportedSpeed} MT/s" : null),
                JoinNonEmpty(
                    " · ",
                    moduleDetail,
                    makers.Length is > 0 and <= 2 ? string.Join(", ", makers) : null)),
            SpecCard(
                "board",
                "Motherboard & BIOS",
                "\uE7E8",
                string.IsNullOrWhiteSpace(board)
                    ? (firmware is null ? "Motherboard and BIOS not read yet" : "Motherboard model not reported")
                    : board,
                biosDetail),
            SpecCard("storage", "Storage", "\uEDA2", storage, storageDetail, storageMore),
            SpecCard("system", "System & Network", "\uE839", systemSpec, networkSpec)
        ];
    }

    /// <summary>
    /// Builds nine rows, each a list of short values. Values trims each piece and removes blank
    /// ones, so a row can end up with no values at all, for example the board row when Firmware is
    /// null.
    /// </summary>
    internal static IReadOnlyList<OverviewSpecRowContract> CreateOverviewSpecRows(
        SystemProfile profile,
        NetworkAdapterProfile? activeNetwork)
    {
        var version = profile.OperatingSystemVersion;
        // A "DisplayVersion" capability of "Unknown", which is also what GetCapability returns for
        // a missing key, is treated as absent.
        var displayVersion = KnownValue(GetCapability(profile, "DisplayVersion"), "Unknown");
        // The display version is appended only when the operating system name does not already
        // contain it, so it is never shown twice. The build shows a revision only when it is
        // positive ("Build 22631.4169" versus "Build 22631"), the architecture is upper-cased, and
        // the account type is title-cased.
        var windows = Values(
            JoinNonEmpty(" ",
                profile.OperatingSystem.Trim(),
                displayVersion is not null && !profile.OperatingSystem.Contains(displayVersion, StringComparison.OrdinalIgnoreCase)
                    ? displayVersion
                    : null),
            version.Build > 0
                ? version.Revision > 0 ? $"Build {version.Build}.{version.Revision}" : $"Build {version.Build}"
                : null,
            KnownValue(profile.Architecture, "Unknown")?.ToUpperInvariant(),
            TitleCase(KnownValue(profile.ComputerIdentity?.AccountType
                ?? GetCapability(profile, "AccountType"), "Account type unavailable")));
        var identity = profile.ComputerIdentity;
        // The identity's chassis type is used unless it is blank or "Unknown chassis". Only then
        // is the capability read, with "Unknown" dropped.
        var chassis = KnownValue(identity?.ChassisType, "Unknown chassis")
            ?? KnownValue(GetCapability(profile, "ChassisType"), "Unknown");
        var modelValue = KnownValue(identity?.Model, "Unknown model");
        var model = modelValue is null ? null : CollapseRepeatedModelCode(modelValue);
        var power = profile.PowerSource;
        // Gives "chassis (model)" when both are known, otherwise whichever one exists. External
        // power takes precedence over battery, a battery without a percentage reads "Battery
        // Power", and a machine on neither shows no power value.
        var chassisPower = Values(
            chassis is null || model is null ? model ?? chassis : chassis + " (" + model + ")",
            power?.IsOnExternalPower == true
                ? "External Power"
                : power?.HasBattery == true
                    ? power.BatteryPercent is int batteryPercent
                        ? $"Battery {batteryPercent}%"
                        : "Battery Power"
                    : null);
        var graphicsAdapters = OrderedGraphicsAdapters(profile);
        // Adds the public driver version in parentheses only where NvidiaPublicDriverVersion can
        // derive one. Raw Windows driver versions are not shown in this row.
        var graphics = Values(graphicsAdapters.Select(
            adapter => NvidiaPublicDriverVersion(adapter) is { } driverVersion
                ? adapter.Name.Trim() + " (" + driverVersion + ")"
                : adapter.Name.Trim()).ToArray());
        var processor = profile.ProcessorTopology;
        var logicalProcessors = processor?.LogicalProcessorCount ?? profile.LogicalProcessorCount;
        // Uses the same core and thread wording as the processor card, but FormatClock formats
        // with the current culture, whereas the card names the invariant culture explicitly.
        var cpu = Values(
            profile.CpuName.Trim(),
            processor?.PhysicalCoreCount is > 0
                ? processor.PerformanceCoreCount is int performanceCores
                  && processor.EfficiencyCoreCount is int efficiencyCores
                    ? $"{processor.PhysicalCoreCount} Cores ({performanceCores}P + {efficiencyCores}E)"
                    : $"{processor.PhysicalCoreCount} Cores"
                : null,
            logicalProcessors > 0 ? $"{logicalProcessors} Threads" : null,
            FormatClock(processor?.MaximumClockMegahertz));
        var firmware = profile.Firmware;
        var secureBootValue = OnOff(GetCapability(profile, "SecureBootConfigured"));
        var secureBoot = secureBootValue is null ? null : "Secure Boot " + secureBootValue;
        // The BIOS version gains its release date in invariant yyyy-MM-dd form, taken from the UTC
        // instant, and a boot mode of "Unknown" is dropped.
        var board = firmware is null
            ? Values()
            : Values(
                JoinNonEmpty(
                    " ",
                    ShortVendorName(firmware.MotherboardManufacturer),
                    KnownValue(firmware.MotherboardProduct, null) is { } product ? CollapseRepeatedModelCode(product) : null),
                string.IsNullOrWhiteSpace(firmware.BiosVersion)
                    ? null
                    : firmware.BiosReleaseDate is { } releaseDate
                        ? firmware.BiosVersion.Trim() + " (" + releaseDate.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ")"
                        : firmware.BiosVersion.Trim(),
                KnownValue(firmware.BootMode, "Unknown"),
                secureBoot);
        var modules = profile.MemoryModules;
        var capacity = modules.Count > 0
            ? modules.Aggregate(0UL, static (total, module) => total + module.CapacityBytes)
            : profile.PhysicalMemoryBytes;
        var types = modules.Select(static module => module.MemoryType).OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Each of these takes the first non-zero value in module order, not the highest.
        // CreateMemoryItem picks the highest distinct speeds instead, so mixed modules can show
        // different speeds in the row and the detection item.
        var configuredSpeed = modules.Select(static module => module.ConfiguredSpeedMegatransfers).OfType<uint>().Where(static speed => speed != 0).FirstOrDefault();
        var ratedSpeed = modules.Select(static module => module.RatedSpeedMegatransfers).OfType<uint>().Where(static speed => speed != 0).FirstOrDefault();
        // Configured 5600 with rated 6000 gives "5600 MT/s (6000 MT/s rated)", and equal values
        // collapse to one. A capacity of zero drops the size part here, whereas the card prints "0
        // GB" through FormatBytes.
        var memory = Values(
            JoinNonEmpty(" ", capacity > 0 ? FormatBytes(capacity) : null, types.Length == 1 ? types[0] : null),
            configuredSpeed != 0
                ? ratedSpeed != 0U && ratedSpeed != configuredSpeed
                    ? $"{configuredSpeed} MT/s ({ratedSpeed} MT/s rated)"
                    : $"{configuredSpeed} MT/s"
                : ratedSpeed != 0 ? $"{ratedSpeed} MT/s" : null,
            modules.Count == 0
                ? null
                : string.Join(
                    " + ",
                    modules.GroupBy(static module => module.CapacityBytes)
                        .OrderByDescending(static group => group.Key)
                        .Select(static group => $"{group.Count()} × {FormatBytes(group.Key)}")),
            modules.Select(static module => module.Manufacturer).OfType<string>()
                .Select(static maker => maker.Trim()).Where(static maker => maker.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray() is { Length: > 0 and <= 2 } makers
                ? string.Join(", ", makers)
                : null);
        var disks = profile.StorageDisks
            .OrderByDescending(static disk => disk.IsSystem)
            .ThenBy(static disk => disk.Number)
            .ToArray();
        var systemDisk = disks.FirstOrDefault();
        var systemVolume = profile.StorageVolumes.FirstOrDefault(static volume => volume.IsSystemVolume)
            ?? (systemDisk is null ? null : profile.StorageVolumes.FirstOrDefault(volume => volume.DiskNumber == systemDisk.Number));
        // The row leads with bus type and disk name, which the card leaves out, then size, free
        // space on the chosen volume, health and the count of further drives.
        var storage = systemDisk is null
            ? Values(BuildStorageSummary(profile))
            : Values(
                JoinNonEmpty(" ", KnownValue(systemDisk.BusType, "Unknown"), DiskName(systemDisk)),
                FormatStorageBytes(systemDisk.SizeBytes),
                systemVolume is null ? null : FormatStorageBytes(systemVolume.SizeRemainingBytes) + " free",
                StorageHealthLabel(systemDisk.HealthStatus),
                disks.Length > 1 ? $"+ {disks.Length - 1} more drive{(disks.Length == 2 ? string.Empty : "s")}" : null);
        // Bus type "Unknown" is dropped from the interface-type value, and the speed is left out
        // when not positive.
        var network = activeNetwork is null
            ? Values("No active network adapter reported")
            : Values(
                KnownValue(activeNetwork.InterfaceType, "Unknown"),
                activeNetwork.Name.Trim(),
                activeNetwork.SpeedBitsPerSecond > 0 ? FormatSpeed(activeNetwork.SpeedBitsPerSecond) : null);
        var memoryIntegrity = OnOff(GetCapability(profile, "HvciConfigured"));
        // Only the exact strings "Protected" and "Unprotected" produce text. Any other status,
        // including the "Unknown" fallback, leaves the row without a drive-encryption value.
        var bitLocker = GetCapability(profile, "BitLockerProtectionStatus") switch
        {
            "Protected" => "BitLocker Protecting System Drive",
            "Unprotected" => "BitLocker Not Protecting System Drive",
            _ => null
        };
        var security = Values(
            memoryIntegrity is null ? null : "Memory Integrity " + memoryIntegrity,
            bitLocker,
            profile.IsElevated ? "Administrator" : "Standard User");

        // The keys here are not the spec-card keys: this set has separate chassis, CPU and
        // security rows and uses "gpu" and "cpu" instead of "graphics" and "processor".
        return
        [
            SpecRow("windows", "Windows Build & Account", "\uE770", windows),
            SpecRow("chassis", "Chassis & Power", "\uE7F8", chassisPower),
            SpecRow("gpu", "GPU", "\uE7F4", graphics),
            SpecRow("cpu", "CPU", "\uE950", cpu),
            SpecRow("board", "Motherboard & BIOS", "\uE7E8", board),
            SpecRow("memory", "Memory", "\uE964", memory),
            SpecRow("storage", "Storage", "\uEDA2", storage),
            SpecRow("network", "Network", "\uE839", network),
            SpecRow("security", "Security & Isolation", "\uE72E", security)
        ];
    }

    /// <summary>
    /// An 8-core, 16-thread part at 5200 MHz gives "&lt;name&gt; · 8C / 16T · 5.2 GHz". Missing
    /// parts drop out, and the separator between cores and threads disappears with them.
    /// </summary>
    public static string CreateCpuPill(SystemProfile profile)
    {
        var processor = profile.ProcessorTopology;
        var cores = processor?.PhysicalCoreCount is > 0 ? $"{processor.PhysicalCoreCount}C" : null;
        var logical = processor?.LogicalProcessorCount ?? profile.LogicalProcessorCount;
        var threads = logical > 0 ? $"{logical}T" : null;
        return JoinNonEmpty(
            " · ",
            profile.CpuName.Trim(),
            JoinNonEmpty(" / ", cores, threads),
            FormatClock(processor?.MaximumClockMegahertz));
    }

    /// <summary>
    /// Returns a one-line memory summary such as "32 GB DDR5 · 6000 MT/s". The type appears only
    /// when every module with a type reports the same one.
    /// </summary>
    public static string CreateMemoryPill(SystemProfile profile)
    {
        var modules = profile.MemoryModules;
        var capacity = modules.Count > 0
            ? modules.Aggregate(0UL, static (total, module) => total + module.CapacityBytes)
            : profile.PhysicalMemoryBytes;
        var types = modules.Select(static module => module.MemoryType).OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The sequence holds all configured speeds followed by all rated speeds, and
        // FirstOrDefault with the non-zero predicate returns 0 when none is reported, which drops
        // the speed part.
        var speed = modules.Select(static module => module.ConfiguredSpeedMegatransfers)
            .Concat(modules.Select(static module => module.RatedSpeedMegatransfers))
            .OfType<uint>()
            .FirstOrDefault(static value => value != 0);
        return JoinNonEmpty(
            " · ",
            JoinNonEmpty(" ", capacity > 0 ? FormatBytes(capacity) : null, types.Length == 1 ? types[0] : null),
            speed != 0 ? $"{speed} MT/s" : null);
    }

    /// <summary>
    /// Picks the same disk as the spec cards, system disk first and then lowest number. It returns
    /// an empty string when no disks are listed, instead of the probe-aware text
    /// BuildStorageSummary would give.
    /// </summary>
    public static string CreateStoragePill(SystemProfile profile)
    {
        var disk = profile.StorageDisks
            .OrderByDescending(static candidate => candidate.IsSystem)
            .ThenBy(static candidate => candidate.Number)
            .FirstOrDefault();
        return disk is null ? string.Empty : JoinNonEmpty(" ", FormatStorageBytes(disk.SizeBytes), StorageTypeLabel(disk));
    }

    /// <summary>
    /// Maps each ranked adapter to a short vendor key ("nvidia", "amd", "intel" or "other"). The
    /// "Radeon" and "Advanced Micro Devices" checks resolve to the same family as "AMD" inside
    /// IsVendor, so they match the same adapters.
    /// </summary>
    internal static IReadOnlyList<DetectedGraphicsAdapterContract> CreateDetectedGraphicsAdapters(SystemProfile profile)
    {
        var adapters = new List<DetectedGraphicsAdapterContract>();
        adapters.AddRange(OrderedGraphicsAdapters(profile).Select(adapter => new DetectedGraphicsAdapterContract(
            IsVendor(adapter, "NVIDIA") ? "nvidia"
            : IsVendor(adapter, "AMD") || IsVendor(adapter, "Radeon") || IsVendor(adapter, "Advanced Micro Devices") ? "amd"
            : IsVendor(adapter, "Intel") ? "intel"
            : "other",
            adapter.Name.Trim())));
        return adapters;
    }

    /// <summary>
    /// Returns null for a missing or zero clock, so callers can pass it straight to Values or
    /// JoinNonEmpty.
    /// </summary>
    private static string? FormatClock(uint? megahertz) => megahertz is not > 0 ? null
        : $"{megahertz / 1000.0:0.0#} GHz";

    /// <summary>
    /// ToTitleCase leaves words that are entirely upper case unchanged, so "administrator" becomes
    /// "Administrator" but an all-capital value is kept as written.
    /// </summary>
    private static string? TitleCase(string? value) => string.IsNullOrWhiteSpace(value)
        ? null
        : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value.Trim());

    /// <summary>
    /// Each surviving value is trimmed, and the order of the arguments is kept in the resulting
    /// array.
    /// </summary>
    private static string[] Values(params string?[] values) => values
        .Where(static value => !string.IsNullOrWhiteSpace(value))
        .Select(static value => value!.Trim())
        .ToArray();

    private static OverviewSpecRowContract SpecRow(string key, string title, string glyph, string[] values)
    {
        var row = new OverviewSpecRowContract
        {
            Key = key,
            Title = title,
            IconGlyph = glyph,
            Values = values
        };
        row.Validate();
        return row;
    }

    /// <summary>
    /// Uses the same six keys in the same order as CreateOverviewSpecCards, so a view keyed on card
    /// position or key lines up before and after the scan.
    /// </summary>
    private static IReadOnlyList<OverviewSpecCardContract> CreateWaitingSpecCards() =>
    [
        SpecCard("processor", "Processor", "\uE950", "Reading this PC…"),
        SpecCard("graphics", "Graphics", "\uE7F4", "Reading this PC…"),
        SpecCard("memory", "Memory", "\uE964", "Reading this PC…"),
        SpecCard("board", "Motherboard & BIOS", "\uE7E8", "Reading this PC…"),
        SpecCard("storage", "Storage", "\uEDA2", "Reading this PC…"),
        SpecCard("system", "System & Network", "\uE839", "Reading this PC…")
    ];

    /// <summary>
    /// A blank headline becomes "Not reported", and null detail or secondary lines become empty
    /// strings, so the validated card never carries null text.
    /// </summary>
    private static OverviewSpecCardContract SpecCard(
        string key,
        string title,
        string glyph,
        string headline,
        string? detail = null,
        string? secondary = null)
    {
        var card = new OverviewSpecCardContract
        {
            Key = key,
            Title = title,
            IconGlyph = glyph,
            Headline = string.IsNullOrWhiteSpace(headline) ? "Not reported" : headline,
            Detail = detail ?? string.Empty,
            Secondary = secondary ?? string.Empty
        };
        card.Validate();
        return card;
    }

    /// <summary>
    /// Drops the firmware placeholder "To be filled by O.E.M." (ignoring case), then strips known
    /// company suffixes until none matches. "Example Technology Co., Ltd." loses " Co., Ltd." and
    /// then " Technology" in the same pass, leaving "Example".
    /// </summary>
    private static string? ShortVendorName(string? manufacturer)
    {
        var name = KnownValue(manufacturer, "To be filled by O.E.M.");
        if (name is null)
        {
            return null;
        }

        string[] suffixes =
        [
            " COMPUTER INC.", " COMPUTER INC", " Computer Inc.",
            " Corporation", " CORPORATION", " Corp.", " CORP.",
            " Co., Ltd.", " CO., LTD.", " Co.,Ltd.",
            " Technology", " TECHNOLOGY",
            " Inc.", " INC.", " Inc", " Ltd.", " LTD.", " GmbH"
        ];
        // Repeats full passes because one strip can expose a suffix that appears earlier in the
        // list. The loop ends after a pass in which nothing changed.
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var suffix in suffixes)
            {
                // A suffix is removed only when at least two characters would remain in front of
                // it, so "X Inc." is kept as it is while "XY Inc." becomes "XY".
                if (name.Length > suffix.Length + 1 && name.EndsWith(suffix, StringComparison.Ordinal))
                {
                    // TrimEnd also removes the comma left before a suffix, so "Name, Inc." becomes
                    // "Name" rather than "Name,".
                    name = name[..^suffix.Length].TrimEnd(' ', ',');
                    changed = true;
                }
            }
        }

        return name;
    }

    /// <summary>
    /// The internal reading of a probe status string: never asked for, still running, finished, or
    /// anything else.
    /// </summary>
    private enum ProbeState
    {
        NotRequested,
        Checking,
        Ready,
        Failed
    }

    /// <summary>
    /// Matches exact, case-sensitive strings. Any value outside the three listed, including
    /// unexpected casing, counts as Failed and shows "Partial detection".
    /// </summary>
    private static ProbeState ReadProbeState(string status) => status switch
    {
        "Succeeded" => ProbeState.Ready,
        "Deferred" => ProbeState.Checking,
        "Unknown" => ProbeState.NotRequested,
        _ => ProbeState.Failed
    };

    /// <summary>
    /// Ready and NotRequested return null, so a finished probe or a profile without probe markers
    /// adds no status text.
    /// </summary>
    private static string? ProbeStatusLabel(ProbeState state) => state switch
    {
        ProbeState.Checking => "Checking…",
        ProbeState.Failed => "Partial detection",
        _ => null
    };

    /// <summary>
    /// Builds a record copy with the Facts replaced and leaves the input item unchanged. Null facts
    /// are dropped here, which lets the fact generators yield null for missing values, and the copy
    /// is validated again.
    /// </summary>
    private static SystemDetectionItemContract WithFacts(
        SystemDetectionItemContract item,
        IEnumerable<SystemDetectionFactContract?> facts)
    {
        var expanded = item with
        {
            Facts = facts.OfType<SystemDetectionFactContract>().ToArray()
        };
        expanded.Validate();
        return expanded;
    }

    /// <summary>
    /// The build fact is produced even when both numbers are zero, since "0.0" is never blank. The
    /// architecture is lower-cased here, while the spec row upper-cases it.
    /// </summary>
    private static IEnumerable<SystemDetectionFactContract?> WindowsFacts(SystemProfile profile)
    {
        yield return Fact("Build", $"{profile.OperatingSystemVersion.Build}.{profile.OperatingSystemVersion.Revision}");
        yield return Fact("Architecture", profile.Architecture.ToLowerInvariant());
        yield return Fact("Account", profile.ComputerIdentity?.AccountType ?? GetCapability(profile, "AccountType"));
    }

    /// <summary>
    /// The item's value is the collapsed model, else the manufacturer, else a fixed fallback,
    /// followed by the chassis. The Manufacturer fact appears only when a model took the headline,
    /// so the manufacturer is never shown twice.
    /// </summary>
    private static SystemDetectionItemContract CreateDeviceItem(SystemProfile profile, ProbeState smartProbe)
    {
        var identity = profile.ComputerIdentity;
        var manufacturer = KnownValue(identity?.Manufacturer, "Unknown manufacturer");
        var modelValue = KnownValue(identity?.Model, "Unknown model");
        var model = modelValue is null ? null : CollapseRepeatedModelCode(modelValue);
        var family = KnownValue(identity?.SystemFamily, null);
        // value is never null, because of the final fallback, which keeps the Contains check in
        // the Family fact safe.
        var value = model ?? manufacturer ?? "Device identity unavailable";
        var chassis = KnownValue(identity?.ChassisType, "Unknown chassis")
            ?? KnownValue(GetCapability(profile, "ChassisType"), "Unknown");
        var power = profile.PowerSource;
        // A power source that reports neither external power nor a battery gives no power fact,
        // rather than a guess.
        var powerLabel = power is null
            ? null
            : power.IsOnExternalPower
                ? "External power"
                : power.HasBattery
                    ? "Battery power"
                    : null;

        // The icon changes only when IsPortable is false; true and unknown share the other icon.
        // "Portable safeguards" is joined with any probe label, for example "Portable safeguards ·
        // Checking…".
        return DetectionItem(
            "device",
            "Device Type",
            JoinNonEmpty(" · ", value, chassis),
            identity?.IsPortable is false ? "\uEC4E" : "\uE7F8",
            CombineStatus(
                identity?.IsPortable is true ? "Portable safeguards" : null,
                ProbeStatusLabel(smartProbe)),
            Fact("Manufacturer", model is null ? null : manufacturer),
            Fact("Family", family is not null && !value.Contains(family, StringComparison.OrdinalIgnoreCase) ? family : null),
            Fact("Power", powerLabel));
    }

    /// <summary>
    /// Adapters classified as Nvidia or Amd rank 0, those classified as Intel rank 2, and all
    /// others, including ambiguous ones, rank 1. OrderBy is stable, so adapters of equal rank keep
    /// the order SummaryGraphicsDevices gave them.
    /// </summary>
    private static HardwareDevice[] OrderedGraphicsAdapters(SystemProfile profile) => SummaryGraphicsDevices(profile.GraphicsAdapters)
        .OrderBy(static adapter => IsVendor(adapter, "NVIDIA") || IsVendor(adapter, "AMD") || IsVendor(adapter, "Radeon") ? 0
            : IsVendor(adapter, "Intel") ? 2
            : 1)
        .ToArray();

    /// <summary>
    /// Starts from the GPU lab's distinct adapter list and removes repeats. Software display
    /// adapters are then dropped unless nothing else would remain.
    /// </summary>
    internal static HardwareDevice[] SummaryGraphicsDevices(IEnumerable<HardwareDevice> adapters)
    {
        var visible = GpuLabContractFactory.DistinctAdaptersForPresentation(adapters);
        var unique = new List<HardwareDevice>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var adapter in visible)
        {
            // Adapters with an instance id are keyed by it. Otherwise a video-class id yields a
            // "video:" key, and adapters with neither have no key.
            var key = string.IsNullOrWhiteSpace(adapter.DeviceInstanceId)
                ? VideoAdapterKey(adapter.Id) is { } videoKey ? "video:" + videoKey : null
                : "instance:" + adapter.DeviceInstanceId;
            // Adapters without a key are always kept, because they cannot be compared. Keyed ones
            // are kept only the first time their key is seen, ignoring case.
            if (key is null || seen.Add(key))
            {
                unique.Add(adapter);
            }
        }

        var hardware = unique.Where(static adapter => !IsMicrosoftSoftwareDisplay(adapter)).ToArray();
        // If every remaining candidate is a software display path, the detection is degraded
        // rather than proof that the machine has no GPU.
        return hardware.Length > 0 ? hardware : unique.ToArray();
    }

    /// <summary>
    /// Accepts only ids shaped as a braced GUID, a backslash and exactly four ASCII digits, such as
    /// a registry-style "{…}\0001" path, and returns the braced GUID part. Any other shape returns
    /// null.
    /// </summary>
    private static string? VideoAdapterKey(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        // separator must sit exactly five characters from the end, which forces the four-character
        // suffix; a leading or missing backslash fails the first check.
        var separator = id.LastIndexOf('\\');
        if (separator <= 0 || separator != id.Length - 5)
        {
            return null;
        }

        var key = id[..separator];
        // "B" is the braced format, so an unbraced GUID prefix is rejected even when its digits
        // are valid.
        return id[(separator + 1)..].All(char.IsAsciiDigit) && Guid.TryParseExact(key, "B", out _)
            ? key
            : null;
    }

    /// <summary>
    /// Needs both the name prefix and a classification that is ambiguous or falls outside the three
    /// named families. An adapter whose name starts with the prefix but classifies cleanly into one
    /// of those families counts as hardware.
    /// </summary>
    private static bool IsMicrosoftSoftwareDisplay(HardwareDevice adapter) =>
        adapter.Name.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase)
        && GpuVendorFamilyClassifier.Classify(adapter) is { IsAmbiguous: true } or
            { Family: not
                (GpuVendorFamily.Nvidia or GpuVendorFamily.Intel or GpuVendorFamily.Amd) };

    /// <summary>
    /// Lists up to three adapters with their drivers, for example "A · Driver 552.22 + B", and
    /// points to the GPU Lab for the rest: five adapters add " + 2 additional adapter(s); see GPU
    /// Lab".
    /// </summary>
    private static string BuildGraphicsValue(SystemProfile profile)
    {
        var adapters = OrderedGraphicsAdapters(profile);
        if (adapters.Length == 0)
        {
            return "No graphics adapter reported";
        }

        // Each adapter shows its public driver version when one can be derived and its raw Windows
        // version otherwise. Adapters without a driver version show only their name.
        var first = string.Join(" + ", adapters.Take(3).Select(adapter =>
            string.IsNullOrWhiteSpace(adapter.DriverVersion)
                ? adapter.Name
                : adapter.Name + " · Driver " + (NvidiaPublicDriverVersion(adapter) ?? adapter.DriverVersion)));
        return adapters.Length <= 3
            ? first
            : first + $" + {adapters.Length - 3} additional adapter(s); see GPU Lab";
    }

    /// <summary>
    /// Emits one driver fact for each of the first three ranked adapters. A fact is null, and later
    /// dropped, when it has neither a release date nor a derived public version.
    /// </summary>
    private static IEnumerable<SystemDetectionFactContract?> GraphicsFacts(SystemProfile profile)
    {
        var adapters = OrderedGraphicsAdapters(profile).Take(3).ToArray();
        for (var index = 0; index < adapters.Length; index++)
        {
            var adapter = adapters[index];
            // The Windows version is shown only beside a derived public version, because for other
            // adapters that raw version is already the only version text elsewhere.
            yield return Fact(
                GraphicsVendorLabel(adapter, index, adapters) + " driver",
                JoinNonEmpty(
                    " · ",
                    string.IsNullOrWhiteSpace(adapter.DriverDate) ? null : "Released " + adapter.DriverDate,
                    NvidiaPublicDriverVersion(adapter) is null || string.IsNullOrWhiteSpace(adapter.DriverVersion)
                        ? null
                        : "Windows version " + adapter.DriverVersion));
        }
    }

    /// <summary>
    /// Maps the vendor string to a family and requires an unambiguous classification of that
    /// family. An unrecognised vendor string maps to GpuVendorFamily.Other, so it matches any
    /// adapter classified as Other.
    /// </summary>
    private static bool IsVendor(HardwareDevice adapter, string vendor)
    {
        var classification = GpuVendorFamilyClassifier.Classify(adapter);
        return !classification.IsAmbiguous && classification.Family == vendor switch
        {
            "NVIDIA" => GpuVendorFamily.Nvidia,
            "Intel" => GpuVendorFamily.Intel,
            "AMD" or "Radeon" or "Advanced Micro Devices" => GpuVendorFamily.Amd,
            _ => GpuVendorFamily.Other
        };
    }

    /// <summary>
    /// Derives a public version from the Windows driver version of adapters classified as Nvidia. A
    /// version with fewer than four parts has Build or Revision of -1 and is rejected, and
    /// non-numeric text fails TryParse.
    /// </summary>
    private static string? NvidiaPublicDriverVersion(HardwareDevice adapter)
    {
        if (!IsVendor(adapter, "NVIDIA") || !System.Version.TryParse(adapter.DriverVersion, out var version)
            || version.Build < 0 || version.Revision < 0)
        {
            return null;
        }

        // The last digit of Build gives the hundreds and the first two digits of Revision give the
        // rest. "31.0.15.5222" gives 5 × 100 + 52 = 552, returned as "552.22". Results outside 300
        // to 999 return null.
        var leading = version.Build % 10 * 100 + version.Revision / 100;
        if (leading < 300 || leading > 999)
        {
            return null;
        }

        return $"{leading}.{version.Revision % 100:00}";
    }

    /// <summary>
    /// Numbers the label only when several of the shown adapters share a vendor. The number is the
    /// adapter's position among the first three, so same-vendor adapters at positions 1 and 3 are
    /// labelled 1 and 3.
    /// </summary>
    private static string GraphicsVendorLabel(HardwareDevice adapter, int index, IReadOnlyList<HardwareDevice> adapters)
    {
        var vendor = VendorFromAdapterName(adapter);
        var count = adapters.Count(other => VendorFromAdapterName(other) == vendor);
        return count > 1 ? $"{vendor} {index + 1}" : vendor;
    }

    /// <summary>
    /// An ambiguous or Other classification gives the neutral "Adapter", so unclassified adapters
    /// share one label and are numbered together.
    /// </summary>
    internal static string VendorFromAdapterName(HardwareDevice adapter)
    {
        var classification = GpuVendorFamilyClassifier.Classify(adapter);
        return classification.IsAmbiguous ? "Adapter" : classification.Family switch
        {
            GpuVendorFamily.Nvidia => "NVIDIA",
            GpuVendorFamily.Intel => "Intel",
            GpuVendorFamily.Amd => "AMD",
            _ => "Adapter"
        };
    }

    /// <summary>
    /// The Threads fact is always present, because an integer never formats as blank; a zero count
    /// shows "0". The clock is labelled as the base clock, but it comes from MaximumClockMegahertz.
    /// </summary>
    private static SystemDetectionItemContract CreateProcessorItem(SystemProfile profile, ProbeState smartProbe)
    {
        var topology = profile.ProcessorTopology;
        var cores = FormatCoreLabel(topology);
        var clock = topology?.MaximumClockMegahertz is { } megahertz && megahertz > 0
            ? $"{megahertz / 1000.0:0.0#} GHz"
            : null;

        return DetectionItem(
            "cpu",
            "Processor",
            profile.CpuName.Trim(),
            "\uE950",
            ProbeStatusLabel(smartProbe),
            Fact("Cores", cores),
            Fact("Threads", (topology?.LogicalProcessorCount ?? profile.LogicalProcessorCount)
                .ToString(CultureInfo.InvariantCulture)),
            Fact("Base clock", clock),
            Fact("Cache", JoinNonEmpty(" · ",
                FormatCache("L2", topology?.L2CacheKilobytes),
                FormatCache("L3", topology?.L3CacheKilobytes))));
    }

    /// <summary>
    /// 8 physical cores give "8". With 24 physical, 8 performance and 16 efficiency cores it gives
    /// "24 · 8 performance + 16 efficiency". A missing or non-positive physical count gives null.
    /// </summary>
    private static string? FormatCoreLabel(ProcessorTopologyProfile? topology)
    {
        if (topology?.PhysicalCoreCount is not > 0)
        {
            return null;
        }

        if (topology.PerformanceCoreCount is not { } performance
            || topology.EfficiencyCoreCount is not { } efficiency)
        {
            return topology.PhysicalCoreCount.Value.ToString(CultureInfo.InvariantCulture);
        }

        return $"{topology.PhysicalCoreCount} · {performance} performance + {efficiency} efficiency";
    }

    /// <summary>
    /// Whole megabytes print without decimals, other values of 1024 KB or more print with one
    /// optional decimal, and smaller values stay in KB: 32768 gives "L3 32 MB", 1536 gives "L2 1.5
    /// MB" and 512 gives "L2 512 KB".
    /// </summary>
    private static string? FormatCache(string level, uint? kilobytes)
    {
        if (kilobytes is not > 0)
        {
            return null;
        }

        var kilobyteValue = kilobytes.Value;
        // The fractional branch calls ToString without a culture, so its decimal separator follows
        // the current culture.
        return kilobyteValue >= 1024 && kilobyteValue % 1024 == 0
            ? level + " " + (kilobyteValue / 1024) + " MB"
            : kilobyteValue >= 1024
                ? level + " " + (kilobyteValue / 1024d).ToString("0.#") + " MB"
                : level + " " + kilobyteValue + " KB";
    }

    /// <summary>
    /// Motherboard model and BIOS revision are separate user-visible facts. They may be
    /// unavailable on benchmark hosts, virtual machines, or OEM systems with suppressed SMBIOS.
    /// </summary>
    private static string BuildFirmwareValue(SystemProfile profile, ProbeState firmwareProbe)
    {
        // Unlike the spec cards, this joins the raw manufacturer and product without removing
        // suffixes or placeholders.
        var firmware = profile.Firmware;
        if (firmware is null)
        {
            return firmwareProbe == ProbeState.Checking
                ? "Motherboard and BIOS not read yet"
                : "Motherboard and BIOS details unavailable";
        }

        var board = JoinNonEmpty(" ", firmware.MotherboardManufacturer, firmware.MotherboardProduct);
        return string.IsNullOrWhiteSpace(board) ? "Motherboard model not reported" : board;
    }

    /// <summary>
    /// Yields nothing when Firmware is null. Otherwise each fact may be null and is dropped by
    /// WithFacts, for example when no release date was read.
    /// </summary>
    private static IEnumerable<SystemDetectionFactContract?> FirmwareFacts(SystemProfile profile)
    {
        var firmware = profile.Firmware;
        if (firmware is null)
        {
            yield break;
        }

        yield return Fact("BIOS", JoinNonEmpty(" · ", firmware.BiosVersion, firmware.BiosManufacturer));
        yield return Fact("Released",
            firmware.BiosReleaseDate?.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        yield return Fact("Boot mode", firmware.BootMode);
        yield return Fact("Secure Boot",
            OnOff(GetCapability(profile, "SecureBootConfigured")));
    }

    /// <summary>
    /// Speeds here are distinct and sorted highest first, so mixed modules report the fastest
    /// configured and fastest rated speeds.
    /// </summary>
    private static SystemDetectionItemContract CreateMemoryItem(SystemProfile profile, ProbeState smartProbe)
    {
        var modules = profile.MemoryModules;
        var capacity = modules.Count > 0
            ? modules.Aggregate(0UL, static (total, module) => total + module.CapacityBytes)
            : profile.PhysicalMemoryBytes;
        var types = modules.Select(static module => module.MemoryType).OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Zero speeds are removed before Distinct, so a module that reports 0 neither hides nor
        // lowers a real speed.
        var configuredSpeeds = modules.Select(static module => module.ConfiguredSpeedMegatransfers)
            .OfType<uint>()
            .Where(static speed => speed != 0).Distinct()
            .OrderDescending().ToArray();
        var ratedSpeeds = modules.Select(static module => module.RatedSpeedMegatransfers)
            .OfType<uint>()
            .Where(static speed => speed != 0).Distinct()
            .OrderDescending().ToArray();
        var makers = modules.Select(static module => module.Manufacturer).OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var parts = modules.Select(static module => module.PartNumber).OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var formFactors = modules.Select(static module => module.FormFactor).OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Configured 5600 with rated 6000 gives "5600 MT/s · 6000 MT/s rated". Equal values show
        // once, and with only rated speeds the text is "6000 MT/s rated".
        var speedDetail = configuredSpeeds.Length != 0
            ? JoinNonEmpty(
                " · ",
                $"{configuredSpeeds[0]} MT/s",
                ratedSpeeds.Length > 0 && ratedSpeeds[0] != configuredSpeeds[0]
                    ? $"{ratedSpeeds[0]} MT/s rated"
                    : null)
            : ratedSpeeds.Length != 0
                ? $"{ratedSpeeds[0]} MT/s rated"
                : null;
        var moduleDetail = modules.Count == 0
            ? null
            : string.Join(" + ",
                modules.GroupBy(static module => module.CapacityBytes)
                    .OrderByDescending(static group => group.Key)
                    .Select(static group => $"{group.Count()} × {FormatBytes(group.Key)}"));

        // Maker and part number appear only with one or two distinct values, form factor only when
        // exactly one. The Usable fact appears only when modules were listed and the system
        // reported memory, since otherwise the headline already shows that figure.
        return DetectionItem(
            "memory",
            "Memory",
            JoinNonEmpty(" · ", JoinNonEmpty(" ", FormatBytes(capacity), types.Length == 1 ? types[0] : null), speedDetail),
            "\uE964",
            ProbeStatusLabel(smartProbe),
            Fact("Modules", moduleDetail),
            Fact("Maker", makers.Length is > 0 and <= 2 ? string.Join(", ", makers) : null),
            Fact("Part number", parts.Length is > 0 and <= 2 ? string.Join(", ", parts) : null),
            Fact("Form factor", formFactors.Length == 1 ? formFactors[0] : null),
            Fact("Usable", modules.Count > 0 && profile.PhysicalMemoryBytes > 0
                ? FormatBytes(profile.PhysicalMemoryBytes) + " for Windows and apps"
                : null));
    }

    /// <summary>
    /// Returns a probe-aware placeholder item when no disks are listed. Otherwise it summarises the
    /// disks and adds facts for at most four disks and four volumes.
    /// </summary>
    private static SystemDetectionItemContract CreateStorageItem(SystemProfile profile, ProbeState storageProbe)
    {
        var disks = profile.StorageDisks
            .OrderByDescending(static disk => disk.IsSystem)
            .ThenBy(static disk => disk.Number)
            .ToArray();
        if (disks.Length == 0)
        {
            var unavailable = storageProbe switch
            {
                ProbeState.Checking => "Reading drives…",
                ProbeState.Ready => "No drives reported",
                _ => "Storage inventory unavailable"
            };
            return DetectionItem("storage", "Storage", unavailable, "\uEDA2", ProbeStatusLabel(storageProbe));
        }

        var facts = new List<SystemDetectionFactContract?>();
        // The system disk is labelled "System drive"; other disks are labelled by their number, in
        // the same system-first order as the spec cards.
        foreach (var disk in disks.Take(4))
        {
            facts.Add(Fact(
                disk.IsSystem ? "System drive" : $"Drive {disk.Number}",
                JoinNonEmpty(" · ",
                    DiskName(disk),
                    StorageTypeLabel(disk),
                    FormatStorageBytes(disk.SizeBytes),
                    StorageHealthLabel(disk.HealthStatus))));
        }

        // Volumes are taken in profile order and are not limited to the listed disks. Each fact is
        // keyed by drive letter plus a colon.
        foreach (var volume in profile.StorageVolumes.Take(4))
        {
            facts.Add(Fact(volume.DriveLetter + ":", JoinNonEmpty(
                " · ",
                FormatStorageBytes(volume.SizeRemainingBytes) + " free of " + FormatStorageBytes(volume.SizeBytes),
                volume.FileSystem)));
        }

        return DetectionItem(
            "storage",
            "Storage",
            BuildStorageSummary(profile),
            "\uEDA2",
            ProbeStatusLabel(storageProbe),
            facts.ToArray());
    }

    /// <summary>
    /// The status label "Active adapter" appears only when an adapter was chosen. The no-adapter
    /// text mentions a physical adapter, although the adapter selection in CreateSystemOverview
    /// does not filter on that.
    /// </summary>
    private static SystemDetectionItemContract CreateNetworkItem(NetworkAdapterProfile? adapter)
    {
        if (adapter is null)
        {
            return DetectionItem(
                "network",
                "Network",
                "No active physical network adapter reported",
                "\uE839");
        }

        return DetectionItem(
            "network",
            "Network",
            adapter.Name,
            "\uE839",
            "Active adapter",
            Fact("Type", adapter.InterfaceType),
            Fact("Speed", adapter.SpeedBitsPerSecond > 0 ? FormatSpeed(adapter.SpeedBitsPerSecond) : null),
            Fact("Driver", adapter.DriverVersion));
    }

    /// <summary>
    /// The elevation text goes into the status label, and each security fact appears only when its
    /// capability holds a recognised value.
    /// </summary>
    private static SystemDetectionItemContract CreatePowerSecurityItem(SystemProfile profile)
    {
        var power = profile.PowerSource;
        // External power is checked before battery, so a charging laptop reads "External power".
        // Without a power profile the text is "Power unavailable".
        var powerValue = power is null
            ? "Power unavailable"
            : power.IsOnExternalPower
                ? "External power"
                : power.HasBattery
                    ? power.BatteryPercent is int battery ? $"Battery {battery}%" : "Battery power"
                    : "AC state unavailable";
        var elevation = profile.IsElevated ? "Administrator" : "Standard user";
        var secureBootValue = OnOff(GetCapability(profile, "SecureBootConfigured"));
        var secureBoot = secureBootValue is null ? null : Fact("Secure Boot", secureBootValue);
        var hvciValue = OnOff(GetCapability(profile, "HvciConfigured"));
        var hvci = hvciValue is null ? null : Fact("Memory Integrity", hvciValue);
        var bitLockerValue = GetCapability(profile, "BitLockerProtectionStatus");
        var bitLockerState = bitLockerValue switch
        {
            "Protected" => "Protecting the system drive",
            "Unprotected" => "Not protecting the system drive",
            _ => null
        };
        var bitLocker = Fact("BitLocker", bitLockerState);
        var hagsValue = GetCapability(profile, "HagsRegistryMode");
        // Only the strings "2" and "1" are mapped; every other value, including a missing
        // capability, shows "Unknown". Both known values are marked as unverified requests.
        var hags = Fact("GPU scheduling request", hagsValue switch
        {
            "2" => "On requested (unverified)",
            "1" => "Off requested (unverified)",
            _ => "Unknown"
        });

        return DetectionItem(
            "power-security",
            "Power & Security",
            powerValue,
            "\uEA18",
            elevation,
            secureBoot,
            hvci,
            bitLocker,
            hags);
    }

    /// <summary>
    /// Matches "True" and "False" exactly and case-sensitively. Anything else gives null, and
    /// callers take null as a missing fact.
    /// </summary>
    private static string? OnOff(string capability) => capability switch
    {
        "True" => "On",
        "False" => "Off",
        _ => null
    };

    /// <summary>
    /// Without a positive physical core count, this falls back to the name and the profile's
    /// logical count. The detailed form uses the topology's logical count instead.
    /// </summary>
    private static string BuildCpuSummary(SystemProfile profile)
    {
        var topology = profile.ProcessorTopology;
        if (topology?.PhysicalCoreCount is not > 0)
        {
            return $"{profile.CpuName} · {profile.LogicalProcessorCount} logical processors";
        }

        return JoinNonEmpty(" · ", profile.CpuName, FormatCoreSummary(topology), $"{topology.LogicalProcessorCount} threads");
    }

    private static string FormatCoreSummary(ProcessorTopologyProfile topology)
    {
        if (topology.PerformanceCoreCount is { } performanceCores && topology.EfficiencyCoreCount is { } efficiencyCores)
            return $"{topology.PhysicalCoreCount} cores ({performanceCores} performance + {efficiencyCores} efficiency)";
        return $"{topology.PhysicalCoreCount} cores";
    }

    /// <summary>
    /// Names at most two adapters with no driver text, for example "A + B + 1 additional
    /// adapter(s); see GPU Lab" for three adapters.
    /// </summary>
    private static string BuildGpuSummary(SystemProfile profile)
    {
        var adapters = OrderedGraphicsAdapters(profile);
        if (adapters.Length == 0)
        {
            return "No graphics adapter reported";
        }

        var summary = string.Join(" + ", adapters.Take(2).Select(static adapter => adapter.Name));
        return adapters.Length <= 2 ? summary : summary + $" + {adapters.Length - 2} additional adapter(s); see GPU Lab";
    }

    /// <summary>
    /// Reads the unfiltered GraphicsAdapters list, not the deduplicated one. At least two distinct,
    /// unambiguous families among the three named ones give "Hybrid graphics".
    /// </summary>
    private static string? ResolveGraphicsStatus(SystemProfile profile)
    {
        var families = profile.GraphicsAdapters
            .Select(GpuVendorFamilyClassifier.Classify)
            .Where(static classification => !classification.IsAmbiguous &&
                (classification.Family is GpuVendorFamily.Nvidia or GpuVendorFamily.Amd or GpuVendorFamily.Intel))
            .Select(static classification => classification.Family)
            .Distinct().ToArray();
        return families.Length < 2 ? null : "Hybrid graphics";
    }

    /// <summary>
    /// Two 16 GiB DDR5 modules give "32 GB DDR5 · 2 modules". Without listed modules only the
    /// system-reported size is shown.
    /// </summary>
    private static string BuildMemorySummary(SystemProfile profile)
    {
        var modules = profile.MemoryModules;
        if (modules.Count == 0)
        {
            return FormatBytes(profile.PhysicalMemoryBytes);
        }

        var capacity = modules.Aggregate(0UL, static (total, module) => total + module.CapacityBytes);
        var types = modules.Select(static module => module.MemoryType).OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return JoinNonEmpty(
            " · ",
            JoinNonEmpty(" ", FormatBytes(capacity), types.Length == 1 ? types[0] : null),
            $"{modules.Count} module{(modules.Count == 1 ? string.Empty : "s")}");
    }

    /// <summary>
    /// One disk gives its size and type. Several disks give a count and a total in binary units: a
    /// 1 TiB and a 2 TiB disk give "2 drives · 3 TB".
    /// </summary>
    private static string BuildStorageSummary(SystemProfile profile)
    {
        var disks = profile.StorageDisks;
        if (disks.Count == 0)
        {
            // An empty inventory is not the same as an empty machine: the storage probe may not have
            // answered yet (scan still running) or refused the request outright.
            return ReadProbeState(GetCapability(profile, "StorageProbeStatus")) switch
            {
                ProbeState.Checking => "Reading drives…",
                ProbeState.Ready => "No drives reported",
                _ => "Storage inventory unavailable"
            };
        }

        // The single-disk case shows the type label, which the multi-disk total leaves out.
        if (disks.Count == 1)
        {
            return JoinNonEmpty(" ", FormatStorageBytes(disks[0].SizeBytes), StorageTypeLabel(disks[0]));
        }

        // The sum is a ulong, so the total of realistic disk sizes stays exact before
        // FormatStorageBytes converts it.
        var total = disks.Aggregate(0UL, static (sum, disk) => sum + disk.SizeBytes);
        return $"{disks.Count} drives · {FormatStorageBytes(total)}";
    }

    /// <summary>
    /// Prefers the trimmed model and falls back to the trimmed friendly name when the model is
    /// blank.
    /// </summary>
    private static string DiskName(StorageDiskProfile disk) =>
        string.IsNullOrWhiteSpace(disk.Model) ? disk.FriendlyName.Trim() : disk.Model.Trim();

    /// <summary>
    /// An NVMe bus always gives "NVMe SSD", whatever the media type. A blank or "Unknown" bus gives
    /// only a recognised media type, and other buses are joined with it, for example "SATA SSD".
    /// </summary>
    private static string? StorageTypeLabel(StorageDiskProfile disk)
    {
        var bus = KnownValue(disk.BusType, "Unknown");
        var media = disk.MediaType is "SSD" or "HDD" or "SCM" ? disk.MediaType : null;
        return bus switch
        {
            "NVMe" => "NVMe SSD",
            null => media,
            _ => JoinNonEmpty(" ", bus, media)
        };
    }

    /// <summary>
    /// Only three health values map to text. Anything else returns null, so an unrecognised status
    /// is left out instead of shown.
    /// </summary>
    private static string? StorageHealthLabel(string? healthStatus) => healthStatus switch
    {
        "Healthy" => "Healthy",
        "Warning" => "Health warning",
        "Unhealthy" => "Unhealthy",
        _ => null
    };

    /// <summary>
    /// Sizes are binary but labelled GB and TB. A 1,000,000,000,000-byte drive is about 931.3 GiB,
    /// which is below 1024 and rounds to "931 GB"; 2 TiB gives "2 TB".
    /// </summary>
    private static string FormatStorageBytes(ulong bytes)
    {
        var binaryGigabytes = bytes / (1024d * 1024d * 1024d);
        return binaryGigabytes >= 1024
            ? $"{binaryGigabytes / 1024d:0.#} TB"
            : FormatBytes(bytes);
    }

    /// <summary>
    /// Returns null for blank input or an exact match of the marker, ignoring case, and the trimmed
    /// value otherwise. A null marker only filters blanks.
    /// </summary>
    private static string? KnownValue(string? value, string? unknownMarker)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return unknownMarker is not null && value.Equals(unknownMarker, StringComparison.OrdinalIgnoreCase)
            ? null
            : value.Trim();
    }

    /// OEM firmware may fill the model with a repeated code ("84BE_84BE"). Show the code once.
    private static string CollapseRepeatedModelCode(string model)
    {
        // Each space-separated token collapses only when an underscore sits exactly in its middle
        // and both halves are equal. "ABC_ABC" becomes "ABC", while "ABC_ABD" and "AB_ABC" stay as
        // they are; repeated spaces collapse to one.
        return string.Join(
            ' ',
            model.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(static token =>
            {
                var separator = token.IndexOf('_', StringComparison.Ordinal);
                return separator > 0 && token.Length == separator * 2 + 1 && token.AsSpan(0, separator).SequenceEqual(token.AsSpan(separator + 1))
                    ? token[..separator]
                    : token;
            }));
    }

    /// <summary>
    /// Returns null for a blank value so that absent facts disappear where WithFacts or
    /// DetectionItem filter nulls. Otherwise the value is trimmed.
    /// </summary>
    private static SystemDetectionFactContract? Fact(string label, string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : new SystemDetectionFactContract
            {
                Label = label,
                Value = value.Trim()
            };
    }

    /// <summary>
    /// Missing keys and blank values both become the literal "Unknown". That is why callers compare
    /// with "Unknown" or pass it to KnownValue as the marker.
    /// </summary>
    private static string GetCapability(SystemProfile profile, string key)
    {
        return profile.Capabilities.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : "Unknown";
    }

    /// <summary>
    /// Hides a fixed set of card ids (compared ignoring case), every game-mode experiment id, and
    /// the per-app privacy ids except those IsIntegratedCapabilityConsent keeps. The enabled
    /// network experiment is hidden here, so only its disabled sibling reaches
    /// NormalizeExperimentCard.
    /// </summary>
    private static bool IsHiddenInternalVariant(string id)
    {
        if (id.Equals("apps.edge.disable-channel-updates-policy", StringComparison.OrdinalIgnoreCase)
            || id.Equals("apps.chrome.maximum-memory-saver-policy", StringComparison.OrdinalIgnoreCase)
            || id.Equals("apps.brave.maximum-memory-saver-policy", StringComparison.OrdinalIgnoreCase)
            || id.Equals("apps.edge.maximum-efficiency-policy", StringComparison.OrdinalIgnoreCase)
            || id.Equals("experiment.network-eee.eee-enabled", StringComparison.OrdinalIgnoreCase)
            || id.StartsWith("experiment.game-mode.", StringComparison.OrdinalIgnoreCase)
            || (id.StartsWith("privacy.deny-app-", StringComparison.OrdinalIgnoreCase)
                && !IsIntegratedCapabilityConsent(id))
            || id.Equals("privacy.disable-windows-consumer-features", StringComparison.OrdinalIgnoreCase)
            || id.Equals("privacy.browser-edge", StringComparison.OrdinalIgnoreCase)
            || id.Equals("privacy.browser-brave", StringComparison.OrdinalIgnoreCase)
            || id.Equals("privacy.browser-chrome", StringComparison.OrdinalIgnoreCase)
            || id.Equals("privacy.disable-compatibility-telemetry", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Lower-cases the id and checks it against twelve exact ids. Only these per-app privacy cards
    /// stay visible, and any other id with the same prefix is hidden.
    /// </summary>
    private static bool IsIntegratedCapabilityConsent(string id)
        => id.ToLowerInvariant() is "privacy.deny-app-location" or "privacy.deny-app-contacts" or "privacy.deny-app-calendar" or "privacy.deny-app-account-info" or "privacy.deny-app-call-history" or "privacy.deny-app-phone-calls" or "privacy.deny-app-diagnostics" or "privacy.deny-app-email" or "privacy.deny-app-tasks" or "privacy.deny-app-messaging" or "privacy.deny-app-radio-control" or "privacy.deny-app-voice-activation";

    /// <summary>
    /// Only the card with this id, compared after lower-casing, is rewritten; every other card is
    /// returned unchanged. The copy keeps the card's Id and Category and replaces its text, state
    /// and benchmark flag, so it is shown as a measured comparison instead of a plain toggle.
    /// </summary>
    private static TweakCardContract NormalizeExperimentCard(TweakCardContract card)
    {
        if (card.Id.ToLowerInvariant() != "experiment.network-eee.eee-disabled") return card;
        return card with
        {
            Title = "Energy-Efficient Ethernet",
            ShortDescription = "Measures the active network adapter with EEE enabled and disabled, restores the original state, and keeps only a measured recommendation.",
            DetailedDescription = "MOLDS collects repeated latency, jitter, and delivery-rate samples on the same adapter and route. It applies the candidate temporarily, restores the exact previous value, verifies the restored route, and recommends the candidate only when required metrics improve without regression.",
            Tooltip = "Automatically compares EEE enabled and disabled, restores the original adapter state, and keeps the measured winner.",
            State = Molds.Contracts.Presentation.TweakCardState.BenchmarkRequired,
            StateLabel = "Benchmark required",
            ActionLabel = "Run automatic test",
            RequiresBenchmark = true,
            CurrentState = "Detected during the system scan",
            RecommendedState = "Measure both states before deciding"
        };
    }

    /// <summary>
    /// Every navigation entry passes through here, so Validate checks each entry as the list is
    /// built.
    /// </summary>
    private static NavigationItemContract Item(
        string id,
        UiCategory category,
        string title,
        string glyph,
        string description,
        bool implemented,
        bool showInSidebar = true)
    {
        var item = new NavigationItemContract
        {
            Id = id,
            Category = category,
            Title = title,
            IconGlyph = glyph,
            Description = description,
            IsImplemented = implemented,
            ShowInSidebar = showInSidebar
        };
        item.Validate();
        return item;
    }

    /// <summary>
    /// Builds and validates one general section. SortOrder is passed by the caller and is not
    /// checked against list position here.
    /// </summary>
    private static GeneralSectionContract GeneralSectionItem(
        GeneralSection section,
        string title,
        string shortTitle,
        string description,
        string iconGlyph,
        int sortOrder)
    {
        var item = new GeneralSectionContract
        {
            Section = section,
            Title = title,
            ShortTitle = shortTitle,
            Description = description,
            IconGlyph = iconGlyph,
            SortOrder = sortOrder
        };
        item.Validate();
        return item;
    }

    /// <summary>
    /// The page category ties the section to its page, and SortOrder only has meaning among
    /// sections with the same category.
    /// </summary>
    private static ProductAreaSectionContract ProductAreaSectionItem(
        UiCategory pageCategory,
        ProductAreaSection section,
        string title,
        string shortTitle,
        string description,
        string iconGlyph,
        int sortOrder)
    {
        var item = new ProductAreaSectionContract
        {
            PageCategory = pageCategory,
            Section = section,
            Title = title,
            ShortTitle = shortTitle,
            Description = description,
            IconGlyph = iconGlyph,
            SortOrder = sortOrder
        };
        item.Validate();
        return item;
    }

    /// <summary>
    /// Builds and validates one game-mode feature row from fixed text.
    /// </summary>
    private static GameModeFeatureContract GameModeFeatureItem(
        string id,
        string title,
        string description,
        string iconGlyph,
        string statusLabel)
    {
        var item = new GameModeFeatureContract
        {
            Id = id,
            Title = title,
            Description = description,
            IconGlyph = iconGlyph,
            StatusLabel = statusLabel
        };
        item.Validate();
        return item;
    }

    /// <summary>
    /// Null facts in the params array are dropped, so callers can pass the result of Fact directly
    /// even when a value is missing.
    /// </summary>
    private static SystemDetectionItemContract DetectionItem(
        string id,
        string title,
        string value,
        string iconGlyph,
        string? statusLabel = null,
        params SystemDetectionFactContract?[] facts)
    {
        var item = new SystemDetectionItemContract
        {
            Id = id,
            Title = title,
            Value = value,
            IconGlyph = iconGlyph,
            StatusLabel = statusLabel,
            Facts = facts.OfType<SystemDetectionFactContract>().ToArray()
        };
        item.Validate();
        return item;
    }

    /// <summary>
    /// JoinNonEmpty returns an empty string when every part is blank. This turns that case into
    /// null, so the item carries no status label at all.
    /// </summary>
    private static string? CombineStatus(params string?[] values)
    {
        var status = JoinNonEmpty(" · ", values);
        return string.IsNullOrWhiteSpace(status) ? null : status;
    }

    /// <summary>
    /// Skips null and whitespace-only pieces but does not trim the ones it keeps: ("a", null, " ",
    /// "b") with " · " gives "a · b".
    /// </summary>
    private static string JoinNonEmpty(string separator, params string?[] values) =>
        string.Join(separator, values.Where(static value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Zero returns "0 GB" directly. Values of 100 GiB or more round to whole numbers and smaller
    /// ones keep one optional decimal: 128 GiB gives "128 GB" and 1.5 GiB gives "1.5 GB".
    /// </summary>
    private static string FormatBytes(ulong bytes)
    {
        if (bytes == 0) return "0 GB";
        var gigabytes = bytes / (1024d * 1024d * 1024d);
        return gigabytes >= 100
            ? $"{Math.Round(gigabytes):0} GB"
            : $"{gigabytes:0.#} GB";
    }

    /// <summary>
    /// Uses decimal units: 2,500,000,000 gives "2.5 Gbps" and 100,000,000 gives "100 Mbps". Zero or
    /// negative speeds give "Unknown speed".
    /// </summary>
    private static string FormatSpeed(long bitsPerSecond)
    {
        if (bitsPerSecond <= 0) return "Unknown speed";
        if (bitsPerSecond >= 1_000_000_000) return $"{bitsPerSecond / 1_000_000_000d:0.#} Gbps";
        return $"{bitsPerSecond / 1_000_000d:0} Mbps";
    }
}
