/*
 * Immutable result of one probe: its id, where it was read from, its state, whether it is
 * required, and an optional exit code, value and detail.
 */
using System.Runtime.Versioning;

namespace Molds.Platform.Windows.Diagnostics;

[SupportedOSPlatform("windows10.0.19041")]
public sealed record WindowsProbeDiagnostic
{
    public required string Id { get; init; }

    public required string Source { get; init; }

    public required WindowsProbeState State { get; init; }

    public bool Required { get; init; }

    public int? ExitCode { get; init; }

    public string? DetectedValue { get; init; }

    public string? Detail { get; init; }
}
