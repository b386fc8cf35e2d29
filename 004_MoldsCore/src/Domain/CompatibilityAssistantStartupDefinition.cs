/*
 * Identifies one Windows service by name and registry key, and screens a candidate configuration
 * of it. The screen returns null when the configuration is acceptable and a rejection message
 * otherwise. The checks run in order, so the first failure decides the message.
 */
namespace Molds.Core.Domain;

public static class CompatibilityAssistantStartupDefinition
{
    public const string Id = "molds.services.compatibility-assistant-startup";
    public const string ServiceName = "PcaSvc";
    public const string KeyPath = @"SYSTEM\CurrentControlSet\Services\PcaSvc";
    public const string EvidenceUrl =
        "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-appcompat";
    public const string QualificationPendingReason =
      "Compatibility Assistant startup requires native service identity, current application-compatibility usage, owned restore and functional qualification. No service or policy will be changed.";

    public static string? GetCandidateRejection(
        string name, bool keyExisted, uint? type, uint? start)
    {
        if (name != ServiceName)
            return "Only the exact Program Compatibility Assistant service is selected.";
        // A missing key fails here. So does any Type other than 0x10 or 0x20, such as 0x1.
        if (!keyExisted || type is not (0x10 or 0x20))
            return "An existing named Win32 service configuration is required; drivers and user-instance types are not eligible.";
        // A null Start also fails, since the range pattern never matches null. For example, start
        // 3 returns null, while 5 returns the message.
        return start is >= 2 and <= 4
            ? null
            : "An existing Win32 Start DWORD2..4 must be acquired; no default or missing key is created.";
    }
}
