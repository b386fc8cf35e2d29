/*
 * Records for the A/B benchmark: one reports operator-visible progress with a derived percentage
 * and self-validation, the other holds one metric's baseline and candidate medians with an
 * outcome.
 */
namespace Molds.Application.Experiments.Network;

/// <summary>
/// Operator-visible progress for the A/B benchmark.
/// </summary>
public sealed record NetworkEeeBenchmarkProgress
{
    public required NetworkEeeBenchmarkStage Stage { get; init; }
    public required string Title { get; init; }
    public required string Message { get; init; }
    public required int CompletedUnits { get; init; }
    public required int TotalUnits { get; init; }
    public bool IsMutationActive { get; init; }
    public bool WindowsConfigurationChangesMade { get; init; }

    /// <summary>
    /// Zero or negative totals give 0 instead of dividing by zero; otherwise Math.Round rounds
    /// midpoints to even, so 1 of 8 units (12.5) shows 12 and 1 of 3 shows 33.
    /// </summary>
    public int Percentage => TotalUnits <= 0
        ? 0
        : Math.Clamp((int)Math.Round(CompletedUnits * 100d / TotalUnits), 0, 100);

    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(Message);
        // Validate demands a positive total, so the zero fallback in Percentage only appears on
        // unvalidated instances.
        if (CompletedUnits < 0 || TotalUnits <= 0 || CompletedUnits > TotalUnits)
            throw new ArgumentOutOfRangeException(nameof(CompletedUnits),
                "Benchmark progress must remain inside the declared unit range.");
        // The reverse is allowed: changes may be reported as made while no mutation stage is
        // active.
        if (IsMutationActive && !WindowsConfigurationChangesMade)
            throw new ArgumentException(
                "An active mutation stage must disclose that a temporary Windows change exists.");
    }
}

/// <summary>Per-metric outcome between baseline and candidate settings.</summary>
public sealed record NetworkEeeMetricResult
{
    public required string Name { get; init; }
    public required string Unit { get; init; }
    public double? BaselineMedian { get; init; }
    public double? CandidateMedian { get; init; }
    public double? ImprovementPercent { get; init; }
    public required string Outcome { get; init; }
}
