/*
 * Declares three updater-service startup entries as constants: ids, service names, key paths, the
 * desired Start value, display names, warnings and evidence links. GetCandidateRejection decides
 * whether an observed service matches its entry. It returns null for an eligible candidate and
 * otherwise one of three fixed messages. The checks run in order: identity, then key existence and
 * service type, then Start range.
 */
namespace Molds.Core.Domain;

/// <summary>Exact catalogue and acquisition predicate for legacy browser-updater startup services.</summary>
public static class BrowserUpdaterStartupDefinitions
{
    public const string ChromeLegacyUpdateId = "apps.chrome.disable-legacy-update-service-startup";
    public const string ChromeLegacyMachineUpdateId = "apps.chrome.disable-legacy-update-machine-service-startup";
    public const string FirefoxMaintenanceId = "apps.firefox.disable-maintenance-service-startup";
    public const string GoogleUpdateServiceName = "gupdate";
    public const string GoogleUpdateMachineServiceName = "gupdatem";
    public const string MozillaMaintenanceServiceName = "MozillaMaintenance";
    /// <summary>
    /// Each service key path ends in the matching service-name constant.
    /// </summary>
    public const string GoogleUpdateKeyPath = "SYSTEM\\CurrentControlSet\\Services\\gupdate";
    public const string GoogleUpdateMachineKeyPath = "SYSTEM\\CurrentControlSet\\Services\\gupdatem";
    public const string MozillaMaintenanceKeyPath = "SYSTEM\\CurrentControlSet\\Services\\MozillaMaintenance";
    /// <summary>
    /// In the Windows service Start value, 4 means disabled.
    /// </summary>
    public const int DesiredStart = 4;
    public const string ChromeLegacyUpdateName = "Disable legacy Google Update startup (gupdate)";
    public const string ChromeLegacyMachineUpdateName = "Disable legacy Google Update Machine startup (gupdatem)";
    public const string FirefoxMaintenanceName = "Disable Mozilla Maintenance Service startup";
    public const string GoogleWarning = "This legacy service can be shared by Google applications, not only Chrome. Automatic updates, including security fixes, can be delayed. A running service may continue. Other updater versions and routes remain separate; neither all updates being blocked nor a working manual update route is verified.";
    public const string MozillaWarning = "Mozilla Maintenance Service is also used by Thunderbird and normally exits after update installation. Disabling its startup can affect update installation and delay security fixes. A running service may continue. Neither all application updates being blocked nor a working manual update route is verified; no continuous resource saving is claimed.";
    public const string GoogleEvidenceUrl = "https://raw.githubusercontent.com/chromium/chromium/main/docs/updater/design_doc.md";
    public const string MozillaEvidenceUrl = "https://support.mozilla.org/en-US/kb/what-mozilla-maintenance-service";

    /// <summary>Returns a closed rejection code; null means the observed candidate is exact and eligible.</summary>
    public static string? GetCandidateRejection(string id, string name, bool keyExisted, uint? type, uint? start)
    {
        // Maps the id to its expected service name, and any unknown id maps to null. The later
        // comparison is ordinal and case-sensitive. For example, ChromeLegacyMachineUpdateId
        // expects "gupdatem", so a name of "gupdate" or "GUPDATEM" is rejected.
        var expectedName = id == ChromeLegacyUpdateId
            ? GoogleUpdateServiceName
            : id == ChromeLegacyMachineUpdateId
                ? GoogleUpdateMachineServiceName
                : id == FirefoxMaintenanceId
                    ? MozillaMaintenanceServiceName
                    : null;
        if (expectedName is null || name != expectedName)
            return "Only the exact declared legacy Google or Mozilla maintenance service is selected.";
        // A missing key is rejected even if a type was supplied. A null type is rejected as well.
        // Only 0x10 and 0x20, the Win32 own-process and shared-process service types, pass.
        if (!keyExisted || type is not (0x10u or 0x20u))
            return "An existing named Win32 service is required; drivers, user-instance and unknown types are not eligible.";
        // Start values 2, 3 and 4 (automatic, manual, disabled) pass, so a service that is already
        // disabled is still eligible. A null Start value, or 0, 1 or anything above 4, falls
        // through to the rejection.
        if (start is >= 2 and <= 4)
            return null;
        return "An existing Start DWORD2..4 must be acquired; missing configuration is not replaced by a default.";
    }
}
