namespace Molds.Core.Domain;

/// <summary>
/// The boot-integrity structural guard for write paths. No write may prevent Windows
/// from booting — no service start change that makes a boot-critical service or a driver
/// loaded by the boot loader unable to start, and no change to the protected boot-path
/// BCD elements.
/// </summary>
public static class BootIntegrityGuard
{
    /// <summary>SERVICE_BOOT_START — loaded by the boot loader; Windows cannot run without it.</summary>
    public const uint BootStart = 0x0;

    /// <summary>SERVICE_SYSTEM_START — loaded during kernel initialization.</summary>
    public const uint SystemStart = 0x1;

    /// <summary>SERVICE_AUTO_START.</summary>
    public const uint AutoStart = 0x2;

    /// <summary>SERVICE_DEMAND_START.</summary>
    public const uint DemandStart = 0x3;

    /// <summary>SERVICE_DISABLED.</summary>
    public const uint Disabled = 0x4;

    /// <summary>SERVICE_ERROR_SEVERE — failure falls back to the last-known-good configuration.</summary>
    public const uint ErrorSevere = 2;

    /// <summary>
    /// The boot-critical Windows services: disabling or delaying the start of any of these
    /// can prevent the machine from booting, reaching logon, or joining a network.
    /// </summary>
    public static IReadOnlySet<string> BootCriticalServices { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "RpcSs", "RpcEptMapper", "DcomLaunch", "LSM", "BrokerInfrastructure",
        "SystemEventsBroker", "CoreMessagingRegistrar", "PlugPlay", "Power",
        "ProfSvc", "UserManager", "SamSs", "KeyIso", "gpsvc", "EventLog", "Schedule",
        "Winmgmt", "StateRepository", "BFE", "MpsSvc", "WinDefend", "WdNisSvc",
        "SecurityHealthService", "CryptSvc", "nsi", "Dhcp", "Dnscache", "NlaSvc", "netprofm",
    };

    /// <summary>True when the service is in the protected set. Unknown services are allowed;
    /// their own start and error-control posture is the remaining safety.</summary>
    public static bool IsBootCriticalService(string serviceName)
    {
        // Blank names are never protected; the name is trimmed and compared case-insensitively, so
        // " rpcss " matches RpcSs.
        return !string.IsNullOrWhiteSpace(serviceName)
            && BootCriticalServices.Contains(serviceName.Trim());
    }

    /// <summary>
    /// Refuses any start change that demotes a boot-critical service, a Boot-start driver
    /// (loaded by the boot loader before Windows runs) or a service whose failure Windows
    /// treats as severe or critical. A null reason means the change is allowed.
    /// </summary>
    public static string? RefuseServiceStartChange(string serviceName, uint currentStart, uint errorControl, uint requestedStart)
    {
        // A blank name would otherwise slip past the protected-set check, which treats it as
        // unknown.
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);

        // Start values grow from boot (0) to disabled (4), so an equal or lower request starts the
        // service no later and is always allowed, even for protected services; e.g. 3 to 2 passes,
        // 2 to 4 is checked.
        if (requestedStart <= currentStart)
        {
            return null;
        }

        // Protected names are refused first, whatever their current start or error control.
        if (IsBootCriticalService(serviceName))
        {
            return $"'{serviceName}' is a boot-critical Windows service; MOLDS never sets it to Manual or Disabled. Nothing was changed.";
        }

        // Boot-start drivers are refused for any later start, even when their error control is
        // low.
        if (currentStart == BootStart)
        {
            return $"'{serviceName}' is a boot-start driver loaded by the Windows boot loader; MOLDS never changes it. Nothing was changed.";
        }

        // ErrorSevere is 2, so severe (2) and critical (3) error control both refuse.
        if (errorControl >= ErrorSevere)
        {
            return $"Windows treats a failure of '{serviceName}' as severe or critical; MOLDS never delays or disables it. Nothing was changed.";
        }

        // Allowed only for an unprotected service that does not boot-start and has error control
        // below severe.
        return null;
    }

    /// <summary>
    /// The boot-path BCD element types the guard refuses to write or delete.
    /// </summary>
    public static IReadOnlySet<uint> ProtectedBcdElementTypes { get; } = new HashSet<uint>
    {
        0x11000001, 0x12000002, 0x21000001, 0x22000002, 0x16000009, 0x14000008,
        0x23000003, 0x24000001, 0x24000002, 0x250000E0, 0x25000080, 0x16000048,
        0x16000049,
    };

    /// <summary>The protected BCD elements by name.</summary>
    public static IReadOnlySet<string> ProtectedBcdElementNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "device", "path", "osdevice", "systemroot", "recoveryenabled",
        "recoverysequence", "resumeobject", "default", "displayorder",
        "bootsequence", "bootstatuspolicy", "safeboot", "nointegritychecks",
        "testsigning",
    };

    /// <summary>True when the numeric BCD element identifies a protected boot-path fact.</summary>
    public static bool IsProtectedBcdElement(uint elementType)
    {
        // Exact match only; element types outside the set are writable.
        return ProtectedBcdElementTypes.Contains(elementType);
    }

    /// <summary>True when the named BCD element identifies a protected boot-path fact.</summary>
    public static bool IsProtectedBcdElement(string elementName)
    {
        // Blank names are not protected here; RequireWritableBcdElement rejects them before this
        // check.
        return !string.IsNullOrWhiteSpace(elementName)
            && ProtectedBcdElementNames.Contains(elementName.Trim());
    }

    /// <summary>Refuses numeric element types the boot guard protects; otherwise no action.</summary>
    public static void RequireWritableBcdElement(uint elementType)
    {
        // Throws instead of returning a reason, so a protected element stops the write path
        // outright.
        if (IsProtectedBcdElement(elementType))
        {
            throw new InvalidOperationException(
                $"BCD element 0x{elementType:X8} identifies the boot partition, loader, recovery " +
                "or boot order; MOLDS never writes or deletes it.");
        }
    }

    /// <summary>Refuses named elements the boot guard protects; otherwise no action.</summary>
    public static void RequireWritableBcdElement(string elementName)
    {
        // A blank name throws ArgumentException here, so it can never pass as writable.
        ArgumentException.ThrowIfNullOrWhiteSpace(elementName);
        if (IsProtectedBcdElement(elementName))
        {
            throw new InvalidOperationException(
                $"BCD element '{elementName}' identifies the boot partition, loader, recovery " +
                "or boot order; MOLDS never writes or deletes it.");
        }
    }
}
