namespace Molds.Core.Gpu;

/// <summary>
/// Top-level NVAPI enumeration outcome. Unavailable includes cancellation observed before
/// enumeration starts. Canceled may contain already-completed adapter proofs.
/// </summary>
public enum NvidiaDiagnosticSnapshotStatus
{
    /// <summary>
    /// Canceled may still carry adapter proofs, so it must not be treated as empty.
    /// </summary>
    Unavailable,
    NoDevicesReported,
    Complete,
    Partial,
    Canceled
}
