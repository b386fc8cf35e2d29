/*
 * Defines seven multi-keyword adapter actions. Each is a set record whose entries name a driver
 * keyword and tag it with a target kind: DeclaredValue with a fixed string, LowestDeclaredValue,
 * or DeclaredMaximum. Two private helpers, Off and Value, build the fixed-value entries that make
 * up five of the sets. The seven static fields feed All in declaration order, and Ids and Find
 * read only All. A new set therefore needs its field, a place in All, and an id that differs from
 * the others even when case is ignored.
 */
namespace Molds.Core.Network;

/// <summary>The catalog of reviewed network-adapter keyword-set actions.</summary>
public static class NetworkAdapterKeywordSetDefinitions
{
    /// <summary>
    /// Two separate version-tagged scope strings; nothing in this class reads them.
    /// </summary>
    public const string Scope = "network-adapter-keyword-set-v1";
    public const string ResetScope = "network-adapter-keyword-set-reset-v1";

    /// <summary>
    /// Shared evidence references, placed as the leading Evidence items of the sets below.
    /// </summary>
    private const string PowerKeywords =
        "https://learn.microsoft.com/windows-hardware/drivers/network/standardized-inf-keywords-for-power-management";
    private const string SelectiveSuspend =
        "https://learn.microsoft.com/windows-hardware/drivers/network/standardized-inf-keywords-for-ndis-selective-suspend";
    private const string PacketCoalescing =
        "https://learn.microsoft.com/windows-hardware/drivers/network/standardized-inf-keywords-for-packet-coalescing";
    private const string EditableKeywords =
        "https://learn.microsoft.com/windows-hardware/drivers/network/keywords-that-can-be-edited";
    /// <summary>
    /// Note text reused in the Evidence lists of PowerSaving and HiddenPowerSaving.
    /// </summary>
    private const string MoldsPreset =
        "Reference 2026.714.3.0 NIC preset: the same keyword with value 0; MOLDS writes it only where the driver declares 0 in the keyword's enum.";

    /// <summary>
    /// Every Off entry is a DeclaredValue entry with "0". Both helpers leave RequiredEnumValues as
    /// the shared empty array, so Off("GigaLite") equals Value("GigaLite", "0") under record
    /// equality.
    /// </summary>
    private static NetworkAdapterKeywordEntry Off(string keyword)
        => new(keyword, NetworkAdapterKeywordTarget.DeclaredValue, "0");

    /// <summary>
    /// The only set that fills RequiredEnumValues. The target "3" is one of the four listed values
    /// "0" to "3", set through an object initializer because the property is init-only.
    /// </summary>
    public static readonly NetworkAdapterKeywordSetDefinition MimoPowerSave = new(
        "network.adapter.disable-mimo-power-save", "Disable Wi-Fi MIMO power save",
        "Sets the Wi-Fi adapter's MIMO Power Save Mode to No SMPS, so all receive chains stay active instead of being switched off to save power between transfers.",
        [new NetworkAdapterKeywordEntry("MIMOPowerSaveMode", NetworkAdapterKeywordTarget.DeclaredValue, "3") { RequiredEnumValues = ["0", "1", "2", "3"] }],
        "Wi-Fi radio power",
        "The Wi-Fi radio keeps every spatial stream powered, which raises power use on battery. Applies only to drivers that declare the four SMPS modes 0-3.",
        'A',
        [
            "Intel Wi-Fi driver enum (this host, Intel Wi-Fi 7 BE201): MIMOPowerSaveMode 0 Automatic SMPS (default), 1 Static SMPS, 2 Dynamic SMPS, 3 No SMPS.",
            "Intel advanced Wi-Fi settings: MIMO Power Save Mode \"No SMPS\" keeps MIMO power save off.",
            "Written only when the adapter's driver declares exactly these four mode values; other vendors' layouts are not touched.",
        ]);

    /// <summary>
    /// Value stays null because a LowestDeclaredValue entry carries no fixed number. With the 0 to
    /// 4 enum named in the evidence, the lowest declared value is 0.
    /// </summary>
    public static readonly NetworkAdapterKeywordSetDefinition LowestRoaming = new(
        "network.adapter.lowest-roaming-aggressiveness", "Set Wi-Fi roaming aggressiveness to lowest",
        "Sets the Wi-Fi adapter's Roaming Aggressiveness to the lowest level its driver declares, so it scans for and switches to other access points less often while the current signal is usable.",
        [new NetworkAdapterKeywordEntry("RoamAggressiveness", NetworkAdapterKeywordTarget.LowestDeclaredValue)],
        "Wi-Fi roaming",
        "On networks with several access points the adapter can stay on a weaker one for longer; walking between rooms can mean a slower handover. A desk PC near one router benefits most.",
        'A',
        [
            "Intel Wi-Fi driver enum (this host): RoamAggressiveness 0 Lowest ... 4 Highest, default 2 (Medium).",
            "Intel advanced Wi-Fi settings: Roaming Aggressiveness sets how readily the adapter roams to a better access point.",
            "The lowest numeric value the driver declares is used; nothing is written when the enum is not numeric.",
        ]);

    /// <summary>
    /// Two DeclaredMaximum entries with null values. Receive and transmit buffers are separate
    /// keywords, so each gets its own entry.
    /// </summary>
    public static readonly NetworkAdapterKeywordSetDefinition MaximumBuffers = new(
        "network.adapter.maximize-buffers", "Maximize receive and transmit buffers",
        "Sets the adapter's Receive Buffers and Transmit Buffers to the maximum its driver declares, so traffic bursts are less likely to be dropped while the CPU is busy.",
        [
            new NetworkAdapterKeywordEntry("*ReceiveBuffers", NetworkAdapterKeywordTarget.DeclaredMaximum),
            new NetworkAdapterKeywordEntry("*TransmitBuffers", NetworkAdapterKeywordTarget.DeclaredMaximum),
        ],
        "Adapter buffer memory",
        "Larger rings use more non-paged memory. They reduce packet drops under load; they do not lower latency and can add queueing delay on a saturated link.",
        'A',
        [
            "https://learn.microsoft.com/windows-hardware/drivers/network/keywords-that-can-be-edited",
            "Standardized keywords *ReceiveBuffers and *TransmitBuffers are numeric with the driver's own Min, Max and default under Ndi\\params.",
            "The driver's declared Max is written as a decimal REG_SZ; drivers with a non-decimal Base are not touched.",
        ]);

    /// <summary>
    /// Nine Off entries, three starred standardized keywords followed by six vendor names. The id
    /// begins "molds." where the first three sets use "network.adapter.", and Find and Ids treat
    /// either prefix as a plain string.
    /// </summary>
    public static readonly NetworkAdapterKeywordSetDefinition PowerSaving = new(
        "molds.network.disable-power-saving", "Disable Network Power Saving Features",
        "Turns off the adapter power-saving features each driver declares: sleep on disconnect, USB selective suspend, packet coalescing and the vendor green/EEE power modes (Energy Efficient Ethernet has its own switch).",
        [
            Off("*DeviceSleepOnDisconnect"),
            Off("*SelectiveSuspend"),
            Off("*PacketCoalescing"),
            Off("AdvancedEEE"),
            Off("EnableGreenEthernet"),
            Off("GigaLite"),
            Off("PowerSavingMode"),
            Off("EEELinkAdvertisement"),
            Off("ULPMode"),
        ],
        "Adapter power saving",
        "The adapter no longer saves power while idle or unplugged, which slightly raises idle power use and battery drain.",
        'A',
        [
            PowerKeywords,
            SelectiveSuspend,
            PacketCoalescing,
            "Standardized keywords: *DeviceSleepOnDisconnect, *SelectiveSuspend and *PacketCoalescing use 0 Disabled, 1 Enabled.",
            MoldsPreset,
            "PnPCapabilities is not written: Microsoft's power-management article covers Windows 7 / Server 2008 R2 only and does not apply to NetAdapterCx drivers.",
        ]);

    /// <summary>
    /// Ten Off entries. Near-twins such as EnableSavePowerNow and SavePowerNowEnable, or
    /// AutoPowerSaveMode and AutoPowerSaveModeEnabled, are distinct keyword names, so both members
    /// of each pair are listed.
    /// </summary>
    public static readonly NetworkAdapterKeywordSetDefinition HiddenPowerSaving = new(
        "molds.network.hidden-power", "Disable Hidden Network Power Saving",
        "Turns off the vendor power-saving modes the adapter driver declares in its advanced settings (Intel and Realtek auto power save, power gating and speed reduction on power down).",
        [
            Off("ACBSMode"),
            Off("SipsEnabled"),
            Off("AutoPowerSaveMode"),
            Off("EnableSavePowerNow"),
            Off("SavePowerNowEnable"),
            Off("ReduceSpeedOnPowerDown"),
            Off("AutoPowerSaveModeEnabled"),
            Off("EnableConnectedPowerGating"),
            Off("EnablePowerManagement"),
            Off("SmartPowerDownEnable"),
        ],
        "Vendor power saving",
        "Idle power use rises slightly; Wake-on-LAN and link speed after sleep can behave differently.",
        'A',
        [
            MoldsPreset,
            "NDIS DefaultPnPCapabilities, EnableNicAutoPowerSaverInSleepStudy and ImplicitPowerRefManagement are not written: Microsoft does not document them; jumbo-frame keywords are not power settings and are left alone.",
        ]);

    /// <summary>
    /// Evidence references used only by AdvancedAdapter, which follows them.
    /// </summary>
    private const string StandardizedOffload =
        "https://learn.microsoft.com/windows-hardware/drivers/network/standardized-inf-keywords-for-tcp-ip-offload";
    private const string StandardizedLso =
        "https://learn.microsoft.com/windows-hardware/drivers/network/using-registry-values-to-enable-and-disable-task-offloading";

    /// <summary>
    /// Thirteen fixed values. "0" is written for the two LSO v2 keywords, AdaptiveIFS and the four
    /// wake or link-wait keywords (seven in all). "3" is written for the five checksum keywords and
    /// *PriorityVLANTag, which the evidence note defines as receive and send enabled. Value is
    /// declared further down, which is allowed because it is a method.
    /// </summary>
    public static readonly NetworkAdapterKeywordSetDefinition AdvancedAdapter = new(
        "molds.network.advanced-adapter", "Tweak Network Adapter Advanced Settings",
        "Turns off Large Send Offload v2 and adaptive inter-frame spacing, keeps checksum offload and 802.1p/VLAN tagging on for receive and send, and turns off the vendor wake and link-wait settings the adapter driver declares (wake on magic packet and pattern have their own switches).",
        [
            Value("AdaptiveIFS", "0"),
            Value("*LsoV2IPv4", "0"),
            Value("*LsoV2IPv6", "0"),
            Value("*IPChecksumOffloadIPv4", "3"),
            Value("*TCPChecksumOffloadIPv4", "3"),
            Value("*TCPChecksumOffloadIPv6", "3"),
            Value("*UDPChecksumOffloadIPv4", "3"),
            Value("*UDPChecksumOffloadIPv6", "3"),
            Value("*PriorityVLANTag", "3"),
            Value("WaitAutoNegComplete", "0"),
            Value("S5WakeOnLan", "0"),
            Value("WakeOnLink", "0"),
            Value("EnablePME", "0"),
        ],
        "Adapter offload and wake",
        "Without Large Send Offload the CPU segments large sends itself (slightly more CPU use on fast uploads); the PC no longer wakes from the network.",
        'A',
        [
            StandardizedOffload,
            StandardizedLso,
            "Standardized keywords: *LsoV2IPv4 / *LsoV2IPv6 0 = Disabled; *IPChecksumOffloadIPv4, *TCP/UDPChecksumOffloadIPv4/IPv6 and *PriorityVLANTag 3 = Rx and Tx enabled.",
            "Reference 2026.714.3.0 NIC preset; AdaptiveIFS, WaitAutoNegComplete, S5WakeOnLan, WakeOnLink and EnablePME are Intel vendor keywords, written only where the driver declares 0. *RSS and the two wake-pattern keywords stay with their own rows.",
        ]);

    /// <summary>
    /// Fourteen entries; this is the only set with Level 'X'. Starred and unstarred spellings such
    /// as *VMQ and VMQ, or *RssOnHostVPorts and RssOnHostVPorts, are separate registry names, so
    /// both are listed. Three entries use "1" and the other eleven use "0".
    /// </summary>
    public static readonly NetworkAdapterKeywordSetDefinition HiddenRegistry = new(
        "molds.network.hidden-registry", "Apply Hidden Network Registry Tweaks",
        "Applies the server-class adapter settings the driver declares: PacketDirect and direct cache access on, SR-IOV, VMQ and RSS on host vPorts off, and vendor tracing, coalescing and bad-packet storage off. Most consumer adapters declare none of these.",
        [
            Value("EnableDCA", "1"),
            Value("*PacketDirect", "1"),
            Value("*Sriov", "0"),
            Value("*VMQ", "0"),
            Value("VMQ", "0"),
            Value("*RssOnHostVPorts", "0"),
            Value("RssOnHostVPorts", "0"),
            Value("AlternateSemaphoreDelay", "0"),
            Value("StoreBadPackets", "0"),
            Value("EnableTcpTimer", "0"),
            Value("DisableIntelRST", "1"),
            Value("EnableETW", "0"),
            Value("SwParsing", "0"),
            Value("EnableCoalesce", "0"),
        ],
        "Server adapter features",
        "Virtual machines on this PC lose SR-IOV and VMQ acceleration on the adapter; PacketDirect changes how the driver queues packets.",
        'X',
        [
            EditableKeywords,
            "Standardized keywords *PacketDirect (1 = enabled), *Sriov, *VMQ and *RssOnHostVPorts (0 = disabled); the others are Intel vendor keywords.",
            "Reference 2026.714.3.0 hidden NIC matrix; written only where the driver declares the value, and FwTracerEnabled (a DWORD outside Ndi\\params) is not written.",
        ]);

    /// <summary>
    /// Same shape as Off, but with any value. Both helpers are methods, so fields above them can
    /// call them even though they are declared later.
    /// </summary>
    private static NetworkAdapterKeywordEntry Value(string keyword, string value)
        => new(keyword, NetworkAdapterKeywordTarget.DeclaredValue, value);

    /// <summary>
    /// Must stay below all seven fields: static initializers run top to bottom, so an earlier
    /// position would collect nulls. The order here is also the order Ids reports.
    /// </summary>
    public static IReadOnlyList<NetworkAdapterKeywordSetDefinition> All { get; } =
    [
        MimoPowerSave,
        LowestRoaming,
        MaximumBuffers,
        PowerSaving,
        HiddenPowerSaving,
        AdvancedAdapter,
        HiddenRegistry,
    ];

    /// <summary>
    /// A copy of All's ids, taken once at type initialization.
    /// </summary>
    public static IReadOnlyList<string> Ids { get; } = [.. All.Select(definition => definition.Id)];

    /// <summary>
    /// Lookup ignores case and returns null for an unknown id. It would throw only if two ids
    /// matched when case is ignored, and the current seven ids all differ.
    /// </summary>
    public static NetworkAdapterKeywordSetDefinition? Find(string id)
        => All.SingleOrDefault(definition => string.Equals(definition.Id, id, StringComparison.OrdinalIgnoreCase));
}
