/*
 * Builds the power, network, advanced-memory and GPU-driver groups of the tweak catalog as
 * fixed-order arrays of ITweak, with one factory method per group. Each entry pairs a metadata
 * value, often adjusted through a with expression, with the registry locations, key selectors,
 * binding names or service names it acts on. Several entries are composites that nest child
 * tweaks, and each child id extends the parent id with a suffix such as .nic, .ndis, .registry,
 * .service or .adapter. Each group method allocates a new array on every call, and the order of
 * its elements is the order of the group.
 */
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Power;
using Molds.Platform.Windows.Recovery;
using System.Net.NetworkInformation;

namespace Molds.Platform.Windows.Recipes;

internal static partial class MoldsParityTweakCatalog
{
    /// <summary>
    /// Returns the power group in the order shown. The hibernation entry uses a with expression,
    /// which copies the metadata and replaces only Classification, Decision, Reversibility and
    /// Evidence. Fast Startup covers three HiberbootEnabled values under three different keys in
    /// one entry. The four BcdBootBooleanTweak entries differ only in the definition passed to
    /// CreateNative. The USB entries share the UsbDeviceParameterKeys selector and the storage
    /// entries share StorPortDeviceParameterKeys. SelectiveSuspendEnabled is a Binary value holding
    /// a one-byte array, which C# initializes to zero.
    /// </summary>
    static IReadOnlyList<ITweak> CreatePower() => new ITweak[] {
        new MoldsPowerPlanTweak(), MoldsHibernationReservationTweak.CreateNative(M("molds.power.disable-hibernation", "Disable Hibernation", "Turns hibernation off, which removes the hiberfile and makes Fast Startup unavailable. Restore turns it back on with the exact saved reservation settings when the system volume has room for the hiberfile.", false) with { Classification = TweakClassification.AdvancedRecovery, Decision = ProductDecision.Advanced, Reversibility = Reversibility.Simple, Evidence = new[] { "MOLDS v3 catalog: Fast Startup and hibernation off (S on desktops); on laptops prefer only Fast Startup off, because hibernation is lost.", "Captures the exact HibernateEnabled, HiberFileType and HiberFileSizePercent values; Apply runs powercfg /hibernate off and reads the switch back. Restore re-reserves with powercfg /hibernate on and restores both reservation settings exactly, refusing before any change when the hiberfile cannot fit.", "Historical schema-1 originals keep their existing Boolean-and-Registry recovery. The reservation round trip is Native family-qualified by its probe (hibqual11801)." } }),
        R("molds.power.disable-fast-startup", "Disable Fast Startup", "Stored Fast Startup preferences. Effective shutdown behavior and exact recovery are unverified; this control is read-only.", LM(@"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled", 0), LM(@"SYSTEM\CurrentControlSet\Control\Power", "HiberbootEnabled", 0), LM(@"SOFTWARE\Policies\Microsoft\Windows\System", "HiberbootEnabled", 0)),
        PowerThrottling(),
        BcdBootBooleanTweak.CreateNative(BcdBootBooleanDefinitions.DisableDynamicTick),
        BcdBootBooleanTweak.CreateNative(BcdBootBooleanDefinitions.RemoveForcedPlatformClock),
        BcdBootBooleanTweak.CreateNative(BcdBootBooleanDefinitions.RemoveForcedPlatformTick),
        BcdBootBooleanTweak.CreateNative(BcdBootBooleanDefinitions.ForcePlatformTick),
        R("molds.power.disable-deep-io", "Disable Deep IO Coalescing", "Stored Deep I/O coalescing preference. Effective behavior is unverified; this control is read-only.", LM(@"SYSTEM\CurrentControlSet\Control\Power", "DeepIoCoalescingEnabled", 0)),
        R("molds.power.disable-timer-coalescing", "Disable Timer Coalescing", "Stored timer-coalescing Registry preference. Effective timer behavior is unverified; this control is read-only.", LM(@"SYSTEM\CurrentControlSet\Control\Power", "CoalescingTimerInterval", 0)),
        new MoldsDynamicMachineRegistryTweak(M("molds.power.disable-usb-selective", "Disable USB Selective Suspend", "Stored USB-device suspend preference. Driver effect and exact recovery are unverified; this control is read-only.", false), MoldsDynamicRegistrySelectors.UsbDeviceParameterKeys, new[] { DV("SelectiveSuspendOn", 0), DV("DeviceSelectiveSuspended", 0), new MoldsDynamicRegistryValue("SelectiveSuspendEnabled", RegistryValueKind.Binary, new byte[1]) }),
        new MoldsDynamicMachineRegistryTweak(M("molds.power.disable-usb-enhanced", "Disable USB Enhanced Power Management", "Stored USB-device enhanced power-management preference. Driver effect and exact recovery are unverified; this control is read-only.", false), MoldsDynamicRegistrySelectors.UsbDeviceParameterKeys, new[] { DV("EnhancedPowerManagementEnabled", 0) }),
        new MoldsDynamicMachineRegistryTweak(M("molds.power.disable-usb-idle-d3", "Disable USB Idle in D3", "Stored USB-device D3 idle preference. Driver effect and exact recovery are unverified; this control is read-only.", false), MoldsDynamicRegistrySelectors.UsbDeviceParameterKeys, new[] { DV("AllowIdleIrpInD3", 0) }),
        new MoldsDynamicMachineRegistryTweak(M("molds.power.disable-storage-idle", "Disable Storage Idle Power Management", "Stored StorPort idle-management preference. Current device eligibility and exact recovery are unverified; this control is read-only.", false), MoldsDynamicRegistrySelectors.StorPortDeviceParameterKeys, new[] { DV("EnableIdlePowerManagement", 0) }),
        new MoldsDynamicMachineRegistryTweak(M("molds.power.disable-storage-enhanced", "Disable Storage Enhanced Power Management", "Stored storage power-management preference. Effective behavior and exact recovery are unverified; this control is read-only.", false), MoldsDynamicRegistrySelectors.StorPortDeviceParameterKeys, new[] { DV("EnhancedPowerManagementEnabled", 0) }),
        R("molds.power.disable-nvme-idle", "Disable NVMe Idle Power Mode", "Stored NVMe-driver Registry preference. Effective idle behavior and exact recovery are unverified; this control is read-only.", LM(@"SYSTEM\CurrentControlSet\Services\stornvme\Parameters\Device", "IdlePowerMode", 0))
    };
    /// <summary>
    /// The AuditedIntelNetworkClassKeys method group is converted once to a Func and shared by the
    /// four per-adapter entries. All of them therefore target whatever key list that selector
    /// returns each time it is invoked, not a list fixed when the catalog is built. FwTracerEnabled
    /// is the only per-adapter value built with DD; every other one uses DS with a string such as
    /// "0", "1" or "3". The hidden-power composite pairs its per-adapter child with a bundle of
    /// three NDIS Parameters values. Each binding entry names one component id, from ms_lldp to
    /// ms_lltdio, and the last two rows are built with B.
    /// </summary>
    static IReadOnlyList<ITweak> CreateNetwork() { Func<IReadOnlyList<string>> keys = MoldsDynamicRegistrySelectors.AuditedIntelNetworkClassKeys; return new ITweak[] {
        new MoldsDynamicMachineRegistryTweak(M("molds.network.advanced-adapter", "Tweak Network Adapter Advanced Settings", "Historical per-NIC Registry preset; effective driver behavior and performance are unverified.", false), keys, new[] { DS("AdaptiveIFS","0"), DS("*LsoV2IPv4","0"), DS("*LsoV2IPv6","0"), DS("*IPChecksumOffloadIPv4","3"), DS("*TCPChecksumOffloadIPv4","3"), DS("*TCPChecksumOffloadIPv6","3"), DS("*UDPChecksumOffloadIPv4","3"), DS("*UDPChecksumOffloadIPv6","3"), DS("*PriorityVLANTag","3"), DS("*RSS","1"), DS("WaitAutoNegComplete","0"), DS("S5WakeOnLan","0"), DS("WakeOnLink","0"), DS("EnablePME","0"), DS("*WakeOnMagicPacket","0"), DS("*WakeOnPattern","0") }),
        new MoldsDynamicMachineRegistryTweak(M("molds.network.disable-power-saving", "Disable Network Power Saving Features", "Historical NIC power-saving Registry preset; effective driver behavior is unverified.", false), keys, new[] { DS("*EEE","0"), DS("EEELinkAdvertisement","0"), DS("AdvancedEEE","0"), DS("ULPMode","0"), DS("GigaLite","0"), DS("EnableGreenEthernet","0"), DS("PowerSavingMode","0") }),
        new MoldsDynamicMachineRegistryTweak(M("molds.network.hidden-registry", "Apply Hidden Network Registry Tweaks", "Historical per-NIC Registry matrix; driver applicability and runtime effects are unverified.", false), keys, new[] { DS("EnableDCA","1"), DS("AlternateSemaphoreDelay","0"), DS("*PacketDirect","1"), DS("StoreBadPackets","0"), DS("EnableTcpTimer","0"), DD("FwTracerEnabled",0), DS("*Sriov","0"), DS("DisableIntelRST","1"), DS("EnableETW","0"), DS("VMQ","0"), DS("*VMQ","0"), DS("SwParsing","0"), DS("EnableCoalesce","0"), DS("RssOnHostVPorts","0") }),
        new MoldsCompositeTweak(M("molds.network.hidden-power", "Disable Hidden Network Power Saving", "Historical NIC and NDIS Registry preset; power-saving effects are unverified.", false), new MoldsDynamicMachineRegistryTweak(MC("molds.network.hidden-power.nic", false), keys, new[] { DS("ACBSMode","0"), DS("SipsEnabled","0"), DS("*Enable9KJFTpt","0"), DS("Enable9KJFTpt","0"), DS("AutoPowerSaveMode","0"), DS("EnableSavePowerNow","0"), DS("SavePowerNowEnable","0"), DS("ReduceSpeedOnPowerDown","0"), DS("AutoPowerSaveModeEnabled","0"), DS("EnableConnectedPowerGating","0"), DS("EnablePowerManagement","0"), DS("SmartPowerDownEnable","0") }), new MoldsRegistryBundleTweak(MC("molds.network.hidden-power.ndis", false), new[]{LM(@"SYSTEM\CurrentControlSet\Services\NDIS\Parameters","DefaultPnPCapabilities",24),LM(@"SYSTEM\CurrentControlSet\Services\NDIS\Parameters","EnableNicAutoPowerSaverInSleepStudy",0),LM(@"SYSTEM\CurrentControlSet\Services\NDIS\Parameters","ImplicitPowerRefManagement",0)})),
        R("molds.network.tune-afd", "Tune AFD Parameters", "Stored AFD Registry configuration. Effective socket behavior is unverified; this control is read-only.", LM(@"SYSTEM\CurrentControlSet\Services\Afd\Parameters","DisableRawSecurity",1),LM(@"SYSTEM\CurrentControlSet\Services\Afd\Parameters","DynamicSendBufferDisable",0),LM(@"SYSTEM\CurrentControlSet\Services\Afd\Parameters","IrpStackSize",50),LM(@"SYSTEM\CurrentControlSet\Services\Afd\Parameters","DoNotHoldNicBuffers",1)),
        R("molds.network.tune-ndis", "Tune NDIS Parameters", "Stored NDIS diagnostics configuration. Runtime effects and exact recovery are unverified; this control is read-only.", LM(@"SYSTEM\CurrentControlSet\Services\NDIS\Parameters","TrackNblOwner",0),LM(@"SYSTEM\CurrentControlSet\Services\NDIS\Parameters","DebugLoggingMode",0),LM(@"SYSTEM\CurrentControlSet\Services\NDIS\Parameters","DisableNDISWatchDog",1),LM(@"SYSTEM\CurrentControlSet\Services\NDIS\Parameters","LogPages",0),LM(@"SYSTEM\CurrentControlSet\Services\NDIS\Parameters","ForceLogsInMiniDump",0),LM(@"SYSTEM\CurrentControlSet\Services\NDIS\Parameters","DisableWDIWatchdogForceBugcheck",1)),
        R("molds.network.disable-tcp-heuristics", "Disable TCP Window Scaling Heuristics", "Stored TCP Registry configuration; effective TCP behavior and exact recovery are unverified.", LM(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters","EnableWsd",0)),
        NetbiosComposite(),
        new MoldsNetworkBindingTweak(M("molds.network.disable-lldp", "Disable Link Layer Discovery Protocol (LLDP)", "Reports LLDP binding settings on detected adapters. Network discovery or management effects remain unverified.", false), "ms_lldp", false),
        new MoldsNetworkBindingTweak(MA("molds.network.disable-multiplexor", "Disable Microsoft Network Adapter Multiplexor", "Disables the NIC teaming multiplexor binding when present.", "Only disable this if Windows NIC teaming is not used."), "ms_implat", false),
        new MoldsNetworkBindingTweak(M("molds.network.disable-responder", "Disable Link-Layer Topology Discovery Responder", "Requests disabling the LLTD Responder binding. Topology discovery and LLTD diagnostics may be affected; the runtime effect is unverified.", false), "ms_rspndr", false),
        new MoldsNetworkBindingTweak(MA("molds.network.disable-ipv6", "Disable Internet Protocol Version 6 (IPv6)", "Reports IPv6 protocol bindings on detected adapters. Changes require qualified adapter and recovery support.", "IPv6 is required by some Windows, VPN, LAN and enterprise features."), "ms_tcpip6", false),
        new MoldsNetworkBindingTweak(MA("molds.network.disable-file-sharing", "Disable File and Printer Sharing for Microsoft Networks", "Reports File and Printer Sharing bindings on detected adapters. Changes require qualified adapter and recovery support.", "Changing this binding can interrupt SMB hosting on affected adapters; share access and printer transports are not verified."), "ms_server", false),
        new MoldsNetworkBindingTweak(MA("molds.network.disable-ms-client", "Disable Client for Microsoft Networks", "Reports Client for Microsoft Networks bindings on detected adapters. Changes require qualified adapter and recovery support.", "Changing this binding can interrupt SMB client access on affected adapters; effects depend on routing and other bindings."), "ms_msclient", false),
        new MoldsNetworkBindingTweak(M("molds.network.disable-mapper", "Disable Link-Layer Topology Discovery Mapper", "Reports the LLTD Mapper binding. Topology discovery and LLTD diagnostics may be affected; changes require qualified adapter recovery.", false), "ms_lltdio", false),
        new MoldsQosDriverStatusTweak(MReadOnly("molds.network.qos-driver-status", "QoS Packet Scheduler driver", "Windows-reported driver status. Loaded-module identity and packet processing are unverified.")), B("molds.network.qos-component-status", "QoS Packet Scheduler component", "Live detection of QoS Packet Scheduler adapter bindings is unavailable.", "The reference exposes this row as status-only; no independent mutation was observed."), B("molds.network.game-traffic-priority", "Game-Traffic Priority (DSCP) policy", "Informational route to per-game DSCP policy in Play. This row does not configure network priority.", "MOLDS handles this more safely per game inside Game Optimization so a global duplicate policy is not applied here.")
    }; }
    /// <summary>
    /// Returns the advanced group: the memory-compression entry built inline, followed by the
    /// page-combining, SysMain and process-scheduling entries from their own factories. The inline
    /// entry passes "MemoryCompression" as both string arguments, the same pattern PageCombining
    /// follows with "PageCombining". Unlike PageCombining, it gets no HistoricalReader here.
    /// </summary>
    static IReadOnlyList<ITweak> CreateAdvanced() => new ITweak[] {
        new MoldsMMAgentTweak(M("molds.advanced.disable-memory-compression", "Disable Memory Compression", "Disables Windows memory compression. RAM use and paging can change; compare performance with your workload.", false) with { Decision = ProductDecision.Advanced, Evidence = new[] { "Microsoft MMAgent MemoryCompression switch documentation", "Microsoft kernel-team explanation of compressed pages and paging", "Configuration is acquired separately from workload performance; no universal improvement is demonstrated." } }, "MemoryCompression", "MemoryCompression"),
        PageCombining(),
        SysMain(),
        ProcessScheduling()
    };
    /// <summary>
    /// Internal, so the same configured tweak can be obtained outside CreateAdvanced. Each call
    /// constructs a new MoldsMMAgentTweak and, through HistoricalPageCombiningComposite, a new
    /// composite attached to it.
    /// </summary>
    internal static MoldsMMAgentTweak PageCombining()
    {
        // The with expression replaces only Decision and Evidence, so Classification and
        // Reversibility stay as the metadata was built. The historical composite, by contrast,
        // sets both of them explicitly.
        var tweak = new MoldsMMAgentTweak(
            M("molds.advanced.disable-page-combining", "Disable Page Combining", "Disables Windows page combining (identical-page sharing). Physical memory use can increase; compare performance with your workload.", false) with
            {
                Decision = ProductDecision.Advanced,
                Evidence = new[]
                {
                    "Microsoft MMAgent PageCombining switch documentation (Disable-MMAgent / Enable-MMAgent -PageCombining)",
                    "Reference audit 2026.714.3.0 (Advanced 002/002B): Get-MMAgent PageCombining False after APPLY and True after the verified OFF.",
                    "Configuration is acquired separately from workload performance; no universal improvement is demonstrated."
                }
            },
            "PageCombining",
            "PageCombining");
        // HistoricalReader is assigned after construction rather than through the constructor,
        // which is why this factory needs a local and a block body, unlike its expression-bodied
        // neighbors. The composite assigned here uses the same id,
        // molds.advanced.disable-page-combining, as the tweak it is attached to.
        tweak.HistoricalReader = HistoricalPageCombiningComposite();
        return tweak;
    }
    /// <summary>
    /// Its only caller here is PageCombining, which attaches the result as HistoricalReader instead
    /// of listing it in a group array. Its children run in order: a bundle writing
    /// DisablePageCombining=1 under the Mm key, then a MoldsMMAgentTweak with the same two
    /// "PageCombining" arguments as the live tweak. Their ids append .registry and .mmagent.
    /// Classification is set to SafeAndDocumented and Reversibility to ComplexRecovery, while the
    /// live tweak leaves both unchanged.
    /// </summary>
    static MoldsCompositeTweak HistoricalPageCombiningComposite() => new(
        M("molds.advanced.disable-page-combining", "Disable Page Combining", "Historical composite receipts only.", false) with
        {
            Classification = TweakClassification.SafeAndDocumented,
            Decision = ProductDecision.Advanced,
            Reversibility = Reversibility.ComplexRecovery,
            Evidence = new[] { "Microsoft MMAgent PageCombining switch documentation", "The private Registry flag is distinct from the documented provider; exact composite native recovery remains unqualified." }
        },
        new MoldsRegistryBundleTweak(MC("molds.advanced.disable-page-combining.registry", false), new[] { LM(Mm, "DisablePageCombining", 1) }),
        new MoldsMMAgentTweak(MC("molds.advanced.disable-page-combining.mmagent", false), "PageCombining", "PageCombining"));
    /// <summary>
    /// Returns the GPU-driver group in the order shown. The profile tweak only overrides
    /// Reversibility. The dynamic P-state entry combines three classification flags, requires a
    /// restart and uses SnapshotAndRestart. The services summary lists NvModuleTracker,
    /// Nvvad_WaveExtensible and Nvvhci, and each of the following ServiceStart calls targets
    /// exactly one of those names. Adding or removing a service entry therefore means updating both
    /// places so the summary still matches the rows below it.
    /// </summary>
    static IReadOnlyList<ITweak> CreateNvidia() => new ITweak[] {
        new MoldsNvidiaProfileTweak(MA("molds.nvidia.apply-nvpi", "Apply NVPI Settings", "Historical profile compatibility only. New application is retired; use NVIDIA Profile for current comparison and owned Restore Original.", "Recovery through this legacy control is unavailable because its historical receipt cannot prove current global profile ownership.") with{Reversibility=Reversibility.ComplexRecovery}), WriteCombining(), Preemptions(),
        HiddenPowerSaving(),
        new MoldsNvidiaDynamicPstatePolicyTweak(MA("molds.nvidia.force-p0", "NVIDIA Performance State", "Requests NVIDIA's aggressive performance-state policy by disabling dynamic P-state behavior.", "This undocumented NVIDIA policy can raise idle clocks, power use, temperature and fan noise. The registry policy is verified; literal P0 residency is not guaranteed.") with{Classification=(TweakClassification.HardwareSpecific | TweakClassification.Experimental | TweakClassification.VersionSensitive),RequiresRestart=true,Reversibility=Reversibility.SnapshotAndRestart}),
        ClockGating(), DriverLogging(),
        new MoldsServiceGroupSummaryTweak(MReadOnly("molds.nvidia.services-parent", "NVIDIA Service Startup Controls", "Group summary of the NVIDIA driver startup controls below. This row does not change services."), new[]{"NvModuleTracker","Nvvad_WaveExtensible","Nvvhci"}),
        ServiceStart("molds.nvidia.service-nvmoduletracker", "NvModuleTracker", "Sets the NVIDIA module tracker driver to Disabled startup. Applications that use NVIDIA module tracking lose it after the next restart.", new[] { "NvModuleTracker" }), ServiceStart("molds.nvidia.service-nvvad", "Nvvad_WaveExtensible", "Sets the NVIDIA Virtual Audio driver to Disabled startup. NVIDIA virtual audio devices (for example streaming audio) are unavailable after the next restart.", new[] { "Nvvad_WaveExtensible" }), ServiceStart("molds.nvidia.service-nvvhci", "Nvvhci", "Sets the NVIDIA virtual host controller driver to Disabled startup. NVIDIA virtual controller devices are unavailable after the next restart.", new[] { "Nvvhci" })
    };
    /// <summary>
    /// Unlike the bundle-based entries, this one hands its registry work to an owner object from
    /// WindowsNvidiaCanonicalRegistryStateOwner.CreateRmElcgOwner, created anew on every call. The
    /// owner is written with its full namespace because Molds.Platform.Windows.Gpu is not among the
    /// using directives. The classification joins HardwareSpecific, Experimental and
    /// VersionSensitive with bitwise OR, so one enum value carries all three flags.
    /// </summary>
    internal static MoldsNvidiaCanonicalRegistryStateTweak ClockGating() =>
        new MoldsNvidiaCanonicalRegistryStateTweak(MA("molds.nvidia.disable-clock-gating", "Disable Clock Gating", "Writes the NVIDIA RMElcg clock-gating request (0x55555555) on every NVIDIA display adapter through its canonical owner, which saves the exact originals first. Restart Windows to finish; runtime clock-gating effects are not measured.", "Clock-gating requests can affect stability, power use and thermals. Canonical ownership supports selected configuration recovery, not proof of driver behavior.") with{Classification=(TweakClassification.HardwareSpecific | TweakClassification.Experimental | TweakClassification.VersionSensitive),RequiresRestart=true,Reversibility=Reversibility.SnapshotAndRestart},Molds.Platform.Windows.Gpu.WindowsNvidiaCanonicalRegistryStateOwner.CreateRmElcgOwner());
    /// <summary>
    /// A composite with two children. The first is a bundle writing DisableWriteCombining=1 on the
    /// nvlddmkm service key. The second is a per-adapter tweak writing RmForceDisableIomapWC=1
    /// under the keys returned by NvidiaDisplayClassKeys. Only the service child receives
    /// NvidiaUnsupportedReason, passed as a method group through the named
    /// unsupportedReasonProvider argument. The adapter child instead gets the extra 1 and
    /// NvidiaDisplayAdapter target semantics, the same trailing arguments HiddenPowerSaving gives
    /// its adapter child. Child ids append .service and .adapter to the parent id.
    /// </summary>
    internal static MoldsCompositeTweak WriteCombining() => new(MA("molds.nvidia.disable-write-combining", "Disable Write Combining", "Stored NVIDIA write-combining requests. Windows driver support, effects and exact recovery are unverified; changes are unavailable.", "A documented conditional chipset workaround does not qualify these Windows paths or a gaming benefit. Changing memory caching can affect performance and stability.") with{Classification=(TweakClassification.HardwareSpecific | TweakClassification.Experimental | TweakClassification.VersionSensitive),RequiresRestart=true,Reversibility=Reversibility.ComplexRecovery,Evidence=new[]{"NVIDIA RM token RmForceDisableIomapWC documents a conditional chipset workaround; Windows target support, fresh attempt ownership and exact recovery remain unqualified."}},
        new MoldsRegistryBundleTweak(MC("molds.nvidia.disable-write-combining.service", true), new[] { LM(@"SYSTEM\CurrentControlSet\Services\nvlddmkm", "DisableWriteCombining", 1) }, unsupportedReasonProvider: NvidiaUnsupportedReason),
        new MoldsDynamicMachineRegistryTweak(MC("molds.nvidia.disable-write-combining.adapter", true), MoldsDynamicRegistrySelectors.NvidiaDisplayClassKeys, new[] { DV("RmForceDisableIomapWC", 1) }, 1, MoldsDynamicRegistryTargetSemantics.NvidiaDisplayAdapter));
    /// <summary>
    /// A single bundle, not a composite, of nine values all under the nvlddmkm service key. The
    /// three Disable... values are set to 1 and the six Enable... values to 0.
    /// NvidiaUnsupportedReason is passed as the third positional argument, whereas the composite
    /// children name the unsupportedReasonProvider parameter. No Classification or Evidence
    /// override is applied, so those keep whatever the metadata was built with.
    /// </summary>
    internal static MoldsRegistryBundleTweak Preemptions() => new(MA("molds.nvidia.disable-preemptions", "Disable Preemptions", "Stored NVIDIA preemption requests. Current driver support, runtime effects and exact recovery are unverified; this control is read-only.", "GPU preemption helps Windows and compute workloads share the GPU. Disabling it can affect stability, responsiveness or CUDA behavior.") with{RequiresRestart=true,Reversibility=Reversibility.ComplexRecovery},new[]{LM(@"SYSTEM\CurrentControlSet\Services\nvlddmkm","DisablePreemption",1),LM(@"SYSTEM\CurrentControlSet\Services\nvlddmkm","EnableSCGMidBufferPreemption",0),LM(@"SYSTEM\CurrentControlSet\Services\nvlddmkm","EnableMidGfxPreemptionVGPU",0),LM(@"SYSTEM\CurrentControlSet\Services\nvlddmkm","EnableMidGfxPreemption",0),LM(@"SYSTEM\CurrentControlSet\Services\nvlddmkm","EnableMidBufferPreemption",0),LM(@"SYSTEM\CurrentControlSet\Services\nvlddmkm","EnableCEPreemption",0),LM(@"SYSTEM\CurrentControlSet\Services\nvlddmkm","EnableAsyncMidBufferPreemption",0),LM(@"SYSTEM\CurrentControlSet\Services\nvlddmkm","DisablePreemptionOnS3S4",1),LM(@"SYSTEM\CurrentControlSet\Services\nvlddmkm","DisableCudaContextPreemption",1)}, NvidiaUnsupportedReason);
    /// <summary>
    /// Same two-child shape as WriteCombining, and its with expression sets the same four
    /// properties in a different order. The service child writes PCIEPowerControl=0 on the nvlddmkm
    /// key and DisplayPowerSaving=0 on its Global\NVTweak subkey. The adapter child writes
    /// PCIEPowerControl=0 again, plus DisableOverclockedPstates=1, DisableAsyncPStates=1 and
    /// PowerSaverHsyncOn=0, under each display-class key. PCIEPowerControl is thus set at both the
    /// service and the adapter level.
    /// </summary>
    internal static MoldsCompositeTweak HiddenPowerSaving() => new(MA("molds.nvidia.disable-hidden-power-saving", "Disable Hidden Power Saving Features", "Stored NVIDIA power-saving requests. Windows driver support, physical effects and exact recovery are unverified; changes are unavailable.", "This can increase idle power, heat and fan activity, especially on notebooks.") with{Classification=(TweakClassification.HardwareSpecific | TweakClassification.Experimental | TweakClassification.VersionSensitive),Reversibility=Reversibility.ComplexRecovery,RequiresRestart=true,Evidence=new[]{"PCIEPowerControl has documented shared RM bitfields, not proof of this Windows bundle or all power saving disabled. Current consumer, ownership and recovery remain unqualified."}},
        new MoldsRegistryBundleTweak(MC("molds.nvidia.disable-hidden-power-saving.service", true), new[]{LM(@"SYSTEM\CurrentControlSet\Services\nvlddmkm","PCIEPowerControl",0),LM(@"SYSTEM\CurrentControlSet\Services\nvlddmkm\Global\NVTweak","DisplayPowerSaving",0)}, unsupportedReasonProvider: NvidiaUnsupportedReason),
        new MoldsDynamicMachineRegistryTweak(MC("molds.nvidia.disable-hidden-power-saving.adapter", true), MoldsDynamicRegistrySelectors.NvidiaDisplayClassKeys, new[]{DV("PCIEPowerControl",0),DV("DisableOverclockedPstates",1),DV("DisableAsyncPStates",1),DV("PowerSaverHsyncOn",0)}, 1, MoldsDynamicRegistryTargetSemantics.NvidiaDisplayAdapter));
}
