namespace Molds.Core.Benchmarking;

/// <summary>
/// Represents the outcome-based recommendation and resulting baseline evidence after a session.
/// </summary>
public sealed record BenchmarkFinalizationDocument
{
    public required Guid SessionId { get; init; }

    public required string ExperimentId { get; init; }

    public required DateTimeOffset FinalizedAtUtc { get; init; }

    public required string SessionSha256 { get; init; }

    public required BenchmarkRecommendationReport Recommendation { get; init; }

    /// <summary>
    /// Recorded independently of Recommendation, so it can be false even when keeping the baseline
    /// is advised.
    /// </summary>
    public required bool BaselineRestored { get; init; }

    public required string BaselineStateAssessment { get; init; }

    /// <summary>
    /// Keys match case-insensitively, so two keys that differ only in case collide.
    /// </summary>
    public IReadOnlyDictionary<string, string> BaselineEvidence { get; init; } =
        new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase
        );

    /// <summary>
    /// Indicates that Molds did not apply an operating-system, network, or power configuration change.
    /// </summary>
    public required bool WindowsConfigurationChangesMade { get; init; }
}
