/*
 * Summarizes probe observations for one benchmark run by keeping only successful replies with a
 * finite, non-negative round-trip time. Delivery rate is measured against every attempt. Latency
 * and jitter are computed only when enough replies remain. Median and 95th percentile come from a
 * sorted copy, while jitter uses the replies in their original order.
 */
namespace Molds.Core.Benchmarking;

/// <summary>
/// Calculates latency, jitter, and delivery rate from probe observations.
///
/// It intentionally uses simple order statistics so the benchmark remains easy to
/// reproduce and audit. A run is declared usable only when it contains enough
/// successful replies.
/// </summary>
public sealed class NetworkBenchmarkCalculator
{
    public NetworkBenchmarkRunSummary Summarize(
        IReadOnlyList<NetworkProbeObservation> observations,
        int minimumSuccessfulSamples = 10)
    {
        ArgumentNullException.ThrowIfNull(observations);

        if (minimumSuccessfulSamples < 3)
        {
            throw new ArgumentOutOfRangeException(
                nameof(minimumSuccessfulSamples),
                "At least three successful samples are required.");
        }

        var attemptedCount = observations.Count;
        // Successful probes with a missing, infinite, NaN or negative time are dropped here, so
        // they count against the delivery rate.
        var successfulRoundTripTimes = observations
            .Where(observation =>
                observation.Succeeded &&
                observation.RoundTripTimeMs is { } value &&
                double.IsFinite(value) &&
                value >= 0)
            .Select(observation => observation.RoundTripTimeMs!.Value)
            .ToArray();

        // With 18 usable replies out of 20 attempts, the rate is 90; an empty list yields 0
        // instead of dividing by zero.
        var deliveryRatePercent = attemptedCount == 0
            ? 0
            : successfulRoundTripTimes.Length / (double)attemptedCount * 100;

        // This early result leaves the latency and jitter fields unset.
        if (successfulRoundTripTimes.Length < minimumSuccessfulSamples)
        {
            return new NetworkBenchmarkRunSummary
            {
                AttemptedCount = attemptedCount,
                SuccessfulCount = successfulRoundTripTimes.Length,
                DeliveryRatePercent = deliveryRatePercent,
                IsUsable = false,
                Assessment =
                    $"Only {successfulRoundTripTimes.Length} successful replies were collected; " +
                    $"at least {minimumSuccessfulSamples} are required for one benchmark run."
            };
        }

        var sorted = successfulRoundTripTimes
            .OrderBy(value => value)
            .ToArray();

        // Pairs each reply with the next in arrival order, so times 10, 14, 11 give deltas 4 and 3
        // and a mean jitter of 3.5.
        var successiveDeltas = successfulRoundTripTimes
            .Zip(successfulRoundTripTimes.Skip(1), (left, right) => Math.Abs(right - left))
            .ToArray();

        return new NetworkBenchmarkRunSummary
        {
            AttemptedCount = attemptedCount,
            SuccessfulCount = successfulRoundTripTimes.Length,
            DeliveryRatePercent = deliveryRatePercent,
            MedianRoundTripTimeMs = Median(sorted),
            P95RoundTripTimeMs = PercentileNearestRank(sorted, 0.95),
            MeanSuccessiveJitterMs = successiveDeltas.Length == 0
                ? 0
                : successiveDeltas.Average(),
            IsUsable = true,
            Assessment =
                "The run contains enough successful replies for an aggregated latency, jitter, and delivery-rate sample."
        };
    }

    private static double Median(IReadOnlyList<double> sorted)
    {
        var middleIndex = sorted.Count / 2;

        // For four values the middle index is 2, so the result averages elements 1 and 2.
        return sorted.Count % 2 == 0
            ? (sorted[middleIndex - 1] + sorted[middleIndex]) / 2
            : sorted[middleIndex];
    }

    private static double PercentileNearestRank(IReadOnlyList<double> sorted, double percentile)
    {
        // Nearest rank over ten values gives ceil(9.5) = 10, which is index 9, the maximum. The
        // clamp keeps the index inside the array.
        var rank = (int)Math.Ceiling(percentile * sorted.Count);
        return sorted[Math.Clamp(rank - 1, 0, sorted.Count - 1)];
    }
}
