namespace Molds.Core.Gaming;

/// <summary>
/// Durable customer-guided recommendation workflow state. It is closed over BFBG order
/// and complete supervised Balanced/Full Performance BC/CB measurements.
/// </summary>
public enum GameModePresetBenchmarkWorkflowState
{
    /// <summary>BFBG exists but at least one ordered pair is incomplete.</summary>
    Active,

    /// <summary>All four scenarios are complete and the recommendation has not been decided.</summary>
    ReadyToEvaluate,

    /// <summary>The conservative decision rule has produced a durable recommendation.</summary>
    Completed,

    /// <summary>The guided workflow ended before a recommendation was reached.</summary>
    Cancelled
}
