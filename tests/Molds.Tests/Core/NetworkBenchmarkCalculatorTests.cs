using Molds.Core.Benchmarking;

namespace Molds.Tests.Core;

public sealed class NetworkBenchmarkCalculatorTests
{
    [Fact]
    public void Summarize_drops_lost_probes_from_jitter_and_counts_them_against_delivery()
    {
        var observations = new List<NetworkProbeObservation>
        {
            new() { Succeeded = true, RoundTripTimeMs = 10 },
            new() { Succeeded = false },
            new() { Succeeded = true, RoundTripTimeMs = 14 },
            new() { Succeeded = true, RoundTripTimeMs = 12 },
        };

        // Three of four probes arrive: 75%. Round trips 10, 14, 12 give median 12. Successive
        // differences 4 and 2 give jitter 3, since the lost probe is skipped. Exactly the minimum
        // of 3 samples is met.
        var summary = new NetworkBenchmarkCalculator().Summarize(observations, minimumSuccessfulSamples: 3);

        Assert.True(summary.IsUsable);
        Assert.Equal(75, summary.DeliveryRatePercent);
        Assert.Equal(12, summary.MedianRoundTripTimeMs);
        Assert.Equal(3, summary.MeanSuccessiveJitterMs);
    }
}
