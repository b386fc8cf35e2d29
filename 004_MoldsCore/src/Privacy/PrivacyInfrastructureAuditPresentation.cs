/*
 * Turns a raw inventory string into the recommendation and label text for a privacy-infrastructure
 * audit. Every public method parses the inventory itself through
 * PrivacyInfrastructureAuditAssessment.Parse and reads counts and statuses from the result. The
 * methods share no state, so they can be called in any order. Counts that are missing or not
 * confirmed complete are worded as unavailable or unqualified, never shown as zero.
 */
namespace Molds.Core.Privacy;

public static class PrivacyInfrastructureAuditPresentation
{
    public static string Overview => "MOLDS reports Windows privacy infrastructure and acquisition coverage without changing anything.";

    public static string Scope =>
        "The audit reports ETW AutoLogger session names, Start states and provider-name counts with explicit acquisition coverage, modern WMI tracing, known compatibility-data launch points, and the NDU network-usage driver. AutoLogger reads are not atomic and do not certify every Registry field or event. Permanent WMI consumers are status-aware: the fast page state can defer them, and the deep audit inventories them authoritatively. It does not delete files, change permissions, disable WMI, stop tasks, or write Registry values.";

    public static string GetRecommendation(string inventory)
    {
        // The checks run in a fixed order: permanent WMI consumers, then verbose channels, then
        // AutoLogger completeness. The first gap found chooses the message, so the no-deviation
        // text can only be reached once all three are complete.
        var audit = PrivacyInfrastructureAuditAssessment.Parse(inventory);
        // Any status other than Complete, compared case-insensitively, gives the pending message.
        // This includes Deferred.
        if (!audit.PermanentWmiStatus.Equals("Complete", StringComparison.OrdinalIgnoreCase))
        {
            return "The fast privacy-infrastructure audit is ready, but the permanent WMI consumer inventory is still pending or unavailable. Do not treat the missing WMI count as zero; run or wait for the deep audit before acting on permanent-consumer evidence.";
        }

        // A null unknown count also trips this check, because null compared with zero is not
        // equal.
        if (audit.VerboseWmiChannelRecordedCount is null || audit.VerboseWmiChannelUnknownCount != 0)
        {
            return "The verbose WMI channel inventory is incomplete or its completeness is unqualified. Do not treat unavailable channel queries as disabled channels; acquire current channel configuration before drawing a no-deviation conclusion.";
        }

        if (!audit.AutologgerInventoryComplete)
            return "The AutoLogger inventory is incomplete or its completeness is unqualified. Unavailable session or provider queries are not zero counts; obtain a complete inventory before drawing a no-deviation conclusion.";

        // A null executable consumer count counts as zero here. The verbose channel count is known
        // to be non-null at this point because of the earlier check.
        if (audit.SelectiveReviewAutologgerCount == 0 && audit.VerboseWmiChannelRecordedCount == 0 && (audit.ExecutablePermanentConsumerCount ?? 0) == 0)
            return "No immediately actionable privacy-infrastructure deviation was identified. Keep protected, update-sensitive, diagnostic, and unknown components unchanged; use this inventory to design only narrowly proven future actions.";

        return "Review only the explicitly listed selective AutoLogger candidates, enabled verbose WMI channels, or executable permanent consumers. Do not use an all-AutoLogger destroyer, disable WMI, remove protected binaries, or disable NDU as a general privacy tweak.";
    }

    public static string GetAutologgerInventoryLabel(string inventory)
    {
        var audit = PrivacyInfrastructureAuditAssessment.Parse(inventory);
        // The Unavailable status is compared case-sensitively. For example, 12 complete sessions
        // with 5 enabled read "12 sessions found · 5 enabled".
        if (audit.AutologgerRecordedCount is not { } sessions || audit.AutologgerInventoryStatus == "Unavailable")
            return "AutoLogger inventory unavailable";
        if (!audit.AutologgerInventoryComplete)
            return $"{sessions} sessions reported · completeness unqualified";

        return $"{sessions} sessions found · {audit.EnabledAutologgerRecordedCount} enabled";
    }

    public static string GetSelectiveReviewLabel(string inventory)
    {
        var audit = PrivacyInfrastructureAuditAssessment.Parse(inventory);
        if (!audit.AutologgerInventoryComplete)
            return "Selective-review AutoLogger coverage unqualified";
        // The plural suffix depends on the count: 1 gives "candidate" and 3 gives "candidates".
        if (audit.SelectiveReviewAutologgerCount != 0)
            return $"{audit.SelectiveReviewAutologgerCount} additional selective-review AutoLogger candidate{(audit.SelectiveReviewAutologgerCount == 1 ? string.Empty : "s")}";

        return "No additional selective-review AutoLogger candidates";
    }

    public static string GetProtectedBoundaryLabel(string inventory)
    {
        var audit = PrivacyInfrastructureAuditAssessment.Parse(inventory);
        if (!audit.AutologgerInventoryComplete)
            return "AutoLogger category coverage unqualified";

        return $"{audit.ProtectedOrGuardedAutologgerCount} protected/update-sensitive · {audit.DiagnosticAutologgerCount} diagnostic · {audit.UnknownAutologgerCount} unknown";
    }

    public static string GetWmiLabel(string inventory)
    {
        var audit = PrivacyInfrastructureAuditAssessment.Parse(inventory);
        // A known count always wins. Without one, Deferred gets its own wording, and any other
        // status is lower-cased, so "Pending" becomes "permanent consumers pending".
        string consumers = audit.PermanentConsumerCount is { } count
            ? $"{count} permanent consumer(s)"
            : audit.PermanentWmiStatus.Equals("Deferred", StringComparison.OrdinalIgnoreCase)
                ? "permanent consumers deferred"
                : $"permanent consumers {audit.PermanentWmiStatus.ToLowerInvariant()}";

        string channels;
        // A channel count is called confirmed only when both the recorded and the unknown counts
        // exist. For example, recorded 4 and unknown 2 gives "4 confirmed enabled verbose
        // channel(s) · 2 channel queries unavailable".
        if (audit.VerboseWmiChannelRecordedCount is { } recorded && audit.VerboseWmiChannelUnknownCount is { } unknown)
        {
            channels = unknown == 0
                ? $"{recorded} verbose channel(s)"
                : $"{recorded} confirmed enabled verbose channel(s) · {unknown} channel queries unavailable";
        }
        else
        {
            channels = audit.VerboseWmiChannelRecordedCount is { } sampled
                ? $"{sampled} reported verbose channel(s) (completeness unqualified)"
                : "verbose channel count unavailable";
        }

        // The channel text comes first and the consumer text second, joined by a middle dot.
        return channels + " · " + consumers;
    }

    public static string GetDataHostsAndNduLabel(string inventory)
    {
        var audit = PrivacyInfrastructureAuditAssessment.Parse(inventory);
        // Tasks follow the same rule as channels. For example, 3 recorded with 0 unknown gives "3
        // confirmed present tasks", and a recorded count with no unknown count is marked
        // unqualified.
        string tasks = audit.DataCollectionTaskRecordedCount is { } recordedTasks && audit.DataCollectionTaskUnknownCount is { } unknownTasks
            ? unknownTasks == 0 ? $"{recordedTasks} confirmed present tasks" : $"{recordedTasks} confirmed present tasks · {unknownTasks} task queries unavailable"
            : audit.DataCollectionTaskRecordedCount is { } sampledTasks
                ? $"{sampledTasks} recorded tasks (completeness unqualified)"
                : "task count unavailable";

        // NduStart is shown exactly as the assessment holds it.
        return $"{audit.DataCollectionBinaryCount} host binaries · {tasks} · NDU Start={audit.NduStart}";
    }
}
