namespace Molds.Platform.Windows.Diagnostics;

// Closed/sanitized diagnostic telemetry policy profile only.
// No diagnostic log, dump, event, path, or process-argument payload is represented.
public sealed record DiagnosticDataPolicyProfile(
    string ProbeStatus,
    int? AllowTelemetry,
    string ConfiguredLevel,
    bool? LimitDumpCollection,
    bool? LimitDiagnosticLogCollection);
