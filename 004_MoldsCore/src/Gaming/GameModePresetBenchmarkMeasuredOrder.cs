namespace Molds.Core.Gaming;

public enum GameModePresetBenchmarkMeasuredOrder
{
    /// <summary>Supervised Baseline, then Full Performance Candidate.</summary>
    BaselineFirst,

    /// <summary>Full Performance Candidate, then Supervised Baseline.</summary>
    CandidateFirst
}
