namespace Molds.Core.Gaming;

/// <summary>Aggregate metrics computed exclusively from valid true niqps rows of one selected target.</summary>
public sealed record GameModeFrameTelemetrySummary
{
    /// <summary>Retained frame rows; summary requires at least one.</summary>
    public required int FrameCount { get; init; }

    /// <summary>Positive arithmetic mean of true 1000 / niqps projections in frames per second.</summary>
    public required double AverageFps { get; init; }

    /// <summary>Positive arithmetic mean of true niqps projections in milliseconds.</summary>
    public required double AverageFrameTimeMilliseconds { get; init; }

    /// <summary>Positive nearest-rank 95th percentile of true niqps projections in milliseconds.</summary>
    public required double P95FrameTimeMilliseconds { get; init; }

    /// <summary>Positive nearest-rank 99th percentile of true niqps projections in milliseconds.</summary>
    public required double P99FrameTimeMilliseconds { get; init; }

    /// <summary>Positive latest-minus-earliest frame event-time projection in milliseconds.</summary>
    public required double CaptureSpanMilliseconds { get; init; }

    /// <summary>Measured-process window/swap-chain composite used for summary provenance, when available.</summary>
    public string? DominantSwapChainAddress { get; init; }

    /// <summary>Rejects an empty or internally inconsistent persisted aggregate.</summary>
    public void Validate()
    {
        // An empty capture has no mean or percentile, so every later metric would be undefined.
        if (FrameCount <= 0) throw new InvalidDataException("Frame telemetry must contain at least one frame.");
        foreach (var metric in new[]
        {
            AverageFps, AverageFrameTimeMilliseconds, P95FrameTimeMilliseconds,
            P99FrameTimeMilliseconds, CaptureSpanMilliseconds
        })
        {
            // Zero is excluded as well as NaN and infinity. A zero frame time or span cannot come
            // from real frames and would make the FPS reciprocal infinite.
            if (!double.IsFinite(metric) || metric <= 0)
                throw new InvalidDataException("Frame telemetry metrics must be finite positive values.");
        }

        // Nearest-rank percentiles over the same sorted set are monotonic, so p99 >= p95. The 1e-6
        // slack tolerates rounding when both values are the same frame time.
        if (P99FrameTimeMilliseconds + 0.000001 < P95FrameTimeMilliseconds)
            throw new InvalidDataException("The p99 frame time cannot be lower than the p95 frame time.");
    }
}
