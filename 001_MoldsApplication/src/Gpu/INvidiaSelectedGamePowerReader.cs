namespace Molds.Application.Gpu;

/// <summary>Application-owned NVIDIA read seam for one explicitly selected executable.</summary>
public interface INvidiaSelectedGamePowerReader
{
    /// <summary>
    /// When non-null, reads are not yet qualified and this gives the reason.
    /// </summary>
    string? QualificationPendingReason { get; }
    Task<NvidiaSelectedGamePowerObservation> ReadAsync(
        string executablePath,
        CancellationToken cancellationToken = default);
}
