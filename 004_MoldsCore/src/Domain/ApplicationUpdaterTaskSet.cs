using System;
using System.Collections.Generic;
using System.Linq;

namespace Molds.Core.Domain;

/// <summary>
/// One selectable set of an application's updater scheduled tasks: its stable ID, display
/// text, the task patterns it owns and the evidence behind them.
/// </summary>
public sealed record ApplicationUpdaterTaskSet(
    string Id,
    string Name,
    string Description,
    string WarningTitle,
    string Warning,
    IReadOnlyList<ApplicationTaskPattern> Patterns,
    IReadOnlyList<string> Evidence)
{
    /// <summary>
    /// True when the full task path (folder plus name) lies in a pattern's folder and its
    /// name starts with that pattern's name prefix; both compared case-insensitively.
    /// </summary>
    public bool Matches(string taskPath)
    {
        // Task paths are absolute Task Scheduler paths; anything empty, blank or not starting with
        // a backslash matches no pattern.
        if (string.IsNullOrWhiteSpace(taskPath) || !taskPath.StartsWith('\\'))
        {
            return false;
        }

        int separator = taskPath.LastIndexOf('\\');
        // A task in the root folder has its only backslash at index 0, so its folder is "\"
        // itself, matching the root patterns; "\Mozilla\Firefox Background Update 1A" splits into
        // "\Mozilla" and the name.
        string folder = separator == 0 ? "\\" : taskPath[..separator];
        string name = taskPath[(separator + 1)..];
        // A path ending in a backslash names a folder, not a task, and is rejected even if the
        // folder matches.
        return name.Length > 0 && Patterns.Any(pattern =>
            string.Equals(pattern.Folder, folder, StringComparison.OrdinalIgnoreCase)
            && name.StartsWith(pattern.NamePrefix, StringComparison.OrdinalIgnoreCase));
    }
}
