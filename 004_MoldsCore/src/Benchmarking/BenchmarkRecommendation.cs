/*
 * Three enums describe a benchmark comparison: whether evaluation produced a usable result, the
 * overall outcome across metrics, and the recommended action between baseline and candidate.
 */
namespace Molds.Core.Benchmarking;

public enum BenchmarkEvaluationStatus
{
    Succeeded = 0,
    InsufficientData = 1,
    Invalid = 2,
}

public enum BenchmarkOverallOutcome
{
    Improved = 0,
    Regressed = 1,
    Mixed = 2,
    Inconclusive = 3,
    NotEvaluated = 4,
}

public enum BenchmarkRecommendationAction
{
    KeepBaseline = 0,
    KeepCandidate = 1,
    ManualReview = 2,
    InsufficientData = 3,
    Invalid = 4,
}
