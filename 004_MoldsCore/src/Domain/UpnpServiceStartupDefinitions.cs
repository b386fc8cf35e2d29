/*
 * Declares two separate service-startup candidates, each with an id, a service name and its
 * Services registry key, plus the reason text reported while activation is withheld.
 * GetCandidateRejection checks one acquired service state against them and returns null when it
 * qualifies or a rejection message otherwise.
 */
namespace Molds.Core.Domain;

/// <summary>Separate non-activating candidates for the independent SSDP Discovery and UPnP Device Host services.</summary>
public static class UpnpServiceStartupDefinitions
{
    public const string DiscoveryId = "molds.services.ssdp-startup";
    public const string HostId = "molds.services.upnp-host-startup";
    public const string DiscoveryServiceName = "SSDPSRV";
    public const string HostServiceName = "upnphost";
    public const string DiscoveryKeyPath = @"SYSTEM\CurrentControlSet\Services\" + DiscoveryServiceName;
    public const string HostKeyPath = @"SYSTEM\CurrentControlSet\Services\" + HostServiceName;
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows/iot/iot-enterprise/optimize/services";
    public const string QualificationPendingReason = "SSDP or UPnP startup requires current client/build, exact service identity, usage and dependencies, owned restore and functional qualification. No service, firewall or router setting will be changed.";

    public static string? GetCandidateRejection(string id, string name, bool keyExisted, uint? type, uint? start)
    {
        // Each id maps to its own service name, so a Discovery id paired with the host name is
        // rejected, and an unknown id gets no expected name.
        var expectedName = id == DiscoveryId
            ? DiscoveryServiceName
            : id == HostId ? HostServiceName : null;
        if (expectedName == null || name != expectedName)
            return "Only the exact declared SSDP Discovery or UPnP Device Host service is selected.";
        // Types 16 and 32 are the own-process and shared-process Win32 service values; any other
        // type, or a missing key, is rejected.
        if (!keyExisted || type is not (16 or 32))
            return "An existing named Win32 service is required; drivers, user instances and unknown types are ineligible.";
        // Start values 2, 3 and 4 are automatic, manual and disabled; null, or boot and system
        // starts 0 and 1, fall through to rejection.
        if (start is >= 2 and <= 4)
            return null;
        return "An acquired Start DWORD2..4 is required; absent configuration is not replaced by a default.";
    }
}
