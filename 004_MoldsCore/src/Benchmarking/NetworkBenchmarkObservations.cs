namespace Molds.Core.Benchmarking;

/// <summary>
/// One probe round trip.
/// </summary>
public sealed record NetworkProbeObservation
{
    /// <summary>Whether the probe round trip succeeded.</summary>
    public required bool Succeeded { get; init; }

    /// <summary>Probe round-trip time in milliseconds for <see cref="Succeeded"/> probes.</summary>
    public double? RoundTripTimeMs { get; init; }
}

/// <summary>
/// An aggregate of several <see cref="NetworkProbeObservation"/>s.
/// </summary>
public sealed record NetworkBenchmarkRunSummary
{
    /// <summary>Probes attempted in this run.</summary>
    public required int AttemptedCount { get; init; }

    /// <summary>Probes that succeeded.</summary>
    public required int SuccessfulCount { get; init; }

    /// <summary><see cref="SuccessfulCount"/> as a percentage of <see cref="AttemptedCount"/>.</summary>
    public required double DeliveryRatePercent { get; init; }

    /// <summary>Median round-trip time in milliseconds.</summary>
    public double? MedianRoundTripTimeMs { get; init; }

    /// <summary>95th-percentile round-trip time in milliseconds.</summary>
    public double? P95RoundTripTimeMs { get; init; }

    /// <summary>Mean absolute difference between consecutive successful round-trip times, in milliseconds.</summary>
    public double? MeanSuccessiveJitterMs { get; init; }

    /// <summary>Whether the run met the usability criteria.</summary>
    public required bool IsUsable { get; init; }

    /// <summary>Plain-language result of the run.</summary>
    public required string Assessment { get; init; }
}
