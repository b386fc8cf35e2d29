using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Power;
using Molds.Platform.Windows.Recovery;

namespace Molds.Platform.Windows.Recipes;

internal static partial class MoldsParityTweakCatalog
{
    private const string BiosReason =
        "MOLDS doesn't write BIOS settings. Use the firmware dump to read their current values and export patch files.";

    /// <summary>
    /// The four NVIDIA driver logging switches, read as one bundle through NvidiaUnsupportedReason
    /// like the preemption bundle that shares their service key.
    /// </summary>
    internal static MoldsRegistryBundleTweak DriverLogging() => new(
        MA(MoldsRegistryBundleTweak.DriverLoggingId, "Disable NVIDIA Driver Logging", MoldsRegistryBundleTweak.DriverLoggingDescription,
            "NVIDIA driver errors are no longer written to the event log, which makes driver faults harder to investigate.") with
        {
            RequiresRestart = true,
            Reversibility = Reversibility.ComplexRecovery
        },
        [
            LM(MoldsRegistryBundleTweak.DriverLoggingPath, "LogErrorEntries", 0),
            LM(MoldsRegistryBundleTweak.DriverLoggingPath, "LogEventEntries", 0),
            LM(MoldsRegistryBundleTweak.DriverLoggingPath, "LogPagingEntries", 0),
            LM(MoldsRegistryBundleTweak.DriverLoggingPath, "LogWarningEntries", 0),
        ],
        NvidiaUnsupportedReason);

    /// <summary>
    /// The Radeon registry values come from the GPU driver definitions that the catalog upgrade
    /// adds; this group holds the rows without such a definition and the optional logging services.
    /// </summary>
    private static IReadOnlyList<ITweak> CreateRadeon() =>
    [
        B("molds.radeon.anti-lag", "Radeon Anti-Lag", "Radeon Anti-Lag control; driver implementation and recovery are unverified. Changes are unavailable.",
            "The Radeon Anti-Lag driver implementation and its exact recovery are not qualified; nothing will be changed."),
        B("molds.radeon.disable-preemptions", "Disable Radeon Preemptions", "Radeon preemption control; affected scope and driver behavior are unverified. Changes are unavailable.",
            "The affected Radeon driver scope and behavior are not qualified; nothing will be changed."),
        B("molds.radeon.disable-thermal", "Disable Radeon Thermal Policy", "Thermal policy control; driver scope and hardware-protection behavior are unverified. Changes are unavailable.",
            "Thermal protection must not be weakened without qualified driver scope; nothing will be changed."),
        new MoldsServiceGroupSummaryTweak(MReadOnly("molds.radeon.services-parent", "AMD Service Startup Controls", "Group summary of the optional AMD logging services below. This row does not change services."), ["amdlog", "AMD Log Utility"]),
        ServiceStart("molds.radeon.service-amdlog", "amdlog", "Sets the optional AMD diagnostic logging service to Disabled startup. Driver diagnostics are no longer recorded by it after the next restart.", ["amdlog"]),
        ServiceStart("molds.radeon.service-log-utility", "AMD Log Utility", "Sets the optional AMD log utility service to Disabled startup. Driver diagnostics are no longer recorded by it after the next restart.", ["AMD Log Utility"]),
    ];

    /// <summary>
    /// Mitigations in presentation order. Registry mitigations with an exact recipe are wrapped by
    /// the catalog upgrade, which keeps these rows as their legacy readers.
    /// </summary>
    private static IReadOnlyList<ITweak> CreateMitigations() =>
    [
        new MoldsCpuMitigationTweak(M("molds.mitigations.spectre", "Disable Spectre Mitigations", "Unavailable: Spectre changes need CPU, Windows and microcode qualification plus exact recovery. Performance effects depend on the workload.", true), MoldsCpuMitigationKind.Spectre),
        new MoldsCpuMitigationTweak(M("molds.mitigations.meltdown", "Disable Meltdown Mitigations", "Meltdown policy changes are unavailable. CPU/Windows applicability, effective protection and exact shared-policy recovery remain unqualified.", true), MoldsCpuMitigationKind.Meltdown),
        B("molds.mitigations.smart-app-control", "Smart App Control", "Smart App Control blocks untrusted applications. Availability and reactivation behavior depend on Windows updates and mode.",
            "MOLDS does not offer this change because detection and exact restoration have not been qualified."),
        AttachmentZonePolicy(),
        SmartScreenShellPolicy(),
        R(MoldsRegistryBundleTweak.HvciId, "Disable Memory Integrity (HVCI)", MoldsRegistryBundleTweak.HvciDescription, true,
            LM(MoldsRegistryBundleTweak.HvciScenarioPath, "Enabled", 0), LM(PolicyDeviceGuard, "HVCIMATRequired", 0)),
        R("molds.mitigations.vbs", "Disable Virtualization-Based Security", "Sets EnableVirtualizationBasedSecurity to 0, so Windows does not enable VBS after a restart. A DeviceGuard policy still takes precedence.", true,
            LM(DeviceGuard, "EnableVirtualizationBasedSecurity", 0)),
        new MoldsBcdValueTweak(M(MoldsBcdValueTweak.HypervisorId, "Disable Hypervisor Launch", MoldsBcdValueTweak.HypervisorDescription, true), "hypervisorlaunchtype", "Off"),
        BcdBootElementTweak.CreateNative(BcdBootElementDefinitions.AllowedInMemorySettings),
        BcdBootElementTweak.CreateNative(BcdBootElementDefinitions.IsolatedContext),
        new MoldsBcdValueTweak(M(MoldsBcdValueTweak.ElamId, "Disable Early Launch Anti-Malware", MoldsBcdValueTweak.ElamDescription, true), "disableelamdrivers", "Yes"),
        new MoldsBcdValueTweak(M(MoldsBcdValueTweak.VsmId, "Disable Virtual Secure Mode", MoldsBcdValueTweak.VsmDescription, true), "vsmlaunchtype", "Off"),
        BcdBootElementTweak.CreateNative(BcdBootElementDefinitions.DataExecutionPrevention),
        R(MoldsRegistryBundleTweak.CfgId, "Disable Control Flow Guard", MoldsRegistryBundleTweak.CfgDescription, true,
            LM(MoldsRegistryBundleTweak.CfgPath, "EnableCfg", 0)),
        R(MoldsRegistryBundleTweak.AslrId, "Disable Image Randomization (ASLR)", MoldsRegistryBundleTweak.AslrDescription, true,
            LM(MoldsRegistryBundleTweak.AslrPath, "MoveImages", 0)),
        R("molds.mitigations.spectre-meltdown", "Disable Spectre and Meltdown Mitigations", "Sets FeatureSettingsOverride and FeatureSettingsOverrideMask to 3, which disables the Spectre variant 2 and Meltdown mitigations after a restart.", true,
            LM(Mm, "FeatureSettingsOverride", 3), LM(Mm, "FeatureSettingsOverrideMask", 3)),
        R(MoldsRegistryBundleTweak.FaultTolerantHeapId, "Disable Fault Tolerant Heap", MoldsRegistryBundleTweak.FaultTolerantHeapDescription, true,
            LM(MoldsRegistryBundleTweak.FaultTolerantHeapPath, "Enabled", 0)),
        R(MoldsRegistryBundleTweak.SehopId, "Disable SEHOP", MoldsRegistryBundleTweak.SehopDescription, true,
            LM(MoldsRegistryBundleTweak.SehopPath, "DisableExceptionChainValidation", 1), LM(MoldsRegistryBundleTweak.SehopPath, "KernelSEHOPEnabled", 0)),
    ];

    /// <summary>
    /// Every reviewed startup bundle goes through ServiceStart, then the single-service startup
    /// controls and the Bluetooth per-user template.
    /// </summary>
    private static IReadOnlyList<ITweak> CreateServices() =>
    [
        .. ServiceStartupBundleDefinitions.All.Select(bundle => ServiceStart(
            bundle.Id,
            bundle.Name,
            $"Sets {string.Join(", ", bundle.ServiceNames)} startup to {(bundle.DesiredStart == 3 ? "Manual" : "Disabled")}. Running services, data and app settings are separate.",
            [.. bundle.ServiceNames])),
        WindowsSearchStartupFactory.Create(),
        ScopedWin32ServiceStartupFactory.Create(Win32ServiceStartupScope.DiscoveryProvider),
        ScopedWin32ServiceStartupFactory.Create(Win32ServiceStartupScope.DiscoveryPublication),
        ScopedWin32ServiceStartupFactory.Create(Win32ServiceStartupScope.CompatibilityAssistant),
        ScopedWin32ServiceStartupFactory.Create(Win32ServiceStartupScope.SsdpDiscovery),
        ScopedWin32ServiceStartupFactory.Create(Win32ServiceStartupScope.UpnpDeviceHost),
        WindowsBluetoothUserTemplateStartupFactory.Create(),
    ];

    /// <summary>
    /// Firmware settings are read-only rows: MOLDS never writes BIOS settings from Windows.
    /// </summary>
    private static IReadOnlyList<ITweak> CreateBios() =>
    [
        B("molds.bios.compatibility", "Firmware Support", "Reports firmware setting support. MOLDS doesn't write BIOS settings.", BiosReason),
        B("molds.bios.disable-c-states", "Disable C-states", "Keeps processor cores out of deep idle states.", BiosReason),
        B("molds.bios.package-c-state", "Package C-state Limit", "Sets how deeply the whole processor can sleep when idle.", BiosReason),
        B("molds.bios.c-states", "C-states", "Turns the processor's idle power states on or off.", BiosReason),
        B("molds.bios.enhanced-c-states", "Enhanced C-states", "Lets the processor lower its voltage and speed when idle.", BiosReason),
        B("molds.bios.disable-eep", "Disable Energy-Efficient P-state", "Stops the firmware from favoring energy saving when it picks processor speeds.", BiosReason),
        B("molds.bios.disable-aspm", "Disable ASPM", "Keeps PCIe devices, such as the graphics card and NVMe drives, out of link power saving.", BiosReason),
        B("molds.bios.disable-ltr", "Disable LTR", "Stops devices from reporting how long they can wait, which lets the system enter deeper power saving.", BiosReason),
        B("molds.bios.disable-rth", "Disable Race To Halt", "Stops the processor from finishing work at full speed and then idling to save power.", BiosReason),
        B("molds.bios.disable-virtualization", "Disable Virtualization", "Turns off processor virtualization. Virtual machines, WSL2 and Windows Sandbox stop working.", BiosReason),
        B("molds.bios.vt-d", "Intel VT-d", "Turns Intel VT-d device virtualization on or off.", BiosReason),
        B("molds.bios.vmx", "Intel VT-x", "Turns Intel processor virtualization (VT-x) on or off.", BiosReason),
        B("molds.bios.pci-delay", "PCI Delay Optimization", "Turns on the firmware's PCI delay optimization option.", BiosReason),
    ];
}
