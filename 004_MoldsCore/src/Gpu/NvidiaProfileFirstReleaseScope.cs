namespace Molds.Core.Gpu;

/// <summary>
/// Verified subset available before live Maximum mutation acceptance AND adaptive defaults.
/// Timer Resolution remains unavailable regardless of this value: MOLDS must not reserve
/// or release the global high-resolution timer request on unrelated profile paths.
/// </summary>
public enum NvidiaProfileFirstReleaseScope
{
    /// <summary>
    /// Neither scope enables Timer Resolution.
    /// </summary>
    OffAndSmartWithMaximumUnavailable,
    OffSmartAndBaseProfileMaximum
}
