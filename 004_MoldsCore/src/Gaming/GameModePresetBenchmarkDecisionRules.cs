namespace Molds.Core.Gaming;

/// <summary>
/// Persisted decision-rule identifier. This version marker is never displayed directly.
/// </summary>
public static class GameModePresetBenchmarkDecisionRules
{
    /// <summary>
    /// Persisted with each recommendation; add a new identifier for a new rule and leave these
    /// strings unchanged.
    /// </summary>
    public const string AdaptivePairwiseV1 = "v0.66-adaptive-pairwise-v1";
    public const string ConservativeRepeatabilityV2 = "v0.66-conservative-repeatability-v2";
}
