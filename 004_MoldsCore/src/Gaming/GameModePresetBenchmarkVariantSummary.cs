/*
 * Holds frame-rate and frame-time statistics for one Game Mode preset over several measured runs,
 * and checks them on demand. Validate throws InvalidDataException at the first problem it meets:
 * the preset id, then the run count, then each metric in turn.
 */
namespace Molds.Core.Gaming;

public sealed record GameModePresetBenchmarkVariantSummary
{
    public required string PresetId { get; init; }
    public required int MeasuredRunCount { get; init; }
    public required double MeanAverageFps { get; init; }
    public required double MedianAverageFps { get; init; }
    public required double FpsStandardDeviation { get; init; }
    public required double MeanP95FrameTimeMilliseconds { get; init; }
    public required double MedianP95FrameTimeMilliseconds { get; init; }
    public required double MeanP99FrameTimeMilliseconds { get; init; }
    public required double MedianP99FrameTimeMilliseconds { get; init; }

    public void Validate()
    {
        // Only these two ids pass, compared exactly and case-sensitively; a null id matches
        // neither and also throws.
        if (PresetId is not ("supervised-baseline" or "full-performance-candidate"))
        {
            throw new System.IO.InvalidDataException("The benchmark summary preset is unsupported.");
        }

        // The range is inclusive: 3, 4 and 5 pass, while 2 or 6 throw.
        if (MeasuredRunCount is < 3 or > 5)
        {
            throw new System.IO.InvalidDataException(
                "A trusted Game Mode preset summary requires between three and five measured runs.");
        }

        foreach (double value in new[]
                 {
                     MeanAverageFps, MedianAverageFps, FpsStandardDeviation,
                     MeanP95FrameTimeMilliseconds, MedianP95FrameTimeMilliseconds,
                     MeanP99FrameTimeMilliseconds, MedianP99FrameTimeMilliseconds
                 })
        {
            // NaN and either infinity fail IsFinite.
            if (!double.IsFinite(value) || value < 0)
            {
                throw new System.IO.InvalidDataException(
                    "Game Mode preset-benchmark summary metrics must be finite non-negative values.");
            }
        }
    }
}
