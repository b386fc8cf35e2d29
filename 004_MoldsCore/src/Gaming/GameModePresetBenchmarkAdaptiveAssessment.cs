/*
 * A record with required, init-only properties: whether an interim benchmark check has enough
 * data, should stop, or allows a candidate recommendation, plus the run count, agreement threshold
 * and reason behind that verdict.
 */
using System.Diagnostics.CodeAnalysis;

namespace Molds.Core.Gaming;

/// <summary>Immutable interim-sequencing evidence for a trusted v0.66 benchmark.</summary>
public sealed record GameModePresetBenchmarkAdaptiveAssessment
{
    public required bool HasMinimumData { get; init; }
    public required bool ShouldStop { get; init; }

    public required bool CandidateRecommendationEligible { get; init; }

    public required int MeasuredRunsPerVariant { get; init; }
    public required double MinimumDirectionalAgreement { get; init; }
    public required string Reason { get; init; }
}
