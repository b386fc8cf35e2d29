/*
 * Holds a fixed, ordered catalog of Windows diagnostic surfaces, each paired with a disposition
 * and a rationale for recording it. The catalog has six services, three scheduled tasks and one
 * ETW AutoLogger Registry value. The private array is the single source of data: All exposes it
 * read-only in declaration order. The counting members rescan the same array on every call, so
 * adding or reclassifying an entry changes their results without any other edit.
 */
namespace Molds.Core.Privacy;

/// <summary>
/// Holds no mutable state beyond the array built at type initialization, and nothing in the class
/// writes to that array afterwards.
/// </summary>
public static class AdvancedDiagnosticsSurfaceCatalog
{
    /// <summary>
    /// Positional arguments are stable id, kind, display name, target, Registry value name,
    /// documented start type, disposition and rationale. The target is a service name, a task path
    /// or a Registry key. Only the AutoLogger entry sets ValueName ("Start") because its target is
    /// a key. DocumentedStartType follows the Windows service start-type codes that each rationale
    /// echoes: 2 for DPS (Automatic) and 3 for the four Manual services. It is null where no
    /// reference is claimed, which covers TroubleshootingSvc and every non-service entry.
    /// </summary>
    private static readonly AdvancedDiagnosticsSurfaceDefinition[] SurfaceList =
    [
        new(
            "service.diagnosticshub",
            AdvancedDiagnosticsSurfaceKind.Service,
            "Diagnostics Hub Standard Collector",
            "diagnosticshub.standardcollector.service",
            ValueName: null,
            DocumentedStartType: 3,
            AdvancedDiagnosticsSurfaceDisposition.DeveloperToolDependency,
            "Microsoft Windows Server 2016 guidance lists this Diagnostics Hub ETW collector as Manual/demand-start for diagnostics and developer tools. That retained reference is not a verified Windows 11 default; presence alone does not prove continuous background cost or authorize disabling it."),
        new(
            "service.diagsvc",
            AdvancedDiagnosticsSurfaceKind.Service,
            "Diagnostic Execution Service",
            "diagsvc",
            ValueName: null,
            DocumentedStartType: 3,
            AdvancedDiagnosticsSurfaceDisposition.ProtectedTroubleshooting,
            "Retains a historical Manual startup reference for this diagnostic-action service. Its current Windows 11 baseline is not independently qualified here; do not infer a repair or disable target from this reference."),
        new(
            "service.dps",
            AdvancedDiagnosticsSurfaceKind.Service,
            "Diagnostic Policy Service",
            "DPS",
            ValueName: null,
            DocumentedStartType: 2,
            AdvancedDiagnosticsSurfaceDisposition.ProtectedTroubleshooting,
            "Microsoft Windows Server 2016 guidance lists this service as Automatic and describes diagnostic dependencies. The retained reference does not establish a Windows 11 default or current service health."),
        new(
            "service.wdi-service-host",
            AdvancedDiagnosticsSurfaceKind.Service,
            "Diagnostic Service Host",
            "WdiServiceHost",
            ValueName: null,
            DocumentedStartType: 3,
            AdvancedDiagnosticsSurfaceDisposition.ProtectedTroubleshooting,
            "Microsoft Windows Server 2016 guidance lists this Local Service diagnostic host as Manual and describes dependent diagnostics. The retained reference is not a verified Windows 11 default."),
        new(
            "service.wdi-system-host",
            AdvancedDiagnosticsSurfaceKind.Service,
            "Diagnostic System Host",
            "WdiSystemHost",
            ValueName: null,
            DocumentedStartType: 3,
            AdvancedDiagnosticsSurfaceDisposition.ProtectedTroubleshooting,
            "Microsoft Windows Server 2016 guidance lists this Local System diagnostic host as Manual and describes dependent diagnostics. The retained reference is not a verified Windows 11 default."),
        new(
            "service.recommended-troubleshooting",
            AdvancedDiagnosticsSurfaceKind.Service,
            "Recommended Troubleshooting Service",
            "TroubleshootingSvc",
            ValueName: null,
            DocumentedStartType: null,
            AdvancedDiagnosticsSurfaceDisposition.AdvancedReview,
            "Reviews configured startup state for recommended troubleshooting. MOLDS does not claim a universal startup reference or effective mitigation state across Windows builds and editions."),
        new(
            "task.disk-data-collector",
            AdvancedDiagnosticsSurfaceKind.ScheduledTask,
            "Disk Diagnostic Data Collector",
            "\\Microsoft\\Windows\\DiskDiagnostic\\Microsoft-Windows-DiskDiagnosticDataCollector",
            ValueName: null,
            DocumentedStartType: null,
            AdvancedDiagnosticsSurfaceDisposition.StorageHealthProtection,
            "Triggered disk-health collection can support detection and investigation of storage failures. MOLDS records the exact task definition without treating Enabled or Disabled as a universal default."),
        new(
            "task.disk-resolver",
            AdvancedDiagnosticsSurfaceKind.ScheduledTask,
            "Disk Diagnostic Resolver",
            "\\Microsoft\\Windows\\DiskDiagnostic\\Microsoft-Windows-DiskDiagnosticResolver",
            ValueName: null,
            DocumentedStartType: null,
            AdvancedDiagnosticsSurfaceDisposition.StorageHealthProtection,
            "Supports disk-problem notification and resolution flows. MOLDS records the exact task definition without assuming one universal enabled state."),
        new(
            "task.power-efficiency",
            AdvancedDiagnosticsSurfaceKind.ScheduledTask,
            "Power Efficiency Diagnostics",
            "\\Microsoft\\Windows\\Power Efficiency Diagnostics\\AnalyzeSystem",
            ValueName: null,
            DocumentedStartType: null,
            AdvancedDiagnosticsSurfaceDisposition.MaintenanceDiagnostic,
            "A maintenance diagnostic rather than a proven continuous telemetry sender. Its exact XML action and trigger remain observation-only."),
        new(
            "autologger.wdi-context",
            AdvancedDiagnosticsSurfaceKind.Autologger,
            "WdiContextLog",
            @"HKLM\SYSTEM\CurrentControlSet\Control\WMI\Autologger\WdiContextLog",
            "Start",
            DocumentedStartType: null,
            AdvancedDiagnosticsSurfaceDisposition.AdvancedReview,
            "ETW AutoLogger state is recorded exactly. A blanket Start write lacks demonstrated gaming benefit and remains outside the default mutation boundary.")
    ];

    /// <summary>
    /// Array.AsReadOnly wraps the same array instead of copying it. Callers therefore see the
    /// entries in declaration order but cannot replace or reorder elements through the wrapper.
    /// </summary>
    public static IReadOnlyList<AdvancedDiagnosticsSurfaceDefinition> All { get; } =
        Array.AsReadOnly(SurfaceList);

    /// <summary>
    /// Counts exact disposition matches on each call. With the current list,
    /// ProtectedTroubleshooting gives 4, AdvancedReview 2, StorageHealthProtection 2,
    /// DeveloperToolDependency 1 and MaintenanceDiagnostic 1, and a disposition with no entries
    /// gives 0. DocumentedServiceBaselineCount currently evaluates to 5: DPS plus the four Manual
    /// services.
    /// </summary>
    public static int Count(AdvancedDiagnosticsSurfaceDisposition disposition) =>
        SurfaceList.Count(surface => surface.Disposition == disposition);

    // Select the documentedStartType maintained with each service definition rather than
    // relying on the array to remain service-only after future maintenance.
    public static int DocumentedServiceBaselineCount =>
        SurfaceList.Count(surface =>
            surface.Kind == AdvancedDiagnosticsSurfaceKind.Service &&
            surface.DocumentedStartType.HasValue);
}
