namespace Molds.Core.Privacy;

/// <summary>
/// Disposition decides which audit count a surface falls into.
/// </summary>
public sealed record CompatibilityTelemetrySurfaceDefinition(
    string Id,
    CompatibilityTelemetrySurfaceKind Kind,
    string DisplayName,
    string Path,
    string ValueName,
    CompatibilityTelemetrySurfaceDisposition Disposition,
    string Rationale);
