namespace Molds.Contracts.Presentation;

/// <summary>
/// Stable finding state for composed GPU lab checks.
/// </summary>
public enum GpuLabCheckState
{
    /// <summary>
    /// Unknown sits last, so adding members before it changes its number.
    /// </summary>
    Ready = 0,
    Review = 1,
    Blocked = 2,
    Unknown = 3
}
