namespace Molds.Core.Gpu;

/// <summary>
/// First public release modes. MaximumDesktop is execution-only until a later principal
/// window; every set keeps Timer Resolution 0.5ms -> Default.
/// </summary>
public enum NvidiaProfilePublicMode
{
    /// <summary>
    /// Off is the default mode.
    /// </summary>
    Off,
    Smart,
    Maximum
}
