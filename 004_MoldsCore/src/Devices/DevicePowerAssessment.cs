/*
 * Sorts a network adapter power snapshot into one recommendation, an explanatory sentence and a
 * flag that marks it as a candidate for a later change. Assess tests conditions in a fixed order
 * and returns at the first match: failed probe, inactive link, power-down allowed (split by
 * battery presence), power-down blocked, then a catch-all. The snapshot is only read, and nothing
 * is kept between calls.
 */
namespace Molds.Core.Devices;

public sealed class DevicePowerAssessmentEngine
{
    /// <summary>
    /// Throws for a null snapshot, or for a Name that is null, empty or only whitespace, before any
    /// classification is done.
    /// </summary>
    public DevicePowerAssessment Assess(NetworkAdapterPowerSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshot.Name);

        // The probe check comes first so that unreliable power values are never read, even for an
        // active adapter.
        if (!snapshot.PowerManagementProbeSucceeded)
        {
            return new DevicePowerAssessment
            {
                Recommendation = DevicePowerRecommendation.ManualReview,
                Assessment = "The adapter is visible, but Windows did not expose a reliable NetAdapter power-management state. Do not infer or force unsupported properties.",
                CandidateForFutureTransactionalTweak = false
            };
        }

        if (!snapshot.IsActive)
        {
            return new DevicePowerAssessment
            {
                Recommendation = DevicePowerRecommendation.Observe,
                Assessment = "The physical adapter is not currently carrying an active link. Preserve its state until it is the tested connection.",
                CandidateForFutureTransactionalTweak = false
            };
        }

        // Only the two allowed-power-down results set CandidateForFutureTransactionalTweak to
        // true. A null battery state is sent to manual review rather than being defaulted to
        // either branch.
        if (IsEnabled(snapshot.AllowComputerToTurnOffDevice))
        {
            if (!snapshot.BatteryPresent.HasValue)
            {
                return new DevicePowerAssessment
                {
                    Recommendation = DevicePowerRecommendation.ManualReview,
                    Assessment = "The active adapter permits device power-down, but battery presence is unknown. Do not infer a desktop or AC-only change candidate.",
                    CandidateForFutureTransactionalTweak = false
                };
            }

            // False means no battery was detected, which leads to the unconditional stability-test
            // result. True falls through to the AC-only result below.
            if (!snapshot.BatteryPresent.Value)
            {
                return new DevicePowerAssessment
                {
                    Recommendation = DevicePowerRecommendation.ReviewForStability,
                    Assessment = "Windows may power down this active adapter. It is a candidate for an exact-state, adapter-specific stability test; this is not proof of lower game latency.",
                    CandidateForFutureTransactionalTweak = true
                };
            }

            return new DevicePowerAssessment
            {
                Recommendation = DevicePowerRecommendation.ReviewOnAcOnly,
                Assessment = "Windows may power down this active adapter. On a portable system, compare an AC-only stability profile against the battery-friendly default before changing it.",
                CandidateForFutureTransactionalTweak = true
            };
        }

        if (IsDisabled(snapshot.AllowComputerToTurnOffDevice))
        {
            return new DevicePowerAssessment
            {
                Recommendation = DevicePowerRecommendation.Preserve,
                Assessment = "Windows is already prevented from powering down this active adapter. Preserve the current adapter-specific state.",
                CandidateForFutureTransactionalTweak = false
            };
        }

        // Reached when the setting is null or any text other than the four accepted values, for
        // example "Auto".
        return new DevicePowerAssessment
        {
            Recommendation = DevicePowerRecommendation.ManualReview,
            Assessment = "The active adapter did not report a supported on/off state for device power-down. Keep the state visible without guessing a replacement value.",
            CandidateForFutureTransactionalTweak = false
        };
    }

    /// <summary>
    /// Matches "Enabled" in any letter case, or exactly "2". A null value gives false, so null
    /// falls through to the catch-all.
    /// </summary>
    private static bool IsEnabled(string? value) =>
        string.Equals(value, "Enabled", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(value, "2", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches "Disabled" in any case, or "1". This set shares no value with IsEnabled, so at most
    /// one of the two can match.
    /// </summary>
    private static bool IsDisabled(string? value) =>
        string.Equals(value, "Disabled", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(value, "1", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Input to Assess. The four required members must be set, but BatteryPresent may still be null to
/// mean unknown.
/// </summary>
public sealed record NetworkAdapterPowerSnapshot
{
    public required string Name { get; init; }
    public required bool IsActive { get; init; }
    public required bool? BatteryPresent { get; init; }
    public required bool PowerManagementProbeSucceeded { get; init; }
    public string? AllowComputerToTurnOffDevice { get; init; }
    public string? SelectiveSuspend { get; init; }
    public string? DeviceSleepOnDisconnect { get; init; }
    public string? WakeOnMagicPacket { get; init; }
    public string? WakeOnPattern { get; init; }
}

public sealed record DevicePowerAssessment
{
    public required DevicePowerRecommendation Recommendation { get; init; }
    public required string Assessment { get; init; }
    public required bool CandidateForFutureTransactionalTweak { get; init; }
}
