namespace Molds.Core.Gpu;

/// <summary>
/// Core-owned result of comparing durable rollback records with the current stable
/// driver-instance rows. Paths are context; never promote an old path as a stable key.
/// </summary>
public enum NvidiaDynamicRegistryRestoreTargetDisposition
{
    /// <summary>
    /// Only Restore leads to a write; the other outcomes leave the current value in place.
    /// </summary>
    StaleOrRebound,
    AlreadyBaseline,
    PreserveExternal,
    Restore
}
