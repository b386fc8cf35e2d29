namespace Molds.Core.Gpu;

/// <summary>
/// Three-valued confidence preserved from the measured topology evidence. Unknown blocks
/// planning, Exact records device properties, and InferredPortable records an omission.
/// </summary>
public enum NvidiaProfileTopologyStatus
{
    /// <summary>
    /// Contradictory also blocks planning, as
    /// NvidiaProfilePlanBlockingReason.DeviceTopologyContradictory shows.
    /// </summary>
    Unknown,
    Exact,
    InferredPortable,
    Contradictory
}
