using System;
using System.Collections.Generic;
using System.Linq;

namespace Molds.Core.Domain;

/// <summary>
/// The fixed sets of application updater scheduled tasks that can be disabled. Each set
/// is an independently selectable row: the user chooses per application.
/// </summary>
public static class ApplicationUpdaterTaskDefinitions
{
    /// <summary>The scope for the rows that disable updater tasks.</summary>
    public const string Scope = "application-updater-tasks-v1";

    /// <summary>
    /// The scope for resetting updater tasks — distinct from <see cref="Scope"/>.
    /// </summary>
    public const string ResetScope = "application-updater-tasks-reset-v1";

    /// <summary>The upper bound on the number of tasks in one set.</summary>
    public const int MaximumTasks = 16;

    /// <summary>
    /// Shared by the four browser rows only; the Adobe row carries its own re-registration warning.
    /// </summary>
    private const string Restart = "The browser's updater can register its tasks again when it runs; check this row after a browser update.";

    /// <summary>
    /// Microsoft Edge: the root-level MicrosoftEdgeUpdateTaskMachineCore and
    /// MicrosoftEdgeUpdateTaskMachineUA tasks, matched by name prefix so their suffixes are
    /// covered; <see cref="ApplicationUpdaterTaskSet.Matches"/> never matches by "Edge".
    /// </summary>
    public static readonly ApplicationUpdaterTaskSet Edge = new(
        Id: "apps.edge.disable-updater-tasks",
        Name: "Disable Edge updater tasks",
        Description:
            "Disables the Microsoft Edge Update scheduled tasks (MicrosoftEdgeUpdateTaskMachineCore "
            + "and UA), so Edge no longer checks for updates on a schedule. Edge still updates when "
            + "you open edge://settings/help.",
        WarningTitle: "Security updates",
        Warning:
            "Edge security updates arrive only when you check manually. " + Restart,
        Patterns:
        [
            new ApplicationTaskPattern("\\", "MicrosoftEdgeUpdateTaskMachineCore"),
            new ApplicationTaskPattern("\\", "MicrosoftEdgeUpdateTaskMachineUA"),
        ],
        Evidence:
        [
            "Microsoft Edge Update registers MicrosoftEdgeUpdateTaskMachineCore{GUID} and "
            + "MicrosoftEdgeUpdateTaskMachineUA{GUID} in the Task Scheduler root, enabled at install.",
        ]);

    /// <summary>
    /// Google Chrome: GoogleUpdaterTaskSystem under \GoogleSystem\GoogleUpdater, plus the
    /// legacy Google Update pair GoogleUpdateTaskMachineCore and GoogleUpdateTaskMachineUA
    /// in the root folder. Name prefixes also cover suffixed variants.
    /// </summary>
    public static readonly ApplicationUpdaterTaskSet Chrome = new(
        Id: "apps.chrome.disable-updater-tasks",
        Name: "Disable Chrome updater tasks",
        Description:
            "Disables the Google Updater scheduled tasks (GoogleUpdaterTaskSystem and the legacy "
            + "GoogleUpdateTaskMachine tasks), so Chrome no longer checks for updates on a schedule. "
            + "Chrome still updates from chrome://settings/help.",
        WarningTitle: "Security updates",
        Warning:
            "Chrome security updates arrive only when you check manually. " + Restart,
        Patterns:
        [
            new ApplicationTaskPattern("\\GoogleSystem\\GoogleUpdater", "GoogleUpdaterTaskSystem"),
            new ApplicationTaskPattern("\\", "GoogleUpdateTaskMachineCore"),
            new ApplicationTaskPattern("\\", "GoogleUpdateTaskMachineUA"),
        ],
        Evidence:
        [
            "Google Updater registers GoogleUpdaterTaskSystem<version>{GUID} under "
            + "\\GoogleSystem\\GoogleUpdater (the legacy Google Update uses "
            + "GoogleUpdateTaskMachineCore/UA in the root), enabled at install.",
        ]);

    /// <summary>
    /// Brave Browser: BraveSoftwareUpdateTaskMachineCore and BraveSoftwareUpdateTaskMachineUA
    /// in the Task Scheduler root. Brave still updates from brave://settings/help.
    /// </summary>
    public static readonly ApplicationUpdaterTaskSet Brave = new(
        Id: "apps.brave.disable-updater-tasks",
        Name: "Disable Brave updater tasks",
        Description:
            "Disables the Brave Update scheduled tasks (BraveSoftwareUpdateTaskMachineCore and UA), "
            + "so Brave no longer checks for updates on a schedule. Brave still updates from "
            + "brave://settings/help.",
        WarningTitle: "Security updates",
        Warning:
            "Brave security updates arrive only when you check manually. " + Restart,
        Patterns:
        [
            new ApplicationTaskPattern("\\", "BraveSoftwareUpdateTaskMachineCore"),
            new ApplicationTaskPattern("\\", "BraveSoftwareUpdateTaskMachineUA"),
        ],
        Evidence:
        [
            "Brave Update registers BraveSoftwareUpdateTaskMachineCore{GUID} and "
            + "BraveSoftwareUpdateTaskMachineUA{GUID} in the Task Scheduler root, enabled at install.",
        ]);

    /// <summary>
    /// Mozilla Firefox: 'Firefox Background Update &lt;hash&gt;' and 'Firefox Default Browser
    /// Agent &lt;hash&gt;' under \Mozilla. Disabling only stops the scheduled background
    /// checks; Firefox keeps updating itself while it runs.
    /// </summary>
    public static readonly ApplicationUpdaterTaskSet Firefox = new(
        Id: "apps.firefox.disable-background-tasks",
        Name: "Disable Firefox background tasks",
        Description:
            "Disables the Firefox Background Update and Firefox Default Browser Agent scheduled "
            + "tasks. Firefox still updates while it runs, and from Help > About Firefox.",
        WarningTitle: "Background updates",
        Warning:
            "Firefox no longer updates while it is closed. " + Restart,
        Patterns:
        [
            new ApplicationTaskPattern("\\Mozilla", "Firefox Background Update"),
            new ApplicationTaskPattern("\\Mozilla", "Firefox Default Browser Agent"),
        ],
        Evidence:
        [
            "Firefox registers 'Firefox Background Update <hash>' and "
            + "'Firefox Default Browser Agent <hash>' under \\Mozilla, enabled at install.",
        ]);

    /// <summary>
    /// Adobe Acrobat Reader and Creative Cloud: the root-level 'Adobe Acrobat Update Task'
    /// and 'Launch Adobe CCXProcess' tasks.
    /// </summary>
    public static readonly ApplicationUpdaterTaskSet Adobe = new(
        Id: "apps.adobe.disable-background-tasks",
        Name: "Disable Adobe background tasks",
        Description:
            "Disables the Adobe Acrobat Update Task and the Launch Adobe CCXProcess sign-in "
            + "task, so Acrobat no longer checks for updates on a schedule and the Creative "
            + "Cloud experience process does not start at sign-in. Acrobat still updates "
            + "from Help > Check for updates.",
        WarningTitle: "Updates",
        Warning:
            "Acrobat updates, including security fixes, arrive only when you check manually; "
            + "Creative Cloud starts its experience process when you open it. "
            + "Adobe's installers can register these tasks again; check this row after an Adobe update.",
        Patterns:
        [
            new ApplicationTaskPattern("\\", "Adobe Acrobat Update Task"),
            new ApplicationTaskPattern("\\", "Launch Adobe CCXProcess"),
        ],
        Evidence:
        [
            "Adobe Acrobat registers 'Adobe Acrobat Update Task' and Creative Cloud registers "
            + "'Launch Adobe CCXProcess' in the Task Scheduler root, enabled at install (observed read-only on the "
            + "development host). Adobe documents update control through Creative Cloud: "
            + "https://helpx.adobe.com/creative-cloud/apps/manage-apps/creative-cloud-apps/update-creative-cloud-apps-automatically.html",
        ]);

    /// <summary>
    /// Every updater-task row, in stable order.
    /// </summary>
    public static IReadOnlyList<ApplicationUpdaterTaskSet> All { get; } = [Edge, Chrome, Brave, Firefox, Adobe];

    /// <summary>The rows' stable IDs.</summary>
    public static IReadOnlyList<string> Ids { get; } = [.. All.Select(set => set.Id)];

    /// <summary>The set with this stable ID, or null for an unknown or missing ID.</summary>
    public static ApplicationUpdaterTaskSet? Find(string id) => All.SingleOrDefault(set => string.Equals(set.Id, id, StringComparison.Ordinal));
}
