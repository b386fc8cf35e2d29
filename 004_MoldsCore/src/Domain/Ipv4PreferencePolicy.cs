/*
 * Constants for the global IPv4 preference preset, plus the enum choosing a 32- or 64-bit registry
 * view of the local machine.
 */
namespace Molds.Core.Domain;

public static class Ipv4PreferencePresetDefinition
{
    public const string Id = "network.prefer-ipv4-global-preset";
    public const string KeyPath = @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters";
    public const string ValueName = "DisabledComponents";
    /// <summary>
    /// 32 is 0x20, a single bit within the DisabledComponents bitmask.
    /// </summary>
    public const int DesiredDword = 32;
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/troubleshoot/windows-server/networking/configure-ipv6-in-windows";
    public const string QualificationPendingReason =
        "The global IPv4 preference preset requires target-Windows qualification of the selected machine/view/resolved-key context, candidate original, management authority, networking effects and owned exact restore before activation. No value will be changed.";
}

public enum LocalMachineRegistryView
{
    /// <summary>
    /// Each member equals the view's bitness, so casting it to int yields 32 or 64 directly, and
    /// default(LocalMachineRegistryView) is 0, which matches no member.
    /// </summary>
    Registry32 = 32,
    Registry64 = 64,
}
