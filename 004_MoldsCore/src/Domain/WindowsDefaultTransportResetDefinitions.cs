/*
 * Builds a static catalog of reset rows that put switches back to a platform or driver default
 * instead of restoring saved bytes. Each row pairs a switch id with a transport, a plain-English
 * summary of the value written and an evidence sentence. The PowerAc and Services tables feed both
 * the All rows and the lookup methods, so one table entry sets both the label and the value a
 * transport writes. Find resolves ids for the other methods, and IsDriverDefault sorts rows by
 * transport. ReceiptMetadata stamps the transport on a reset backup, and IsReceipt later matches a
 * backup against a transport through that same key.
 */
namespace Molds.Core.Domain;

using System.IO;

/// <summary>
/// Windows-default transports of the revert/reset discipline (pending/pending12810.md): the
/// qualified OFF writes of the remaining policy-audited surfaces restore their documented
/// Windows defaults instead of stored bytes. Every destination value is what the transport
/// writes, so MOLDS does not own the Windows default of:
/// Mouse threshold1/2/speed ("6"/"10"/"1"), Accessibility shortcut flags ("510"/"126"/"62"),
/// window, client-area and menu animations (on), the power settings changed
/// in the active plan (AC index 1/2/5/50/1/1200/100/99/33/5/5, latency tolerance 15/100,
/// idle timeout 200/2000 and IDLEDISABLE 0), and the Adobe/Acrobat/SysMain/audio
/// service startup types (Automatic 2). Each definition records
/// which Microsoft, vendor or local-tool fact supports the value MOLDS concedes.
/// </summary>
public static class WindowsDefaultTransportResetDefinitions
{
    /// <summary>Receipt metadata key carrying the transport; set by the transport backup builder.</summary>
    public const string TransportMetadataKey = "reset-transport";

    /// <summary>Bounded plain-English description of the saved state, for the reset view.</summary>
    public const string SummaryMetadataKey = "reset-saved-summary";

    /// <summary>Maximum length of the saved-state summary the receipt carries.</summary>
    public const int MaxSummaryLength = 600;

    /// <summary>Standard pointer acceleration tuple the reference verifies as off (SPI_SETMOUSE 6/10/1).</summary>
    public const int MouseThreshold1 = 6;

    /// <summary>Second standard pointer acceleration threshold.</summary>
    public const int MouseThreshold2 = 10;

    /// <summary>Standard pointer speed with acceleration off.</summary>
    public const int MouseSpeed = 1;

    /// <summary>Sticky Keys 510, Filter Keys 126 (Keyboard Response) and Toggle Keys 62 flags.</summary>
    public const uint StickyKeysFlags = 0x1FE;
    /// <summary>
    /// 0x7E equals 126, the Filter Keys (Keyboard Response) figure used in the accessibility row's
    /// summary and evidence in All.
    /// </summary>
    public const uint FilterKeysFlags = 0x7E;
    /// <summary>
    /// 0x3E equals 62, the Toggle Keys figure used in the same row.
    /// </summary>
    public const uint ToggleKeysFlags = 0x3E;

    /// <summary>
    /// Evidence shared by the first six Services entries, where the verified OFF write and the
    /// Windows default Start values are the same.
    /// </summary>
    private const string MoldsServicesOff =
        "Reference 2026.714.3.0 Services ledger: the verified OFF writes these Start values, which match the Windows 11 default startup types (Automatic 2, Manual 3).";

    /// <summary>
    /// Evidence shared by Services entries whose default is taken from the recorded original
    /// startup type rather than from an OFF write.
    /// </summary>
    private const string WindowsServiceDefaults =
        "Windows 11 default startup type (Automatic 2, Manual 3) as recorded by the WinUtil service table (OriginalType).";

    /// <summary>
    /// Prefix only: Services entries append their own sentence naming the services and startup
    /// type, so the whole string forms the evidence for that row.
    /// </summary>
    private const string MicrosoftServiceGuidance =
        "Microsoft system-services guidance (learn.microsoft.com/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server)";

    /// <summary>
    /// Evidence given to every row that All builds from PowerAc, so all AC-index resets cite the
    /// same Balanced-plan source.
    /// </summary>
    private const string BalancedDefault =
        "Windows Balanced plan factory default (PowerSettings DefaultPowerSchemeValues for 381b4222-f694-41f0-9685-ff5bb260df2e).";

    /// <summary>
    /// Maps each power switch id to the AC index its reset writes into the active plan. All turns
    /// each pair into a row, for example "power.cap-processor-maximum-99-ac" with 100 gives the
    /// summary "AC index 100 in the active plan". PowerAcDefault reads the same table. Keys compare
    /// ordinally, so lookups are case-sensitive. This field is static readonly and must stay
    /// declared above All; otherwise All would read it before it is set during type initialization.
    /// </summary>
    private static readonly Dictionary<string, uint> PowerAc = new(StringComparer.Ordinal)
    {
        ["power.disable-usb-selective-suspend-ac"] = 1,
        ["power.disable-usb3-link-power-ac"] = 2,
        ["power.processor-minimum-100-ac"] = 5,
        ["power.latency-hint-unpark-ac"] = 50,
        ["power.disable-pcie-aspm-ac"] = 1,
        ["power.disable-disk-idle-ac"] = 1200,
        ["power.cap-processor-maximum-99-ac"] = 100,
        ["power.latency-hint-performance-ac"] = 99,
        ["power.max-performance-epp-ac"] = 33,
        ["power.prefer-performance-scheduling-ac"] = 5,
        ["power.prefer-performance-short-scheduling-ac"] = 5,
        ["power.nvme-primary-latency-tolerance-0-ac"] = 15,
        ["power.nvme-secondary-latency-tolerance-0-ac"] = 100,
        ["power.nvme-primary-idle-timeout-max-ac"] = 200,
        ["power.nvme-secondary-idle-timeout-max-ac"] = 2000,
        [ProcessorIdleAcDefinitionId] = 0,
        ["molds.power.intel-graphics-max-performance-ac"] = 1,
    };

    /// <summary>
    /// A const, so PowerAc can use it even though it is declared further down; a static readonly
    /// field here would not be set yet when PowerAc is built.
    /// </summary>
    private const string ProcessorIdleAcDefinitionId = "power.disable-processor-idle-ac";

    /// <summary>
    /// The NetBIOS row uses the NetbiosOverTcpip transport, not ServiceStartup, so this id is not
    /// in Services. ServiceDefaults checks this id first to return the lmhosts table.
    /// </summary>
    public const string NetbiosId = "molds.network.disable-netbios";

    /// <summary>
    /// The one Windows-default NetBIOS service value: TCP/IP NetBIOS Helper (lmhosts) starts
    /// Manual (3) on every Windows 11 install and Microsoft guidance (learn.microsoft.com/
    /// windows-server/security/windows-services/security-guidelines-for-disabling-system-services-
    /// in-windows-server) lists it Manual. The other verified OFF rows already write their
    /// Windows 11 defaults (Automatic 2, Manual 3) and restore through the Services transport.
    /// </summary>
    private static readonly (string ServiceName, int StartValue)[] NetbiosServices = new[]
    {
        ("lmhosts", 3),
    };

    /// <summary>
    /// Maps each service switch id to its evidence and to the (service, Start) pairs its reset
    /// writes. All turns each entry into a ServiceStartup row whose summary labels a Start of 2
    /// "Automatic" and any other value "Manual". For example, "molds.services.restore-points" gives
    /// "VSS Manual, swprv Manual". Within one member list, each service name must be unique,
    /// because ServiceDefaultStart picks the match with SingleOrDefault, which throws on
    /// duplicates. Like PowerAc, this field must stay declared above All.
    /// </summary>
    private static readonly Dictionary<string, (string Evidence, (string ServiceName, int StartValue)[] Members)> Services = new(StringComparer.Ordinal)
    {
        ["molds.services.restore-points"] = (MoldsServicesOff, new[] { ("VSS", 3), ("swprv", 3) }),
        ["molds.services.vpn"] = (MoldsServicesOff, new[] { ("RasAuto", 3), ("RasMan", 3), ("SstpSvc", 3) }),
        ["molds.services.wifi"] = (MoldsServicesOff, new[] { ("WlanSvc", 2), ("Wcmsvc", 2), ("EapHost", 3) }),
        ["molds.services.bluetooth"] = (MoldsServicesOff, new[] { ("BTAGService", 3), ("BthAvctpSvc", 3), ("bthserv", 3), ("DeviceAssociationService", 3), ("NcbService", 3), ("RmSvc", 3) }),
        ["molds.services.printing"] = (MoldsServicesOff, new[] { ("PrintNotify", 3), ("PrintWorkflowUserSvc", 3), ("Spooler", 2), ("StiSvc", 3) }),
        ["molds.services.diagnostics"] = (MoldsServicesOff, new[] { ("DPS", 2), ("DiagTrack", 2), ("diagnosticshub.standardcollector.service", 3), ("diagsvc", 3), ("WdiServiceHost", 3), ("WdiSystemHost", 3) }),
        ["molds.services.unused-features"] = (WindowsServiceDefaults, new[] { ("MapsBroker", 2), ("RetailDemo", 3), ("Fax", 3), ("wisvc", 3), ("PhoneSvc", 3), ("SmsRouter", 3), ("WalletService", 3), ("SEMgrSvc", 3) }),
        ["molds.services.location"] = (WindowsServiceDefaults, new[] { ("lfsvc", 3) }),
        ["molds.services.parental-controls"] = (WindowsServiceDefaults, new[] { ("WpcMonSvc", 3) }),
        ["molds.services.error-reporting"] = (WindowsServiceDefaults, new[] { ("WerSvc", 3) }),
        ["molds.services.wap-push"] = (WindowsServiceDefaults, new[] { ("dmwappushservice", 3) }),
        ["molds.services.windows-ai"] = ("Windows 11 default: WSAIFabricSvc starts Automatic (2); the MOLDS v3 catalog records 3 -> 2 (Win11Debloat only stops its automatic start).", new[] { ("WSAIFabricSvc", 2) }),
        ["molds.services.oem-audio"] = ("The OEM audio driver package installs NahimicService with Automatic startup (2); the MOLDS v3 catalog records its default as automatic.", new[] { ("NahimicService", 2) }),
        ["molds.services.link-tracking"] = (MicrosoftServiceGuidance + " lists Distributed Link Tracking Client (TrkWks) with Automatic startup (2); the Windows 11 25H2 host observation recorded in pending12810 matches.", new[] { ("TrkWks", 2) }),
        ["molds.services.sensors"] = (MicrosoftServiceGuidance + " lists SensorService, SensorDataService and SensrSvc with Manual startup (3); the Windows 11 25H2 host observation recorded in pending12810 matches.", new[] { ("SensorService", 3), ("SensorDataService", 3), ("SensrSvc", 3) }),
        ["molds.services.mobile-hotspot"] = (MicrosoftServiceGuidance + " lists Windows Mobile Hotspot Service (icssvc) with Manual startup (3); the Windows 11 25H2 host observation recorded in pending12810 matches.", new[] { ("icssvc", 3) }),
        ["molds.services.webdav-client"] = ("Windows 11 client default: WebClient is a trigger-started Manual service (3), as observed on the Windows 11 25H2 host in pending12810; the Server guidance table does not list it.", new[] { ("WebClient", 3) }),
        ["molds.services.remote-management"] = ("Windows 11 client default: WinRM starts Manual (3), as observed on the Windows 11 25H2 host in pending12810; the Server guidance table lists Automatic for Windows Server only.", new[] { ("WinRM", 3) }),
        ["molds.services.snmp-trap"] = (MicrosoftServiceGuidance + " lists SNMP Trap (SNMPTRAP) with Manual startup (3); the Windows 11 25H2 host observation recorded in pending12810 matches.", new[] { ("SNMPTRAP", 3) }),
        ["molds.services.compatibility-assistant-startup"] = (WindowsServiceDefaults, new[] { ("PcaSvc", 2) }),
        ["molds.services.search-startup"] = ("Windows 11 default: Windows Search starts Automatic (2) with delayed start (WinUtil OriginalType AutomaticDelayedStart); MOLDS changes only Start, so the delayed-start flag is kept.", new[] { ("WSearch", 2) }),
        ["molds.services.ssdp-startup"] = (WindowsServiceDefaults, new[] { ("SSDPSRV", 3) }),
        ["molds.services.upnp-host-startup"] = (WindowsServiceDefaults, new[] { ("upnphost", 3) }),
        ["molds.services.function-discovery-provider"] = (WindowsServiceDefaults, new[] { ("fdPHost", 3) }),
        ["molds.services.function-discovery-publication"] = (WindowsServiceDefaults, new[] { ("FDResPub", 3) }),
        ["molds.advanced.disable-sysmain"] = ("Windows 11 default: SysMain starts Automatic (2); WinUtil records its OriginalType as Automatic.", new[] { ("SysMain", 2) }),
        ["molds.services.bluetooth-user-template"] = ("Windows 11 default: per-user service templates start Manual (3); WinUtil records BluetoothUserService as Manual.", new[] { ("BluetoothUserService", 3) }),
        ["apps.adobe.disable-update-service-startup"] = ("Adobe installs AdobeUpdateService with Automatic startup (2); WinUtil's Adobe debloat records its OriginalType as Automatic.", new[] { ("AdobeUpdateService", 2) }),
        ["apps.adobe.disable-acrobat-update-service-startup"] = ("Acrobat and Reader install AdobeARMservice (Adobe Acrobat Update Service) with Automatic startup (2).", new[] { ("AdobeARMservice", 2) }),
        ["molds.nvidia.service-nvvad"] = ("The installed NVIDIA virtual audio driver INF (nvvad.inf) adds Nvvad_WaveExtensible as a kernel driver (ServiceType 1) with StartType 3 (Manual).", new[] { ("Nvvad_WaveExtensible", 3) }),
    };

    /// <summary>Every qualified reset.</summary>
    public static IReadOnlyList<WindowsDefaultTransportReset> All { get; } =
    [
        new("input.windows-mouse-acceleration", WindowsDefaultResetTransport.MouseAcceleration, "pointer acceleration on (thresholds 6 and 10, speed 1)", "Windows default mouse tuple: SPI_SETMOUSE 6/10/1 and MouseThreshold1 \"6\", MouseThreshold2 \"10\", MouseSpeed \"1\" (the reference verified OFF writes the same three values)."),
        new("input.suppress-accessibility-shortcuts", WindowsDefaultResetTransport.AccessibilityShortcuts, "Sticky Keys 510, Filter Keys 126 and Toggle Keys 62 flags; features that are on stay on", "Windows default accessibility flags (StickyKeys 510, Keyboard Response 126, ToggleKeys 62) written with SPI_SETSTICKYKEYS, SPI_SETFILTERKEYS and SPI_SETTOGGLEKEYS."),
        new("ui.reduce-windows-animations", WindowsDefaultResetTransport.WindowsAnimations, "minimize/restore, client-area and menu animations on", "Windows default: window, client-area and menu animations are on (SPI_SETANIMATION, SPI_SETCLIENTAREAANIMATION, SPI_SETMENUANIMATION)."),
        .. PowerAc.Select(pair => new WindowsDefaultTransportReset(pair.Key, WindowsDefaultResetTransport.PowerAcIndex, $"AC index {pair.Value} in the active plan", BalancedDefault)),
        new("molds.power.disable-hibernation", WindowsDefaultResetTransport.Hibernation, "hibernation on (powercfg /hibernate on)", "Windows default: hibernation is on where the device supports it; the reference verified OFF runs the same switch. Fast Startup is a separate control."),
        new("molds.advanced.disable-memory-compression", WindowsDefaultResetTransport.MemoryCompression, "memory compression on (Enable-MMAgent -MemoryCompression)", "Windows client default: MMAgent MemoryCompression is enabled; the reference audit observed True before its ON."),
        .. new[] { "molds.advanced.disable-page-combining", "memory.disable-page-combining" }.Select(id => new WindowsDefaultTransportReset(id, WindowsDefaultResetTransport.PageCombining, "page combining on (Enable-MMAgent -PageCombining)", "Windows client default: MMAgent PageCombining is enabled; the reference audit (Advanced 002/002B) observed PageCombining True without the DisablePageCombining override and False with it.")),
        .. Services.Select(pair => new WindowsDefaultTransportReset(pair.Key, WindowsDefaultResetTransport.ServiceStartup, string.Join(", ", pair.Value.Members.Select(member => member.ServiceName + " " + (member.StartValue == 2 ? "Automatic" : "Manual"))), pair.Value.Evidence)),
        new("qol.classic-context-menu", WindowsDefaultResetTransport.ClassicContextMenu, "Windows 11 context menu (no classic override key)", "Windows 11 default: HKCU\\Software\\Classes\\CLSID\\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2} does not exist; only the empty override MOLDS recognizes is removed."),
        new("gaming.enable-windowed-game-optimizations", WindowsDefaultResetTransport.WindowedGameOptimizations, "windowed-game optimization token not set", "Windows default: DirectXUserGlobalSettings has no SwapEffectUpgradeEnable token until the Settings switch is changed; every other token is kept."),
        new("molds.power.disable-dynamic-tick", WindowsDefaultResetTransport.BcdBootBoolean, "no disabledynamictick element on the running boot entry (dynamic tick on)", "Microsoft bcdedit /set: disabledynamictick is a debugging option and /deletevalue returns a boot option to its default; Windows installs the boot entry without the element."),
        new("molds.power.force-platform-tick", WindowsDefaultResetTransport.BcdBootBoolean, "no useplatformtick element on the running boot entry (synthetic timers allowed)", "Microsoft bcdedit /set: useplatformtick is a debugging option and /deletevalue returns a boot option to its default; Windows installs the boot entry without the element."),
        new(NetbiosId, WindowsDefaultResetTransport.NetbiosOverTcpip, "NetbiosOptions 0 (NetBIOS setting from DHCP) on the selected interfaces and LMHOSTS helper Manual (3)", "Microsoft Win32_NetworkAdapterConfiguration SetTcpipNetbios: 0 uses the NetBIOS setting from the DHCP server (the default), 1 enables and 2 disables NetBIOS over TCP/IP, stored per interface as NetbiosOptions; Microsoft system-services guidance (learn.microsoft.com/windows-server/security/windows-services/security-guidelines-for-disabling-system-services-in-windows-server) lists TCP/IP NetBIOS Helper (lmhosts) with Manual startup (3)."),
        .. Molds.Core.Gpu.NvidiaBaseProfileSettingDefinitions.All.Select(definition => new WindowsDefaultTransportReset(definition.Id, WindowsDefaultResetTransport.NvidiaBaseProfileDriverDefault, "no Base Profile override for " + string.Join(", ", definition.Settings.Select(setting => setting.Name)) + " (the NVIDIA driver default applies)", NvidiaDriverDefaultEvidence)),
        .. new[]
        {
            ("nvidia.drs.maximum-profile", "MAXIMUM"),
            ("nvidia.v3-base-profile-gsync", "v3 G-SYNC"),
            ("nvidia.v3-base-profile-competitive", "v3 Competitive"),
        }.Select(pair => new WindowsDefaultTransportReset(pair.Item1, WindowsDefaultResetTransport.NvidiaBaseProfileDriverDefault, "no Base Profile override for the " + pair.Item2 + " recipe settings this NVIDIA driver can write back (the NVIDIA driver default applies)", NvidiaDriverDefaultEvidence)),
        .. Molds.Core.Gpu.GpuDriverRegistryDefinitions.Resettable.Select(definition => new WindowsDefaultTransportReset(definition.Id, WindowsDefaultResetTransport.GpuDriverRegistryDefault, (definition.Values.All(value => value.InfDefault is not null) ? string.Join(", ", definition.Values.Select(value => $"{value.Name} {value.InfDefault}").Distinct(StringComparer.Ordinal)) : "no " + string.Join(", ", definition.Values.Select(value => value.Name).Distinct(StringComparer.Ordinal)) + " value") + (IsWindowsInboxDriverRow(definition) ? " (the Windows default)" : " (the " + definition.VendorName + " driver default)"), string.Join(" ", definition.Evidence))),
        new("molds.power.performance-plan", WindowsDefaultResetTransport.PowerSchemeSelection, "the Balanced power plan selected (recreated from the Windows default when it is missing)", "Microsoft powercfg: Balanced (381b4222-f694-41f0-9685-ff5bb260df2e) is the Windows default power plan; /duplicatescheme recreates a default scheme from its Windows definition and /setactive selects it."),
        .. Molds.Core.Power.BcdBootElementDefinitions.All.Select(definition => new WindowsDefaultTransportReset(definition.Id, WindowsDefaultResetTransport.BcdBootElement, definition.WindowsDefault == null ? "no " + definition.ElementName + " element on the running boot entry (the Windows default)" : definition.ElementName + " " + definition.DefaultLabel + " on the running boot entry (the Windows default)", string.Join(" ", definition.Evidence.Where(line => !line.StartsWith("https://", StringComparison.Ordinal))))),
        new("molds.nvidia.disable-ecc", WindowsDefaultResetTransport.NvidiaEccFactoryDefault, "the factory-default ECC configuration of each NVIDIA GPU (NVAPI isEnabledByDefault)", "NVIDIA NVAPI NV_GPU_ECC_CONFIGURATION_INFO.isEnabledByDefault is the static factory default ECC configuration; NvAPI_GPU_SetECCConfiguration stores it without the immediate flag, so it is active after a restart."),
    ];

    /// <summary>Ids of the Windows-default resetable switches.</summary>
    public static IReadOnlyList<string> Ids { get; } = [.. All.Select(reset => reset.TweakId)];

    /// <summary>
    /// A const, so All can use it even though it is declared below All. It is the shared evidence
    /// for every base-profile row, whether built from the setting definitions or from the three
    /// named recipes.
    /// </summary>
    private const string NvidiaDriverDefaultEvidence = "NVAPI DRS: NvAPI_DRS_DeleteProfileSetting removes a user setting from a profile, after which the driver's predefined or global default applies again (reported by DRS_GetSetting as predefined or inherited). The delete is the Absent-original restore path of the qualified owned-profile probe (drsqual11802).";

    /// <summary>The reset of one Windows-default switch, or null when none is qualified.</summary>
    public static WindowsDefaultTransportReset? Find(string id) => All.SingleOrDefault(reset =>
        string.Equals(reset.TweakId, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whether a row's Windows-default reset is the driver-defaults transport; accepts ids the
    /// catalog no longer carries, because effective-state callers also consume persisted
    /// catalog ids that may be stale.
    /// </summary>
    public static bool IsDriverDefault(string id)
    {
        // Windows-inbox driver rows restore the Windows default, so only the other
        // driver rows count as driver defaults.
        WindowsDefaultResetTransport? transport = Find(id)?.Transport;
        // Only these three transports mean a driver's own default. Every other transport,
        // including ServiceStartup and BcdBootElement, restores a Windows default.
        bool isDriverDefaultTransport = transport is WindowsDefaultResetTransport.GpuDriverRegistryDefault
            or WindowsDefaultResetTransport.NvidiaBaseProfileDriverDefault
            or WindowsDefaultResetTransport.NvidiaEccFactoryDefault;
        // Covers unknown or stale ids too: Find returns null for them, the null transport fails
        // the pattern above, and the result is false.
        if (!isDriverDefaultTransport)
        {
            // Returns false both for rows with other transports and for ids no longer in All.
            return false;
        }

        // A driver transport alone is not enough. Registry rows must also be checked for device
        // class. When no registry definition matches the id, the row counts as a driver default.
        Molds.Core.Gpu.GpuDriverRegistryDefinition? driver = Molds.Core.Gpu.GpuDriverRegistryDefinitions.Find(id);
        // A registry row of a non-GPU device class (the Windows inbox USB, audio and storage
        // drivers) restores the Windows inbox default, not a driver default. This matches the
        // "(the Windows default)" label that All gives such rows.
        return driver is null || !IsWindowsInboxDriverRow(driver);
    }

    /// <summary>
    /// One test shared by the summary label in All and by IsDriverDefault, so a row labelled "(the
    /// Windows default)" is never reported as a driver default. Any registry row that is not a GPU
    /// counts as inbox.
    /// </summary>
    private static bool IsWindowsInboxDriverRow(Molds.Core.Gpu.GpuDriverRegistryDefinition definition) =>
        !definition.IsGpu;

    /// <summary>The Windows default AC index of a power definition; null for other ids.</summary>
    public static uint? PowerAcDefault(string id) => id is not null && PowerAc.TryGetValue(id, out uint value) ? value : null;

    /// <summary>The Windows default Start value of a service member of a MOLDS switch; null when MOLDS assigns none.</summary>
    public static int? ServiceDefaultStart(string id, string serviceName)
    {
        // The null check comes first because Dictionary.TryGetValue throws on a null key. Only the
        // Services table is consulted, so the NetBIOS id gives null here even for lmhosts. Service
        // names match ordinally: "vss" would not find "VSS".
        if (id is not null && Services.TryGetValue(id, out (string Evidence, (string ServiceName, int StartValue)[] Members) entry))
        {
            (string ServiceName, int StartValue) found = entry.Members.SingleOrDefault(member => string.Equals(member.ServiceName, serviceName, StringComparison.Ordinal));
            // On no match, SingleOrDefault returns the default tuple, whose ServiceName is null
            // and whose StartValue is 0. This check keeps that 0 from being returned as a Start
            // value.
            if (found.ServiceName is not null)
            {
                // The value is the one the reset writes, for example 2 for Spooler under
                // "molds.services.printing".
                return found.StartValue;
            }
        }

        // Reached for a null id, an id outside Services, or a service name that is not a member of
        // that switch.
        return null;
    }

    /// <summary>
    /// The Windows-default (service name, Start) table of a service-startup MOLDS switch; it
    /// returns the Services transport its definition names, empty for non-service switches.
    /// </summary>
    public static IReadOnlyList<(string ServiceName, int StartValue)> ServiceDefaults(string id)
    {
        // Ordinal comparison, so only the exact id gets the NetBIOS table. A null id fails here
        // and gets the empty array below.
        if (string.Equals(id, NetbiosId, StringComparison.Ordinal))
        {
            // A single lmhosts Manual (3) row, kept apart from Services because the NetBIOS switch
            // resets through its own transport.
            return NetbiosServices;
        }

        // Returns the member array of the matching entry, in declared order. A null id or an
        // unknown id gets an empty list rather than null, so callers can loop over the result
        // without checking.
        return id is not null && Services.TryGetValue(id, out (string Evidence, (string ServiceName, int StartValue)[] Members) entry)
            ? entry.Members
            : Array.Empty<(string ServiceName, int StartValue)>();
    }

    /// <summary>Whether a backup is the Windows-default reset receipt of the given transport.</summary>
    public static bool IsReceipt(BackupArtifact backup, WindowsDefaultResetTransport transport) =>
        WindowsDefaultResetDefinitions.IsResetBackup(backup) &&
        backup.Metadata.TryGetValue(TransportMetadataKey, out string? recorded) &&
        recorded == transport.ToString();

    /// <summary>Computes the receipt metadata the Settings layer stamps on a transport-reset backup.</summary>
    public static IReadOnlyDictionary<string, string> ReceiptMetadata(WindowsDefaultResetTransport transport, string savedSummary)
    {
        // The summary must contain some text that is not whitespace and be at most 600 characters
        // long. A length of exactly 600 passes; 601 fails.
        if (string.IsNullOrWhiteSpace(savedSummary) || savedSummary.Length > MaxSummaryLength)
        {
            // Fails before any metadata is built, so no receipt carries an empty or oversized
            // summary.
            throw new InvalidDataException("The reset receipt needs a bounded summary of the saved state.");
        }

        // The transport is stored under its enum name, for example "ServiceStartup", and IsReceipt
        // compares against transport.ToString(). Renaming an enum member would stop older receipts
        // from matching that transport. The keys compare ordinally.
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["operation"] = "windows-default-reset",
            [TransportMetadataKey] = transport.ToString(),
            [SummaryMetadataKey] = savedSummary,
        };
    }
}
