namespace Molds.Core.Gpu;

/// <summary>
/// Ambient Control Panel helpers over the same registry values. Profile Apply must preempt them
/// before preparing transaction archives or taking profile snapshots.
/// </summary>
public enum GpuDriverCanonicalOwner
{
    /// <summary>
    /// None means no helper owns the values, so there is nothing to preempt.
    /// </summary>
    None,
    NvidiaRmElcg,
    NvidiaDynamicPstatePolicy
}
