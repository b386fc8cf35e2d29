namespace Molds.Core.Gpu;

/// <summary>
/// NVAPI telemetry evidence state. The queried source contains slot values zero through
/// eight and a visible Utilization[] array; bounded LockFreq remains unavailable. Unknown
/// is reserved for measured reads that have not reached terminal classification.
/// </summary>
public enum NvidiaDynamicPstateTelemetryStatus
{
    /// <summary>
    /// Unknown is only for reads that are still in progress; terminal reads end as one of the other
    /// three.
    /// </summary>
    Unknown,
    Unavailable,
    Supported,
    Partial
}
