namespace Molds.Core.Domain;

/// <summary>
/// An exact service bundle with one declared startup value and no action path.
/// Presence, names and startup dependency never justify entering a new bundle.
/// </summary>
public sealed record ServiceStartupBundleDefinition(
    string Id,
    string Name,
    IReadOnlyList<string> ServiceNames)
{
    /// <summary>Members that are same-name per-user service templates.</summary>
    public IReadOnlyList<string> TemplateServiceNames { get; init; } = Array.Empty<string>();
    /// <summary>True when the exact service remains in the rebuilt System startup catalog or hazard catalog.</summary>
    public bool FromMoldsCatalog { get; init; }
    /// <summary>Individual capability decision that was not a same-name MOLDS service action.</summary>
    public bool FromIndividualAdjudication { get; init; }
    /// <summary>Centralized startup value for every selected member.</summary>
    public int DesiredStart { get; init; } = 4;
    /// <summary>Members whose source action is KernelDriver rather than Win32Service.</summary>
    public IReadOnlyList<string> DriverServiceNames { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Ordinal comparison, so "printworkflowusersvc" is not a template member.
    /// </summary>
    public bool IsTemplateMember(string serviceName)
        => TemplateServiceNames.Contains(serviceName, StringComparer.Ordinal);

    public string KeyPath(string serviceName)
    {
        // Only declared members yield a path; a template or driver name outside ServiceNames also
        // throws.
        if (!ServiceNames.Contains(serviceName, StringComparer.Ordinal))
        {
            throw new ArgumentException("The service is not a declared bundle member.", nameof(serviceName));
        }

        // Gives a path relative to the hive, e.g. "Spooler" becomes
        // SYSTEM\CurrentControlSet\Services\Spooler.
        return ServiceStartupBundleDefinitions.ServicesRoot + @"\" + serviceName;
    }
}

public static class ServiceStartupBundleDefinitions
{
    /// <summary>
    /// Relative to HKLM; KeyPath joins member names beneath this root with a single backslash.
    /// </summary>
    public const string ServicesRoot = @"SYSTEM\CurrentControlSet\Services";
    public const string RestorePointsId = "molds.services.restore-points";
    public const string VpnId = "molds.services.vpn";
    public const string WifiId = "molds.services.wifi";
    public const string BluetoothId = "molds.services.bluetooth";
    public const string PrintingId = "molds.services.printing";
    public const string DiagnosticsId = "molds.services.diagnostics";
    public const string UnusedFeaturesId = "molds.services.unused-features";
    public const string LocationId = "molds.services.location";
    public const string ParentalControlsId = "molds.services.parental-controls";
    public const string WindowsAiId = "molds.services.windows-ai";
    public const string ErrorReportingId = "molds.services.error-reporting";
    public const string WapPushId = "molds.services.wap-push";
    public const string OemAudioId = "molds.services.oem-audio";
    public const string LinkTrackingId = "molds.services.link-tracking";
    public const string SnmpTrapId = "molds.services.snmp-trap";
    public const string SensorsId = "molds.services.sensors";
    public const string MobileHotspotId = "molds.services.mobile-hotspot";
    public const string WebDavClientId = "molds.services.webdav-client";
    public const string RemoteManagementId = "molds.services.remote-management";
    /// <summary>
    /// NVIDIA ids live only in NvidiaDriverServices, never in All, so Find must search both lists.
    /// </summary>
    public const string NvidiaModuleTrackerId = "molds.nvidia.service-nvmoduletracker";
    public const string NvidiaVirtualAudioId = "molds.nvidia.service-nvvad";
    public const string NvidiaVirtualHostControllerId = "molds.nvidia.service-nvvhci";

    /// <summary>Closed reviewed inventory; names are never prefix- or driver-matched at runtime.</summary>
    public static IReadOnlyList<ServiceStartupBundleDefinition> All { get; } =
    [
        new(RestorePointsId, "System Restore Points", ["VSS", "swprv"]),
        new(VpnId, "VPN stack", ["RasAuto", "RasMan", "SstpSvc"]),
        new(WifiId, "Wi-Fi stack", ["WlanSvc", "Wcmsvc", "EapHost"]),
        new(BluetoothId, "Bluetooth", [
            "BTAGService",
            "BthAvctpSvc",
            "bthserv",
            "DeviceAssociationService",
            "NcbService",
            "RmSvc"
        ]),
        new(PrintingId, "Printing & scanning", [
            "PrintNotify",
            "PrintWorkflowUserSvc",
            "Spooler",
            "StiSvc"
        ]) { TemplateServiceNames = ["PrintWorkflowUserSvc"] },
        new(DiagnosticsId, "Diagnostics & telemetry", [
            "DPS",
            "DiagTrack",
            "diagnosticshub.standardcollector.service",
            "diagsvc",
            "WdiServiceHost",
            "WdiSystemHost"
        ]),
        // Start-only catalog entries; their individual enforcement action stays unchanged.
        new(UnusedFeaturesId, "Unused Windows features", [
            "MapsBroker",
            "RetailDemo",
            "Fax",
            "wisvc",
            "PhoneSvc",
            "SmsRouter",
            "WalletService",
            "SEMgrSvc"
        ]) { FromMoldsCatalog = true },
        new(LocationId, "Location service", ["lfsvc"])
            { FromMoldsCatalog = true },
        new(ParentalControlsId, "Parental controls", ["WpcMonSvc"])
            { FromMoldsCatalog = true },
        // AI fabric service: the start-only catalog entry names Manual (3),
        // while the hazard enforcement delta sets the Start DWORD to Disabled.
        new(WindowsAiId, "Windows AI service", ["WSAIFabricSvc"])
            { FromMoldsCatalog = true, DesiredStart = 3 },
        new(ErrorReportingId, "Error reporting service", ["WerSvc"])
            { FromMoldsCatalog = true },
        new(WapPushId, "Device management push", ["dmwappushservice"])
            { FromMoldsCatalog = true },
        new(OemAudioId, "OEM audio service", ["NahimicService"])
            { FromMoldsCatalog = true },
        // Service-start-only adjudicated choice; its policy enforcement remains separate.
        new(LinkTrackingId, "Distributed link tracking", ["TrkWks"])
            { FromIndividualAdjudication = true, DesiredStart = 3 },
        // Neither the catalog nor a must-fix scenario describes a same-name action here.
        new(SnmpTrapId, "SNMP trap receiver", ["SNMPTRAP"])
            { FromIndividualAdjudication = true },
        new(SensorsId, "Sensor services", ["SensorService", "SensorDataService", "SensrSvc"])
            { FromIndividualAdjudication = true },
        new(MobileHotspotId, "Mobile hotspot service", ["icssvc"])
            { FromIndividualAdjudication = true },
        new(WebDavClientId, "WebDAV client", ["WebClient"])
            { FromIndividualAdjudication = true },
        new(RemoteManagementId, "Windows Remote Management", ["WinRM"])
            { FromIndividualAdjudication = true },
    ];

    /// <summary>
    /// Ids are searched in All first, then in NvidiaDriverServices; SingleOrDefault throws if an id
    /// is ever declared twice within one list.
    /// </summary>
    public static ServiceStartupBundleDefinition? Find(string id)
        => All.SingleOrDefault(bundle => string.Equals(bundle.Id, id, StringComparison.Ordinal)) ??
           NvidiaDriverServices.SingleOrDefault(bundle => string.Equals(bundle.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Closed reviewed NVIDIA kernel-driver members. These are named by exact issue/scenario
    /// and native evidence only; they are not prefix-, class- or provider-discovered.
    /// </summary>
    public static IReadOnlyList<ServiceStartupBundleDefinition> NvidiaDriverServices { get; } =
    [
        new(NvidiaModuleTrackerId, "NVIDIA module tracker", ["NvModuleTracker"])
            { DriverServiceNames = ["NvModuleTracker"] },
        new(NvidiaVirtualAudioId, "NVIDIA virtual audio", ["Nvvad_WaveExtensible"])
            { DriverServiceNames = ["Nvvad_WaveExtensible"] },
        new(NvidiaVirtualHostControllerId, "NVIDIA virtual host controller", ["Nvvhci"])
            { DriverServiceNames = ["Nvvhci"] }
    ];

    /// <summary>
    /// Only the exact value 1 counts; null or combined flags are not a kernel driver.
    /// </summary>
    public static bool IsKernelDriverType(uint? type) => type == 0x00000001;

    private static bool IsDeclaredDriverMember(string serviceName) => NvidiaDriverServices.Any(bundle =>
        bundle.DriverServiceNames.Contains(serviceName, StringComparer.Ordinal));

    /// <summary>
    /// Exact matches only; any other bit pattern, including a template type, is not a Win32
    /// service.
    /// </summary>
    public static bool IsWin32ServiceType(uint? type) => type is
        0x00000010 or // Own Process service
        0x00000020 or // Share Process service
        0x00000110 or // Interactive Own service
        0x00000120;   // Interactive Share service

    public static string? GetCandidateRejection(
        string declaredName, string name, bool keyExisted, uint? type, uint? start)
    {
        // Selection needs all four: an ordinal exact-name match, a key that already existed, a
        // Win32 service type (or kernel-driver type, only for a declared NVIDIA driver member) and
        // a Start DWORD of 2, 3 or 4; a null type or start never matches.
        if (string.Equals(name, declaredName, StringComparison.Ordinal) &&
            keyExisted &&
            (IsWin32ServiceType(type) || (IsDeclaredDriverMember(declaredName) && IsKernelDriverType(type))) &&
            start is >= 2 and <= 4)
        {
            return null;
        }
        // Any single failed condition returns this same text; null is the only accepting result.
        return "Each present Win32 bundle member must be the exact declared Win32 service with Start DWORD2..4; drivers, instances and unknown types are not selected.";
    }
}

/// <summary>
/// Per-user service templates are reviewed separately from ordinary Win32 services.
/// Their no-restore startup value is a wholly absent DWORD, which is deliberately
/// distinct from an existing DWORD 4/Disabled.
/// </summary>
public static class UserServiceTemplateStartupDefinitions
{
    /// <summary>
    /// Reference for the per-user template rules applied below.
    /// </summary>
    public const string EvidenceUrl = "https://learn.microsoft.com/windows/application-management/per-user-services-in-windows";

    /// <summary>
    /// 0x50 and 0x60 are the user-service template types accepted here; every other type value is
    /// refused.
    /// </summary>
    public static bool IsTemplateType(uint? type) => type is 0x00000050 or 0x00000060;

    public static string? GetCandidateRejection(
        string declaredName,
        string name,
        bool keyExisted,
        uint? type,
        uint? userServiceFlags,
        bool userServiceFlagsMalformed)
    {
        // The name check runs first, so a suffixed instance is rejected before its key or type is
        // looked at.
        if (!string.Equals(name, declaredName, StringComparison.Ordinal))
        {
            return "The exact unsuffixed per-user service template must be selected.";
        }

        // Only types 0x50 and 0x60 qualify as templates; Win32 service and driver types are
        // rejected here.
        if (!keyExisted || !IsTemplateType(type))
        {
            return "The existing key and a known user-template type must be established; drivers, instances and unknown types are not templates.";
        }

        // Malformed flags reject before the zero test, so an unreadable value is never treated as
        // 0 or as absent.
        if (userServiceFlagsMalformed)
        {
            return "User-service flags exist in an unknown representation; no default is assumed.";
        }

        // A flags value of exactly 0 rejects the template, while an absent value (null) or any
        // nonzero value selects it.
        return userServiceFlags == 0
            ? "User-service creation is already prevented by a separate flag; no startup change is requested."
            : null;
    }
}

public static class SettingsSyncPolicyDefinition
{
    public const string Id = "qol.disable-settings-synchronization";
    public const string KeyPath = @"Software\Policies\Microsoft\Windows\SettingSync";
    public const string DisableValue = "DisableSettingSync";
    public const string OverrideValue = "DisableSettingSyncUserOverride";
    /// <summary>
    /// DisableSettingSync is written as 2 while the user-override value is written as 1; the two
    /// must not be swapped.
    /// </summary>
    public const int DisableDword = 2;
    public const int OverrideDword = 1;
    /// <summary>
    /// Used as the lower build limit handed to the compatibility evaluation.
    /// </summary>
    public const int ProductMinimumBuild = 22000;
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-settingsync";
    /// <summary>
    /// Reason text stating that no value will be changed until qualification is done.
    /// </summary>
    public const string QualificationPendingReason =
        "Settings-sync policy requires target-Windows, Registry context and management qualification before activation. No value will be changed.";

    public static Molds.Core.Privacy.WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateSupport(string edition, int build)
    {
        // The minimum build 22000 is passed as the product floor, so builds below it are
        // outside scope whatever the edition.
        var product = Molds.Core.Privacy.WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
            edition, build, ProductMinimumBuild, "settings-sync machine", null, productBuildFloor: true);
        // Only the reason text depends on support; IsSupported is passed through from the product
        // evaluation unchanged.
        return new Molds.Core.Privacy.WindowsPrivacyFeaturePolicyCompatibilityResult(
            product.IsSupported,
            product.IsSupported
                ? "This edition and build are within the reviewed MOLDS product scope; native qualification and external management checks are still required."
                : "This edition or build is outside the reviewed MOLDS settings-sync scope. This does not establish whether the raw policy is enforced on that system. No value will be changed.");
    }
}

/// <summary>
/// The closed Redirector cache field bundle. Construction verifies the
/// documented capacity interval; values outside it are unable to express a
/// reviewed change and are rejected without constructing a mutation.
/// </summary>
public sealed record SmbClientStoredCacheRequest(
    uint FileInfoCacheEntriesMax,
    uint DirectoryCacheEntriesMax,
    uint FileNotFoundCacheEntriesMax)
{
    /// <summary>Validate only the requested capacities, never an existing state.</summary>
    public void Validate()
    {
        // Each bound is inclusive and 0 is rejected for every field; directory entries cap at 4096
        // while the other two cap at 65536.
        if (FileInfoCacheEntriesMax is < 1 or > 65536 ||
            DirectoryCacheEntriesMax is < 1 or > 4096 ||
            FileNotFoundCacheEntriesMax is < 1 or > 65536)
        {
            // Throwing means no partly valid request is accepted; all three fields pass or the
            // whole request fails.
            throw new InvalidDataException(
                "The explicit SMB cache capacity request is outside the documented ranges.");
        }
    }
}

/// <summary>
/// The exact request is set once by construction and must itself verify its
/// capacity interval; the adjacent revision names the current retarget boundary.
/// </summary>
public sealed record SmbClientStoredCacheRequestConfirmation(
    SmbClientStoredCacheRequest Request,
    string Revision,
    bool StoredConfigurationOnlyAccepted,
    bool ActivationAndEffectsUnverifiedAccepted);
