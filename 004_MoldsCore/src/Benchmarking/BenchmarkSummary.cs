/*
 * Per-metric enums: which direction counts as better, and whether that metric improved, regressed
 * or stayed inconclusive.
 */
namespace Molds.Core.Benchmarking;

public enum BenchmarkMetricDirection
{
    LowerIsBetter = 0,
    HigherIsBetter = 1,
}

public enum BenchmarkMetricOutcome
{
    Improved = 0,
    Regressed = 1,
    Inconclusive = 2,
}
