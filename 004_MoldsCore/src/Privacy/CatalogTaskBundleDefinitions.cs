/*
 * Holds three fixed bundles of Windows scheduled tasks to disable. Each bundle carries its display
 * text, warning, scope label and evidence note, plus the task paths, each with its own selection
 * ID. The bundles are exposed as a display-ordered list, a list of their IDs and a lookup by exact
 * ID. Static field initializers run in textual order, so the three bundle fields must stay above
 * All, and All must stay above Ids. If they were moved lower, they would still be null when the
 * lists are built, and the lists would hold nulls. Nothing here reads or changes task state.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Molds.Core.Privacy;

/// <summary>
/// Static registry for the three catalog task bundles.
/// Pure: no shell, no IO, no reflection.
/// </summary>
public static class CatalogTaskBundleDefinitions
{
    /// <summary>Scope used by the catalog task bundles.</summary>
    public const string Scope = "catalog-task-bundle-v1";

    /// <summary>Suspends Windows Feedback (SIUF) prompts by disabling its two scheduled tasks.</summary>
    public static readonly CatalogTaskBundle FeedbackTasks = new(
        Id: "molds.privacy.disable-feedback-tasks",
        Name: "Disable Feedback Tasks",
        Description: "Disables the two Windows Feedback (SIUF) scheduled tasks that download and run feedback surveys.",
        WarningTitle: "Feedback prompts",
        Warning: "Windows stops scheduling feedback survey downloads; Feedback Hub still works when opened. Restore re-enables only the tasks MOLDS disabled.",
        ScopeLabel: "This device · Feedback\\Siuf scheduled tasks only",
        Tasks:
        [
            new CatalogTask(
                SelectionId: "task.catalog-dmclient",
                DisplayName: "Feedback DmClient",
                TaskPath: @"\Microsoft\Windows\Feedback\Siuf\DmClient"),
            new CatalogTask(
                SelectionId: "task.catalog-dmclient-scenario",
                DisplayName: "Feedback DmClientOnScenarioDownload",
                TaskPath: @"\Microsoft\Windows\Feedback\Siuf\DmClientOnScenarioDownload"),
        ],
        Evidence: ["MOLDS v3 catalog, scheduled tasks: DmClient and DmClientOnScenarioDownload (level S)."]);

    /// <summary>Stops queued Windows Error Reporting uploads.</summary>
    public static readonly CatalogTaskBundle ErrorReportQueueTask = new(
        Id: "molds.privacy.disable-error-report-queue-task",
        Name: "Disable Error Report Queue Task",
        Description: "Disables the Windows Error Reporting QueueReporting scheduled task that uploads queued reports later.",
        WarningTitle: "Queued error reports",
        Warning: "Queued crash and hang reports are no longer sent on a schedule. The Windows Error Reporting policy and service are separate rows. Restore re-enables the task only if MOLDS disabled it.",
        ScopeLabel: "This device · Windows Error Reporting\\QueueReporting task only",
        Tasks:
        [
            new CatalogTask(
                SelectionId: "task.catalog-queue-reporting",
                DisplayName: "Windows Error Reporting QueueReporting",
                TaskPath: @"\Microsoft\Windows\Windows Error Reporting\QueueReporting"),
        ],
        Evidence: ["MOLDS v3 catalog, scheduled tasks: QueueReporting (level S)."]);

    /// <summary>Stops background offline-map updates.</summary>
    public static readonly CatalogTaskBundle MapsUpdateTask = new(
        Id: "molds.privacy.disable-maps-update-task",
        Name: "Disable Maps Update Task",
        Description: "Disables the scheduled task that updates offline maps in the background.",
        WarningTitle: "Offline maps",
        Warning: "Downloaded offline maps are no longer updated automatically; update them from Settings when needed. Restore re-enables the task only if MOLDS disabled it.",
        ScopeLabel: @"This device · Maps\MapsUpdateTask only",
        Tasks:
        [
            new CatalogTask(
                SelectionId: "task.catalog-maps-update",
                DisplayName: "Maps MapsUpdateTask",
                TaskPath: @"\Microsoft\Windows\Maps\MapsUpdateTask"),
        ],
        Evidence: ["MOLDS v3 catalog, scheduled tasks: MapsUpdateTask (level S)."]);

    /// <summary>All catalog bundles, in stable display order.</summary>
    public static IReadOnlyList<CatalogTaskBundle> All { get; } =
    [
        FeedbackTasks,
        ErrorReportQueueTask,
        MapsUpdateTask,
    ];

    /// <summary>MOLDS-owned bundle IDs contributed by the catalog group.</summary>
    public static IReadOnlyList<string> Ids { get; } =
        [.. All.Select(b => b.Id)];

    /// <summary>Returns the bundle for an ID, or null for an unknown ID.</summary>
    public static CatalogTaskBundle? Find(string id)
    {
        // Matching is ordinal, so case must agree exactly. For example,
        // "molds.privacy.disable-maps-update-task" returns MapsUpdateTask, while the same text in
        // upper case returns null. A null id never equals a bundle ID and also yields null.
        // SingleOrDefault throws InvalidOperationException if two bundles share an ID. A
        // duplicated ID in All therefore makes every lookup of that ID fail loudly instead of
        // quietly returning the first match.
        return All.SingleOrDefault(b => string.Equals(b.Id, id, StringComparison.Ordinal));
    }
}
