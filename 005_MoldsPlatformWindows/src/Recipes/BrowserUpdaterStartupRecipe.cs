/*
 * Maps each Win32ServiceStartupScope value to a fixed selection record that names a service, its
 * registry key, a catalog id and the text shown while the change is pending, and also provides a
 * standalone SysMain selection. Each selection gets its target Start value from
 * ServiceStartupBundleDefinitions and routes candidate checks by its id to one per-family
 * definition class. Win32ServiceStartupMetadata is a plain record that holds the observed registry
 * and SCM values for a service, together with a configuration hash and a context string.
 */
using System;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Recipes;
/// <summary>
/// Id drives both the DesiredStart lookup and the routing in CandidateRejection, so it has to match
/// the catalog ids exactly. KeyPath starts at SYSTEM and has no hive prefix. Because this is a
/// record, two selections built from the same four strings compare equal.
/// </summary>
internal sealed record Win32ServiceStartupSelection(
    string Id,
    string ServiceName,
    string KeyPath,
    string PendingReason)
{
    /// <summary>
    /// Created once and shared. For has no SysMain case, so this property is the only way to get
    /// this selection. CandidateRejection also matches its Id directly.
    /// </summary>
    internal static Win32ServiceStartupSelection SysMain { get; } = new(
        "molds.advanced.disable-sysmain",
        "SysMain",
        "SYSTEM\\CurrentControlSet\\Services\\SysMain",
        "SCM startup configuration and owned recovery require Native family qualification. No service will be changed.");

    /// <summary>
    /// When the catalog has no entry for Id, Find returns null and the value falls back to 4, the
    /// Windows Start value for a disabled service. For example, an id missing from the bundle
    /// catalog yields 4, while a catalog entry with DesiredStart 3 yields 3.
    /// </summary>
    internal int DesiredStart => ServiceStartupBundleDefinitions.Find(Id)?.DesiredStart ?? 4;

    /// <summary>
    /// Each call builds a new record, but records compare by value, so two calls with the same
    /// scope give equal results. Several scopes share identical pending-reason text. Any scope
    /// value without an arm here, including an integer cast to the enum, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    internal static Win32ServiceStartupSelection For(Win32ServiceStartupScope scope) => scope switch
    {
        Win32ServiceStartupScope.WindowsSearch => new(
            "molds.services.search-startup",
            "WSearch",
            "SYSTEM\\CurrentControlSet\\Services\\WSearch",
            "Windows Search startup requires native service identity, configuration, owned restore and functional qualification. No service or index will be changed."),
        Win32ServiceStartupScope.DiscoveryProvider => new(
            "molds.services.function-discovery-provider",
            "fdPHost",
            "SYSTEM\\CurrentControlSet\\Services\\fdPHost",
            "Function Discovery startup requires current client-edition/build, service identity, dependencies, owned restore and functional qualification. No service or network setting will be changed."),
        Win32ServiceStartupScope.DiscoveryPublication => new(
            "molds.services.function-discovery-publication",
            "FDResPub",
            "SYSTEM\\CurrentControlSet\\Services\\FDResPub",
            "Function Discovery startup requires current client-edition/build, service identity, dependencies, owned restore and functional qualification. No service or network setting will be changed."),
        Win32ServiceStartupScope.CompatibilityAssistant => new(
            "molds.services.compatibility-assistant-startup",
            "PcaSvc",
            "SYSTEM\\CurrentControlSet\\Services\\PcaSvc",
            "Compatibility Assistant startup requires native service identity, current application-compatibility usage, owned restore and functional qualification. No service or policy will be changed."),
        Win32ServiceStartupScope.SsdpDiscovery => new(
            "molds.services.ssdp-startup",
            "SSDPSRV",
            "SYSTEM\\CurrentControlSet\\Services\\SSDPSRV",
            "SSDP or UPnP startup requires current client/build, exact service identity, usage and dependencies, owned restore and functional qualification. No service, firewall or router setting will be changed."),
        Win32ServiceStartupScope.UpnpDeviceHost => new(
            "molds.services.upnp-host-startup",
            "upnphost",
            "SYSTEM\\CurrentControlSet\\Services\\upnphost",
            "SSDP or UPnP startup requires current client/build, exact service identity, usage and dependencies, owned restore and functional qualification. No service, firewall or router setting will be changed."),
        Win32ServiceStartupScope.AdobeUpdateService => new(
            "apps.adobe.disable-update-service-startup",
            "AdobeUpdateService",
            "SYSTEM\\CurrentControlSet\\Services\\AdobeUpdateService",
            "SCM startup configuration and owned recovery require Native family qualification. No service will be changed."),
        Win32ServiceStartupScope.AdobeAcrobatUpdateService => new(
            "apps.adobe.disable-acrobat-update-service-startup",
            "AdobeARMservice",
            "SYSTEM\\CurrentControlSet\\Services\\AdobeARMservice",
            "SCM startup configuration and owned recovery require Native family qualification. No service will be changed."),
        Win32ServiceStartupScope.GoogleLegacyUpdateService => new(
            "apps.chrome.disable-legacy-update-service-startup",
            "gupdate",
            "SYSTEM\\CurrentControlSet\\Services\\gupdate",
            "SCM startup configuration and owned recovery require Native family qualification. No service will be changed."),
        Win32ServiceStartupScope.GoogleLegacyUpdateMachineService => new(
            "apps.chrome.disable-legacy-update-machine-service-startup",
            "gupdatem",
            "SYSTEM\\CurrentControlSet\\Services\\gupdatem",
            "SCM startup configuration and owned recovery require Native family qualification. No service will be changed."),
        Win32ServiceStartupScope.MozillaMaintenanceService => new(
            "apps.firefox.disable-maintenance-service-startup",
            "MozillaMaintenance",
            "SYSTEM\\CurrentControlSet\\Services\\MozillaMaintenance",
            "SCM startup configuration and owned recovery require Native family qualification. No service will be changed."),
        _ => throw new ArgumentOutOfRangeException(nameof(scope), "Only the reviewed service startup selections exist.")
    };

    /// <summary>
    /// Returns null when the observed service (its name, whether its key existed, and its Type and
    /// Start values) is acceptable, or a rejection message otherwise. Any argument may be null or
    /// false, and the delegated checks decide how to treat that.
    /// </summary>
    internal string? CandidateRejection(string name, bool keyExisted, uint? type, uint? start)
    {
        // The branches are tested in order, and the first match wins. Specific id families come
        // first, then any id in the bundle catalog or the SysMain id, then two Chrome ids checked
        // inline. Every id that matches none of these falls through to
        // FunctionDiscoveryStartupDefinitions. The inline check needs an ordinal, case-sensitive
        // name match, an existing key, a Type of exactly 0x10 or 0x20, and a Start from 2 to 4.
        // For example, Type 0x110 or Start 1 is rejected, and a null Start fails the range pattern
        // and is rejected too.
        return Id is "molds.services.search-startup"
            ? WindowsSearchStartupDefinition.GetCandidateRejection(name, keyExisted, type, start)
            : Id is "molds.services.compatibility-assistant-startup"
                ? CompatibilityAssistantStartupDefinition.GetCandidateRejection(name, keyExisted, type, start)
                : Id is "molds.services.ssdp-startup" or "molds.services.upnp-host-startup"
                    ? UpnpServiceStartupDefinitions.GetCandidateRejection(Id, name, keyExisted, type, start)
                    : Id is "apps.adobe.disable-update-service-startup" or "apps.adobe.disable-acrobat-update-service-startup"
                        ? AdobeUpdaterStartupDefinitions.GetCandidateRejection(Id, name, keyExisted, type, start)
                        : Id is "apps.chrome.disable-legacy-update-service-startup" or "apps.chrome.disable-legacy-update-machine-service-startup" or "apps.firefox.disable-maintenance-service-startup"
                            ? BrowserUpdaterStartupDefinitions.GetCandidateRejection(Id, name, keyExisted, type, start)
                            : ServiceStartupBundleDefinitions.Find(Id) is not null || Id == SysMain.Id
                                ? ServiceStartupBundleDefinitions.GetCandidateRejection(ServiceName, name, keyExisted, type, start)
                                : Id is "apps.chrome.disable-current-update-service-startup" or "apps.chrome.disable-current-update-internal-service-startup"
                                    ? !string.Equals(name, ServiceName, StringComparison.Ordinal) || !keyExisted || type is not (0x10u or 0x20u) || start is not (>= 2 and <= 4)
                                        ? "The exact selected existing Win32 service and Start DWORD2..4 are required."
                                        : null
                                    : FunctionDiscoveryStartupDefinitions.GetCandidateRejection(Id, name, keyExisted, type, start);
    }
}

/// <summary>
/// RegistryStart and ScmStart are stored separately, so the Start value read from the registry and
/// the start type reported by the service control manager can both be recorded. The nullable values
/// stay null when a reading is absent. ScmErrorControl and RegistryResidue are optional and default
/// to null and false.
/// </summary>
internal sealed record Win32ServiceStartupMetadata(string ServiceName, bool KeyExisted, uint? Type, uint? RegistryStart, uint? ScmStart, string ConfigurationSha256, string RegistryContext, uint? ScmErrorControl = null, bool RegistryResidue = false);
