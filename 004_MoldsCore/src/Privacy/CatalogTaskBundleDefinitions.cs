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
        id: "molds.privacy.disable-feedback-tasks",
        title: "Disable Feedback Tasks",
        description: "Disables the two Windows Feedback (SIUF) scheduled tasks that download and run feedback surveys.",
        domain: "Feedback prompts",
        expectedResult: "Windows stops scheduling feedback survey downloads; Feedback Hub still works when opened. Restore re-enables only the tasks MOLDS disabled.",
        scope: "This device · Feedback\\Siuf scheduled tasks only",
        tasks:
        [
            new CatalogTask(
                id: "task.catalog-dmclient",
                displayName: "Feedback DmClient",
                canonicalTaskName: @"\Microsoft\Windows\Feedback\Siuf\DmClient"),
            new CatalogTask(
                id: "task.catalog-dmclient-scenario",
                displayName: "Feedback DmClientOnScenarioDownload",
                canonicalTaskName: @"\Microsoft\Windows\Feedback\Siuf\DmClientOnScenarioDownload"),
        ],
        evidenceReferences: ["MOLDS v3 catalog, scheduled tasks: DmClient and DmClientOnScenarioDownload (level S)."]);

    /// <summary>Stops queued Windows Error Reporting uploads.</summary>
    public static readonly CatalogTaskBundle ErrorReportQueueTask = new(
        id: "molds.privacy.disable-error-report-queue-task",
        title: "Disable Error Report Queue Task",
        description: "Disables the Windows Error Reporting QueueReporting scheduled task that uploads queued reports later.",
        domain: "Queued error reports",
        expectedResult: "Queued crash and hang reports are no longer sent on a schedule. The Windows Error Reporting policy and service are separate rows. Restore re-enables the task only if MOLDS disabled it.",
        scope: "This device · Windows Error Reporting\\QueueReporting task only",
        tasks:
        [
            new CatalogTask(
                id: "task.catalog-queue-reporting",
                displayName: "Windows Error Reporting QueueReporting",
                canonicalTaskName: @"\Microsoft\Windows\Windows Error Reporting\QueueReporting"),
        ],
        evidenceReferences: ["MOLDS v3 catalog, scheduled tasks: QueueReporting (level S)."]);

    /// <summary>Stops background offline-map updates.</summary>
    public static readonly CatalogTaskBundle MapsUpdateTask = new(
        id: "molds.privacy.disable-maps-update-task",
        title: "Disable Maps Update Task",
        description: "Disables the scheduled task that updates offline maps in the background.",
        domain: "Offline maps",
        expectedResult: "Downloaded offline maps are no longer updated automatically; update them from Settings when needed. Restore re-enables the task only if MOLDS disabled it.",
        scope: @"This device · Maps\MapsUpdateTask only",
        tasks:
        [
            new CatalogTask(
                id: "task.catalog-maps-update",
                displayName: "Maps MapsUpdateTask",
                canonicalTaskName: @"\Microsoft\Windows\Maps\MapsUpdateTask"),
        ],
        evidenceReferences: ["MOLDS v3 catalog, scheduled tasks: MapsUpdateTask (level S)."]);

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
        // SingleOrDefault throws if two bundles ever share an ID, so duplicate IDs surface here
        // instead of one silently shadowing another. Matching is ordinal and case-sensitive, and a
        // null ID simply finds nothing.
        return All.SingleOrDefault(b => string.Equals(b.Id, id, StringComparison.Ordinal));
    }
}
