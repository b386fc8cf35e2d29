/*
 * Turns an interrupt moderation configuration read report into a presentation contract and reports
 * an observed value only when every check passes. A missing report or a failed probe status gives
 * a labelled unknown result. A succeeded report is then checked for completeness, its observation
 * is frozen through the core policy, and the frozen interval must lie within the report's
 * interval. Every result, observed or not, says that nothing was changed.
 */
namespace Molds.Application.Presentation;

public sealed class InterruptModerationConfigurationInspectionFactory
{
    public Molds.Contracts.Presentation.InterruptModerationConfigurationInspectionContract Create(
        Molds.Core.Devices.InterruptModerationConfigurationReadReport? report)
    {
        // Null means no inspection has happened yet, as opposed to a failed one, which is why it
        // gets its own label.
        if (report is null)
        {
            return Unknown("Not inspected", "No selected adapter configuration has been inspected.");
        }

        // Each non-Succeeded status gets its own explanation, and any status not listed falls back
        // to the generic unavailable text.
        if (report.ProbeStatus != Molds.Core.Devices.InterruptModerationConfigurationReadStatus.Succeeded)
        {
            return report.ProbeStatus switch
            {
                Molds.Core.Devices.InterruptModerationConfigurationReadStatus.ChangedDuringRead =>
                    Unknown(
                        "Configuration changed during reading",
                        "The read did not establish one stable configured value."),
                Molds.Core.Devices.InterruptModerationConfigurationReadStatus.NotAcquired =>
                    Unknown(
                        "Configuration not acquired",
                        "A complete selected configuration was not acquired. Missing material is not a disabled setting or a driver default."),
                Molds.Core.Devices.InterruptModerationConfigurationReadStatus.UnsupportedObservation =>
                    Unknown(
                        "Configuration shape unsupported",
                        "The acquired material does not establish the supported standardized configuration shape."),
                Molds.Core.Devices.InterruptModerationConfigurationReadStatus.InvalidObservationInterval =>
                    Unknown(
                        "Observation interval invalid",
                        "A complete ordered observation interval was not established."),
                _ => Unknown(
                    "Observation unavailable",
                    "No complete selected configuration is available."),
            };
        }

        // A Succeeded status alone is not trusted. The report must also have exactly two complete
        // frames and an observation, no error fields, and both timestamps set, in UTC and in
        // order.
        if (report.CompleteFrameCount != 2
            || report.Observation is null
            || report.ErrorType is not null
            || report.HResult is not null
            || report.NativeErrorCode is not null
            || report.StartedAtUtc is not { } started
            || report.FinishedAtUtc is not { } completed
            || !Utc(started)
            || !Utc(completed)
            || completed < started)
        {
            return Incomplete();
        }

        Molds.Core.Devices.InterruptModerationConfigurationObservation frozen;
        try
        {
            // Freeze checks and fixes the observation. The four listed exception types become the
            // generic incomplete result, and any other exception reaches the caller.
            frozen = Molds.Core.Devices.InterruptModerationConfigurationPolicy.Freeze(report.Observation);
        }
        catch (Exception exception) when (
            exception is InvalidDataException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return Incomplete();
        }

        // The frozen observation's own interval must sit inside the report's interval. For
        // example, a frozen start one millisecond before the report's start rejects the read.
        if (frozen.StartedAtUtc < started || frozen.FinishedAtUtc > completed)
        {
            return Incomplete();
        }

        return new Molds.Contracts.Presentation.InterruptModerationConfigurationInspectionContract
        {
            IsObserved = true,
            StatusLabel = "Observed configuration",
            ValueLabel = frozen.LogicalValue == "0"
                ? "Configured disabled (REG_SZ 0)"
                : "Configured enabled (REG_SZ 1)",
            Evidence =
            [
                "Standardized *InterruptModeration configuration only.",
                "Two complete read frames agreed within the reported interval; this is not an atomic observation.",
                "Configured state does not verify runtime interrupt moderation, packet latency or a performance benefit.",
                "Read only. No setting was changed or acquired as a backup; no Apply or Restore authority is granted."
            ]
        };
    }

    /// <summary>
    /// A default DateTimeOffset counts as unset, and only a zero offset counts as UTC. A timestamp
    /// with offset +01:00 fails even if it names the same instant.
    /// </summary>
    private static bool Utc(DateTimeOffset value) =>
        value != default && value.Offset == TimeSpan.Zero;

    /// <summary>
    /// Completeness, freeze and interval failures all share this result, so the user cannot tell
    /// those three causes apart.
    /// </summary>
    private static Molds.Contracts.Presentation.InterruptModerationConfigurationInspectionContract Incomplete() =>
        Unknown(
            "Observation unavailable",
            "No complete supported configured value and observation interval are available. An unavailable read is not a default.");

    /// <summary>
    /// Unlike the observed result, unknown results leave IsObserved unset. Every unavailable path
    /// puts its specific detail first and then the same two closing evidence lines.
    /// </summary>
    private static Molds.Contracts.Presentation.InterruptModerationConfigurationInspectionContract Unknown(
        string status,
        string detail) => new()
    {
        StatusLabel = status,
        ValueLabel = "Not established",
        Evidence =
        [
            detail,
            "Configured state, effective runtime moderation and a performance benefit remain separate.",
            "Read only. No Apply or Restore authority is granted."
        ]
    };
}
