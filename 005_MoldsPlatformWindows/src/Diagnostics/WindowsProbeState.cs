/*
 * Lists seven outcomes a Windows probe can report, from success to unavailable.
 */
namespace Molds.Platform.Windows.Diagnostics;

public enum WindowsProbeState
{
    Succeeded,
    Present,
    NotPresent,
    AccessDenied,
    CommandFailed,
    ParseFailed,
    Unavailable
}
