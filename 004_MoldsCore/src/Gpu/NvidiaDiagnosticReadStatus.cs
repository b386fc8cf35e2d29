namespace Molds.Core.Gpu;

/// <summary>
/// Classifier-facing outcome of one measured NVAPI read. It does not carry payload content.
/// Succeeded means the owned read stage completed; field presence remains in NvidiaReadProof.
/// </summary>
public enum NvidiaDiagnosticReadStatus
{
    /// <summary>
    /// NotObserved is the default, so an unread value is never reported as a failure.
    /// </summary>
    NotObserved,
    ApiUnavailable,
    NativeError,
    InvalidPayload,
    Succeeded
}
