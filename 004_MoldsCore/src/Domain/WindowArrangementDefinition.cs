/*
 * Holds the fixed identity of the drag window arrangement setting: its catalog id, parameter name,
 * get and set action codes, minimum build, evidence reference and the reason activation stays
 * pending.
 */
namespace Molds.Core.Domain;

/// <summary>
/// Fixed identity and qualification evidence for iconic drag arrangement.
/// </summary>
public static class WindowArrangementDefinition
{
    public const string Id = "qol.disable-drag-window-arrangement";
    public const string ParameterName = "WINARRANGING";
    public const uint GetAction = 0x82;
    public const uint SetAction = 0x83;
    public const int MinimumBuild = 19041;
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-systemparametersinfow";
    public const string QualificationPendingReason = "Window arrangement activation requires target-Windows qualification of the interactive context, SPI transport and owned restore.";
}
