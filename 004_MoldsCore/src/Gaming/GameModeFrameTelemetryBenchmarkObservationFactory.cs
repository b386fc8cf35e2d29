/*
 * Turns a validated frame telemetry capture report into three benchmark observations, all tagged
 * with the caller's variant ID: average frames per second, and the 95th and 99th percentile frame
 * times in milliseconds.
 */
namespace Molds.Core.Gaming;

/// <summary>
/// Converts a successful in-process telemetry capture into ordinary benchmark observations.
/// </summary>
public sealed class GameModeFrameTelemetryBenchmarkObservationFactory
{
    public IReadOnlyList<Benchmarking.BenchmarkObservation> Create(GameModeFrameTelemetryCaptureReport report, string variantId)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentException.ThrowIfNullOrWhiteSpace(variantId);
        report.Validate();
        // Passing validation is not enough on its own: a report without measured frame metrics or
        // a summary has no values to emit, so it throws here.
        if (!report.HasMeasuredFrameMetrics || report.Summary is null)
        {
            throw new InvalidOperationException("Only a successful frame telemetry capture can produce benchmark observations.");
        }

        return
        [
            new Benchmarking.BenchmarkObservation { VariantId = variantId, MetricId = "average-fps", Value = report.Summary.AverageFps },
            new Benchmarking.BenchmarkObservation { VariantId = variantId, MetricId = "p95-frame-time", Value = report.Summary.P95FrameTimeMilliseconds },
            new Benchmarking.BenchmarkObservation { VariantId = variantId, MetricId = "p99-frame-time", Value = report.Summary.P99FrameTimeMilliseconds }
        ];
    }
}
