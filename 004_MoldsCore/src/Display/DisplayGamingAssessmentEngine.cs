/*
 * Turns a snapshot of the current display mode into a read-only recommendation without changing
 * any setting. Assess first validates both refresh rates and throws on bad input. It then picks
 * one of three refresh outcomes and, independently, one HDR message. The result only flags whether
 * a future mode change might be offered.
 */
namespace Molds.Core.Display;

public sealed record DisplayModeAssessmentInput
{
    public required double CurrentRefreshHz { get; init; }
    public required double HighestFixedRefreshAtCurrentResolutionHz { get; init; }
    public required bool DynamicRefreshRateActive { get; init; }
    public bool? HdrSupported { get; init; }
    public bool? HdrEnabled { get; init; }
}

/// <summary>Read-only display-domain recommendation.</summary>
public sealed record DisplayModeAssessment
{
    public required string Status { get; init; }
    public required string Recommendation { get; init; }
    public required bool CandidateForFutureTransactionalTweak { get; init; }
    public required string HdrDecision { get; init; }
}

public static class DisplayGamingAssessmentEngine
{
    /// <summary>
    /// Refresh rates within half a hertz are treated as equal, so 59.94 Hz against a highest mode
    /// of 60 Hz counts as already optimal, while 60 Hz against 144 Hz does not.
    /// </summary>
    private const double RefreshToleranceHz = 0.5;

    public static DisplayModeAssessment Assess(DisplayModeAssessmentInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ValidateRefresh(input.CurrentRefreshHz, nameof(input.CurrentRefreshHz));
        ValidateRefresh(
            input.HighestFixedRefreshAtCurrentResolutionHz,
            nameof(input.HighestFixedRefreshAtCurrentResolutionHz));

        // The subtraction is signed, so a current rate above the listed highest also counts as
        // having no higher mode available.
        var higherFixedAvailable =
            input.HighestFixedRefreshAtCurrentResolutionHz
            - input.CurrentRefreshHz
            > RefreshToleranceHz;
        // Dynamic refresh takes precedence. When it is active, no fixed-mode candidate is raised
        // even if a higher fixed rate exists.
        var (status, recommendation, candidate) = input.DynamicRefreshRateActive
            ? (
                "Informational",
                "Dynamic Refresh Rate is active. Keep the virtual and physical refresh rates separate and do not replace DRR with a fixed mode automatically.",
                false)
            : higherFixedAvailable
                ? (
                    "Review",
                    "A higher fixed refresh rate is available at the current resolution. A future confirmed display-mode action may offer it after exact mode backup and rollback are implemented.",
                    true)
                : (
                    "Optimized",
                    "The current refresh rate is already the highest enumerated fixed mode at the current resolution.",
                    false);

        // A null HdrSupported falls to the discard arm. Supported with a null HdrEnabled reaches
        // the unguarded true arm and asks for manual review.
        var hdrDecision = input.HdrSupported switch
        {
            false => "HDR is not reported as supported for this active display path.",
            true when input.HdrEnabled is true =>
                "HDR is enabled. Treat this as a workload and image-quality profile choice, not a universal latency or FPS defect.",
            true when input.HdrEnabled is false =>
                "HDR is supported but disabled. Keep SDR competitive and HDR quality profiles separate.",
            true => "HDR state requires manual review.",
            _ => "HDR capability could not be confirmed through the read-only display path.",
        };

        return new DisplayModeAssessment
        {
            Status = status,
            Recommendation = recommendation,
            CandidateForFutureTransactionalTweak = candidate,
            HdrDecision = hdrDecision,
        };
    }

    private static void ValidateRefresh(double value, string parameterName)
    {
        // Rejects NaN, both infinities, zero and negative rates, so the difference calculated in
        // Assess is always between real positive numbers.
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                value,
                "Refresh rates must be finite positive values.");
        }
    }
}
