/*
 * Holds the fixed identity of the Windows Search startup candidate and a pure check that says
 * whether an already-read service configuration qualifies, returning null when it does and a
 * rejection message otherwise.
 */
namespace Molds.Core.Domain;

/// <summary>
/// Pure identity and rejection rules for the fullscreen search-startup candidate.
/// </summary>
public static class WindowsSearchStartupDefinition
{
    public const string Id = "molds.services.search-startup";
    public const string ServiceName = "WSearch";
    public const string KeyPath = @"SYSTEM\CurrentControlSet\Services\WSearch";
    public const string QualificationPendingReason =
        "Windows Search startup requires native service identity, configuration, owned restore and functional qualification. No service or index will be changed.";
    public const string EvidenceUrl =
        "https://learn.microsoft.com/en-us/troubleshoot/windows-client/shell-experience/windows-search-performance-issues";

    /// <summary>
    /// Checks name, existence and type, then Start, stopping at the first failure. The name match
    /// is ordinal, so a different letter case is rejected. A null type or start fails its check,
    /// because nothing is assumed for values that could not be read. Only type 16, the Win32
    /// own-process value named in the message, is accepted.
    /// </summary>
    public static string? GetCandidateRejection(
        string name,
        bool keyExisted,
        uint? type,
        uint? start) =>
        !string.Equals(name, ServiceName, StringComparison.Ordinal)
            ? "Only the exact Windows Search service name is selected."
            : !keyExisted || type != 16u
            ? "The existing Win32 own-process Windows Search configuration must be acquired; drivers and other service types are not eligible."
            : start is >= 2u and <= 4u
            ? null
            : "An existing Win32 Start DWORD2..4 must be acquired; no absent value or default is created.";
}
