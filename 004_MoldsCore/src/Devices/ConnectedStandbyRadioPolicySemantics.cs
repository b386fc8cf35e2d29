namespace Molds.Core.Devices;

/// <summary>
/// Pure interpretation of raw <c>WCM!DisablePowerManagement</c> values for inspection
/// surfaces. Kept separate from the read/mutation backend so tests cover the small value
/// contract without registry access.
/// </summary>
public static class ConnectedStandbyRadioPolicySemantics
{
    /// <summary>Microsoft Learn page adjacent to the exact ADMX policy.</summary>
    public const string EvidenceUrl
        = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-wcm#wcm-disablepowermanagement";

    /// <summary>Describe the documented direct DWORD values without inferring an effective default.</summary>
    public static ConnectedStandbyRadioPolicyMeaning Describe(uint value) => value switch
    {
        0 => new(
            true,
            false,
            "Policy permits WCM radio power management during connected standby; current radio behavior is not verified."),
        1 => new(
            true,
            true,
            "Policy requests disabling WCM radio power management during connected standby; current radio behavior is not verified."),
        _ => new(
            false,
            null,
            $"Unrecognized configured DWORD {value}; no WCM policy or default is inferred.")
    };
}

/// <summary>Meaning for one raw policy DWORD, without proving applied radio state.</summary>
public sealed record ConnectedStandbyRadioPolicyMeaning(
    bool IsKnown,
    bool? RadioPowerManagementDisabledRequested,
    string Summary);
