/*
 * Holds the exact registry identity of the per-user Bluetooth service template and decides whether
 * a read candidate may be considered for a startup change. GetCandidateRejection runs its checks
 * in a fixed order and returns the first failing reason, or null when the candidate passes.
 * Template-type recognition is delegated to UserServiceTemplateStartupDefinitions, so it follows
 * the same rule as other user-service templates.
 */
namespace Molds.Core.Domain;

/// <summary>
/// The per-user Bluetooth service template. Its registry name is exact and unsuffixed.
/// </summary>
public static class BluetoothUserTemplateStartupDefinition
{
    public const string Id = "molds.services.bluetooth-user-template";
    public const string ServiceName = "BluetoothUserService";
    public const string KeyPath = @"SYSTEM\CurrentControlSet\Services\BluetoothUserService";
    public const string ValueName = "Start";
    /// <summary>
    /// Equals BootIntegrityGuard.Disabled.
    /// </summary>
    public const int DesiredDword = 4;
    public const string EvidenceUrl = "https://learn.microsoft.com/windows/application-management/per-user-services-in-windows";
    public const string QualificationPendingReason =
        "Bluetooth user-service template requires native identity, Type/flags/context, owned restore and future-instance "
        + "qualification. No service or value will be changed.";

    public static bool IsTemplateType(uint? type)
    {
        return UserServiceTemplateStartupDefinitions.IsTemplateType(type);
    }

    public static string? GetCandidateRejection(
        string? exactServiceName,
        bool keyExisted,
        uint? serviceType,
        uint? userServiceFlags,
        bool userServiceFlagsMalformed = false)
    {
        // Ordinal comparison is case-sensitive, so a null name, a differently cased name or a
        // suffixed per-user instance name is rejected here.
        if (!string.Equals(exactServiceName, ServiceName, StringComparison.Ordinal))
        {
            return "The exact unsuffixed Bluetooth user-service template must be selected.";
        }

        // A missing key or a null or unrecognised type fails here, before the flags are looked at.
        if (!keyExisted || !IsTemplateType(serviceType))
        {
            return "The existing key and known user-template type must be established; driver, instance and unknown types are not template eligibility.";
        }

        // The malformed flag is checked before the flag value, so a value taken from an unreadable
        // representation is never acted on.
        if (userServiceFlagsMalformed)
        {
            return "User-service flags exist in an unknown representation; no default is assumed.";
        }

        // Only an exact 0 is rejected. A null value, meaning no flag was read, falls through to
        // acceptance.
        if (userServiceFlags == 0)
        {
            return "User-service creation is already prevented by a separate flag; no startup change is requested.";
        }

        // Null means this check has no objection. The caller still decides whether any change is
        // made.
        return null;
    }
}
