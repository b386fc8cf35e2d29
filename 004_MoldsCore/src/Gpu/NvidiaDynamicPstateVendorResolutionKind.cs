namespace Molds.Core.Gpu;

/// <summary>
/// How completely a request's subsystem classes were resolved to GPU adapters.
/// Inconclusive includes missing join data and contradictory fact sources.
/// </summary>
public enum NvidiaDynamicPstateVendorResolutionKind
{
    /// <summary>
    /// Only Nvidia resolution allows NVIDIA-specific handling.
    /// </summary>
    Nvidia,
    KnownNonNvidia,
    Inconclusive
}
