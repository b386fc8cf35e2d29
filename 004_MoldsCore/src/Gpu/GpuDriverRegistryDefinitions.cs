/*
 * Describes registry value changes for display adapters, USB controllers and devices, audio
 * devices and disks, together with the path constants and source notes those changes cite. Each
 * definition bundles an id, a display name, a description, a vendor tag and one or more
 * GpuDriverRegistryValue entries. It also records a default kind, meaning what a reset restores,
 * and a list of source lines. Small private helpers build most values and fix their location. The
 * per-kind lists are combined once, at type initialization, into Forward, then All and then
 * Resettable, and Find and FindForward look ids up case-insensitively in those combined lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Molds.Core.Gpu;

/// <summary>
/// Every member is static and no method here reads or writes the registry; the class only describes
/// values that other code applies, resets or restores. Static fields and property initializers run
/// in textual order, so anything a list uses must be declared above it. The exception is const
/// strings: they are fixed at compile time, which is why AmdRecipe, NvidiaInf and NvidiaInfNone can
/// sit at the bottom and still be used by lists above them.
/// </summary>
public static class GpuDriverRegistryDefinitions
{
    /// <summary>
    /// As a public const, this string is copied into each calling assembly when that assembly is
    /// built. A change here reaches another assembly only after that assembly is rebuilt.
    /// </summary>
    public const string Scope = "gpu-driver-registry-v1";

    /// <summary>
    /// This is a separate literal from Scope, and it is also a public const, so callers compile its
    /// value in. Rebuild dependent assemblies after changing it.
    /// </summary>
    public const string ResetScope = "gpu-driver-registry-driver-default-reset-v1";

    /// <summary>
    /// The path has no hive prefix. It is the Control\Class path followed by the same braced GUID
    /// held in DisplayClassGuid. The GUID is written as two independent literals, so editing one
    /// without the other makes the root and the GUID disagree.
    /// </summary>
    public const string DisplayClassRoot = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
    /// <summary>
    /// This must equal the last segment of DisplayClassRoot, braces included. The AmdRecipe text
    /// quotes a shortened form of it, but that is prose only and is never compared.
    /// </summary>
    public const string DisplayClassGuid = "{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// This is a relative path with no leading backslash, so it is meant to be appended beneath a
    /// device key. MsiSource quotes the same path without its Device Parameters prefix.
    /// </summary>
    public const string InterruptSubKey = @"Device Parameters\Interrupt Management\MessageSignaledInterruptProperties";

    /// <summary>
    /// It has the same relative form as InterruptSubKey and differs only in the last segment.
    /// PrioritySource quotes this path.
    /// </summary>
    public const string AffinitySubKey = @"Device Parameters\Interrupt Management\Affinity Policy";

    /// <summary>
    /// This follows the same Guid/Root pairing as the display class: UsbClassRoot repeats this GUID
    /// after the Control\Class prefix. Keep the two literals identical.
    /// </summary>
    public const string UsbClassGuid = "{36fc9e60-c465-11cf-8056-444553540000}";
    public const string UsbClassRoot = @"SYSTEM\CurrentControlSet\Control\Class\{36fc9e60-c465-11cf-8056-444553540000}";

    /// <summary>
    /// MediaClassRoot repeats this GUID after the same Control\Class prefix, so the two lines must
    /// change together.
    /// </summary>
    public const string MediaClassGuid = "{4d36e96c-e325-11ce-bfc1-08002be10318}";
    public const string MediaClassRoot = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e96c-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// This is a single-segment sub key. The AudioDevices value pairs it with the DisplayClass
    /// location and the IdlePowerState name, so the value lives one level below that key.
    /// </summary>
    public const string AudioPowerSettingsSubKey = "PowerSettings";

    /// <summary>
    /// Two literals joined with + are folded at compile time, so the sentence stays a const. It is
    /// the closing source line of the AudioDevices row.
    /// </summary>
    public const string AudioRestartNote =
        "The audio driver reads this value when the device starts, so restart Windows (or disable and "
        + "re-enable the audio device) before it takes effect.";

    /// <summary>
    /// This is the closing source line of both UsbDevices rows. Those rows use it instead of
    /// RestartNote because they describe device restarts, not a display driver load.
    /// </summary>
    public const string UsbDeviceRestartNote =
        "The USB and HID drivers read this value when the device starts, so restart Windows (or reconnect "
        + "the device) before it takes effect.";

    /// <summary>
    /// This points into the Enum tree of device instance keys. That differs from the Control\Class
    /// tree used by the *ClassRoot constants.
    /// </summary>
    public const string UsbDeviceRoot = @"SYSTEM\CurrentControlSet\Enum\USB";

    /// <summary>
    /// DiskDriveClassRoot repeats this GUID after the Control\Class prefix; keep both literals
    /// identical.
    /// </summary>
    public const string DiskDriveClassGuid = "{4d36e967-e325-11ce-bfc1-08002be10318}";
    public const string DiskDriveClassRoot = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e967-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// This is an Enum-tree path like UsbDeviceRoot, but for the SCSI enumerator instead of USB.
    /// </summary>
    public const string StorageDeviceRoot = @"SYSTEM\CurrentControlSet\Enum\SCSI";

    /// <summary>
    /// The StorageDevices value passes this name as its sub key together with the DeviceParameters
    /// location. That places EnableIdlePowerManagement one level below the device's parameters key.
    /// </summary>
    public const string StorPortSubKey = "StorPort";

    /// <summary>
    /// This is the closing source line of the single StorageDevices row.
    /// </summary>
    public const string StorageRestartNote =
        "StorPort reads this value when the disk starts, so restart Windows before it takes effect.";

    /// <summary>
    /// This is the shared closing source line for the display rows. Every Nvidia, Intel and
    /// canonical-owned row lists it, and the Amd helper adds it to every row it builds. The Radeon
    /// MSI row and both UsbHostControllers rows cite it as well.
    /// </summary>
    public const string RestartNote =
        "The display driver reads these values when it loads, so a Windows restart is needed before they take effect.";

    /// <summary>
    /// This is the first source line of every row whose values include Msi: one row each in Nvidia,
    /// Radeon, Intel and UsbHostControllers.
    /// </summary>
    private const string MsiSource =
        "Microsoft WDK, Enabling Message-Signaled Interrupts in the Registry: "
        + "MSISupported (REG_DWORD 1) under the device's Interrupt Management\\MessageSignaledInterruptProperties "
        + "hardware key enables MSI; drivers normally add it from their INF.";

    /// <summary>
    /// This is one shared instance with numeric value 1, an empty sub key and no byte string, and
    /// four rows across vendors reference it. It is declared above the lists because static
    /// initializers run in order; placed below Nvidia, the rows would capture null. A `with`
    /// expression on it would yield a copy and leave the other rows untouched.
    /// </summary>
    private static readonly GpuDriverRegistryValue Msi = new(
        GpuDriverRegistryLocation.MessageSignaledInterrupts, "", "MSISupported", 1, null);

    /// <summary>
    /// This shared value sets 3 at the interrupt affinity location. The Intel high-priority row and
    /// the USB xHCI priority row reference it, and like Msi it must stay above the lists that use
    /// it.
    /// </summary>
    private static readonly GpuDriverRegistryValue HighPriority = new(
        GpuDriverRegistryLocation.InterruptAffinityPolicy, "", "DevicePriority", 3, null);

    /// <summary>
    /// Both rows that write HighPriority cite this as their first source line.
    /// </summary>
    private const string PrioritySource =
        "Microsoft WDK, Interrupt Affinity and Priority: DevicePriority (REG_DWORD) under the "
        + "device's Interrupt Management\\Affinity Policy hardware key sets the interrupt priority "
        + "the PnP manager assigns; IrqPriorityHigh is 3. It is read when the device starts, so a "
        + "Windows restart applies it.";

    /// <summary>
    /// Four Nvidia rows cite this caution: direct-flip-vrr, acpi-d3-elpg, unlock-perf-limits and
    /// streamline-watchdog. All four also set Experimental = true.
    /// </summary>
    private const string MoldsIncidentBatch =
        "The reference applied these values in its test batch that preceded a recorded nvlddmkm "
        + "driver failure on the development PC; causality was not established. If the display "
        + "driver fails to start after a restart, Windows uses its basic display driver: turn the "
        + "row off (Restore) and restart.";

    /// <summary>
    /// This is a caveat for undocumented values. Every Nvidia row that cites it also sets
    /// Experimental = true, although the DMA remapping row is Experimental without citing it.
    /// </summary>
    private const string MoldsPrivate =
        "NVIDIA does not document this private driver value or its effect; the benefit is not "
        + "measured. Offered as an Experimental control (owner directive nvidiatab12819).";

    /// <summary>
    /// The three Intel rows whose default is InfValue cite this: DPST, PSR2 and DRRS. Each of those
    /// sets InfDefault on its value, which is the number the text says the reset writes back.
    /// </summary>
    private const string IntelInf =
        "Intel display INF (iigd_dch, driver 32.0.101.8132 on the development PC) adds this value to every "
        + "Intel display-class key; the reset writes that INF value back.";

    /// <summary>
    /// Values here come from Service, which targets the driver service key with an optional sub key
    /// such as Parameters, or from Class, which targets the adapter class key. One row may mix
    /// both. The same name at two locations counts as two values, as with PCIEPowerControl in the
    /// hidden-power row. Trailing object initializers set Experimental, Section and GpuLabPolicyIds
    /// after the constructor runs, and rows without them keep the type's defaults. The list order
    /// carries through into Forward and ForwardIds.
    /// </summary>
    public static IReadOnlyList<GpuDriverRegistryDefinition> Nvidia { get; } =
    [
        new(
            "molds.nvidia.disable-driver-logging",
            "Disable NVIDIA Driver Logging Features",
            "Sets the four nvlddmkm logging switches (LogErrorEntries, LogEventEntries, LogPagingEntries, "
            + "LogWarningEntries) to 0. NVIDIA driver errors are then not written to the event log. "
            + "Takes effect after restart.",
            GpuDriverVendor.Nvidia,
            [
                Service("LogErrorEntries", 0, ""),
                Service("LogEventEntries", 0, ""),
                Service("LogPagingEntries", 0, ""),
                Service("LogWarningEntries", 0, "")
            ],
            GpuDriverDefault.Absent,
            [
                "Reference catalogue nvlddmkm logging recipe (four DWORD 0).",
                NvidiaInf,
                RestartNote
            ]),
        new(
            "molds.nvidia.msi-mode",
            "NVIDIA MSI Mode",
            "Makes sure the NVIDIA GPU uses message-signaled interrupts (MSISupported 1). Current "
            + "NVIDIA drivers already enable MSI from their INF. Takes effect after restart.",
            GpuDriverVendor.Nvidia,
            [Msi],
            GpuDriverDefault.NotDocumented,
            [
                MsiSource,
                "The installed NVIDIA display INF (nvami.inf) adds MSISupported 1 and MessageNumberLimit 1, "
                    + "so 1 is the driver default on this driver; MessageNumberLimit is never written.",
                RestartNote
            ]),
        new(
            "molds.nvidia.disable-write-combining",
            "Disable Write Combining",
            "Turns off write-combined CPU mappings of NVIDIA GPU memory (nvlddmkm "
            + "DisableWriteCombining 1 and RmForceDisableIomapWC 1 on every NVIDIA adapter). CPU writes "
            + "to GPU memory can become slower; the benefit is not measured. Takes effect after restart.",
            GpuDriverVendor.Nvidia,
            [
                Service("DisableWriteCombining", 1, ""),
                Class("RmForceDisableIomapWC", 1)
            ],
            GpuDriverDefault.Absent,
            [
                "Reference catalogue recipe (nvlddmkm DisableWriteCombining 1, adapter RmForceDisableIomapWC 1).",
                NvidiaInf,
                RestartNote
            ]),
        new(
            "molds.nvidia.disable-preemptions",
            "Disable GPU Preemption",
            "Turns off NVIDIA compute and graphics preemption in the driver service key "
            + "(DisablePreemption, DisableCudaContextPreemption and DisablePreemptionOnS3S4 1; the six "
            + "mid-buffer, mid-graphics, CE and async preemption switches 0). Long GPU work is no "
            + "longer interrupted for other work; a hung shader cannot be preempted, so Windows may "
            + "reset the display driver instead. Takes effect after restart.",
            GpuDriverVendor.Nvidia,
            [
                Service("DisablePreemption", 1, ""),
                Service("DisableCudaContextPreemption", 1, ""),
                Service("DisablePreemptionOnS3S4", 1, ""),
                Service("EnableMidBufferPreemption", 0, ""),
                Service("EnableMidGfxPreemption", 0, ""),
                Service("EnableMidGfxPreemptionVGPU", 0, ""),
                Service("EnableCEPreemption", 0, ""),
                Service("EnableAsyncMidBufferPreemption", 0, ""),
                Service("EnableSCGMidBufferPreemption", 0, "")
            ],
            GpuDriverDefault.Absent,
            [
                "Reference catalogue recipe: the nine preemption DWORDs under "
                    + @"HKLM\SYSTEM\CurrentControlSet\Services\nvlddmkm.",
                NvidiaInfNone,
                "Windows schedules GPU work with preemption (WDDM); with it off, the TDR watchdog is the "
                    + "remaining recovery for a GPU that stops responding.",
                RestartNote
            ]),
        new(
            "molds.nvidia.contiguous-memory",
            "Prefer Contiguous Memory",
            "Prioritizes contiguous system memory allocation to reduce memory fragmentation and "
            + "micro-stutters (PreferSystemMemoryContiguous 1 on every NVIDIA adapter). Takes effect "
            + "after restart.",
            GpuDriverVendor.Nvidia,
            [Class("PreferSystemMemoryContiguous", 1)],
            GpuDriverDefault.Absent,
            [
                "Reference capture CASE_12a354fae1ed4a18967e (Force Contiguous Memory Allocation): "
                    + "adapter PreferSystemMemoryContiguous 1.",
                MoldsPrivate,
                "Allocations under memory pressure can fail or take longer when contiguous memory is scarce.",
                NvidiaInfNone,
                RestartNote
            ])
        {
            Experimental = true,
            GpuLabPolicyIds = ["force-contiguous-memory-allocation"]
        },
        new(
            "molds.nvidia.per-core-dpc",
            "Per-Core DPC Processing",
            "Distributes NVIDIA driver DPC processing across CPU cores instead of bottlenecking Core 0 "
            + "(nvlddmkm RmGpsPsEnablePerCpuCoreDpc 1). Takes effect after restart.",
            GpuDriverVendor.Nvidia,
            [Service("RmGpsPsEnablePerCpuCoreDpc", 1, "")],
            GpuDriverDefault.Absent,
            [
                "Corpus .reg records (audits/gpudpc2799-three-static-records.json): "
                    + "RmGpsPsEnablePerCpuCoreDpc 1 under Services\\nvlddmkm. The reference capture "
                    + "(Test178) writes 0 on the adapter key, so the adapter key is not written.",
                MoldsPrivate,
                NvidiaInfNone,
                RestartNote
            ])
        {
            Experimental = true
        },
        new(
            "molds.nvidia.disable-hidden-power-saving",
            "Disable Hidden Power Saving Features",
            "Turns off hidden NVIDIA power saving (nvlddmkm PCIEPowerControl 0, Global\\NVTweak "
            + "DisplayPowerSaving 0; PCIEPowerControl 0, DisableOverclockedPstates 1, "
            + "DisableAsyncPStates 1 and PowerSaverHsyncOn 0 on every NVIDIA adapter). Idle power use, "
            + "heat and laptop battery drain rise. Takes effect after restart.",
            GpuDriverVendor.Nvidia,
            [
                Service("PCIEPowerControl", 0, ""),
                Service("DisplayPowerSaving", 0, @"Global\NVTweak"),
                Class("PCIEPowerControl", 0),
                Class("DisableOverclockedPstates", 1),
                Class("DisableAsyncPStates", 1),
                Class("PowerSaverHsyncOn", 0)
            ],
            GpuDriverDefault.Absent,
            [
                "Reference catalogue recipe (six values).",
                NvidiaInf,
                RestartNote
            ])
        { Section = "Power" },
        new(
            "molds.nvidia.disable-aspm",
            "Disable GPU PCIe ASPM",
            "Disables PCIe Active State Power Management on the NVIDIA GPU link to eliminate wake-up "
            + "latency (RMEnableASPMAtLoad 0, RMEnableASPMPublicBits 0, RMDisableGpuASPMFlags 3 on "
            + "every NVIDIA adapter). The link stays at full power, so idle power use and laptop "
            + "battery drain rise. Takes effect after restart.",
            GpuDriverVendor.Nvidia,
            [
                Class("RMEnableASPMAtLoad", 0),
                Class("RMEnableASPMPublicBits", 0),
                Class("RMDisableGpuASPMFlags", 3)
            ],
            GpuDriverDefault.Absent,
            [
                "Reference capture CASE_08ee91bd22834b6aa488 (Test184, Disable NVIDIA ASPM): the three "
                    + "adapter values.",
                MoldsPrivate,
                NvidiaInfNone,
                RestartNote
            ])
        {
            Experimental = true,
            Section = "Power"
        },
        new(
            "molds.nvidia.disable-gc5-gc6",
            "Limit GC5/GC6 Deep Idle",
            "Prevents the GPU from entering deep GC5/GC6 power-down states between frames "
            + "(RMDidleFeatureGC5 44731050 and RmLpwrCacheStatsOnD3 0 on every NVIDIA adapter). Idle "
            + "power use and heat rise. Takes effect after restart.",
            GpuDriverVendor.Nvidia,
            [
                Class("RMDidleFeatureGC5", 44731050),
                Class("RmLpwrCacheStatsOnD3", 0)
            ],
            GpuDriverDefault.Absent,
            [
                "Reference capture CASE_05768e4597a64984bc9d (Test172, Disable NVIDIA GCS Caching): "
                    + "RMDidleFeatureGC5 44731050 and RmLpwrCacheStatsOnD3 0. The owner brief gave "
                    + "RMDidleFeatureGC5 0; the captured value is used.",
                MoldsPrivate,
                NvidiaInfNone,
                RestartNote
            ])
        {
            Experimental = true,
            Section = "Power",
            GpuLabPolicyIds = ["optimize-nvidia-gc6-idle"]
        },
        new(
            "molds.nvidia.keep-dram-active",
            "Keep VRAM and Power Domains Active",
            "Keeps VRAM subsystem and low-level power domains active to prevent clock-down stalls "
            + "(RmFbsrWDDMMode 0, RMOPSB 10914, RMNvLinkControlLinkPM 170 on every NVIDIA adapter). "
            + "Idle power use rises. Takes effect after restart.",
            GpuDriverVendor.Nvidia,
            [
                Class("RmFbsrWDDMMode", 0),
                Class("RMOPSB", 0x2AAA),
                Class("RMNvLinkControlLinkPM", 0xAA)
            ],
            GpuDriverDefault.Absent,
            [
                "Reference capture CASE_87adec281a4a4f86921c (Test186, Disable NVIDIA Misc Power): the "
                    + "three adapter values.",
                MoldsPrivate,
                NvidiaInfNone,
                RestartNote
            ])
        {
            Experimental = true,
            Section = "Power"
        },
        new(
            "molds.nvidia.disable-dma-remapping",
            "Disable GPU DMA Remapping",
            "Disables DMA remapping on the NVIDIA driver to reduce memory translation overhead "
            + "(nvlddmkm\\Parameters DmaRemappingCompatible 0; the NVIDIA INF installs 3). Kernel DMA "
            + "Protection then no longer isolates the GPU's memory access. Turning it off writes 3 "
            + "back. Takes effect after restart.",
            GpuDriverVendor.Nvidia,
            [Service("DmaRemappingCompatible", 0, "Parameters") with { InfDefault = 3 }],
            GpuDriverDefault.InfValue,
            [
                "https://learn.microsoft.com/windows-hardware/drivers/pci/enabling-dma-remapping-for-device-drivers",
                "Microsoft documents DmaRemappingCompatible under the driver service's Parameters key: 0 "
                    + "opts the driver out of DMA remapping; drivers opt in from their INF.",
                "The installed NVIDIA display INF (nvami.inf) adds HKR,\"Parameters\",DmaRemappingCompatible,0x00010001,3, "
                    + "so 3 is the driver default; the reset writes 3. The owner brief named the service root; "
                    + "the INF and Windows use Parameters.",
                "Security trade-off: with 0 the IOMMU no longer remaps the NVIDIA GPU's DMA (Kernel DMA "
                    + "Protection for this device).",
                RestartNote
            ])
        {
            // This is the only Nvidia row with an InfValue default. Its single value carries
            // InfDefault 3 through a `with` copy of the Service result, so the helper's output is
            // left unchanged. Its sub key is Parameters rather than the service root, which
            // matches the path its source lines give.
            Experimental = true,
            Section = "Advanced"
        },
        new(
            "molds.nvidia.disable-uvm",
            "Disable NVIDIA UVM",
            "Disables the Unified Virtual Memory driver layer to reduce gaming overhead "
            + "(nvlddmkm UvmDisable 1). Leave off if you run local CUDA AI/rendering workloads. "
            + "Takes effect after restart.",
            GpuDriverVendor.Nvidia,
            [Service("UvmDisable", 1, "")],
            GpuDriverDefault.Absent,
            [
                "Reference capture CASE_22ce1a8fbefc4e53b1e2 (Disable NVIDIA UVM): nvlddmkm UvmDisable 1.",
                MoldsPrivate,
                "CUDA applications that use unified (managed) memory can fail while it is set.",
                NvidiaInfNone,
                RestartNote
            ])
        {
            Experimental = true,
            Section = "Advanced"
        },
        new(
            "molds.nvidia.direct-flip-vrr",
            "Optimize NVIDIA Direct Flip & VRR Margins",
            "Sets the six NVIDIA Direct Flip and variable-refresh timing margins to 1 microsecond "
            + "(VRDirectFlipDPCDelayUs, VRDirectFlipTimingMarginUs, VRDirectJITFlipMsHybridFlipDelayUs, "
            + "vrrCursorMarginUs, vrrDeflickerMarginUs, vrrDeflickerMaxUs on every NVIDIA adapter). "
            + "Some VRR displays can flicker or tear with smaller margins. Takes effect after restart.",
            GpuDriverVendor.Nvidia,
            [
                Class("VRDirectFlipDPCDelayUs", 1),
                Class("VRDirectFlipTimingMarginUs", 1),
                Class("VRDirectJITFlipMsHybridFlipDelayUs", 1),
                Class("vrrCursorMarginUs", 1),
                Class("vrrDeflickerMarginUs", 1),
                Class("vrrDeflickerMaxUs", 1)
            ],
            GpuDriverDefault.Absent,
            [
                "Reference capture CASE_9910d2d2d1aa4cc08516 (Test169, Optimize NVIDIA Direct Flip & "
                    + "VRR): the six adapter values, each absent before and DWORD 1 after.",
                MoldsPrivate,
                MoldsIncidentBatch,
                NvidiaInfNone,
                RestartNote
            ])
        {
            Experimental = true
        },
        new(
            "molds.nvidia.acpi-d3-elpg",
            "Optimize NVIDIA ACPI, D3 & ELPG Power States",
            "Overrides the NVIDIA driver's ACPI, D3 and engine-level power-gating (ELPG) behavior "
            + "(RMD3Feature 2, RMDisableACPI 1023, RMElpg 4095, RMElpgStateOnInit 3 on every NVIDIA "
            + "adapter). Sleep, resume and idle power can change; laptop battery drain and heat can "
            + "rise. Takes effect after restart.",
            GpuDriverVendor.Nvidia,
            [
                Class("RMD3Feature", 2),
                Class("RMDisableACPI", 0x03FF),
                Class("RMElpg", 0x0FFF),
                Class("RMElpgStateOnInit", 3)
            ],
            GpuDriverDefault.Absent,
            [
                "Reference capture CASE_e3e5195d504b46c08f99 (Test175, Optimize NVIDIA ACPI & D3): "
                    + "RMD3Feature 2 and RMDisableACPI 1023 (the captured values; a reference narrative "
                    + "swapped them).",
                "Reference capture CASE_f22e6076609941f4a482 (Test176, Optimize NVIDIA ELPG): RMElpg 4095 "
                    + "and RMElpgStateOnInit 3.",
                MoldsPrivate,
                MoldsIncidentBatch,
                NvidiaInfNone,
                RestartNote
            ])
        {
            Experimental = true,
            Section = "Power",
            GpuLabPolicyIds = ["optimize-nvidia-elpg"]
        },
        new(
            "molds.nvidia.unlock-perf-limits",
            "Unlock NVIDIA Performance Limits",
            "Overrides NVIDIA driver performance limits (RmPerfLimitsOverride 21 and RmPgCtrlDiParameters 21 "
            + "on every NVIDIA adapter). NVIDIA does not document which limits this lifts; the GPU can run "
            + "hotter and draw more power, so watch temperatures. Takes effect after restart.",
            GpuDriverVendor.Nvidia,
            [
                Class("RmPerfLimitsOverride", 0x15),
                Class("RmPgCtrlDiParameters", 0x15)
            ],
            GpuDriverDefault.Absent,
            [
                "Reference capture CASE_d69c0e24c27543539b2a (Test183, Unlock NVIDIA Perf Limits): "
                    + "RmPerfLimitsOverride 21 and RmPgCtrlDiParameters 21.",
                "Reference Set Unrestricted Clock Policy (Test181, CASE_7c4b9d9a31594d2cb296) changed no Registry value (a deprecated "
                    + @"nvidia-smi application-clock permission command), so it adds nothing here. The "
                    + "legacy PowerMizer values of the owner brief (PerfLevelSrc, PowerMizerEnable, "
                    + "PowerMizerLevel, PowerMizerLevelAC) have no reference capture and are recorded in "
                    + "the MOLDS catalogue as ignored by current drivers, so they are not written.",
                MoldsPrivate,
                MoldsIncidentBatch,
                NvidiaInfNone,
                RestartNote
            ])
        {
            // Both values are written in hex as 0x15, which is 1×16 + 5 = 21 decimal, the figure
            // the description quotes. Earlier rows follow the same convention, for example 0xAA =
            // 170, 0x03FF = 1023 and 0x0FFF = 4095.
            Experimental = true,
            Section = "Power"
        },
        new(
            "molds.nvidia.disable-hdcp",
            "Disable HDCP (DRM Handshake)",
            "Turns off the NVIDIA driver's HDCP key handshake on display outputs (RMHdcpKeyglobZero 1 on every "
            + "NVIDIA adapter). Warning: protected 4K video on Netflix, Prime Video and other DRM players stops "
            + "playing while it is set, and some TVs, monitors or capture devices can refuse the signal. Takes "
            + "effect after restart.",
            GpuDriverVendor.Nvidia,
            [Class("RMHdcpKeyglobZero", 1)],
            GpuDriverDefault.Absent,
            [
                "Reference capture CASE_1b7b973754dd4810b2f0 (Test165, Disable HDCP): adapter RMHdcpKeyglobZero 1.",
                MoldsPrivate,
                "Protected (HDCP) playback and some HDMI/DisplayPort handshakes need HDCP; turn it off before "
                    + "watching DRM video.",
                NvidiaInfNone,
                RestartNote
            ])
        {
            Experimental = true,
            Section = "Advanced"
        },
        new(
            "molds.nvidia.streamline-watchdog",
            "Streamline NVIDIA Watchdog & Polling Latency",
            "Turns off the NVIDIA driver's robust-channel watchdog and changes its polling (RMRcWatchDog 0, "
            + "RMDisableLRCCoalescing 1, RmGpsCpuUtilPoll 0 on every NVIDIA adapter). A stalled GPU channel is "
            + "then left to the Windows TDR timeout. Takes effect after restart.",
            GpuDriverVendor.Nvidia,
            [
                Class("RMRcWatchDog", 0),
                Class("RMDisableLRCCoalescing", 1),
                Class("RmGpsCpuUtilPoll", 0)
            ],
            GpuDriverDefault.Absent,
            [
                "Reference capture CASE_96bb1108a8774c14a570 (Test182, Streamline NVIDIA Watchdog): RMRcWatchDog 0. "
                    + "The same capture also added RMHdcpKeyglobZero 1, which the separate HDCP row owns (single "
                    + "writer), so this row does not write it.",
                "Reference capture CASE_57fe5cf7b02f4229b8e6 (Test180, Reduce NVIDIA Polling Latency): "
                    + "RMDisableLRCCoalescing 1 and RmGpsCpuUtilPoll 0.",
                MoldsPrivate,
                MoldsIncidentBatch,
                NvidiaInfNone,
                RestartNote
            ])
        {
            Experimental = true,
            Section = "Advanced"
        }
    ];

    /// <summary>
    /// The list is empty, so spreading it into All currently adds nothing. A definition placed here
    /// would be found by Find and could enter Resettable, but FindForward and ForwardIds would not
    /// see it.
    /// </summary>
    public static IReadOnlyList<GpuDriverRegistryDefinition> NvidiaResetOnly { get; } = [];

    /// <summary>
    /// These rows are built with false and a GpuDriverCanonicalOwner value, where the Amd helper
    /// passes true and None. Their source text says Apply and Restore stay with that owner. They
    /// are spread into All but not Forward, so Find resolves for example "molds.nvidia.force-p0"
    /// while FindForward returns null for it.
    /// </summary>
    public static IReadOnlyList<GpuDriverRegistryDefinition> NvidiaCanonicalOwnedReset { get; } =
    [
        new GpuDriverRegistryDefinition(
            "molds.nvidia.disable-clock-gating",
            "Disable Clock Gating",
            "RMElcg 0x55555555 on the NVIDIA display adapter keys, written by the canonical RMElcg owner.",
            GpuDriverVendor.Nvidia,
            [Class("RMElcg", 0x5555_5555)],
            GpuDriverDefault.Absent,
            [
                "The installed NVIDIA display INF (nvami.inf) does not add RMElcg, so its absence is the driver default; the reset removes it.",
                "Apply and Restore stay with the canonical multi-consumer RMElcg owner, which saves each adapter's exact original first.",
                RestartNote
            ],
            false,
            GpuDriverCanonicalOwner.NvidiaRmElcg)
        { Section = "Power" },
        new GpuDriverRegistryDefinition(
            "molds.nvidia.force-p0",
            "NVIDIA Performance State",
            "DisableDynamicPstate 1 on the NVIDIA display adapter keys, written by the GPU Lab dynamic P-state policy.",
            GpuDriverVendor.Nvidia,
            [Class("DisableDynamicPstate", 1)],
            GpuDriverDefault.Absent,
            [
                "The installed NVIDIA display INF (nvami.inf) does not add DisableDynamicPstate, so its absence is the driver default; the reset removes it.",
                "Apply and Restore stay with the GPU Lab dynamic P-state policy, which saves each adapter's exact original first.",
                RestartNote
            ],
            false,
            GpuDriverCanonicalOwner.NvidiaDynamicPstatePolicy)
        { Section = "Power" }
    ];

    /// <summary>
    /// Most rows go through the Amd helper, which fixes vendor Amd, a NotDocumented default and the
    /// sources AmdRecipe plus RestartNote. Umd values carry a byte string with numeric 0, while
    /// Class values carry a plain number. The MSI row uses the full constructor because it needs
    /// MsiSource and its own source text; it still has a NotDocumented default. Byte strings are
    /// passed through exactly as written.
    /// </summary>
    public static IReadOnlyList<GpuDriverRegistryDefinition> Radeon { get; } =
    [
        Amd("molds.radeon.override-tessellation", "Override Tessellation",
            "Sets the AMD tessellation mode to override application settings (UMD Tessellation_OPTION \"2\").",
            Umd("Tessellation_OPTION", "32,00")),
        Amd("molds.radeon.max-tessellation-off", "Maximum Tessellation Level Off",
            "Sets the AMD maximum tessellation level to the lowest recorded value (UMD Tessellation \"1\"). "
            + "Some games lose geometric detail.",
            Umd("Tessellation", "31,00")),
        Amd("molds.radeon.vsync-off", "Wait for Vertical Refresh Off",
            "Turns AMD driver V-Sync off (UMD VSyncControl \"0\"). Tearing can appear.",
            Umd("VSyncControl", "30,00")),
        Amd("molds.radeon.texture-performance", "Texture Filtering Performance",
            "Sets AMD texture filtering quality to Performance (UMD TFQ \"2\") and the texture optimization switch "
            + "(TextureOpt \"1\"). Textures can look less sharp.",
            Umd("TFQ", "32,00"),
            Umd("TextureOpt", "31,00,00,00")),
        Amd("molds.radeon.max-prerendered", "Flip Queue Size 1",
            "Limits the AMD flip queue to one frame (UMD FlipQueueSize \"1\"), which can lower render-queue "
            + "latency when the GPU is the bottleneck.",
            Umd("FlipQueueSize", "31,00")),
        Amd("molds.radeon.shader-cache", "Shader Cache Always On",
            "Sets the AMD shader cache to always on (UMD ShaderCache \"2\").",
            Umd("ShaderCache", "32,00")),
        Amd("molds.radeon.disable-surface-format-optimization", "Disable Surface Format Optimization",
            "Turns AMD surface format optimization off (UMD SurfaceFormatReplacements \"0\"), so games keep "
            + "their own render-target formats.",
            Umd("SurfaceFormatReplacements", "30,00")),
        Amd("molds.radeon.disable-stutter", "Disable Stutter Mode",
            "Sets the AMD memory stutter mode off (StutterMode 0). Idle power use can rise.",
            Class("StutterMode", 0)),
        Amd("molds.radeon.disable-ulps", "Disable ULPS",
            "Disables AMD Ultra Low Power State (EnableUlps 0), so an idle secondary GPU does not enter "
            + "deep sleep. Idle power use rises.",
            Class("EnableUlps", 0)),
        Amd("molds.radeon.disable-sclk", "Disable SCLK Deep Sleep",
            "Disables AMD graphics-clock deep sleep (PP_SclkDeepSleepDisable 1). Idle power use and heat can "
            + "rise.",
            Class("PP_SclkDeepSleepDisable", 1)),
        Amd("molds.radeon.disable-light-sleep", "Disable Light Sleep",
            "Disables AMD light sleep (PP_DisableLightSleep 1, DisableSamuLightSleep 1). Idle power use can "
            + "rise.",
            Class("PP_DisableLightSleep", 1),
            Class("DisableSamuLightSleep", 1)),
        Amd("molds.radeon.disable-power-down", "Disable GPU Power Down",
            "Keeps the AMD GPU from powering down (PP_GPUPowerDownEnabled 0). Idle power use rises.",
            Class("PP_GPUPowerDownEnabled", 0)),
        Amd("molds.radeon.disable-dma-copy", "Disable DMA Copy",
            "Disables AMD DMA copy engines (DisableDMACopy 1). Some copy workloads can become slower.",
            Class("DisableDMACopy", 1)),
        Amd("molds.radeon.enable-block-write", "Enable Block Write",
            "Enables AMD block write (DisableBlockWrite 0).",
            Class("DisableBlockWrite", 0)),
        Amd("molds.radeon.disable-gpio-save", "Disable GPIO Power Save",
            "Disables the AMD GPIO power-save mode (GCOOPTION_DisableGPIOPowerSaveMode 1).",
            Class("GCOOPTION_DisableGPIOPowerSaveMode", 1)),
        Amd("molds.radeon.disable-power-gating", "Disable Power Gating",
            "Disables AMD power gating (DisablePowerGating 1, DisableDrmdmaPowerGating 1, "
            + "DisableSAMUPowerGating 1). Idle power use and heat rise.",
            Class("DisablePowerGating", 1),
            Class("DisableDrmdmaPowerGating", 1),
            Class("DisableSAMUPowerGating", 1)),
        Amd("molds.radeon.disable-clock-gating", "Disable Clock Gating",
            "Sets the recorded AMD media clock-gating switches (EnableVceSwClockGating 1, "
            + "EnableUvdClockGating 1, DisableSamuClockGating 1).",
            Class("EnableVceSwClockGating", 1),
            Class("EnableUvdClockGating", 1),
            Class("DisableSamuClockGating", 1)),
        new GpuDriverRegistryDefinition(
            "molds.radeon.msi-mode",
            "AMD MSI Mode",
            "Makes sure the AMD GPU uses message-signaled interrupts (MSISupported 1). Takes effect after "
            + "restart.",
            GpuDriverVendor.Amd,
            [Msi],
            GpuDriverDefault.NotDocumented,
            [
                MsiSource,
                "AMD does not document its INF default here; Restore returns the exact saved original.",
                RestartNote
            ])
    ];

    /// <summary>
    /// Rows with InfValue defaults give InfDefault on their value, and rows with Absent defaults
    /// give none. DPST, LACE and PSR-on-AC are Experimental through their initializers; the other
    /// rows keep the type's defaults.
    /// </summary>
    public static IReadOnlyList<GpuDriverRegistryDefinition> Intel { get; } =
    [
        new GpuDriverRegistryDefinition(
            "molds.intel.disable-dpst",
            "Disable Intel Display Power Saving Technology (DPST)",
            "Turns off DPST, which dims the backlight and boosts contrast to save power, so "
            + "brightness and colors stay constant. Sets the DPST bit of the Intel driver's "
            + "FeatureTestControl (0x1200 to 0x1210). Battery life can drop; takes effect after "
            + "restart.",
            GpuDriverVendor.Intel,
            [
                Class("FeatureTestControl", 0x1210) with
                {
                    InfDefault = 0x1200,
                    AcceptedOriginals = [0x1200]
                }
            ],
            GpuDriverDefault.InfValue,
            [
                IntelInf,
                "The INF comment lists the features FeatureTestControl controls in order (Cxsr, FBC, R-GSV, BLC, "
                    + "DPST, ...); bit 4 (0x10), DPST's place in that list and the bit OEM guides set to "
                    + "turn DPST off, is the only bit changed. Intel does not publish the bit map, so the row is Experimental.",
                "A FeatureTestControl that holds any other bits is left alone.",
                RestartNote
            ])
        {
            // 0x1210 is 0x1200 with bit 4 set: 0x1200 | 0x10 = 0x1210. InfDefault records 0x1200
            // for the reset. AcceptedOriginals lists 0x1200 as the only expected original, and the
            // row's source text says a value holding other bits is left alone.
            Experimental = true
        },
        new GpuDriverRegistryDefinition(
            "molds.intel.disable-psr2",
            "Disable Intel Panel Self-Refresh (PSR2)",
            "Turns off Panel Self-Refresh 2 on the laptop panel (PSR2Disable 1), which can remove "
            + "flicker and frame-time hitches when the panel wakes from self-refresh. Battery life "
            + "can drop; takes effect after restart.",
            GpuDriverVendor.Intel,
            [Class("PSR2Disable", 1) with { InfDefault = 0 }],
            GpuDriverDefault.InfValue,
            [IntelInf, "Intel display INF: PSR2Disable 0x0, commented \"1 to disable PSR2\".", RestartNote]),
        new GpuDriverRegistryDefinition(
            "molds.intel.msi-mode",
            "Intel GPU MSI Mode",
            "Makes sure the Intel GPU uses message-signaled interrupts (MSISupported 1). The Intel "
            + "driver already enables it, so this is normally on; takes effect after restart.",
            GpuDriverVendor.Intel,
            [Msi],
            GpuDriverDefault.NotDocumented,
            [
                MsiSource,
                "The Intel display INF adds MSISupported 1 under "
                    + @"Interrupt Management\MessageSignaledInterruptProperties; Restore returns the exact saved original.",
                RestartNote
            ]),
        new GpuDriverRegistryDefinition(
            "molds.intel.high-interrupt-priority",
            "Intel GPU High Interrupt Priority",
            "Gives the Intel GPU's interrupts high priority (Affinity Policy DevicePriority 3), so "
            + "its frame completions are serviced before lower-priority devices. Takes effect after "
            + "restart.",
            GpuDriverVendor.Intel,
            [HighPriority],
            GpuDriverDefault.Absent,
            [
                PrioritySource,
                "The Intel display INF adds no Affinity Policy key, so its absence is the driver "
                    + "default; the reset removes the value.",
                RestartNote
            ]),
        new GpuDriverRegistryDefinition(
            "molds.intel.disable-drrs",
            "Disable Intel Dynamic Refresh Rate Switching (DRRS)",
            "Stops the laptop panel from dropping its refresh rate while Panel Self-Refresh 2 is "
            + "active (Psr2DrrsEnable 0), so frame pacing stays at the full refresh rate. Battery "
            + "life can drop; takes effect after restart.",
            GpuDriverVendor.Intel,
            [
                Class("Psr2DrrsEnable", 0) with
                {
                    InfDefault = 1
                }
            ],
            GpuDriverDefault.InfValue,
            [
                IntelInf,
                "Intel display INF: Psr2DrrsEnable 0x1, commented \"0 to disable coexistance of DRRS and PSR2\".",
                "Mismatch recorded: the owner named SeamlessDrrsEnable and DrrsEnable; neither name is read by "
                    + "this Intel driver, so its documented DRRS switch is used.",
                RestartNote
            ]),
        new GpuDriverRegistryDefinition(
            "molds.intel.disable-lace",
            "Disable Intel Adaptive Contrast Enhancement (LACE)",
            "Turns off the Intel display's local adaptive contrast enhancement "
            + "(DisplayLACEEnabled 0), so contrast and brightness no longer shift with screen "
            + "content. Takes effect after restart.",
            GpuDriverVendor.Intel,
            [Class("DisplayLACEEnabled", 0)],
            GpuDriverDefault.Absent,
            [
                "The Intel kernel driver igdkmdn64.sys and its video-processing DLLs (32.0.101.8132) "
                    + "read DisplayLACEEnabled from the adapter key; the INF does not add it, so its "
                    + "absence is the driver default and the reset removes it.",
                "Intel does not document this value; the effect is not measured, so the row is Experimental.",
                "Mismatch recorded: the owner named LaceEnable and AceLevel; LaceEnable is not read by this driver "
                    + "and AceLevel is a video-playback setting, so DisplayLACEEnabled is used.",
                RestartNote
            ])
        {
            Experimental = true
        },
        new GpuDriverRegistryDefinition(
            "molds.intel.disable-psr-on-ac",
            "Disable Intel Panel Self-Refresh on AC Power",
            "Keeps the laptop panel out of self-refresh while the charger is connected "
            + "(PsrDisableInAc 1), avoiding wake-up hitches on AC; battery behavior is unchanged. "
            + "Takes effect after restart.",
            GpuDriverVendor.Intel,
            [Class("PsrDisableInAc", 1)],
            GpuDriverDefault.Absent,
            [
                "The Intel kernel driver igdkmdn64.sys (32.0.101.8132) reads PsrDisableInAc from the adapter key; the "
                    + "INF does not add it, so its absence is the driver default and the reset removes it.",
                "Intel does not document this value; the effect is not measured, so the row is Experimental. "
                    + "Offered in place of the requested Render Standby and Media Power Saving values, which this "
                    + "driver does not read.",
                RestartNote
            ])
        {
            Experimental = true
        }
    ];

    /// <summary>
    /// These rows reuse Msi and HighPriority unchanged. Only the UsbHostController vendor tag
    /// distinguishes their values from the display rows that share the same instances.
    /// </summary>
    public static IReadOnlyList<GpuDriverRegistryDefinition> UsbHostControllers { get; } =
    [
        new GpuDriverRegistryDefinition(
            "molds.advanced.usb-xhci-msi-mode",
            "Enable MSI Mode on USB xHCI Host Controllers",
            "Makes sure every USB xHCI host controller uses message-signaled interrupts "
            + "(MSISupported 1), with a separate saved original per controller. The in-box xHCI "
            + "driver already enables it, so this is normally on; takes effect after restart.",
            GpuDriverVendor.UsbHostController,
            [Msi],
            GpuDriverDefault.NotDocumented,
            [
                MsiSource,
                "The in-box usbxhci.inf adds MSISupported 1 under "
                    + @"Interrupt Management\MessageSignaledInterruptProperties; Restore returns each controller's exact saved original.",
                RestartNote
            ]),
        new GpuDriverRegistryDefinition(
            "molds.advanced.usb-xhci-interrupt-priority",
            "High Interrupt Priority for USB xHCI Controllers",
            "Gives every USB xHCI host controller high interrupt priority (Affinity Policy "
            + "DevicePriority 3), so mouse and keyboard reports are serviced first. Takes effect "
            + "after restart.",
            GpuDriverVendor.UsbHostController,
            [HighPriority],
            GpuDriverDefault.Absent,
            [
                PrioritySource,
                "The in-box usbxhci.inf adds no Affinity Policy key, so its absence is the default; the reset removes the value.",
                RestartNote
            ])
    ];

    /// <summary>
    /// This value is built with the constructor directly rather than Umd. It shares the
    /// DisplayClass location, numeric 0 and a byte string with the Umd values, but its sub key is
    /// PowerSettings instead of UMD, and its vendor is AudioDevice. The default is NotDocumented,
    /// so no InfDefault is given.
    /// </summary>
    public static IReadOnlyList<GpuDriverRegistryDefinition> AudioDevices { get; } =
    [
        new GpuDriverRegistryDefinition(
            "molds.advanced.keep-audio-endpoints-awake",
            "Keep Audio Endpoints Always Awake",
            "Keeps every audio device that uses the Windows port-class idle timer in full power while "
            + "idle (IdlePowerState 00 00 00 00 = D0), so sound starts without the codec wake-up "
            + "delay or the pop of a sleeping codec. Each device's exact original is saved; a laptop "
            + "uses a little more power. Takes effect after the device or Windows restarts.",
            GpuDriverVendor.AudioDevice,
            [
                new GpuDriverRegistryValue(
                    GpuDriverRegistryLocation.DisplayClass, AudioPowerSettingsSubKey,
                    "IdlePowerState", 0, "00,00,00,00")
            ],
            GpuDriverDefault.NotDocumented,
            [
                "https://learn.microsoft.com/windows-hardware/drivers/audio/audio-device-class-inactivity-timer-implementation",
                "Microsoft: the port-class driver reads ConservationIdleTime, PerformanceIdleTime and IdlePowerState from the "
                    + "PowerSettings sub key of the audio device's driver key; IdlePowerState is REG_BINARY and names the device "
                    + "power state entered after the idle time (0 = D0 keeps the device powered).",
                "Only keys that the installed audio driver's INF already created are changed, so a driver that does not use the "
                    + "port-class idle timer is never touched; the latency benefit is not measured.",
                AudioRestartNote
            ])
    ];

    /// <summary>
    /// Both rows use the DeviceParameters location with an empty sub key and apply 0. InfDefault is
    /// set through an object initializer because each value is built inline instead of by a helper
    /// followed by `with`.
    /// </summary>
    public static IReadOnlyList<GpuDriverRegistryDefinition> UsbDevices { get; } =
    [
        new GpuDriverRegistryDefinition(
            "molds.power.disable-usb-enhanced",
            "Disable USB Enhanced Power Management",
            "Turns off enhanced power management on every USB device whose driver keeps the "
            + "setting (EnhancedPowerManagementEnabled 0), so mice, keyboards and other HID devices are "
            + "not suspended while idle. Each device's exact original is saved; uses a little more power. "
            + "Takes effect after the device or Windows restarts.",
            GpuDriverVendor.UsbDevice,
            [
                new GpuDriverRegistryValue(
                    GpuDriverRegistryLocation.DeviceParameters, "", "EnhancedPowerManagementEnabled", 0, null)
                {
                    // The row applies 0, and InfDefault 1 is the number its InfValue default names
                    // for the reset. The sources say that value is written back when the row is
                    // turned off.
                    InfDefault = 1
                }
            ],
            GpuDriverDefault.InfValue,
            [
                "https://learn.microsoft.com/windows-hardware/drivers/hid/selective-suspend-for-hid-over-usb-devices",
                "Windows default (12850): the in-box INFs read on this PC (input.inf, hidi2c.inf, hidspi_km.inf, "
                    + "hidi3c.inf) add EnhancedPowerManagementEnabled REG_DWORD 1; set outside MOLDS, turning the row "
                    + "off saves each device's current value and writes that 1 back, and Restore returns the saved values.",
                "The HID class driver (hidclass.sys, read on this PC) reads EnhancedPowerManagementEnabled from the "
                    + "device's Device Parameters key; 0 keeps the device out of selective suspend.",
                "Only values the device's driver INF already added are changed; the latency effect is not measured.",
                UsbDeviceRestartNote
            ]),
        new GpuDriverRegistryDefinition(
            "molds.power.disable-usb-idle-d3",
            "Disable USB Idle in D3",
            "Stops USB devices whose driver keeps the setting from sending their idle request "
            + "while in D3 (AllowIdleIrpInD3 0), so they stay responsive instead of idling in low power. "
            + "Each device's exact original is saved; uses a little more power. Takes effect after the "
            + "device or Windows restarts.",
            GpuDriverVendor.UsbDevice,
            [
                new GpuDriverRegistryValue(
                    GpuDriverRegistryLocation.DeviceParameters, "", "AllowIdleIrpInD3", 0, null)
                {
                    // This follows the same pattern as the enhanced-power row, applying 0 with
                    // InfDefault 1; the two rows differ in value name and cited sources.
                    InfDefault = 1
                }
            ],
            GpuDriverDefault.InfValue,
            [
                "https://learn.microsoft.com/windows-hardware/drivers/usbcon/usb-device-specific-registry-settings",
                "Windows default (12850): the in-box INFs read on this PC (input.inf, netwmbclass.inf) add "
                    + "AllowIdleIrpInD3 REG_DWORD 1; set outside MOLDS, turning the row off saves each device's "
                    + "current value and writes that 1 back, and Restore returns the saved values.",
                "The USB hub and composite drivers (usbhub3.sys, usbhub.sys, usbccgp.sys, read on this PC) read "
                    + "AllowIdleIrpInD3 from the device's Device Parameters key.",
                "Only values the device's driver INF already added are changed; the latency effect is not measured.",
                UsbDeviceRestartNote
            ])
    ];

    /// <summary>
    /// The default is Absent and no InfDefault is set, so the source text says the reset removes
    /// EnableIdlePowerManagement. The StorPort sub key places the value under the disk's Device
    /// Parameters key.
    /// </summary>
    public static IReadOnlyList<GpuDriverRegistryDefinition> StorageDevices { get; } =
    [
        new GpuDriverRegistryDefinition(
            "molds.power.disable-storage-idle",
            "Disable Storage Idle Power Management",
            "Keeps each disk that StorPort manages (NVMe and SATA SSDs, UASP drives) out of "
            + "StorPort idle power management (EnableIdlePowerManagement 0), so the disk is not powered "
            + "down while idle and the first access after a pause is not delayed. Each disk's exact "
            + "original is saved; a laptop uses a little more power. Takes effect after a restart.",
            GpuDriverVendor.StorageDevice,
            [
                new GpuDriverRegistryValue(
                    GpuDriverRegistryLocation.DeviceParameters, StorPortSubKey, "EnableIdlePowerManagement", 0, null)
            ],
            GpuDriverDefault.Absent,
            [
                "https://learn.microsoft.com/windows-hardware/drivers/storage/registry-entries-for-storport-miniport-drivers",
                "storport.sys (read on the development PC) contains EnableIdlePowerManagement and "
                    + "IdleTimeoutInMS, read from the disk LUN's Device Parameters\\StorPort key; no storage "
                    + "driver reads EnhancedPowerManagementEnabled, so that historical value is not written.",
                "Windows default: the value is absent (StorPort decides idle power management from the adapter's capabilities); the reset removes it.",
                "The latency effect is not measured.",
                StorageRestartNote
            ])
    ];

    /// <summary>
    /// This concatenates the per-kind lists in a fixed order: Nvidia, Radeon, Intel, USB host
    /// controllers, audio, USB devices, then storage. Because static initializers run top to
    /// bottom, this must stay below every list it spreads; moved above them, it would spread null
    /// lists and throw during type initialization.
    /// </summary>
    public static IReadOnlyList<GpuDriverRegistryDefinition> Forward { get; } =
        [.. Nvidia, .. Radeon, .. Intel, .. UsbHostControllers, .. AudioDevices, .. UsbDevices, .. StorageDevices];

    /// <summary>
    /// All is Forward followed by the reset-only and canonical-owned lists, so Forward rows keep
    /// their positions at the front. It must be declared after Forward and before Resettable.
    /// </summary>
    public static IReadOnlyList<GpuDriverRegistryDefinition> All { get; } =
        [.. Forward, .. NvidiaResetOnly, .. NvidiaCanonicalOwnedReset];

    /// <summary>
    /// This is a snapshot taken once at type initialization. HasDocumentedDefault is read for each
    /// definition then, and the list is not rebuilt afterwards. It keeps All's order.
    /// </summary>
    public static IReadOnlyList<GpuDriverRegistryDefinition> Resettable { get; } =
        [.. All.Where(definition => definition.HasDocumentedDefault)];

    /// <summary>
    /// The ids are listed in Forward order, so index i here matches Forward[i].
    /// </summary>
    public static IReadOnlyList<string> ForwardIds { get; } = [.. Forward.Select(definition => definition.Id)];

    /// <summary>
    /// This scans all of All on each call, because SingleOrDefault must check every element for a
    /// second match. No match returns null, and two ids that differ only in case would throw
    /// InvalidOperationException. A null id equals none of the literal ids shown, so it returns
    /// null.
    /// </summary>
    public static GpuDriverRegistryDefinition? Find(string id)
        => All.SingleOrDefault(definition => string.Equals(definition.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// This works the same way as Find but only over Forward. A canonical-owned id such as
    /// "molds.nvidia.disable-clock-gating" returns null here even though Find returns it.
    /// </summary>
    public static GpuDriverRegistryDefinition? FindForward(string id)
        => Forward.SingleOrDefault(definition => string.Equals(definition.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// This builds a service-key value with no byte string. The optional subKey defaults to empty,
    /// which targets the service key itself; a name such as "Parameters" targets a key beneath it.
    /// </summary>
    private static GpuDriverRegistryValue Service(string name, uint value, string subKey = "")
        => new(GpuDriverRegistryLocation.ServiceKey, subKey, name, value, null);

    /// <summary>
    /// This builds an adapter class-key value with an empty sub key and no byte string. It is the
    /// most common helper across the Nvidia, Radeon and Intel rows.
    /// </summary>
    private static GpuDriverRegistryValue Class(string name, uint value)
        => new(GpuDriverRegistryLocation.DisplayClass, "", name, value, null);

    /// <summary>
    /// This builds a value under the UMD sub key of the class key. The numeric value is fixed at 0
    /// and the data travels as the byte string, so callers distinguish these from Class values by
    /// the non-null bytes.
    /// </summary>
    private static GpuDriverRegistryValue Umd(string name, string bytes)
        => new(GpuDriverRegistryLocation.DisplayClass, "UMD", name, 0, bytes);

    /// <summary>
    /// This builds an Amd row from a params array of values, so a call may pass one or more values.
    /// It fixes the NotDocumented default, the two shared source lines, true and
    /// GpuDriverCanonicalOwner.None. Rows needing other sources must use the constructor directly,
    /// as the Radeon MSI row does.
    /// </summary>
    private static GpuDriverRegistryDefinition Amd(string id, string name, string description,
        params GpuDriverRegistryValue[] values)
        => new(
            id, name, description, GpuDriverVendor.Amd, values,
            GpuDriverDefault.NotDocumented,
            [AmdRecipe, RestartNote], true, GpuDriverCanonicalOwner.None);

    /// <summary>
    /// This is declared after its only user, the Amd helper, which is legal because const values
    /// are resolved at compile time rather than during static initialization.
    /// </summary>
    private const string AmdRecipe =
        "Recorded AMD display-class recipe (corpus .reg packs in "
        + "audits/history-supplements/MOLDS_Registry_Operation_Ledger_v2.csv, written to "
        + "{4d36e968-...}\\0000 there; MOLDS resolves every AMD adapter instead). AMD does "
        + "not document these values or their defaults, so there is no driver-default "
        + "reset; Restore returns the exact saved original.";
    /// <summary>
    /// This differs from NvidiaInfNone only by the parenthetical about PowerSaverHsyncOn. Rows that
    /// cite it include the hidden-power row, which writes that value.
    /// </summary>
    private const string NvidiaInf =
        "The installed NVIDIA display INF (nvami.inf) does not add this value (PowerSaverHsyncOn is in its "
        + "delete section), so its absence is the driver default; the reset removes it.";
    /// <summary>
    /// This is the plain variant of NvidiaInf, cited by Nvidia rows whose values the text says the
    /// INF does not add.
    /// </summary>
    private const string NvidiaInfNone =
        "The installed NVIDIA display INF (nvami.inf) does not add this value, so its absence is the driver "
        + "default; the reset removes it.";
}
