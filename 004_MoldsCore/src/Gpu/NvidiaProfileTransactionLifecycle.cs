namespace Molds.Core.Gpu;

/// <summary>
/// Transaction authority independent from whether the selected public mode is available.
/// This enum has no Disabled carrier: availability remains orthogonal and never becomes a
/// hidden lifecycle state after a manual-profile conflict.
/// </summary>
public enum NvidiaProfileTransactionLifecycle
{
    /// <summary>
    /// Same lifecycle order as the canonical registry state; RecoveryRequired blocks any new apply.
    /// </summary>
    Preparing,
    Applying,
    Active,
    Restoring,
    RecoveryRequired
}
