namespace Molds.Core.Gaming;

/// <summary>
/// Conservative v0.66 decision produced from the fixed comparative evidence plan.
/// A candidate recommendation requires both measured orders to favor Full Performance Candidate.
/// </summary>
public enum GameModePresetBenchmarkRecommendation
{
    /// <summary>
    /// Any split between the two measured orders ends as KeepSupervisedBaseline or Inconclusive,
    /// never as the candidate.
    /// </summary>
    UseFullPerformanceCandidate,
    KeepSupervisedBaseline,
    Inconclusive
}
