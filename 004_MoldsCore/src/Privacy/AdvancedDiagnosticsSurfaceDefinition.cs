namespace Molds.Core.Privacy;

/// <summary>Administrative default of a named diagnostics service surface.</summary>
public sealed record AdvancedDiagnosticsSurfaceDefinition(
    string Id,
    AdvancedDiagnosticsSurfaceKind Kind,
    string DisplayName,
    string Path,
    string ValueName,
    int? DocumentedStartType,
    AdvancedDiagnosticsSurfaceDisposition Disposition,
    string Rationale);
