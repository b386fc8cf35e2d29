using System.IO;

namespace Molds.Core.Gaming;

/// <summary>
/// Represents one scheduled Game Mode preset in an exact AB/BA benchmark.
/// </summary>
public sealed record GameModePresetBenchmarkStep
{
    /// <summary>
    /// Gets the zero-based order in which this step occurs.
    /// </summary>
    public required int SequenceIndex { get; init; }

    /// <summary>
    /// Gets the governed preset under measurement.
    /// </summary>
    public required string PresetId { get; init; }

    /// <summary>
    /// Gets a value indicating whether the step is excluded replication warmup.
    /// </summary>
    public required bool IsWarmup { get; init; }

    /// <summary>
    /// Gets the positive variant ordinal of the step.
    /// </summary>
    public required int VariantOrdinal { get; init; }

    /// <summary>
    /// Gets the deterministic human-readable step label.
    /// </summary>
    public required string Label { get; init; }

    /// <summary>
    /// Validates the step contract.
    /// </summary>
    public void Validate()
    {
        // A zero sequence index is allowed because ordering is zero-based, but a variant ordinal
        // of zero is not.
        if (SequenceIndex < 0 || VariantOrdinal <= 0)
        {
            throw new InvalidDataException(
                "Game Mode preset-benchmark step indexes are invalid.");
        }

        // The match is exact and case-sensitive, so a differently cased or padded preset id is
        // rejected. A null PresetId fails this pattern too.
        if (PresetId is not ("supervised-baseline"
            or "full-performance-candidate"))
        {
            throw new InvalidDataException(
                "The Game Mode preset-benchmark schedule contains an unsupported preset.");
        }

        // Runs only after the index and preset checks pass, so a bad index or preset is reported
        // as InvalidDataException before any label problem. A null, empty or whitespace label
        // throws an ArgumentException instead.
        ArgumentException.ThrowIfNullOrWhiteSpace(Label);
    }
}
