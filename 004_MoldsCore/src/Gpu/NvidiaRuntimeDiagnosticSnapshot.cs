/*
 * Records one whole inspection: its time window, overall status, GPU enumeration result and the
 * observations for each GPU. Unset fields fall back to an "unavailable" message and an empty
 * observation list, so Describe can enumerate them without null checks.
 */
namespace Molds.Core.Gpu;

public sealed record NvidiaRuntimeDiagnosticSnapshot
{
    public Guid CaptureId { get; init; }
    public required DateTimeOffset StartedUtc { get; init; }
    public required DateTimeOffset EndedUtc { get; init; }
    public NvidiaDiagnosticSnapshotStatus Status { get; init; }
    public uint? ReportedGpuCount { get; init; }
    public int? EnumerationStatus { get; init; }
    public string Message { get; init; } = "Diagnostic data unavailable.";
    public IReadOnlyList<NvidiaGpuDiagnosticObservation> Observations { get; init; } = Array.Empty<NvidiaGpuDiagnosticObservation>();
}
