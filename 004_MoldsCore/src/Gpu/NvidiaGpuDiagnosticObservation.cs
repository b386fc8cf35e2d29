/*
 * Holds one GPU's timed read results, with a separate read outcome for ECC status, ECC
 * configuration and performance decrease, so each query reports its own availability.
 */
namespace Molds.Core.Gpu;

public sealed record NvidiaGpuDiagnosticObservation
{
    /// <summary>
    /// Zero-based; Describe adds one, so ordinal 0 is shown as observation 1.
    /// </summary>
    public required int EnumerationOrdinal { get; init; }
    public required DateTimeOffset StartedUtc { get; init; }
    public required DateTimeOffset EndedUtc { get; init; }
    public NvidiaDiagnosticRead<NvidiaEccStatus> EccStatus { get; init; } = new();
    public NvidiaDiagnosticRead<NvidiaEccConfiguration> EccConfiguration { get; init; } = new();
    public NvidiaDiagnosticRead<NvidiaPerformanceDecreaseInfo> PerformanceDecrease { get; init; } = new();
}
