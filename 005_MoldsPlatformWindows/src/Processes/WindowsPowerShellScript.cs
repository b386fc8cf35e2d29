/*
 * A PowerShell prefix that silences progress output. Its trailing space lets script text follow it
 * directly.
 */
using Molds.Platform.Windows.Input;

namespace Molds.Platform.Windows.Processes;

internal static class WindowsPowerShellScript
{
    internal const string QuietProgress =
        "$ProgressPreference = 'SilentlyContinue'; ";
}
