/*
 * Constants for the Firefox telemetry policy tweak: its id, the registry key and value, the DWORD
 * wanted, a major-version floor, install path patterns and a reference link.
 */
namespace Molds.Core.Domain;

public static class FirefoxTelemetryPolicyDefinition
{
    public const string Id = "apps.firefox.disable-telemetry-policy";
    public const string KeyPath = @"SOFTWARE\Policies\Mozilla\Firefox";
    public const string ValueName = "DisableTelemetry";
    public const int DesiredDword = 1;
    /// <summary>
    /// The floor is a major version number, so version 82.x falls below it and 83.0 meets it.
    /// </summary>
    public const int SupportedMajorFloor = 83;
    /// <summary>
    /// The patterns keep %ProgramFiles% tokens unexpanded; the x86 variant names the 32-bit program
    /// files folder.
    /// </summary>
    public const string InstallPattern = @"%ProgramFiles%\Mozilla Firefox\firefox.exe";
    public const string InstallPatternX86 = @"%ProgramFiles(x86)%\Mozilla Firefox\firefox.exe";
    public const string EvidenceUrl = "https://firefox-admin-docs.mozilla.org/reference/policies/disabletelemetry/";
}

public enum FirefoxUpdatePolicy
{
    BackgroundAppUpdate = 0,
    ManualAppUpdateOnly = 1,
    DisableAppUpdate = 2,
}
