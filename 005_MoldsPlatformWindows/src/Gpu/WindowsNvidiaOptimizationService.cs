/*
 * Holds a fixed catalog of GPU tuning cards and the registry logic that inspects, applies and
 * undoes the registry-backed ones. Detect and DetectMany resolve the current display-adapter
 * targets, then compare each target value with the card's desired DWORD. Apply saves a verified
 * JSON backup of the exact prior values under the user's local application data before any write,
 * writes and reads back every value, and rolls back from that backup on mismatch or exception.
 * Restore replays the backup only while every value still equals the desired one. The engine-clock
 * card also shares an RMElcg value with other consumers through _rmElcgOwner, so it acquires
 * before writing and releases after restoring.
 */
using Microsoft.Win32;
using System.Security.Principal;
using System.Text.Json;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// The platform attribute makes the platform analyzer warn when a caller is not guarded for this
/// Windows version; every registry and WindowsIdentity call below depends on Windows.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsNvidiaOptimizationService
{
    /// <summary>
    /// This is the only instance state. Detect, the composite apply and the composite restore all
    /// ask this owner whether the engine-clock card is an active consumer of the shared RMElcg
    /// value. Every other member is static and works only from the registry and the backup files.
    /// </summary>
    private readonly WindowsNvidiaCanonicalRegistryStateOwner _rmElcgOwner =
        WindowsNvidiaCanonicalRegistryStateOwner.CreateRmElcgOwner();
    /// <summary>
    /// Every backup is written and read with these options, so the property names on disk follow
    /// the web defaults: camelCase names and case-insensitive reading. Switching to other options
    /// would change the names that existing backup files are matched against.
    /// </summary>
    private static readonly JsonSerializerOptions BackupJson = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// The id of the one card whose Detect result carries a dynamic P-state policy state.
    /// IsDynamicPstatePolicy compares against it case-insensitively.
    /// </summary>
    public const string DynamicPstatePolicyId = "force-p0-state";
    /// <summary>
    /// Base key for the one Machine mutation on the driver's service key. Holding it as a constant
    /// keeps the catalog and any backups using the same path text.
    /// </summary>
    private const string NvidiaServicePath = @"SYSTEM\CurrentControlSet\Services\nvlddmkm";
    /// <summary>
    /// Key for the four Log*Entries Machine mutations. The resolved path text is copied into
    /// backups and later compared during ownership checks, so it must not change while old backups
    /// still exist.
    /// </summary>
    private const string NvidiaParametersPath = @"SYSTEM\CurrentControlSet\Services\nvlddmkm\Parameters";

    /// <summary>
    /// Ids must be unique ignoring case, because GetRequired uses Single. RegistryControl cards
    /// carry registry mutations. Guide and CriticalWarning cards carry none and only report a fixed
    /// message. A `with` block that sets ApplyBlockReason makes Apply refuse the card before any
    /// check or write. Restore does not consult that reason, so values owned through an older
    /// backup can still be undone. Adapter(...) entries expand at run time to one value per
    /// resolved display adapter. The RMElcg member of the engine-clock group is handled by the
    /// shared owner, not by this list.
    /// </summary>
    public static IReadOnlyList<NvidiaOptimizationDefinition> Definitions { get; } =
    [
        RegistryControl(
            id: "disable-geforce-driver-update",
            title: "Disable NVIDIA driver update notifications",
            description: "Direct configuration requires a verified NVIDIA app preference. Manage driver-update notifications in the app's Settings until compatibility is confirmed.",
            iconGlyph: "\uE896",
            classification: GpuOptimizationClassification.SafeAction,
            risk: GpuOptimizationRisk.Low,
            scopeLabel: "Current user",
            restartLabel: "App restart",
            evidenceLabel: "NVIDIA companion-app preference",
            warning: "",
            mutations: [User(@"SOFTWARE\NVIDIA Corporation\Global\GFExperience", "NotifyNewDisplayUpdates", 0)]) with
        {
            ApplyBlockReason = "Direct Apply is unavailable until this preference is verified for the installed NVIDIA app. Use the app's notification settings."
        },
        RegistryControl(
            id: "disable-nvidia-tray-startup",
            title: "Disable NVIDIA tray startup",
            description: "Direct configuration requires a verified NVIDIA tray preference. Review the tray icon in NVIDIA Control Panel until compatibility is confirmed.",
            iconGlyph: "\uE7BA",
            classification: GpuOptimizationClassification.SafeAction,
            risk: GpuOptimizationRisk.Low,
            scopeLabel: "Current user",
            restartLabel: "Sign out",
            evidenceLabel: "Supplied Ultimate corpus; component-dependent",
            warning: "",
            mutations: [User(@"SOFTWARE\NVIDIA Corporation\NvTray", "StartOnLogin", 0)]) with
        {
            ApplyBlockReason = "Direct Apply is unavailable until this preference is verified for the installed tray component. Use the supported application's tray controls."
        },
        Guide(
            id: "per-app-high-performance-gpu",
            title: "Per-game high-performance GPU",
            description: "Opens Windows Graphics settings for a manual per-game GPU preference. No game or GPU is selected automatically.",
            iconGlyph: "\uE7F4",
            classification: GpuOptimizationClassification.SafeAction,
            risk: GpuOptimizationRisk.Low,
            scopeLabel: "Per game",
            restartLabel: "Restart game",
            evidenceLabel: "Microsoft Windows Graphics settings",
            actionKind: GpuOptimizationActionKind.WindowsGraphicsSettings),
        Guide(
            id: "windowed-game-optimizations",
            title: "Optimizations for windowed games",
            description: "Opens Windows Graphics settings to review per-game exceptions. The global preference is available in General > Core; no game setting is changed here.",
            iconGlyph: "\uE7C1",
            classification: GpuOptimizationClassification.SafeAction,
            risk: GpuOptimizationRisk.Low,
            scopeLabel: "Windows / per game",
            restartLabel: "Restart game",
            evidenceLabel: "Microsoft Support",
            actionKind: GpuOptimizationActionKind.WindowsGraphicsSettings),
        Guide(
            id: "nvidia-reflex",
            title: "NVIDIA Reflex policy",
            description: "Opens NVIDIA Reflex instructions. Configure Reflex in a supported game; use Boost only after temperature and power validation.",
            iconGlyph: "\uE945",
            classification: GpuOptimizationClassification.SafeAction,
            risk: GpuOptimizationRisk.Low,
            scopeLabel: "Per supported game",
            restartLabel: "Restart game",
            evidenceLabel: "NVIDIA System Latency Guide",
            actionKind: GpuOptimizationActionKind.NvidiaReflexGuide),
        Guide(
            id: "shader-cache-driver-managed",
            title: "Shader cache: driver managed",
            description: "Review the driver shader-cache policy in NVIDIA Control Panel. MOLDS does not change the cache limit or clear compiled shaders.",
            iconGlyph: "\uE8B7",
            classification: GpuOptimizationClassification.SafeAction,
            risk: GpuOptimizationRisk.Low,
            scopeLabel: "Global default",
            restartLabel: "Restart game",
            evidenceLabel: "NVIDIA Control Panel reference",
            actionKind: GpuOptimizationActionKind.NvidiaControlPanel),
        Guide(
            id: "background-frame-limit",
            title: "Background application frame limit",
            description: "Review the background frame limit in NVIDIA Control Panel. MOLDS does not set a limit; choose it per game and check background behavior.",
            iconGlyph: "\uE7E8",
            classification: GpuOptimizationClassification.SafeAction,
            risk: GpuOptimizationRisk.Low,
            scopeLabel: "Per game",
            restartLabel: "Restart game",
            evidenceLabel: "NVIDIA Control Panel reference",
            actionKind: GpuOptimizationActionKind.NvidiaControlPanel),
        Guide(
            id: "preferred-refresh-rate",
            title: "Preferred refresh rate",
            description: "Review the preferred-refresh-rate policy only for a game whose active display path and supported modes have been verified. MOLDS does not force a global refresh-rate override.",
            iconGlyph: "\uE7F8",
            classification: GpuOptimizationClassification.SafeAction,
            risk: GpuOptimizationRisk.Low,
            scopeLabel: "Per game and display",
            restartLabel: "Restart game",
            evidenceLabel: "NVIDIA Control Panel reference",
            actionKind: GpuOptimizationActionKind.NvidiaControlPanel),
        RegistryControl(
            id: "hardware-gpu-scheduling",
            title: "Hardware-accelerated GPU scheduling",
            description: "Stored HAGS request; hardware support and effective scheduling remain unverified. Preserve the conditional A/B opportunity after eligibility and recovery are qualified.",
            iconGlyph: "\uE950",
            classification: GpuOptimizationClassification.ExperimentalLab,
            risk: GpuOptimizationRisk.Moderate,
            scopeLabel: "Windows graphics stack",
            restartLabel: "Restart Windows",
            evidenceLabel: "Microsoft DirectX scheduler architecture",
            warning: "A fundamental scheduler change can improve, regress or remain neutral depending on the driver and workload.",
            mutations: [Machine(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2)]) with
        {
            ApplyBlockReason = "New Apply needs qualified hardware and driver support, exact context and recovery ownership. A stored request does not establish effective GPU scheduling."
        },
        Guide(
            id: "driver-low-latency-mode",
            title: "Driver Low Latency Mode",
            description: "Review driver latency settings manually in NVIDIA Control Panel. Prefer in-game Reflex when supported; compare On or Ultra per compatible title. This card makes no change.",
            iconGlyph: "\uE945",
            classification: GpuOptimizationClassification.Adaptive,
            risk: GpuOptimizationRisk.Moderate,
            scopeLabel: "Per game",
            restartLabel: "Restart game",
            evidenceLabel: "NVIDIA System Latency Guide",
            actionKind: GpuOptimizationActionKind.NvidiaControlPanel,
            warning: "Support depends on the game, API and driver. Ultra may reduce smoothness and is not a universal latency solution."),
        Guide(
            id: "gsync-vsync-frame-cap",
            title: "G-SYNC, V-SYNC and frame limiting",
            description: "Review sync and frame limits manually in NVIDIA Control Panel. MOLDS does not select or verify a display-specific policy; test the combination per display and game.",
            iconGlyph: "\uE7F8",
            classification: GpuOptimizationClassification.Adaptive,
            risk: GpuOptimizationRisk.Moderate,
            scopeLabel: "Per display and game",
            restartLabel: "Restart game",
            evidenceLabel: "NVIDIA System Latency Guide",
            actionKind: GpuOptimizationActionKind.NvidiaControlPanel,
            warning: "The wrong combination can add latency, tearing, flicker or frame-pacing problems."),
        Guide(
            id: "per-game-power-mode",
            title: "Power management mode",
            description: "Keep the global driver default. Use Prefer maximum performance only for a game that downclocks incorrectly and passes thermal validation.",
            iconGlyph: "\uE83F",
            classification: GpuOptimizationClassification.Adaptive,
            risk: GpuOptimizationRisk.Moderate,
            scopeLabel: "Per game",
            restartLabel: "Restart game",
            evidenceLabel: "NVIDIA Control Panel reference",
            actionKind: GpuOptimizationActionKind.NvidiaControlPanel,
            warning: "Maximum performance raises clocks, power draw and temperature, especially on notebooks."),
        Guide(
            id: "texture-filtering-policy",
            title: "Texture filtering quality",
            description: "Review texture filtering quality in NVIDIA Control Panel. Performance modes trade image quality for possible performance; this card makes no change.",
            iconGlyph: "\uE790",
            classification: GpuOptimizationClassification.Adaptive,
            risk: GpuOptimizationRisk.Moderate,
            scopeLabel: "Per game",
            restartLabel: "Restart game",
            evidenceLabel: "NVIDIA Control Panel reference",
            actionKind: GpuOptimizationActionKind.NvidiaControlPanel,
            warning: "Performance modes can introduce visible texture shimmer or reduced image quality."),
        Guide(
            id: "nvidia-image-scaling",
            title: "NVIDIA Image Scaling",
            description: "Review Image Scaling manually in NVIDIA Control Panel. This card does not change scaling, sharpening or resolution; compare image quality and performance per title.",
            iconGlyph: "\uE91B",
            classification: GpuOptimizationClassification.Adaptive,
            risk: GpuOptimizationRisk.Moderate,
            scopeLabel: "Per game",
            restartLabel: "Restart game",
            evidenceLabel: "NVIDIA Control Panel reference",
            actionKind: GpuOptimizationActionKind.NvidiaControlPanel),
        Guide(
            id: "whispermode-dynamic-boost",
            title: "WhisperMode and Dynamic Boost",
            description: "Opens notebook guidance for manual review. This card does not change WhisperMode, Dynamic Boost or CPU/GPU power sharing.",
            iconGlyph: "\uE83F",
            classification: GpuOptimizationClassification.Adaptive,
            risk: GpuOptimizationRisk.Moderate,
            scopeLabel: "Notebook / AC profile",
            restartLabel: "Restart game",
            evidenceLabel: "NVIDIA notebook controls",
            actionKind: GpuOptimizationActionKind.AsusGpuMode,
            warning: "Changing the OEM power lane affects fan noise, battery life and sustained temperatures."),
        Guide(
            id: "advanced-optimus-gpu-mode",
            title: "Advanced Optimus / GPU mode",
            description: "Opens ASUS GPU mode guidance for manual review. This card does not change GPU mode or verify the active display route.",
            iconGlyph: "\uE7F4",
            classification: GpuOptimizationClassification.Adaptive,
            risk: GpuOptimizationRisk.Moderate,
            scopeLabel: "ROG notebook",
            restartLabel: "Restart may be required",
            evidenceLabel: "ASUS GPU mode controls",
            actionKind: GpuOptimizationActionKind.AsusGpuMode,
            warning: "Ultimate mode uses more power and can reduce battery life; preserve Hybrid mode for normal mobile use."),
        RegistryControl(
            id: "disable-mpo-diagnostic",
            title: "Disable MPO for diagnosis",
            description: "Requests the documented MPO troubleshooting policy for a repeatable presentation symptom. Restart and symptom verification remain separate.",
            iconGlyph: "\uE7C1",
            classification: GpuOptimizationClassification.Diagnostic,
            risk: GpuOptimizationRisk.Moderate,
            scopeLabel: "Windows presentation path",
            restartLabel: "Restart Windows",
            evidenceLabel: "NVIDIA documented workaround; symptom-gated",
            warning: "MPO is part of the normal Windows presentation path. Keep this only if the exact symptom improves.",
            mutations: [Machine(@"SOFTWARE\Microsoft\Windows\Dwm", "OverlayTestMode", 5)]) with
        {
            SupportsDefaultReset = true
        },
        Guide(
            id: "msi-mode-diagnostic",
            title: "NVIDIA MSI mode requirements",
            description: "Explains device and driver MSI support requirements. This card does not acquire current capabilities, allocated vectors or interrupt mode.",
            iconGlyph: "\uE950",
            classification: GpuOptimizationClassification.Diagnostic,
            risk: GpuOptimizationRisk.High,
            scopeLabel: "Exact PCI device",
            restartLabel: "Device lifecycle review",
            evidenceLabel: "Windows interrupt configuration guidance",
            actionKind: GpuOptimizationActionKind.InformationOnly,
            warning: "An unsupported interrupt-mode change can make the display adapter fail to start."),
        Guide(
            id: "resizable-bar-state",
            title: "Resizable BAR state",
            description: "Opens NVIDIA Control Panel for manual review of System Information > Resizable BAR. This card does not read the BAR state or change firmware or driver profiles.",
            iconGlyph: "\uE8B7",
            classification: GpuOptimizationClassification.Diagnostic,
            risk: GpuOptimizationRisk.Moderate,
            scopeLabel: "Firmware and driver",
            restartLabel: "Firmware-dependent",
            evidenceLabel: "NVIDIA System Information",
            actionKind: GpuOptimizationActionKind.NvidiaControlPanel,
            warning: "Forced values can reduce compatibility or prevent a game from starting."),
        Guide(
            id: "fullscreen-optimization-diagnostic",
            title: "Fullscreen optimization diagnosis",
            description: "Opens related Windows Graphics settings. Review fullscreen compatibility exceptions in the exact game's Properties > Compatibility.",
            iconGlyph: "\uE7F4",
            classification: GpuOptimizationClassification.Diagnostic,
            risk: GpuOptimizationRisk.Moderate,
            scopeLabel: "Per executable",
            restartLabel: "Restart game",
            evidenceLabel: "Microsoft compatibility boundary",
            actionKind: GpuOptimizationActionKind.WindowsGraphicsSettings,
            warning: "MOLDS does not change or test compatibility settings from this card. Compare one game's repeatable issue and preserve unrelated compatibility settings."),
        Guide(
            id: "nvidia-runtime-diagnostics",
            title: "NVIDIA runtime diagnostics",
            description: "Inspect per-GPU ECC and performance-decrease reasons. Reads only, on demand; no GPU settings are changed.",
            iconGlyph: "\uE9D9",
            classification: GpuOptimizationClassification.Diagnostic,
            risk: GpuOptimizationRisk.Low,
            scopeLabel: "Per GPU observation",
            restartLabel: "No restart",
            evidenceLabel: "NVIDIA public NVAPI getters",
            actionKind: GpuOptimizationActionKind.InformationOnly,
            warning: "Availability depends on the GPU and driver. These observations do not authorize changing ECC or protection limits."),
        Guide(
            id: "presentmon-gpu-baseline",
            title: "PresentMon GPU baseline",
            description: "Frame-timing guidance only. Use the separate Game Optimization benchmark workflow for qualified PresentMon capture; this card starts no recording.",
            iconGlyph: "\uE9D9",
            classification: GpuOptimizationClassification.Diagnostic,
            risk: GpuOptimizationRisk.Low,
            scopeLabel: "Per game session",
            restartLabel: "No restart",
            evidenceLabel: "Intel GameTechDev PresentMon",
            actionKind: GpuOptimizationActionKind.InformationOnly),
        RegistryControl(
            id: "disable-nvidia-logging",
            title: "Private NVIDIA diagnostics preferences",
            description: "Preserves private diagnostics preferences for investigation; current Windows driver effects and performance benefit are unverified.",
            iconGlyph: "\uE7BA",
            classification: GpuOptimizationClassification.ExperimentalLab,
            risk: GpuOptimizationRisk.High,
            scopeLabel: "NVIDIA display adapter",
            restartLabel: "Restart Windows",
            evidenceLabel: "Reference capture; private driver values",
            warning: "Includes an unqualified watchdog preference as well as logging requests. Fault diagnosis and stability may be affected; new Apply requires driver and recovery evidence.",
            mutations:
            [
                Adapter("RmRcWatchdog", 0),
                Adapter("RmLogonRC", 0),
                Adapter("RMIntrDetailedLogs", 0),
                Adapter("RMCtxswLog", 0),
                Adapter("RMNvLog", 0),
                Adapter("RMSuppressGPIOIntrErrLog", 0),
                Adapter("RMEnableEventTracer", 0),
                Machine(NvidiaParametersPath, "LogWarningEntries", 0),
                Machine(NvidiaParametersPath, "LogPagingEntries", 0),
                Machine(NvidiaParametersPath, "LogEventEntries", 0),
                Machine(NvidiaParametersPath, "LogErrorEntries", 0)
            ]) with
        {
            ApplyBlockReason = "New Apply needs qualification of the exact Windows driver consumers, including the watchdog preference, and the recovery contract. Stored bytes alone do not qualify these requests."
        },
        RegistryControl(
            id: "disable-nvidia-uvm",
            title: "Request NVIDIA UVM preference",
            description: "Preserves a private UVM preference for investigation; its current Windows driver consumer and effect are unverified.",
            iconGlyph: "\uE7C9",
            classification: GpuOptimizationClassification.ExperimentalLab,
            risk: GpuOptimizationRisk.High,
            scopeLabel: "NVIDIA display adapter",
            restartLabel: "Restart Windows",
            evidenceLabel: "Reference capture; private driver value",
            warning: "Compute compatibility and driver-update behavior require qualification. This preference does not prove that UVM is disabled.",
            mutations: [Adapter("RmDisableUvm", 1)]) with
        {
            ApplyBlockReason = "New Apply needs qualification of this UVM preference for the exact Windows driver and recovery contract. The name and stored value do not establish its consumer or effect."
        },
        RegistryControl(
            id: "force-contiguous-memory-allocation",
            title: "Request contiguous allocation preferences",
            description: "Preserves private contiguous-allocation requests for investigation; Windows driver effects and allocation-stall benefit are unverified.",
            iconGlyph: "\uE8B7",
            classification: GpuOptimizationClassification.ExperimentalLab,
            risk: GpuOptimizationRisk.High,
            scopeLabel: "NVIDIA display adapter",
            restartLabel: "Restart Windows",
            evidenceLabel: "Reference capture; private driver values",
            warning: "Possible allocation failures and instability under memory pressure require driver-specific investigation; stored preferences do not verify effective allocation.",
            mutations:
            [
                Adapter("PreferSystemMemoryContiguous", 1),
                Adapter("RMDisableNoncontigAlloc", 1),
                Machine(NvidiaServicePath, "PreferSystemMemoryContiguous", 1)
            ]) with
        {
            ApplyBlockReason = "New Apply needs qualification of each adapter and service-path preference for the exact Windows driver and recovery contract. Partial RM documentation is not Windows consumer or effective-allocation proof."
        },
        RegistryControl(
            id: "disable-nvidia-misc-power",
            title: "Disable NVIDIA miscellaneous power saving",
            description: "Requests four private power preferences; their current Windows driver consumers and runtime effects are unverified.",
            iconGlyph: "\uE83F",
            classification: GpuOptimizationClassification.ExperimentalLab,
            risk: GpuOptimizationRisk.High,
            scopeLabel: "NVIDIA display adapter",
            restartLabel: "Restart Windows",
            evidenceLabel: "Reference capture; private driver values",
            warning: "May increase temperatures and power use or interfere with notebook idle behavior if supported by the driver.",
            mutations:
            [
                Adapter("DisplayPowerSaving", 0),
                Adapter("EnableRuntimePowerManagement", 0),
                Adapter("RMDisableOptimalPowerForPadlinkPll", 1),
                Adapter("RMGCOffFeature", 2)
            ]) with
        {
            ApplyBlockReason = "New Apply needs qualification of all four private power requests for the exact Windows driver, device context and owned recovery. Stored values do not establish current runtime power behavior."
        },
        RegistryControl(
            id: DynamicPstatePolicyId,
            title: "NVIDIA Performance State",
            description: "Requests NVIDIA's aggressive performance-state policy by disabling dynamic P-state behavior.",
            iconGlyph: "\uE945",
            classification: GpuOptimizationClassification.ExperimentalLab,
            risk: GpuOptimizationRisk.High,
            scopeLabel: "NVIDIA display adapter",
            restartLabel: "Restart Windows",
            evidenceLabel: "Reference controlled registry evidence; runtime P-state observed separately",
            warning: "Undocumented NVIDIA driver policy. It does not guarantee constant P0 residency and can raise power, temperature and fan activity, especially on laptops. Best tested on AC power with a real workload.",
            mutations: [Adapter("DisableDynamicPstate", 1)]),
        RegistryControl(
            id: "keep-nvidia-dram-active",
            title: "Keep NVIDIA DRAM active",
            description: "Requests a private DRAM power preference for a controlled transition test. Runtime behavior is not verified.",
            iconGlyph: "\uE8D4",
            classification: GpuOptimizationClassification.ExperimentalLab,
            risk: GpuOptimizationRisk.High,
            scopeLabel: "NVIDIA display adapter",
            restartLabel: "Restart Windows",
            evidenceLabel: "Reference capture; private driver value",
            warning: "Increases idle power and temperature and may reduce battery runtime.",
            mutations: [Adapter("RmClkPowerOffDramPllWhenUnused", 0)]) with
        {
            ApplyBlockReason = "New Apply needs qualification of this DRAM PLL request for the exact Windows driver, device context and owned recovery. A stored value does not verify runtime memory power behavior."
        },
        RegistryControl(
            id: "optimize-nvidia-acpi-d3",
            title: "Override NVIDIA ACPI and D3 latency",
            description: "Requests a private D3 latency preference for a diagnosed resume or wake issue. Behavior depends on the driver.",
            iconGlyph: "\uE7E8",
            classification: GpuOptimizationClassification.ExperimentalLab,
            risk: GpuOptimizationRisk.High,
            scopeLabel: "NVIDIA display adapter",
            restartLabel: "Restart Windows",
            evidenceLabel: "Reference capture; private driver value",
            warning: "Can interfere with sleep, Modern Standby, idle power and the OEM hybrid-graphics path.",
            mutations: [Adapter("D3PCLatency", 1)]) with
        {
            ApplyBlockReason = "New Apply needs qualification of this private D3 request for the exact Windows driver, device context and owned recovery. Its name and scalar do not establish units or effective sleep and resume behavior."
        },
        RegistryControl(
            id: "optimize-nvidia-bus-clocks",
            title: "Request NVIDIA PCIe transition preferences",
            description: "Requests three private PCIe transition preferences; current Windows driver consumers and runtime effects are unverified.",
            iconGlyph: "\uE7C1",
            classification: GpuOptimizationClassification.ExperimentalLab,
            risk: GpuOptimizationRisk.High,
            scopeLabel: "NVIDIA display adapter",
            restartLabel: "Restart Windows",
            evidenceLabel: "Reference capture; private driver values",
            warning: "Can increase idle power and conflict with PCIe link-state and notebook firmware policy.",
            mutations:
            [
                Adapter("RMPcieLtrOverride", 1),
                Adapter("RMPcieLtrL12ThresholdOverride", 0),
                Adapter("RMDeepL1EntryLatencyUsec", 1)
            ]) with
        {
            ApplyBlockReason = "New Apply needs qualification of all three private PCIe transition requests for the exact Windows driver, device context and owned recovery. Names and stored scalars do not establish units, active bus clocks or a public PCIe policy binding."
        },
        RegistryControl(
            id: "optimize-nvidia-elpg",
            title: "Override NVIDIA ELPG",
            description: "Requests private engine power-gating overrides for a controlled workload test. Hardware effects remain unverified.",
            iconGlyph: "\uE945",
            classification: GpuOptimizationClassification.ExperimentalLab,
            risk: GpuOptimizationRisk.High,
            scopeLabel: "NVIDIA display adapter",
            restartLabel: "Restart Windows",
            evidenceLabel: "Reference capture; private driver values",
            warning: "Driver-version-specific values can increase heat, power draw or instability.",
            mutations: [Adapter("RMElpg", 0b1111_1111_1111), Adapter("RMElpgStateOnInit", 3)]) with
        {
            ApplyBlockReason = "New Apply needs qualification of both private engine power-gating requests for the exact Windows driver, device context and owned recovery. These stored scalars do not establish engine-mask meanings or runtime behavior."
        },
        RegistryControl(
            id: "optimize-nvidia-engine-clocks",
            title: "Override NVIDIA engine clock gating",
            description: "Requests four private engine-gating masks; current Windows driver consumption and runtime effects are unverified.",
            iconGlyph: "\uE9D9",
            classification: GpuOptimizationClassification.ExperimentalLab,
            risk: GpuOptimizationRisk.High,
            scopeLabel: "NVIDIA display adapter",
            restartLabel: "Restart Windows",
            evidenceLabel: "Reference capture; private driver values",
            warning: "Masks are undocumented and driver-specific; instability, heat and battery loss are possible.",
            mutations:
            [
                Adapter("RMBlcg", 286331153),
                Adapter("RMSlcg", 262131),
                Adapter("RMFspg", 15)
            ]) with
        {
            ApplyBlockReason = "New Apply needs qualification of all four engine-gating requests, including canonical RMElcg, for the exact Windows driver, device context and owned recovery. Stored masks do not establish effective clock gating."
        },
        RegistryControl(
            id: "optimize-nvidia-gc6-idle",
            title: "Override NVIDIA GC6 idle state",
            description: "Requests private deep-idle overrides for a controlled AC-power test. Driver and sleep behavior need verification.",
            iconGlyph: "\uE7E8",
            classification: GpuOptimizationClassification.ExperimentalLab,
            risk: GpuOptimizationRisk.High,
            scopeLabel: "NVIDIA display adapter",
            restartLabel: "Restart Windows",
            evidenceLabel: "Reference capture; private driver values",
            warning: "Can increase idle temperatures, power consumption and sleep/resume failures.",
            mutations:
            [
                Adapter("RMGC6Feature", 699050),
                Adapter("RMGC6Parameters", 0x00000055),
                Adapter("RMDidleFeatureGC5", 0x02AA8AAA)
            ]) with
        {
            ApplyBlockReason = "New Apply needs qualification of these three private idle-state requests for the exact Windows driver, device context and owned recovery. Stored values do not establish GC5/GC6 state or supported mask meanings."
        },
        RegistryControl(
            id: "optimize-nvidia-interrupts",
            title: "Override NVIDIA DPC queueing",
            description: "Requests a private per-interrupt DPC queueing preference; Windows driver consumption and runtime effects are unverified.",
            iconGlyph: "\uE950",
            classification: GpuOptimizationClassification.ExperimentalLab,
            risk: GpuOptimizationRisk.High,
            scopeLabel: "NVIDIA display adapter",
            restartLabel: "Restart Windows",
            evidenceLabel: "Reference capture; private driver value",
            warning: "Can worsen interrupt handling or stability; it is not the same as validated MSI capability.",
            mutations: [Adapter("RMDisablePerIntrDPCQueueing", 1)]) with
        {
            ApplyBlockReason = "New Apply needs qualification of this per-interrupt DPC queueing request for the exact Windows driver, device context and owned recovery. RM metadata is not Windows binding, MSI mode or measured DPC latency."
        },
        RegistryControl(
            id: "optimize-nvidia-pci-latency-control",
            title: "Override NVIDIA PCI latency control",
            description: "Apply is unavailable until the PCI latency value and Windows driver binding are qualified. Existing MOLDS-owned state remains restorable.",
            iconGlyph: "\uE7C1",
            classification: GpuOptimizationClassification.ExperimentalLab,
            risk: GpuOptimizationRisk.High,
            scopeLabel: "NVIDIA display adapter",
            restartLabel: "Restart Windows",
            evidenceLabel: "Reference capture; private driver value",
            warning: "Modern PCIe scheduling is platform-specific; the value can be ignored or regress compatibility.",
            mutations: [Adapter("PciLatencyTimerControl", 20)]) with
        {
            ApplyBlockReason = NvidiaPciLatencyEncoding.UnqualifiedWindowsBindingReason(20)
        },
        CriticalWarning(
            id: "disable-hdcp",
            title: "Disable HDCP",
            description: "Explains protected-content compatibility risks. This card does not change HDCP or verify the current display protection state.",
            iconGlyph: "\uE72E",
            warning: "Can stop protected Netflix, browser or media playback and can break HDMI/DisplayPort handshakes with televisions, capture devices and external monitors."),
        CriticalWarning(
            id: "disable-nvidia-dma-remapping",
            title: "Disable NVIDIA DMA Remapping",
            description: "Explains device memory-isolation risks. This card does not change DMA remapping or acquire the device's current remapping policy.",
            iconGlyph: "\uE950",
            warning: "Removing supported DMA isolation can weaken memory protection or device compatibility. A private driver setting is not proof of the system's Kernel DMA Protection state; no universal gaming gain is established."),
        CriticalWarning(
            id: "disable-nvidia-thermal-throttle",
            title: "Disable NVIDIA Thermal Throttle",
            description: "Explains thermal-protection risks. This card does not bypass protection or verify a driver-specific thermal-control mechanism.",
            iconGlyph: "\uE9CA",
            warning: "Can cause unsafe GPU, VRAM and power-delivery temperatures, crashes, accelerated wear or hardware damage on a notebook."),
        CriticalWarning(
            id: "disable-tcc",
            title: "Disable TCC",
            description: "Explains the difference between display and compute driver modes. This card does not read or switch the GPU's WDDM/TCC mode.",
            iconGlyph: "\uE7AD",
            warning: "GeForce notebook GPUs already use the Windows display path; this control is normally not applicable and does not reduce rendering latency."),
        CriticalWarning(
            id: "tdr-delay-pack",
            title: "Increase TDR delays",
            description: "Explains Windows GPU-timeout debugging controls. This card does not change TDR values; longer timeouts do not establish a performance improvement.",
            iconGlyph: "\uE7BA",
            warning: "Can turn a recoverable display-driver timeout into a long black screen or system freeze and can hide the real instability."),
        CriticalWarning(
            id: "force-rebar-private-profile",
            title: "Force private ReBAR profile values",
            description: "Explains the risks of forced per-game ReBAR profile values. This card does not write a profile or verify effective Resizable BAR behavior.",
            iconGlyph: "\uE8B7",
            warning: "A value suitable for one driver or title can reduce performance, introduce stutter or prevent another title from launching."),
        CriticalWarning(
            id: "global-hidden-nip",
            title: "Import a global hidden-settings profile",
            description: "Explains the risks of bulk hidden-setting profiles. This card does not import a file, select a profile or change driver settings.",
            iconGlyph: "\uE713",
            warning: "Hidden values are driver-version-specific and can silently affect every game, CUDA workload and application. A complete DRS backup is required."),
        CriticalWarning(
            id: "unsigned-driver-rebuild",
            title: "Bypass NVIDIA driver signature",
            description: "Explains driver-integrity risks. This card does not rebuild or install a driver, change signing policy or bypass Windows protections.",
            iconGlyph: "\uE72E",
            warning: "Can weaken driver integrity, trigger Secure Boot or Windows security failures, break anti-cheat systems and prevent the display driver from loading.")
    ];

    /// <summary>
    /// Performs the on-demand read that Detect deliberately skips for the runtime-diagnostics card,
    /// where Detect only reports "Not inspected". The result is always marked available, not
    /// applied and not owned, because nothing is written. The message comes from the presentation
    /// helper, applied to whatever snapshot was captured. The method is static and does not touch
    /// _rmElcgOwner.
    /// </summary>
    public static NvidiaOptimizationState InspectRuntimeDiagnostics(
        Func<NvidiaRuntimeDiagnosticSnapshot>? capture = null)
    {
        // A caller-supplied delegate replaces the live probe, for example to feed a prepared
        // snapshot. Passing null uses the real probe.
        var snapshot = capture is null
            ? WindowsNvidiaRuntimeTelemetryProbe.CaptureDiagnostics()
            : capture();
        // A delegate or probe that returns null fails here with ArgumentNullException instead of
        // producing a state with no diagnostics.
        ArgumentNullException.ThrowIfNull(snapshot);
        return new NvidiaOptimizationState(
            IsAvailable: true,
            IsApplied: false,
            IsOwnedByMolds: false,
            Message: NvidiaRuntimeDiagnosticPresentation.StateLabel(snapshot),
            DynamicPstatePolicy: null,
            RuntimeDiagnostics: snapshot);
    }

    /// <summary>
    /// Wraps DetectMany with a one-element list and indexes the result. A null or whitespace id is
    /// filtered out by DetectMany, so the indexer throws KeyNotFoundException. An unknown id throws
    /// from GetRequired.
    /// </summary>
    public NvidiaOptimizationState Detect(
        string id,
        NvidiaDynamicPstatePolicyContext? dynamicPstateContext = null)
    {
        // The result dictionary is case-insensitive, so an id in any letter case finds the entry
        // stored under the filtered spelling.
        return DetectMany([id], dynamicPstateContext)[id];
    }

    /// <summary>
    /// Returns one state per distinct, non-blank id. An unknown id throws and aborts the whole
    /// batch; no partial dictionary is returned. Every requested card is judged against the same
    /// adapter resolution taken once at the start.
    /// </summary>
    public IReadOnlyDictionary<string, NvidiaOptimizationState> DetectMany(
        IReadOnlyList<string> ids,
        NvidiaDynamicPstatePolicyContext? dynamicPstateContext = null)
    {
        // Only the list itself is checked for null. Null or blank entries inside it are skipped by
        // the filter below.
        ArgumentNullException.ThrowIfNull(ids);
        // Distinct keeps the first spelling. For example, ["force-p0-state", "FORCE-P0-STATE", "
        // "] yields one id, "force-p0-state", and one result entry.
        var requestedIds = ids.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Resolved once per call, outside the loop, so two adapter-scoped cards in the same batch
        // cannot see different adapter sets. Apply and Restore resolve again on their own.
        var adapterResolution = ResolveNvidiaDisplayAdapterTargets();
        // Case-insensitive keys match the case-insensitive Distinct above, so no two results can
        // differ only in case.
        var results = new Dictionary<string, NvidiaOptimizationState>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in requestedIds)
        {
            // Single throws InvalidOperationException when no card, or more than one card, has
            // this id ignoring case.
            var definition = GetRequired(id);
            // For cards without registry values, the message is chosen in a fixed order. The
            // runtime-diagnostics id is tested first, although it is also a Diagnostic card. Next
            // come critical warnings, then other Diagnostic cards, and then everything else gets
            // "Ready to configure".
            if (!definition.IsRegistryToggle)
            {
                results[id] = new NvidiaOptimizationState(
                    IsAvailable: true,
                    IsApplied: false,
                    IsOwnedByMolds: false,
                    Message: definition.Id.Equals("nvidia-runtime-diagnostics", StringComparison.OrdinalIgnoreCase)
                        ? "Not inspected"
                        : definition.IsCriticalWarning
                            ? "Review required"
                            : definition.Classification == GpuOptimizationClassification.Diagnostic
                                ? "Audit ready"
                                : "Ready to configure",
                    DynamicPstatePolicy: null);
                continue;
            }

            // Only cards with an adapter-scoped mutation depend on the adapter resolution. Cards
            // with only Machine or User values stay available even when adapter resolution failed,
            // because Resolve ignores the targets for them.
            if (RequiresAdapterTargets(definition) && !adapterResolution.IsAuthoritative)
            {
                results[id] = new NvidiaOptimizationState(
                    IsAvailable: false,
                    IsApplied: false,
                    IsOwnedByMolds: false,
                    Message: adapterResolution.FailureReason,
                    DynamicPstatePolicy: null);
                continue;
            }

            // For adapter-scoped cards, Resolve returns one entry per adapter and value. An empty
            // list means the card needs adapters and none were found.
            var resolved = Resolve(definition, adapterResolution.Targets);
            // Reached when resolution was authoritative but produced no adapter targets. Because
            // Resolve drops every mutation in that case, even a card's Machine values are not
            // inspected.
            if (resolved.Count == 0)
            {
                results[id] = new NvidiaOptimizationState(
                    IsAvailable: false,
                    IsApplied: false,
                    IsOwnedByMolds: false,
                    Message: "No active NVIDIA display adapter was found.",
                    DynamicPstatePolicy: null);
                continue;
            }

            // Applied only if every expanded value is a DWORD equal to its desired number. With
            // two adapters and one value each, a single mismatch on either adapter makes the whole
            // card not applied.
            var applied = resolved.All(IsDesired);
            // Ownership is judged only from the normal backup file. The default-reset backup is
            // not consulted, so a value put back after a reset reads as applied but not owned.
            var owned = BackupOwnsTargets(GetBackupPath(id), resolved);
            // For the engine-clock card, both flags also depend on the shared RMElcg owner. Three
            // correct masks alone do not count as applied, and a backup file alone does not count
            // as owned.
            if (IsEngineClockComposite(definition))
            {
                // Queried once per Detect. A failing owner turns the whole card unavailable with
                // the owner's message rather than reporting the masks alone.
                var consumer = _rmElcgOwner.DetectConsumer("optimize-nvidia-engine-clocks");
                if (!consumer.IsAvailable)
                {
                    results[id] = new NvidiaOptimizationState(false, false, false, consumer.Message, null);
                    continue;
                }
                // Applied needs the canonical value to be desired and this card to be a registered
                // consumer; owned needs only the registration.
                applied &= consumer.IsDesired && consumer.ConsumerActive;
                owned &= consumer.ConsumerActive;
            }
            // Only the P-state card gets a policy state. A missing context is replaced by a
            // default one, so the returned state never has a null Context.
            var dynamicPstatePolicy = IsDynamicPstatePolicy(definition)
                ? CreateDynamicPstatePolicyState(
                    resolved,
                    applied,
                    owned,
                    adapterResolution.Targets,
                    dynamicPstateContext ?? new NvidiaDynamicPstatePolicyContext())
                : null;
            // The P-state card's message joins the policy label with a live runtime-state label.
            // Other cards use FormatRegistryConfiguration, which wording depends on whether the
            // card is an evidence-gated experiment.
            var stateDescription = dynamicPstatePolicy is null
                ? FormatRegistryConfiguration(definition, applied)
                : $"{NvidiaDynamicPstatePolicySemantics.FormatPolicyLabel(applied)} · {NvidiaDynamicPstatePolicySemantics.FormatRuntimeStateLabel(dynamicPstatePolicy.RuntimeTelemetry)}";

            results[id] = new NvidiaOptimizationState(
                IsAvailable: true,
                IsApplied: applied,
                IsOwnedByMolds: owned,
                Message: stateDescription,
                DynamicPstatePolicy: dynamicPstatePolicy);
        }

        return results;
    }

    /// <summary>
    /// The checks run in this order: the block reason, whether the card has registry values, the
    /// engine-clock branch, the default-reset put-back, adapter resolution, an empty target set,
    /// administrator rights, backup ownership, the backup save, the writes and the readback. Each
    /// early return leaves the registry and the backup files unchanged, apart from archiving in the
    /// ownership step.
    /// </summary>
    public NvidiaOptimizationOperationResult Apply(
        string id,
        NvidiaDynamicPstatePolicyContext? dynamicPstateContext = null)
    {
        var definition = GetRequired(id);
        // Checked before the administrator test, so a blocked card returns its reason even under
        // an elevated process and never writes a value.
        if (GetApplyUnavailabilityReason(definition) is { } unavailableReason)
            return new NvidiaOptimizationOperationResult(false, false, unavailableReason);
        // Guide and warning cards return here. They have no mutations, so nothing further could be
        // done.
        if (!definition.IsRegistryToggle)
            return new NvidiaOptimizationOperationResult(false, false, "This card has no direct Registry action.");
        // The engine-clock card needs the shared RMElcg owner as well as its own masks, so it
        // follows a separate path with its own rollback.
        if (IsEngineClockComposite(definition))
            return ApplyEngineClockComposite(definition);

        // A reset backup with no normal backup means ResetToDefault removed a value earlier.
        // Turning the card on again puts that saved value back instead of writing the catalog
        // value.
        if (definition.SupportsDefaultReset && File.Exists(GetResetBackupPath(id)) && !File.Exists(GetBackupPath(id)))
        {
            return PutBackAfterDefaultReset(definition);
        }

        // A fresh resolution, so the values written are the ones present now, not those from an
        // earlier Detect.
        var resolution = ResolveForOperation(definition);
        if (!resolution.IsAuthoritative)
            return new NvidiaOptimizationOperationResult(false, false, resolution.FailureReason);
        var resolved = resolution.Mutations;
        if (resolved.Count == 0)
            return new NvidiaOptimizationOperationResult(false, false, "No active NVIDIA display adapter was found.");
        // The check happens before any backup is created, so a non-elevated attempt leaves no
        // backup file. A card with only HKCU values needs no elevation.
        if (resolved.Any(target => target.Hive == "HKLM") && !IsAdministrator())
            return new NvidiaOptimizationOperationResult(false, false, "Run MOLDS as administrator to change NVIDIA driver settings.");

        var backupPath = GetBackupPath(id);
        // A backup whose target set no longer matches, for example after an adapter key path
        // changed, is moved to Archived instead of being reused or overwritten. A matching backup
        // is kept, so repeated applies keep the values captured before the first apply.
        if (File.Exists(backupPath) && !BackupOwnsTargets(backupPath, resolved))
            ArchiveStaleBackup(backupPath);

        // The backup is published before any registry write. If saving fails, the exception leaves
        // the method with the registry untouched. The Diagnostics section is informational only;
        // restores read only Values.
        if (!File.Exists(backupPath))
        {
            SaveBackup(
                backupPath,
                new NvidiaOptimizationBackupDocument(
                    SchemaVersion: 1,
                    OptimizationId: id,
                    CapturedUtc: DateTimeOffset.UtcNow,
                    Values: resolved.Select(Capture).ToArray(),
                    Diagnostics: CreateBackupDiagnostics(id, resolved, dynamicPstateContext)));
        }

        try
        {
            // For adapter targets, opening the key re-checks the adapter fingerprint before
            // writing, so a key that now belongs to a different device stops the loop with an
            // exception. Each write is flushed before the next value.
            foreach (var target in resolved)
            {
                using var key = OpenMutationKeyForApply(target);
                key.SetValue(target.ValueName, target.DesiredDword, RegistryValueKind.DWord);
                key.Flush();
            }

            // Every value is read back. If any one is not the desired DWORD, all values are
            // returned to their captured state, not only the failing one. requireAppliedState is
            // false because some values may not have taken.
            if (!resolved.All(IsDesired))
            {
                // The backup file is kept after this rollback, since deleteVerifiedBackup stays at
                // its default of false. A later Detect can therefore still match the backup
                // against the targets.
                RestoreFromBackup(backupPath, requireAppliedState: false);
                return new NvidiaOptimizationOperationResult(false, false,
                    "Verification failed; the exact previous Registry state was restored.");
            }

            return new NvidiaOptimizationOperationResult(true, true,
                IsDynamicPstatePolicy(definition)
                    ? "NVIDIA Performance State policy configured and verified. Runtime P-state remains workload-dependent."
                    : $"{definition.Title} applied and verified.");
        }
        catch (Exception applyError)
        {
            // Any exception from opening, writing, flushing or reading back triggers a full
            // restore from the backup captured above.
            try
            {
                RestoreFromBackup(backupPath, requireAppliedState: false);
            }
            catch (Exception rollbackError)
            {
                // If the rollback also fails, both errors are surfaced together, so the caller
                // sees that the registry may be left partly changed.
                throw new AggregateException(
                    "NVIDIA optimization apply failed and rollback reported at least one restore failure.",
                    applyError,
                    rollbackError);
            }
            // A successful rollback rethrows the original exception with its stack unchanged.
            throw;
        }
    }

    /// <summary>
    /// Undoes a prior apply from its backup. Values are written back only when the current targets
    /// match the backup and every value still holds the desired DWORD. A value changed by something
    /// else is left as it is. Cards that support a default reset fall back to deleting the value
    /// when no backup exists.
    /// </summary>
    public NvidiaOptimizationOperationResult Restore(
        string id,
        NvidiaDynamicPstatePolicyContext? dynamicPstateContext = null)
    {
        var definition = GetRequired(id);
        // Cards without registry values have nothing that a backup could record.
        if (!definition.IsRegistryToggle)
            return new NvidiaOptimizationOperationResult(false, false, "This card has no MOLDS-owned Registry state to restore.");
        // The engine-clock card must restore its masks and also release the shared RMElcg value,
        // so it uses its own path.
        if (IsEngineClockComposite(definition))
            return RestoreEngineClockComposite(definition);

        var path = GetBackupPath(id);
        // Without a normal backup, only a card marked SupportsDefaultReset can still act; in this
        // catalog that is disable-mpo-diagnostic. Other cards report that nothing is owned.
        if (!File.Exists(path))
            return definition.SupportsDefaultReset
                ? ResetToDefault(definition)
                : new NvidiaOptimizationOperationResult(false, true,
                    "This state was not applied by MOLDS, so no previous value is available to restore.");

        // Restore resolves the adapters again instead of trusting the key paths stored in the
        // backup, so a key that moved is caught by the ownership check below.
        var restoreResolution = ResolveForOperation(definition);
        if (!restoreResolution.IsAuthoritative)
            return new NvidiaOptimizationOperationResult(false, true, restoreResolution.FailureReason);
        var resolved = restoreResolution.Mutations;
        // The administrator check comes before the backup comparison, so a non-elevated call never
        // reads or changes the backup file.
        if (resolved.Any(target => target.Hive == "HKLM") && !IsAdministrator())
            return new NvidiaOptimizationOperationResult(false, true, "Run MOLDS as administrator to restore NVIDIA driver settings.");
        // A mismatch means the adapter set or key paths changed since the backup. No path is taken
        // from the backup alone, because it could now point at a different device.
        if (!BackupOwnsTargets(path, resolved))
            return new NvidiaOptimizationOperationResult(
                false,
                true,
                "Restore stopped because the authoritative NVIDIA adapter targets no longer match the MOLDS backup; no guessed path was written.");
        // If any value differs from the desired DWORD, something outside this service changed it
        // after the apply. Restoring would overwrite that change, so the method stops and keeps
        // the backup.
        if (resolved.Count == 0 || !resolved.All(IsDesired))
            return new NvidiaOptimizationOperationResult(
                false,
                false,
                "Restore stopped because the NVIDIA state changed outside MOLDS; the external change was preserved.");

        // requireAppliedState makes each value re-check its desired DWORD immediately before
        // writing, which narrows the window since the check above. The backup is deleted only
        // after every value has been read back as identical.
        RestoreFromBackup(path, requireAppliedState: true, deleteVerifiedBackup: true);
        // The state is read again, so the returned flag reflects the registry after the restore.
        // That flag can still be true if the captured prior value equals the desired one.
        var current = Detect(id, dynamicPstateContext);
        return new NvidiaOptimizationOperationResult(true, current.IsApplied,
            $"{definition.Title} restored to its exact previous state.");
    }

    // The value was made different from the Windows default outside MOLDS. Record what it
    // is, then let Windows supply the runtime default.
    private static NvidiaOptimizationOperationResult ResetToDefault(
        NvidiaOptimizationDefinition definition)
    {
        // Reached only from Restore when no normal backup exists. The method acts only when every
        // value currently equals the desired DWORD, meaning something else set the same value this
        // card would set. It saves those values and then deletes them.
        var resolution = ResolveForOperation(definition);
        if (!resolution.IsAuthoritative)
            return new NvidiaOptimizationOperationResult(false, true, resolution.FailureReason);
        var resolved = resolution.Mutations;
        // A value that is missing, of a different kind or a different number means the card is not
        // in effect, so nothing is saved or deleted.
        if (resolved.Count == 0 || !resolved.All(IsDesired))
            return new NvidiaOptimizationOperationResult(false, false,
                "The value is not set outside MOLDS; nothing was reset.");
        // Unlike Apply, this method checks the current values before elevation, so a non-elevated
        // call on an unset value reports "nothing was reset" rather than asking for elevation.
        if (resolved.Any(target => target.Hive == "HKLM") && !IsAdministrator())
            return new NvidiaOptimizationOperationResult(false, true, "Run MOLDS as administrator to reset this setting.");

        // An older reset backup is archived, not overwritten. The new one records the values
        // exactly as they are right now.
        var resetBackupPath = GetResetBackupPath(definition.Id);
        if (File.Exists(resetBackupPath))
            ArchiveStaleBackup(resetBackupPath);
        // Saved before any value is deleted, so a failure during deletion can always be undone
        // from this file.
        SaveBackup(
            resetBackupPath,
            new NvidiaOptimizationBackupDocument(
                SchemaVersion: 1,
                OptimizationId: definition.Id,
                CapturedUtc: DateTimeOffset.UtcNow,
                Values: resolved.Select(Capture).ToArray(),
                Diagnostics: CreateBackupDiagnostics(definition.Id, resolved, null)));

        try
        {
            // Only the value is deleted; the key stays. OpenMutationKeyForApply validates adapter
            // targets and opens or creates the key for Machine and User targets. A value that is
            // already gone is not an error.
            foreach (var target in resolved)
            {
                using var key = OpenMutationKeyForApply(target);
                key.DeleteValue(target.ValueName, throwOnMissingValue: false);
                key.Flush();
            }

            // Every value must now be gone, not merely differ. If any remains, the saved values
            // are written back and, once verified, the reset backup is deleted.
            if (!resolved.All(IsAbsent))
            {
                RestoreFromBackup(resetBackupPath, requireAppliedState: false, deleteVerifiedBackup: true);
                return new NvidiaOptimizationOperationResult(false, true,
                    "The default could not be verified; the saved value was put back.");
            }

            // On success the reset backup stays on disk. Its presence, together with the absence
            // of a normal backup, is what makes a later Apply call PutBackAfterDefaultReset.
            return new NvidiaOptimizationOperationResult(true, false,
                $"{definition.Title}: the value set outside MOLDS was saved and removed, so the Windows default applies after a restart. Turning it on again puts the saved value back.");
        }
        catch (Exception applyError)
        {
            // The rollback deletes the reset backup only after a fully verified put-back, so a
            // partly failed rollback leaves the file for another attempt.
            try
            {
                RestoreFromBackup(resetBackupPath, requireAppliedState: false, deleteVerifiedBackup: true);
            }
            catch (Exception rollbackError)
            {
                throw new AggregateException(
                    "The default reset failed and putting the saved value back reported a failure.",
                    applyError,
                    rollbackError);
            }
            throw;
        }
    }

    /// <summary>
    /// Reverses ResetToDefault by writing back the values it saved. This runs only while every
    /// value is still absent. The method does not create a normal backup, so afterwards Detect
    /// reports the card as applied but not owned, and a later Restore takes the default-reset path
    /// again.
    /// </summary>
    private static NvidiaOptimizationOperationResult PutBackAfterDefaultReset(
        NvidiaOptimizationDefinition definition)
    {
        var resolution = ResolveForOperation(definition);
        // The resolution is checked before elevation, so a failure to resolve adapters is reported
        // even to a non-elevated process.
        if (!resolution.IsAuthoritative)
            return new NvidiaOptimizationOperationResult(false, false, resolution.FailureReason);

        var resolved = resolution.Mutations;
        if (resolved.Any(target => target.Hive == "HKLM") && !IsAdministrator())
            return new NvidiaOptimizationOperationResult(false, false,
                "Run MOLDS as administrator to put the saved value back.");
        // If any value reappeared after the reset, something else set it, and writing the saved
        // snapshot would overwrite that. The empty-list case also lands here, because there would
        // be nothing to compare.
        if (resolved.Count == 0 || !resolved.All(IsAbsent))
            return new NvidiaOptimizationOperationResult(false, false,
                "The setting changed after the reset; the current state was kept and nothing was put back.");

        // requireAppliedState is false because the values are expected to be absent, not desired.
        // The reset backup is deleted only after every value reads back as identical.
        RestoreFromBackup(
            GetResetBackupPath(definition.Id),
            requireAppliedState: false,
            deleteVerifiedBackup: true);
        return new NvidiaOptimizationOperationResult(true, true,
            $"{definition.Title}: the value saved before the reset was put back.");
    }

    /// <summary>
    /// A missing key counts as absent. Value names are compared ignoring case, as the registry
    /// itself does. This check uses the catalog's hive and path, not the adapter fingerprint.
    /// </summary>
    private static bool IsAbsent(ResolvedMutation target)
    {
        using var key = OpenBaseKey(target.Hive).OpenSubKey(target.KeyPath, writable: false);
        return key is null || !key.GetValueNames().Contains(target.ValueName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets the three engine-gating masks and registers this card as a consumer of the shared
    /// RMElcg value. The mask backup follows the same archive-or-reuse rule as Apply. The owner's
    /// acquire happens after the backup and before the writes. Failures after the writes start are
    /// rolled back and returned as a result, not thrown, for the exception types in the filter
    /// below.
    /// </summary>
    private NvidiaOptimizationOperationResult ApplyEngineClockComposite(NvidiaOptimizationDefinition definition)
    {
        var resolution = ResolveForOperation(definition);
        if (!resolution.IsAuthoritative)
            return new NvidiaOptimizationOperationResult(false, false, resolution.FailureReason);
        var resolved = resolution.Mutations;
        // An empty list means no adapter targets, since every mask in this card is adapter-scoped.
        if (resolved.Count == 0)
            return new NvidiaOptimizationOperationResult(false, false, "No active NVIDIA display adapter was found.");
        if (resolved.Any(target => target.Hive == "HKLM") && !IsAdministrator())
            return new NvidiaOptimizationOperationResult(false, false, "Run MOLDS as administrator to change NVIDIA driver settings.");

        // The consumer id equals the card id. It must match the id used by Detect and
        // RestoreEngineClockComposite, or the owner would see three unrelated consumers.
        const string consumerId = "optimize-nvidia-engine-clocks";
        // Recorded before acquiring. If the card was already a consumer from an earlier apply,
        // rollback must not release a registration this call did not create.
        var alreadyCanonicalConsumer = _rmElcgOwner.DetectConsumer(consumerId).ConsumerActive;
        var backupPath = GetBackupPath(definition.Id);
        // Stale mask backups are archived and a current one is reused, exactly as in Apply, so the
        // original mask values survive repeated applies.
        if (File.Exists(backupPath) && !BackupOwnsTargets(backupPath, resolved))
            ArchiveStaleBackup(backupPath);
        if (!File.Exists(backupPath))
        {
            SaveBackup(
                backupPath,
                new NvidiaOptimizationBackupDocument(
                    SchemaVersion: 1,
                    OptimizationId: definition.Id,
                    CapturedUtc: DateTimeOffset.UtcNow,
                    Values: resolved.Select(Capture).ToArray(),
                    Diagnostics: CreateBackupDiagnostics(definition.Id, resolved, null)));
        }
        // Acquire happens before the masks are written. If the owner refuses, no mask is written,
        // and the owner's result is passed through unchanged.
        var composite = _rmElcgOwner.Acquire(consumerId);
        if (!composite.Success)
            return ToNvidiaResult(composite);
        // Always true once the writes begin. It tells the shared rollback helper that the masks
        // may have changed and need restoring.
        var masksMutationAttempted = true;
        try
        {
            // The same fingerprint-checked, flushed write as in Apply, applied once per adapter
            // and mask.
            foreach (var target in resolved)
            {
                using var key = OpenMutationKeyForApply(target);
                key.SetValue(target.ValueName, target.DesiredDword, RegistryValueKind.DWord);
                key.Flush();
            }

            // Verification covers both parts. Every mask must read back as desired, and the owner
            // must report the canonical value as available, desired and held by this consumer.
            var canonicalState = _rmElcgOwner.DetectConsumer(consumerId);
            if (!resolved.All(IsDesired)
                || !canonicalState.IsAvailable
                || !canonicalState.IsDesired
                || !canonicalState.ConsumerActive)
            {
                // The rollback restores the masks from the backup. It releases the canonical value
                // only if this call acquired it. Issues are returned as text and never thrown.
                var compositeRollbackIssues = RollbackEngineClockCompositeApply(
                    backupPath,
                    alreadyCanonicalConsumer,
                    consumerId,
                    masksMutationAttempted);
                // With no issues the text reports an exact restore; otherwise it lists each issue,
                // for example "rollback reported 1 issue(s): canonical RMElcg release failed
                // (InvalidOperationException)".
                var compositeRollbackDetail = compositeRollbackIssues.Count == 0
                    ? "the exact previous Registry state was restored."
                    : $"rollback reported {compositeRollbackIssues.Count} issue(s): {string.Join("; ", compositeRollbackIssues)}";
                return new NvidiaOptimizationOperationResult(
                    false,
                    false,
                    $"Verification failed; {compositeRollbackDetail}");
            }
            return new NvidiaOptimizationOperationResult(true, true,
                "NVIDIA engine clock-gating masks applied and canonical RMElcg ownership verified.");
        }
        catch (Exception error) when (error is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // The same rollback as the verification-failure branch. It runs whether the error came
            // from opening a key, a fingerprint mismatch or a write.
            var compositeRollbackIssues = RollbackEngineClockCompositeApply(
                backupPath,
                alreadyCanonicalConsumer,
                consumerId,
                masksMutationAttempted);
            var compositeRollbackDetail = compositeRollbackIssues.Count == 0
                ? "rollback completed."
                : $"rollback reported {compositeRollbackIssues.Count} issue(s): {string.Join("; ", compositeRollbackIssues)}";
            return new NvidiaOptimizationOperationResult(
                false,
                false,
                $"NVIDIA engine clock-gating apply failed ({error.GetType().Name}); {compositeRollbackDetail}");
        }
    }

    /// <summary>
    /// Undoes the two parts independently. The masks are restored from their backup when that file
    /// exists, and the RMElcg registration is released when this card is an active consumer. A
    /// failure in one part is recorded and does not stop the other. Success requires no issues from
    /// either part.
    /// </summary>
    private NvidiaOptimizationOperationResult RestoreEngineClockComposite(NvidiaOptimizationDefinition definition)
    {
        const string consumerId = "optimize-nvidia-engine-clocks";
        var backupPath = GetBackupPath(definition.Id);
        // Only the existence of the file decides whether mask restore is attempted. Its contents
        // are checked later, against the current targets.
        var ownsMaskBackup = File.Exists(backupPath);
        var canonicalConsumer = _rmElcgOwner.DetectConsumer(consumerId);
        // With neither a backup nor a registration there is nothing owned to undo, and neither
        // part is attempted.
        if (!ownsMaskBackup && !canonicalConsumer.ConsumerActive)
            return new NvidiaOptimizationOperationResult(false, true,
                "This state was not applied by MOLDS, so no previous value is available to restore.");

        var issues = new List<string>();
        if (ownsMaskBackup)
        {
            // The same guards as Restore, in the same order. Each failed guard becomes an issue
            // instead of an early return, so the canonical release below still runs.
            var resolution = ResolveForOperation(definition);
            if (!resolution.IsAuthoritative)
            {
                issues.Add(resolution.FailureReason);
            }
            else if (resolution.Mutations.Any(target => target.Hive == "HKLM") && !IsAdministrator())
            {
                issues.Add("Run MOLDS as administrator to restore NVIDIA driver settings.");
            }
            else if (!BackupOwnsTargets(backupPath, resolution.Mutations))
            {
                issues.Add("GPU engine mask restore stopped because the authoritative NVIDIA adapter targets no longer match the MOLDS backup.");
            }
            else if (resolution.Mutations.Count == 0 || !resolution.Mutations.All(IsDesired))
            {
                // A value changed by something else keeps the mask backup on disk and is reported
                // rather than overwritten.
                issues.Add("GPU engine mask restore skipped because the NVIDIA state changed outside MOLDS; the external change was preserved.");
            }
            else
            {
                try
                {
                    // requireAppliedState re-checks each mask before writing. The backup is
                    // deleted only when every mask reads back exactly as captured.
                    RestoreFromBackup(backupPath, requireAppliedState: true, deleteVerifiedBackup: true);
                }
                catch (Exception error) when (error is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    // A malformed owned artifact is a requested extra restore failure, not a
                    // reason to abandon canonical ownership and its independent invariant.
                    issues.Add($"GPU engine mask restore failed ({error.GetType().Name}).");
                }
            }
        }

        if (canonicalConsumer.ConsumerActive)
        {
            // compareBeforeRestore asks the owner to put back its original value when this card
            // is its last consumer, preserving values changed outside MOLDS.
            var release = _rmElcgOwner.Release(consumerId, compareBeforeRestore: true);
            if (!release.Success)
                issues.Add(release.Message);
        }

        // The state is read again without a P-state context, which this card does not use. The
        // reported applied flag reflects both the masks and the owner after the restore.
        var current = Detect(definition.Id);
        return issues.Count == 0
            ? new NvidiaOptimizationOperationResult(
                true,
                current.IsApplied,
                "NVIDIA engine clock-gating masks restored and canonical RMElcg ownership released.")
            : new NvidiaOptimizationOperationResult(
                false,
                current.IsApplied,
                $"NVIDIA engine clock-gating restore attempted every owned component, but {issues.Count} issue(s) remain: {string.Join("; ", issues)}");
    }

    /// <summary>
    /// Binds the rollback helper to this service's backup file and owner. The release is turned
    /// into an exception so the helper records it as an issue.
    /// </summary>
    private List<string> RollbackEngineClockCompositeApply(
        string backupPath,
        bool alreadyCanonicalConsumer,
        string consumerId,
        bool masksMutationAttempted)
    {
        // Restoring the masks passes requireAppliedState as false, because a failed apply may have
        // left only some masks at the desired value.
        return RollbackEngineClockComponents(
            masksMutationAttempted,
            alreadyCanonicalConsumer,
            () => RestoreFromBackup(backupPath, requireAppliedState: false),
            () =>
            {
                // The apply rollback releases without comparing for external changes, unlike the
                // user-requested restore.
                var release = _rmElcgOwner.Release(consumerId, compareBeforeRestore: false);
                // A failed release must become an exception, since the helper records issues only
                // from thrown errors.
                if (!release.Success)
                    throw new InvalidOperationException(release.Message);
            });
    }

    /// <summary>
    /// Runs two independent rollback steps and collects failures instead of throwing. Masks are
    /// restored only if a write was attempted. The canonical registration is released only if the
    /// caller was not already a consumer. Both steps run even if the first fails. For example, with
    /// masksMutationAttempted true and alreadyCanonicalConsumer true, only the mask step runs, and
    /// a failure there yields one issue naming the exception type.
    /// </summary>
    internal static List<string> RollbackEngineClockComponents(
        bool masksMutationAttempted,
        bool alreadyCanonicalConsumer,
        Action restoreMasks,
        Action releaseCanonical)
    {
        // Null delegates throw at once, before either step, so a caller cannot get an empty issue
        // list for work that was never attempted.
        ArgumentNullException.ThrowIfNull(restoreMasks);
        ArgumentNullException.ThrowIfNull(releaseCanonical);
        var issues = new List<string>();
        if (masksMutationAttempted)
        {
            try { restoreMasks(); }
            catch (Exception error) { issues.Add($"extra-mask rollback failed ({error.GetType().Name})"); }
        }
        if (!alreadyCanonicalConsumer)
        {
            try { releaseCanonical(); }
            catch (Exception error) { issues.Add($"canonical RMElcg release failed ({error.GetType().Name})"); }
        }
        return issues;
    }

    /// <summary>
    /// Evidence-gated experiments never claim an effect, only whether the stored request matches.
    /// Other registry cards read as plain Active or Inactive. For example, an experiment that is
    /// configured reads "Stored configuration · driver effect unverified".
    /// </summary>
    internal static string FormatRegistryConfiguration(
        NvidiaOptimizationDefinition definition,
        bool configured)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (!definition.IsEvidenceGatedDriverExperiment)
            return configured ? "Active" : "Inactive";
        return configured
            ? "Stored configuration · driver effect unverified"
            : "Requested configuration not matched · driver effect unverified";
    }

    /// <summary>
    /// A reason that is null, empty or only whitespace counts as no block, so a `with` block
    /// holding blank text does not stop Apply.
    /// </summary>
    internal static string? GetApplyUnavailabilityReason(
        NvidiaOptimizationDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return string.IsNullOrWhiteSpace(definition.ApplyBlockReason)
            ? null
            : definition.ApplyBlockReason;
    }

    /// <summary>
    /// Maps the owner's result onto this service's result. The owner's IsDesired goes into the
    /// second field.
    /// </summary>
    private static NvidiaOptimizationOperationResult ToNvidiaResult(
        NvidiaCanonicalRegistryOperationResult result)
    {
        return new NvidiaOptimizationOperationResult(
            result.Success,
            result.IsDesired,
            result.Message);
    }

    /// <summary>
    /// Every registry card is built here with the RegistryToggle action kind. The params array lets
    /// each catalog entry pass its mutations as a collection expression.
    /// </summary>
    private static NvidiaOptimizationDefinition RegistryControl(
        string id,
        string title,
        string description,
        string iconGlyph,
        GpuOptimizationClassification classification,
        GpuOptimizationRisk risk,
        string scopeLabel,
        string restartLabel,
        string evidenceLabel,
        string warning,
        params NvidiaRegistryMutation[] mutations)
    {
        return new NvidiaOptimizationDefinition(
            id,
            title,
            description,
            iconGlyph,
            classification,
            risk,
            scopeLabel,
            restartLabel,
            evidenceLabel,
            warning,
            GpuOptimizationActionKind.RegistryToggle,
            mutations);
    }

    /// <summary>
    /// Guide cards carry an empty mutation list, so Resolve yields nothing for them and DetectMany
    /// never reaches the registry. The warning defaults to an empty string, not null.
    /// </summary>
    private static NvidiaOptimizationDefinition Guide(
        string id,
        string title,
        string description,
        string iconGlyph,
        GpuOptimizationClassification classification,
        GpuOptimizationRisk risk,
        string scopeLabel,
        string restartLabel,
        string evidenceLabel,
        GpuOptimizationActionKind actionKind,
        string warning = "")
    {
        return new NvidiaOptimizationDefinition(
            id,
            title,
            description,
            iconGlyph,
            classification,
            risk,
            scopeLabel,
            restartLabel,
            evidenceLabel,
            warning,
            actionKind,
            []);
    }

    /// <summary>
    /// Fixes the classification, risk, labels and InformationOnly action kind for every critical
    /// warning, so these cards can differ only in id, text and icon.
    /// </summary>
    private static NvidiaOptimizationDefinition CriticalWarning(
        string id,
        string title,
        string description,
        string iconGlyph,
        string warning)
    {
        return Guide(
            id,
            title,
            description,
            iconGlyph,
            GpuOptimizationClassification.CriticalWarning,
            GpuOptimizationRisk.Critical,
            "System boundary",
            "Manual review",
            "MOLDS corpus review",
            GpuOptimizationActionKind.InformationOnly,
            warning);
    }

    /// <summary>
    /// The empty key path is filled in per adapter by Resolve, which substitutes each target's key
    /// path. The key path given here is never used.
    /// </summary>
    private static NvidiaRegistryMutation Adapter(string valueName, int desiredDword) =>
        new(NvidiaRegistryScope.NvidiaDisplayAdapter, string.Empty, valueName, desiredDword);

    /// <summary>
    /// Machine values always resolve to HKLM at the given path, so applying them requires
    /// administrator rights.
    /// </summary>
    private static NvidiaRegistryMutation Machine(string path, string valueName, int desiredDword) =>
        new(NvidiaRegistryScope.LocalMachine, path, valueName, desiredDword);

    /// <summary>
    /// User values resolve to HKCU for the current user and do not trigger the administrator check.
    /// </summary>
    private static NvidiaRegistryMutation User(string path, string valueName, int desiredDword) =>
        new(NvidiaRegistryScope.CurrentUser, path, valueName, desiredDword);

    /// <summary>
    /// Single throws InvalidOperationException both when no card matches and when two cards match
    /// ignoring case.
    /// </summary>
    private static NvidiaOptimizationDefinition GetRequired(string id) =>
        Definitions.Single(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Resolves the adapters afresh for every operation. A card without adapter mutations is
    /// treated as authoritative even when adapter resolution failed, because its targets do not
    /// depend on it.
    /// </summary>
    private static MutationResolution ResolveForOperation(NvidiaOptimizationDefinition definition)
    {
        var resolution = ResolveNvidiaDisplayAdapterTargets();
        if (RequiresAdapterTargets(definition) && !resolution.IsAuthoritative)
            return new MutationResolution(false, [], resolution.FailureReason);
        // The result can still be an empty list here, when adapters are required and the resolver
        // found none; callers check that case separately.
        return new MutationResolution(true, Resolve(definition, resolution.Targets), string.Empty);
    }

    /// <summary>
    /// Expands each catalog mutation into concrete hive, path and value entries. The order follows
    /// the mutations, and within an adapter mutation it follows the adapters. For example, two
    /// Adapter mutations and one Machine mutation across two adapters give five entries: A1, A1',
    /// A2, A2', then the Machine value.
    /// </summary>
    private static IReadOnlyList<ResolvedMutation> Resolve(
        NvidiaOptimizationDefinition definition,
        IReadOnlyList<NvidiaDisplayAdapterTarget> adapterTargets)
    {
        var resolved = new List<ResolvedMutation>();
        foreach (var mutation in definition.Mutations)
        {
            switch (mutation.Scope)
            {
                case NvidiaRegistryScope.NvidiaDisplayAdapter:
                    // Each adapter entry keeps a reference to its target, which carries the
                    // fingerprint used to check the key again before writing and when saving the
                    // backup.
                    resolved.AddRange(adapterTargets.Select(target =>
                        new ResolvedMutation(
                            "HKLM",
                            target.KeyPath,
                            mutation.ValueName,
                            mutation.DesiredDword,
                            target)));
                    break;
                case NvidiaRegistryScope.LocalMachine:
                    resolved.Add(new ResolvedMutation("HKLM", mutation.KeyPath, mutation.ValueName, mutation.DesiredDword, null));
                    break;
                case NvidiaRegistryScope.CurrentUser:
                    resolved.Add(new ResolvedMutation("HKCU", mutation.KeyPath, mutation.ValueName, mutation.DesiredDword, null));
                    break;
            }
        }
        // If adapters are required but none were found, the whole list is dropped, including
        // Machine values such as the Log*Entries values on the logging card. A card is never
        // half-applied without its adapter part.
        return RequiresAdapterTargets(definition) && adapterTargets.Count == 0 ? [] : resolved;
    }

    /// <summary>
    /// Wraps the resolver so every operation in this class goes through one call site.
    /// </summary>
    private static NvidiaDisplayAdapterTargetResolution ResolveNvidiaDisplayAdapterTargets()
    {
        return WindowsNvidiaDisplayAdapterResolver.ResolveTargets();
    }

    private static IReadOnlyList<string> FindActiveNvidiaAdapterPaths()
    {
        return WindowsNvidiaDisplayAdapterResolver.FindActiveNvidiaAdapterPaths();
    }

    /// <summary>
    /// True when any mutation is adapter-scoped. This single test decides both whether resolution
    /// failure blocks a card and whether zero adapters empties it.
    /// </summary>
    private static bool RequiresAdapterTargets(NvidiaOptimizationDefinition definition) =>
        definition.Mutations.Any(mutation => mutation.Scope == NvidiaRegistryScope.NvidiaDisplayAdapter);

    private static bool IsDynamicPstatePolicy(NvidiaOptimizationDefinition definition) =>
        definition.Id.Equals(DynamicPstatePolicyId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The engine-clock card is recognised by its id, and that id must match the consumer id passed
    /// to _rmElcgOwner.
    /// </summary>
    private static bool IsEngineClockComposite(NvidiaOptimizationDefinition definition) =>
        definition.Id.Equals("optimize-nvidia-engine-clocks", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the policy view for the P-state card. The runtime telemetry is probed on every
    /// Detect, so the state mixes stored registry facts with a live reading.
    /// </summary>
    private static NvidiaDynamicPstatePolicyState CreateDynamicPstatePolicyState(
        IReadOnlyList<ResolvedMutation> resolved,
        bool applied,
        bool owned,
        IReadOnlyList<NvidiaDisplayAdapterTarget> adapterTargets,
        NvidiaDynamicPstatePolicyContext context)
    {
        // Targets are sorted by key path ignoring case, so the same adapters always appear in the
        // same order whatever order the resolver returned.
        var policyTargets = adapterTargets
            .OrderBy(target => target.KeyPath, StringComparer.OrdinalIgnoreCase)
            .Select(target => new NvidiaDynamicPstatePolicyTarget
            {
                TargetPath = target.KeyPath,
                AdapterFingerprint = target.AdapterFingerprint,
                DisplayName = target.DisplayName,
                DriverVersion = target.DriverVersion,
                VendorStatus = target.VendorStatus
            })
            .ToArray();
        // Blank driver versions are dropped and duplicates removed ignoring case. Two adapters on
        // one driver show a single version, and no versions gives "Driver identity unavailable".
        var driverVersions = adapterTargets
            .Select(target => target.DriverVersion)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // TargetSummary counts only adapter-scoped entries. With two adapters and the single
        // DisableDynamicPstate mutation it reads "2 DisableDynamicPstate target value(s) across 2
        // NVIDIA display adapter(s)".
        return new NvidiaDynamicPstatePolicyState
        {
            PolicyTargets = policyTargets,
            IsPolicyConfigured = applied,
            IsOwnedByMolds = owned,
            DriverIdentity = driverVersions.Length == 0
                ? "Driver identity unavailable"
                : $"Driver version(s): {string.Join(", ", driverVersions)}",
            TargetSummary = $"{resolved.Count(target => target.AdapterTarget is not null)} DisableDynamicPstate target value(s) across {policyTargets.Length} NVIDIA display adapter(s)",
            RuntimeTelemetry = WindowsNvidiaRuntimeTelemetryProbe.Capture(),
            Context = context
        };
    }

    /// <summary>
    /// Records adapter identity details for each adapter-scoped entry alongside the backup. The
    /// authority text written into the file states that restores use only the captured values,
    /// which RestoreFromBackup follows.
    /// </summary>
    private static NvidiaOptimizationBackupDiagnostics CreateBackupDiagnostics(
        string id,
        IReadOnlyList<ResolvedMutation> resolved,
        NvidiaDynamicPstatePolicyContext? context)
    {
        // Machine and User entries have no adapter target and contribute no fingerprint.
        var fingerprints = resolved
            .Where(target => target.AdapterTarget is not null)
            .Select(target => new NvidiaAdapterBackupFingerprint(
                target.AdapterTarget!.AdapterFingerprint,
                target.AdapterTarget.DisplayName,
                target.AdapterTarget.DriverVersion,
                target.AdapterTarget.DriverInf,
                target.AdapterTarget.VendorStatus,
                target.KeyPath,
                target.ValueName))
            .ToArray();
        return new NvidiaOptimizationBackupDiagnostics(
            id,
            "Diagnostic only; restore authority remains the exact captured Registry path/value snapshot.",
            context,
            fingerprints);
    }

    /// <summary>
    /// All four conditions must hold: the key exists, the value exists, its kind is DWORD, and its
    /// number equals the desired one. A string "1" or a QWORD 1 where 1 is desired is not counted
    /// as desired.
    /// </summary>
    private static bool IsDesired(ResolvedMutation target)
    {
        using var key = OpenBaseKey(target.Hive).OpenSubKey(target.KeyPath, writable: false);
        // The value-name check comes before GetValueKind, so a missing value yields false instead
        // of an exception from reading its kind.
        return key is not null
            && key.GetValueNames().Contains(target.ValueName, StringComparer.OrdinalIgnoreCase)
            && key.GetValueKind(target.ValueName) == RegistryValueKind.DWord
            && key.GetValue(target.ValueName) is int value
            && value == target.DesiredDword;
    }

    /// <summary>
    /// Records whether the key existed and an exact snapshot of the value. The desired DWORD is
    /// stored too, so a later restore can check the value is still what was applied. The adapter
    /// fingerprint, if any, lets a restore refuse a key that now belongs to another device.
    /// </summary>
    private static NvidiaOptimizationBackupValue Capture(ResolvedMutation target)
    {
        using var key = OpenBaseKey(target.Hive).OpenSubKey(target.KeyPath, writable: false);
        return new NvidiaOptimizationBackupValue(
            target.Hive,
            target.KeyPath,
            target.ValueName,
            target.DesiredDword,
            key is not null,
            key is null
                ? new Molds.Platform.Windows.Registry.RegistryValueSnapshot(false, null, null)
                : Molds.Platform.Windows.Registry.ExactRegistryValueStore.Capture(key, target.ValueName),
            target.AdapterTarget is null
                ? null
                : new NvidiaAdapterBackupFingerprint(
                    target.AdapterTarget.AdapterFingerprint,
                    target.AdapterTarget.DisplayName,
                    target.AdapterTarget.DriverVersion,
                    target.AdapterTarget.DriverInf,
                    target.AdapterTarget.VendorStatus,
                    target.KeyPath,
                    target.ValueName));
    }

    /// <summary>
    /// Reads the JSON backup and restores every captured value. The only schema accepted is version
    /// 1 with at least one value. Deserialisation errors propagate. The file is deleted only when
    /// the caller asks and every value has been verified.
    /// </summary>
    private static void RestoreFromBackup(
        string path,
        bool requireAppliedState,
        bool deleteVerifiedBackup = false)
    {
        // A JSON literal "null" deserialises to null and becomes InvalidDataException here;
        // malformed JSON throws from the deserializer before this check.
        var document = JsonSerializer.Deserialize<NvidiaOptimizationBackupDocument>(File.ReadAllText(path), BackupJson)
            ?? throw new InvalidDataException("The NVIDIA optimization backup could not be read.");
        // An empty value list is rejected before any write, because restoring nothing could not be
        // told apart from a successful exact restore.
        if (document.SchemaVersion != 1 || document.Values.Count == 0)
            throw new InvalidDataException("The NVIDIA optimization backup schema or target set is unsupported.");

        RestoreAndVerifyTargets(
            document.Values,
            value => RestoreBackupValue(value, requireAppliedState),
            MatchesBackupValue,
            value => $"{value.Hive}\\{value.KeyPath}\\{value.ValueName}",
            deleteVerifiedBackup
                ? () => File.Delete(path)
                : null);
    }

    /// <summary>
    /// Replays and reads back every target even if one complete original tuple no longer
    /// matches its present predecessor. The caller may delete only a fully verified artifact.
    /// </summary>
    internal static void RestoreAndVerifyTargets<T>(
        IReadOnlyList<T> targets,
        Action<T> restore,
        Func<T, bool> matchesOriginal,
        Func<T, string> describe,
        Action? deleteVerifiedBackup = null)
    {
        // Each target is restored and checked on its own; an exception is recorded, not rethrown,
        // so later targets are still attempted. If any issue remains, InvalidOperationException
        // lists them all and the delete callback is skipped. For example, three targets where the
        // second throws UnauthorizedAccessException while restoring and then mismatches on final
        // readback give two issues, one exception, and a kept backup.
        if (targets.Count == 0)
            throw new InvalidDataException("An exact restore requires a nonempty target set.");

        var issues = new List<string>();
        foreach (var target in targets)
        {
            try
            {
                restore(target);
                // The immediate readback catches a write that did not produce the captured state,
                // such as a value of the wrong kind.
                if (!matchesOriginal(target))
                    issues.Add($"{describe(target)}: exact original readback mismatch");
            }
            catch (Exception error)
            {
                issues.Add($"{describe(target)}: {error.GetType().Name}");
            }
        }

        // Readback every target after the loop. At least one complete readback is
        // independent of an earlier write/readback failure, even though a missing key or
        // snapshot-access race can still make the readback itself fail.
        foreach (var target in targets)
        {
            try
            {
                if (!matchesOriginal(target))
                    issues.Add($"{describe(target)}: final exact original readback mismatch");
            }
            catch (Exception error)
            {
                issues.Add($"{describe(target)}: final readback {error.GetType().Name}");
            }
        }

        // Any issue at all, from either pass, blocks deletion of the backup, so a partly restored
        // state can still be retried from the same file.
        if (issues.Count > 0)
        {
            throw new InvalidOperationException(
                $"NVIDIA optimization restore attempted every owned target, but {issues.Count} issue(s) remain: {string.Join("; ", issues)}");
        }

        // Reached only with zero issues; the delete callback, when provided, removes the backup
        // file.
        deleteVerifiedBackup?.Invoke();
    }

    /// <summary>
    /// Writes one captured value back. It first checks that the value still holds the applied DWORD
    /// when that is required. Adapter keys must still exist and match their fingerprint. Then the
    /// exact snapshot is written and flushed. A key that the apply itself created is removed once
    /// it is empty.
    /// </summary>
    private static void RestoreBackupValue(
        NvidiaOptimizationBackupValue value,
        bool requireAppliedState)
    {
        // Throwing here, rather than skipping, makes RestoreAndVerifyTargets record the target as
        // an issue, so the backup is kept.
        if (requireAppliedState && !IsDesired(new ResolvedMutation(value.Hive, value.KeyPath, value.ValueName, value.DesiredDword, null)))
            throw new InvalidOperationException("External state changed; the external change was preserved.");

        using (var key = OpenBaseKey(value.Hive).OpenSubKey(value.KeyPath, writable: true))
        {
            if (key is null)
            {
                // An adapter key is never recreated. A missing one means the device or its driver
                // key is gone, and writing there could target the wrong device.
                if (value.AdapterFingerprint is not null)
                    throw new InvalidOperationException("NVIDIA adapter Registry key is missing");
                // A key that existed when the backup was captured but is gone now cannot be
                // brought back exactly, so this is an error. A key that never existed and still
                // does not is already the captured state.
                if (value.KeyExisted || value.Snapshot.Existed)
                    throw new InvalidOperationException("previously existing Registry key is missing");
                return;
            }
            // The fingerprint is compared before anything is written, so a key path reused by a
            // different adapter is left untouched.
            if (value.AdapterFingerprint is not null
                && !ValidateBackupAdapterFingerprint(value, key, out var failure))
                throw new InvalidOperationException(failure);

            Molds.Platform.Windows.Registry.ExactRegistryValueStore.Restore(
                key,
                value.ValueName,
                value.Snapshot);
            key.Flush();
        }
        // Only a key that did not exist before the apply is deleted, and only when it has no
        // values and no subkeys. A pre-existing key, or one holding other data, stays.
        if (!value.KeyExisted && IsKeyEmpty(value.Hive, value.KeyPath))
            OpenBaseKey(value.Hive).DeleteSubKey(value.KeyPath, throwOnMissingSubKey: false);
    }

    /// <summary>
    /// Reports whether one target now matches its captured state. A missing key matches only when
    /// the backup says neither the key nor the value existed and the target is not an adapter key.
    /// Any other missing-key case throws, so the caller records it as an issue.
    /// </summary>
    private static bool MatchesBackupValue(NvidiaOptimizationBackupValue value)
    {
        using var key = OpenBaseKey(value.Hive).OpenSubKey(value.KeyPath, writable: false);
        if (key is null)
        {
            if (value.AdapterFingerprint is not null || value.KeyExisted || value.Snapshot.Existed)
                throw new InvalidOperationException("Previously existing target or NVIDIA adapter fingerprint is missing during readback.");
            return true;
        }
        // The fingerprint is checked on readback too, so a device swapped between the write and
        // the readback is reported instead of counted as matching.
        if (value.AdapterFingerprint is not null
            && !ValidateBackupAdapterFingerprint(value, key, out var failure))
            throw new InvalidOperationException(failure);
        return Molds.Platform.Windows.Registry.ExactRegistryValueStore.Matches(
            key,
            value.ValueName,
            value.Snapshot);
    }

    /// <summary>
    /// Adapter keys are only opened, never created, and their fingerprint is checked before the key
    /// is returned. A key that failed the check is disposed before rethrowing. Machine and User
    /// keys are created if missing, which is why the captured KeyExisted flag matters on restore.
    /// </summary>
    private static RegistryKey OpenMutationKeyForApply(ResolvedMutation target)
    {
        if (target.AdapterTarget is not null)
        {
            var key = OpenBaseKey(target.Hive)
                .OpenSubKey(target.KeyPath, writable: true)
                ?? throw new InvalidOperationException($"NVIDIA display adapter Registry key '{target.KeyPath}' disappeared before mutation.");
            try
            {
                ValidateApplyAdapterFingerprint(target, key);
                return key;
            }
            catch
            {
                key.Dispose();
                throw;
            }
        }
        // CreateSubKey creates every missing part of the path. A key created here is the one that
        // RestoreBackupValue may delete again.
        return OpenBaseKey(target.Hive).CreateSubKey(target.KeyPath, writable: true)
            ?? throw new InvalidOperationException($"Registry key '{target.KeyPath}' could not be opened.");
    }

    /// <summary>
    /// Throws unless the adapter key still matches the fingerprint captured when the targets were
    /// resolved. Non-adapter targets pass without a check.
    /// </summary>
    private static void ValidateApplyAdapterFingerprint(
        ResolvedMutation target,
        RegistryKey key)
    {
        if (target.AdapterTarget is null)
            return;
        if (!ValidateCurrentAdapterFingerprint(
            key,
            target.Hive,
            target.KeyPath,
            target.ValueName,
            target.DesiredDword,
            target.AdapterTarget.AdapterFingerprint,
            "resolved NVIDIA adapter",
            out var failure))
        {
            throw new InvalidOperationException(
                $"NVIDIA display adapter Registry key '{target.KeyPath}' no longer matches the resolved adapter before mutation: {failure}");
        }
    }

    /// <summary>
    /// The fingerprint comes from the backup entry. The caller only passes entries whose
    /// AdapterFingerprint is non-null, which the null-forgiving operator relies on.
    /// </summary>
    private static bool ValidateBackupAdapterFingerprint(
        NvidiaOptimizationBackupValue value,
        RegistryKey key,
        out string failure)
    {
        return ValidateCurrentAdapterFingerprint(
            key,
            value.Hive,
            value.KeyPath,
            value.ValueName,
            value.DesiredDword,
            value.AdapterFingerprint!.AdapterFingerprint,
            "MOLDS backup",
            out failure);
    }

    /// <summary>
    /// Delegates to the resolver. The label names the source of the expected fingerprint in any
    /// failure text: the resolved adapter when applying, the backup when restoring.
    /// </summary>
    private static bool ValidateCurrentAdapterFingerprint(
        RegistryKey key,
        string hive,
        string keyPath,
        string valueName,
        int desiredDword,
        string adapterFingerprint,
        string fingerprintOwnerLabel,
        out string failure)
    {
        return WindowsNvidiaDisplayAdapterResolver.ValidateCurrentAdapterFingerprint(
            key,
            hive,
            keyPath,
            valueName,
            desiredDword,
            adapterFingerprint,
            fingerprintOwnerLabel,
            out failure);
    }

    /// <summary>
    /// Serialises with the shared options and publishes through the verified staging path. The real
    /// file reader is used for the independent readback.
    /// </summary>
    private static void SaveBackup(string path, NvidiaOptimizationBackupDocument document)
    {
        PersistVerifiedBackupBytes(
            path,
            JsonSerializer.SerializeToUtf8Bytes(document, BackupJson),
            File.ReadAllBytes);
    }

    /// <summary>
    /// Durably stages bytes, reads the staged artifact independently back, and publishes it
    /// through Move with overwrite disabled. The readback seam keeps a corrupted type-shaped
    /// artifact out of the exact-restore path.
    /// </summary>
    internal static void PersistVerifiedBackupBytes(
        string path,
        byte[] payload,
        Func<string, byte[]> readStagedBytes)
    {
        // A blank path, null payload, null reader or empty payload is rejected before any file is
        // touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(readStagedBytes);
        if (payload.Length == 0)
            throw new InvalidDataException("An exact backup cannot publish an empty payload.");
        // A private copy, so the bytes written and the bytes compared cannot be changed by the
        // caller during the write.
        var expected = payload.ToArray();

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A random suffix gives each attempt its own staging file, and CreateNew fails instead of
        // reusing a file that already exists.
        var stagingPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        // WriteThrough together with Flush(flushToDisk: true) asks the OS to put the bytes on the
        // device before the staging file is read back.
        using (var stream = new FileStream(
            stagingPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 4096,
            options: FileOptions.WriteThrough))
        {
            stream.Write(expected);
            stream.Flush(flushToDisk: true);
        }

        // The staged file is read back and compared byte for byte with the payload. A mismatch
        // throws before publishing, so the final path never holds a file that differs from what
        // was serialised.
        if (!expected.AsSpan().SequenceEqual(readStagedBytes(stagingPath)))
            throw new InvalidDataException("The staged NVIDIA backup did not preserve the exact serialized bytes.");
        // With overwrite off, an existing backup at the final path makes Move throw instead of
        // replacing it. Callers archive or check for a file beforehand.
        File.Move(stagingPath, path, overwrite: false);
    }

    /// <summary>
    /// Returns false for a missing file or an unsupported schema. Malformed JSON throws from the
    /// deserializer instead. Both sides are sorted by hive, path, value name and desired DWORD,
    /// then compared pair by pair after an equal count. For example, a backup with two adapter
    /// entries against three resolved targets, after an adapter was added, returns false, and Apply
    /// archives the file.
    /// </summary>
    private static bool BackupOwnsTargets(string path, IReadOnlyList<ResolvedMutation> targets)
    {
        if (!File.Exists(path))
            return false;
        var document = JsonSerializer.Deserialize<NvidiaOptimizationBackupDocument>(File.ReadAllText(path), BackupJson);
        if (document is null || document.SchemaVersion != 1)
            return false;

        // This predicate is only a stale-artifact selector. It must not make a cheaper
        // identity contract equivalent to the exact restore/adoption predicate.
        var currentIdentities = targets
            .Select(target => new NvidiaDynamicPstateMutationTargetIdentity(
                target.Hive,
                target.KeyPath,
                target.ValueName,
                target.DesiredDword,
                target.AdapterTarget?.AdapterFingerprint))
            .OrderBy(value => FormatOwnershipKey(value), StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The backup side takes its fingerprint from each entry's optional AdapterFingerprint,
        // which is null for Machine and User entries.
        var backupIdentities = document.Values
            .Select(target => new NvidiaDynamicPstateMutationTargetIdentity(
                target.Hive,
                target.KeyPath,
                target.ValueName,
                target.DesiredDword,
                target.AdapterFingerprint?.AdapterFingerprint))
            .OrderBy(value => FormatOwnershipKey(value), StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Zip pairs the entries by position after sorting; the pairing is correct only because
        // both arrays were sorted with the same key and comparer.
        return currentIdentities.Length == backupIdentities.Length
            && currentIdentities.Zip(backupIdentities)
                .All(pair => NvidiaDynamicPstatePolicySemantics.BackupEntryOwnsCurrentTarget(
                    pair.Second,
                    pair.First));
    }

    /// <summary>
    /// The sort key leaves out the fingerprint, so pairing depends only on where and what was
    /// written. Fingerprint agreement is judged separately by BackupEntryOwnsCurrentTarget.
    /// </summary>
    private static string FormatOwnershipKey(NvidiaDynamicPstateMutationTargetIdentity identity)
    {
        return $"{identity.Hive}|{identity.KeyPath}|{identity.ValueName}|{identity.DesiredDword}";
    }

    /// <summary>
    /// Moves a backup into an Archived folder next to it, stamped with the current UTC time to the
    /// second. A reset backup named x.default-reset.json becomes
    /// x.default-reset-&lt;stamp&gt;.json. With overwrite off, two archives of the same file within
    /// one second make the second Move throw.
    /// </summary>
    private static void ArchiveStaleBackup(string path)
    {
        var archiveDirectory = Path.Combine(
            Path.GetDirectoryName(path)!,
            "Archived");
        Directory.CreateDirectory(archiveDirectory);
        var archivePath = Path.Combine(
            archiveDirectory,
            $"{Path.GetFileNameWithoutExtension(path)}-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.json");
        File.Move(path, archivePath, overwrite: false);
    }

    /// <summary>
    /// Backups can name only HKLM or HKCU. Any other hive string, for example from an edited file,
    /// throws InvalidDataException before anything is opened. The returned base keys are shared, so
    /// callers dispose only the subkeys they open.
    /// </summary>
    private static RegistryKey OpenBaseKey(string hive) => hive switch
    {
        "HKLM" => Microsoft.Win32.Registry.LocalMachine,
        "HKCU" => Microsoft.Win32.Registry.CurrentUser,
        _ => throw new InvalidDataException($"Unsupported Registry hive '{hive}'.")
    };

    /// <summary>
    /// A missing key returns false, which prevents RestoreBackupValue from trying to delete a key
    /// that is already gone.
    /// </summary>
    private static bool IsKeyEmpty(string hive, string path)
    {
        using var key = OpenBaseKey(hive).OpenSubKey(path, writable: false);
        return key is not null && key.ValueCount == 0 && key.SubKeyCount == 0;
    }

    /// <summary>
    /// Checks the current process token. Without elevation the Administrators group is not active
    /// in the token, so a non-elevated process run by an administrator account still returns false.
    /// </summary>
    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// The reset backup lives next to the normal one as "&lt;id&gt;.default-reset.json", so
    /// HasOwnedRegistryBackup can test both files in the same folder.
    /// </summary>
    private static string GetResetBackupPath(string id) => GetBackupPath($"{id}.default-reset");

    /// <summary>
    /// Distinguishes an explicitly absent backup from an unknown owner state. Directory
    /// metadata access can fail independently of either artifact, so that failure is
    /// never converted into proof that the published state is unowned.
    /// </summary>
    internal static bool HasOwnedRegistryBackup(string id)
    {
        // Any of the three listed failures while checking either file returns true, so an
        // unreadable folder is never read as "not owned". A blank id throws before any file
        // access.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        try { return File.Exists(GetBackupPath(id)) || File.Exists(GetResetBackupPath(id)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return true;
        }
    }

    /// <summary>
    /// The path is under the current user's local application data, even for HKLM values. A backup
    /// made by one user account is therefore not visible to restores run by another.
    /// </summary>
    private static string GetBackupPath(string id) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MoldsTweaksSuite",
        "Gpu",
        "Backups",
        $"{id}.json");

    /// <summary>
    /// The only schema accepted is version 1. These record property names become the JSON names on
    /// disk under the web defaults, so renaming a property changes what existing backup files are
    /// read against.
    /// </summary>
    private sealed record NvidiaOptimizationBackupDocument(
        int SchemaVersion,
        string OptimizationId,
        DateTimeOffset CapturedUtc,
        IReadOnlyList<NvidiaOptimizationBackupValue> Values,
        NvidiaOptimizationBackupDiagnostics? Diagnostics = null);

    /// <summary>
    /// DesiredDword is kept so a restore can confirm the value still holds what was applied. A
    /// non-null AdapterFingerprint marks an adapter key, which restores will never recreate and
    /// always re-check.
    /// </summary>
    private sealed record NvidiaOptimizationBackupValue(
        string Hive,
        string KeyPath,
        string ValueName,
        int DesiredDword,
        bool KeyExisted,
        Molds.Platform.Windows.Registry.RegistryValueSnapshot Snapshot,
        NvidiaAdapterBackupFingerprint? AdapterFingerprint = null);

    /// <summary>
    /// Stored with each backup for inspection only; no restore or ownership check reads it.
    /// </summary>
    private sealed record NvidiaOptimizationBackupDiagnostics(
        string OptimizationId,
        string AuthorityBoundary,
        NvidiaDynamicPstatePolicyContext? DynamicPstateContext,
        IReadOnlyList<NvidiaAdapterBackupFingerprint> AdapterFingerprints);

    /// <summary>
    /// TargetPath and ValueName repeat the entry's location. Only the AdapterFingerprint string
    /// takes part in fingerprint validation and ownership checks.
    /// </summary>
    private sealed record NvidiaAdapterBackupFingerprint(
        string AdapterFingerprint,
        string DisplayName,
        string DriverVersion,
        string DriverInf,
        string VendorStatus,
        string TargetPath,
        string ValueName);

    /// <summary>
    /// One concrete value to write. AdapterTarget is non-null only for adapter-scoped entries, and
    /// that is what turns on fingerprint checks and key-open-only behaviour.
    /// </summary>
    private sealed record ResolvedMutation(
        string Hive,
        string KeyPath,
        string ValueName,
        int DesiredDword,
        NvidiaDisplayAdapterTarget? AdapterTarget);

    /// <summary>
    /// IsAuthoritative false means no registry action may be taken. An authoritative result with an
    /// empty list means adapters were required and none were found.
    /// </summary>
    private sealed record MutationResolution(
        bool IsAuthoritative,
        IReadOnlyList<ResolvedMutation> Mutations,
        string FailureReason);
}
