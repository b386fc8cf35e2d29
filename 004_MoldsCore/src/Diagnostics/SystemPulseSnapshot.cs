namespace Molds.Core.Diagnostics;

/// <summary>One atomic Pulse backend reading of system-wide CPU and memory.</summary>
public sealed record SystemPulseSnapshot(
    DateTimeOffset CapturedAtUtc,
    SystemPulseCpuSample Cpu,
    SystemPulseMemorySample Memory);

/// <summary>CPU section of a system snapshot.</summary>
public sealed record SystemPulseCpuSample(
    SystemPulseMetricStatus Status,
    double? UtilizationPercent,
    SystemPulseDiagnostic Diagnostic);

/// <summary>Memory section of a system snapshot.</summary>
public sealed record SystemPulseMemorySample(
    SystemPulseMetricStatus Status,
    ulong? TotalPhysicalBytes,
    ulong? AvailablePhysicalBytes,
    ulong? UsedPhysicalBytes,
    double? UtilizationPercent,
    SystemPulseDiagnostic Diagnostic);
