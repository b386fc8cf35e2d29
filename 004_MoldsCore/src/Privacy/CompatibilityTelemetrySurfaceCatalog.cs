/*
 * Lists the compatibility telemetry surfaces the program knows about as fixed definitions:
 * registry values, one machine environment variable, services, scheduled tasks, one executable and
 * autologger sessions. Each definition is tagged with a disposition. The disposition says whether
 * the surface is covered by another action, may join the lockdown, needs update-readiness
 * protection, is kept as a separate boundary, is only observed, or is protected and rejected. The
 * private array is the single source of the data. All exposes it read-only, and Count tallies one
 * disposition, which the audit presentation turns into its summary figures. Nothing here reads or
 * changes system state.
 */
namespace Molds.Core.Privacy;

/// <summary>Static catalog of compatibility-telemetry surfaces observed by MOLDS.</summary>
/// <remarks>
/// This catalog contains no Service, Task, Registry, process, or file-system state. It separates established MOLDS actions,
/// lockdown candidates, update-readiness guards, separate opt-in boundaries, and observe-only paths so later mutation
/// tests cannot confuse an exact compatibility surface with a broad telemetry kill switch.
/// </remarks>
public static class CompatibilityTelemetrySurfaceCatalog
{
  /// <summary>
  /// Scans the whole array on each call, so the result always reflects SurfaceList as written. With
  /// the current entries the counts are: ExistingMoldsAction 5, LockdownCandidate 12,
  /// SeparateBoundary 7, UpdateReadinessGuard 3, ProtectedRejected 3 and ObserveOnly 1, for 31 in
  /// all. A disposition with no entries returns 0. Changing an entry's disposition here directly
  /// shifts the audit's already-managed, lockdown and kept-separate figures.
  /// </summary>
  public static int Count(CompatibilityTelemetrySurfaceDisposition disposition) => SurfaceList.Count(surface => surface.Disposition == disposition);

  /// <summary>
  /// Each entry gives, in order: an identifier, the surface kind, a display name, and a location
  /// (registry key path, service name, task path, executable path, or the machine environment). It
  /// then gives a value name or null, the disposition, and a note explaining that disposition.
  /// Services, scheduled tasks and the executable pass null as the value name. Registry values and
  /// autologgers name the value, which is Start for every autologger. The environment entry puts
  /// its variable name in that slot. Identifiers carry a group prefix such as policy., service.,
  /// task. or autologger., and the order here is the order All presents.
  /// </summary>
  private static readonly CompatibilityTelemetrySurfaceDefinition[] SurfaceList =
  [
    new("policy.allow-telemetry", CompatibilityTelemetrySurfaceKind.RegistryValue, "Allow diagnostic data",
        @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry",
        CompatibilityTelemetrySurfaceDisposition.ExistingMoldsAction,
        "Already owned by Restrict diagnostic data; the compatibility lockdown must not create a competing backup."),
    new("policy.ceip-normal", CompatibilityTelemetrySurfaceKind.RegistryValue, "Windows CEIP preference",
        @"HKLM\SOFTWARE\Microsoft\SQMClient\Windows", "CEIPEnable",
        CompatibilityTelemetrySurfaceDisposition.ExistingMoldsAction,
        "Already owned by Disable Windows CEIP."),
    new("policy.ceip-policy", CompatibilityTelemetrySurfaceKind.RegistryValue, "Windows CEIP policy",
        @"HKLM\SOFTWARE\Policies\Microsoft\SQMClient\Windows", "CEIPEnable",
        CompatibilityTelemetrySurfaceDisposition.ExistingMoldsAction,
        "Read-only external control for the existing Windows CEIP action."),
    new("policy.feedback", CompatibilityTelemetrySurfaceKind.RegistryValue, "Feedback notification policy",
        @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DataCollection", "DoNotShowFeedbackNotifications",
        CompatibilityTelemetrySurfaceDisposition.ExistingMoldsAction,
        "Already owned by Disable Feedback Hub."),
    new("policy.device-name-diagnostic-data", CompatibilityTelemetrySurfaceKind.RegistryValue,
        "Device name in diagnostic data",
        @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowDeviceNameInDiagnosticData",
        CompatibilityTelemetrySurfaceDisposition.SeparateBoundary,
        "Documented Pro-or-higher policy coordinated by Advanced Telemetry only when an explicit value permits device-name transmission."),
    new("policy.ait", CompatibilityTelemetrySurfaceKind.RegistryValue, "Application Impact Telemetry policy",
        @"HKLM\SOFTWARE\Policies\Microsoft\Windows\AppCompat", "AITEnable",
        CompatibilityTelemetrySurfaceDisposition.LockdownCandidate,
        "Primary documented compatibility-telemetry policy candidate for Alpha 2."),
    new("policy.event-transcript", CompatibilityTelemetrySurfaceKind.RegistryValue, "DiagTrack event transcript",
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Diagnostics\DiagTrack\EventTranscriptKey", "EnableEventTranscript",
        CompatibilityTelemetrySurfaceDisposition.LockdownCandidate,
        "Present in priority reference packages; requires exact-state validation before mutation."),
    new("environment.powershell", CompatibilityTelemetrySurfaceKind.MachineEnvironmentVariable,
        "PowerShell telemetry opt-out", "Machine environment", "POWERSHELL_TELEMETRY_OPTOUT",
        CompatibilityTelemetrySurfaceDisposition.SeparateBoundary,
        "PowerShell telemetry is broader than Compatibility Appraiser and remains an explicit Maximum Lockdown component."),
    new("service.diagtrack", CompatibilityTelemetrySurfaceKind.Service, "Connected User Experiences and Telemetry",
        "DiagTrack", null, CompatibilityTelemetrySurfaceDisposition.LockdownCandidate,
        "Priority WinUtil and Ultimate target; Alpha 2 must snapshot startup type and running state exactly."),
    new("service.dmwappush", CompatibilityTelemetrySurfaceKind.Service, "Device Management WAP Push",
        "dmwappushservice", null, CompatibilityTelemetrySurfaceDisposition.LockdownCandidate,
        "Present in Ultimate and package references; applicability varies by build."),
    new("service.diagnosticshub", CompatibilityTelemetrySurfaceKind.Service, "Diagnostics Hub Standard Collector",
        "diagnosticshub.standardcollector.service", null, CompatibilityTelemetrySurfaceDisposition.SeparateBoundary,
        "Diagnostic collection surface requiring dependency and developer-tool review."),
    new("service.diagsvc", CompatibilityTelemetrySurfaceKind.Service, "Diagnostic Execution Service", "diagsvc",
        null, CompatibilityTelemetrySurfaceDisposition.SeparateBoundary,
        "Windows troubleshooting dependency; not automatically part of Compatibility Telemetry."),
    new("service.wersvc", CompatibilityTelemetrySurfaceKind.Service, "Windows Error Reporting Service", "WerSvc",
        null, CompatibilityTelemetrySurfaceDisposition.ExistingMoldsAction,
        "WER is a separate MOLDS action and must not be silently bundled into Compatibility Telemetry."),
    new("service.ndu", CompatibilityTelemetrySurfaceKind.Service, "Windows Network Data Usage Monitoring Driver", "Ndu",
        null, CompatibilityTelemetrySurfaceDisposition.SeparateBoundary,
        "Reference tools and Oneclick expose NDU as a privacy target, but it also supplies network data-usage accounting. MOLDS observes it and does not disable the driver by default."),
    new("task.appraiser", CompatibilityTelemetrySurfaceKind.ScheduledTask, "Microsoft Compatibility Appraiser",
        @"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser", null,
        CompatibilityTelemetrySurfaceDisposition.UpdateReadinessGuard,
        "Primary compatibility inventory task; disable only with an on-demand feature-update readiness path."),
    new("task.program-data-updater", CompatibilityTelemetrySurfaceKind.ScheduledTask, "ProgramDataUpdater",
        @"\Microsoft\Windows\Application Experience\ProgramDataUpdater", null,
        CompatibilityTelemetrySurfaceDisposition.UpdateReadinessGuard,
        "Application compatibility inventory task used by priority reference packages."),
    new("task.ceip-consolidator", CompatibilityTelemetrySurfaceKind.ScheduledTask, "CEIP Consolidator",
        @"\Microsoft\Windows\Customer Experience Improvement Program\Consolidator", null,
        CompatibilityTelemetrySurfaceDisposition.LockdownCandidate, "Customer Experience scheduled collection candidate."),
    new("task.usb-ceip", CompatibilityTelemetrySurfaceKind.ScheduledTask, "UsbCeip",
        @"\Microsoft\Windows\Customer Experience Improvement Program\UsbCeip", null,
        CompatibilityTelemetrySurfaceDisposition.LockdownCandidate, "USB CEIP scheduled collection candidate."),
    new("task.kernel-ceip", CompatibilityTelemetrySurfaceKind.ScheduledTask, "KernelCeipTask",
        @"\Microsoft\Windows\Customer Experience Improvement Program\KernelCeipTask", null,
        CompatibilityTelemetrySurfaceDisposition.LockdownCandidate,
        "Kernel CEIP scheduled collection candidate when present."),
    new("task.bth-sqm", CompatibilityTelemetrySurfaceKind.ScheduledTask, "BthSQM",
        @"\Microsoft\Windows\Customer Experience Improvement Program\BthSQM", null,
        CompatibilityTelemetrySurfaceDisposition.LockdownCandidate,
        "Bluetooth SQM/CEIP scheduled collection candidate found in the supplied aggressive reference corpus; mutate only when the exact task exists and its enabled state can be restored."),
    new("binary.compattelrunner", CompatibilityTelemetrySurfaceKind.ProcessBinary,
        "Microsoft Compatibility Telemetry Runner", @"%SystemRoot%\System32\CompatTelRunner.exe", null,
        CompatibilityTelemetrySurfaceDisposition.ObserveOnly,
        "Inspect path, signature, version, and process state; never delete, replace, take ownership, or alter ACLs."),
    new("autologger.diaglog", CompatibilityTelemetrySurfaceKind.Autologger, "DiagLog",
        @"HKLM\SYSTEM\CurrentControlSet\Control\WMI\Autologger\DiagLog", "Start",
        CompatibilityTelemetrySurfaceDisposition.LockdownCandidate,
        "Telemetry-adjacent autologger found in aggressive reference packages; requires build testing."),
    new("autologger.sqmlogger", CompatibilityTelemetrySurfaceKind.Autologger, "SQMLogger",
        @"HKLM\SYSTEM\CurrentControlSet\Control\WMI\Autologger\SQMLogger", "Start",
        CompatibilityTelemetrySurfaceDisposition.LockdownCandidate,
        "SQM collection surface found in aggressive reference packages."),
    new("autologger.setup-platform-tel", CompatibilityTelemetrySurfaceKind.Autologger, "SetupPlatformTel",
        @"HKLM\SYSTEM\CurrentControlSet\Control\WMI\Autologger\SetupPlatformTel", "Start",
        CompatibilityTelemetrySurfaceDisposition.UpdateReadinessGuard,
        "Setup telemetry can participate in upgrade readiness and must not be disabled without a guard."),
    new("autologger.readyboot", CompatibilityTelemetrySurfaceKind.Autologger, "ReadyBoot",
        @"HKLM\SYSTEM\CurrentControlSet\Control\WMI\Autologger\ReadyBoot", "Start",
        CompatibilityTelemetrySurfaceDisposition.ProtectedRejected,
        "Boot-performance infrastructure, not a generic telemetry target."),
    new("autologger.defender-api", CompatibilityTelemetrySurfaceKind.Autologger, "DefenderApiLogger",
        @"HKLM\SYSTEM\CurrentControlSet\Control\WMI\Autologger\DefenderApiLogger", "Start",
        CompatibilityTelemetrySurfaceDisposition.ProtectedRejected,
        "Security logging is outside a compatibility-telemetry action."),
    new("autologger.windows-setup", CompatibilityTelemetrySurfaceKind.Autologger, "Microsoft-Windows-Setup",
        @"HKLM\SYSTEM\CurrentControlSet\Control\WMI\Autologger\Microsoft-Windows-Setup", "Start",
        CompatibilityTelemetrySurfaceDisposition.ProtectedRejected,
        "Windows Setup diagnostics are protected from blind bulk-disable lists."),
    new("autologger.wdi-context", CompatibilityTelemetrySurfaceKind.Autologger, "WdiContextLog",
        @"HKLM\SYSTEM\CurrentControlSet\Control\WMI\Autologger\WdiContextLog", "Start",
        CompatibilityTelemetrySurfaceDisposition.SeparateBoundary,
        "Troubleshooting diagnostics require a separate repair-impact review."),
    new("autologger.diagtrack-listener", CompatibilityTelemetrySurfaceKind.Autologger, "Diagtrack-Listener",
        @"HKLM\SYSTEM\CurrentControlSet\Control\WMI\Autologger\Diagtrack-Listener", "Start",
        CompatibilityTelemetrySurfaceDisposition.LockdownCandidate,
        "Exact-name DiagTrack ETW listener found on the audited Windows 11 system. MOLDS changes only its Start DWORD, only when the key already exists, and preserves its complete prior representation for compare-before-restore."),
    new("autologger.diagtrack-autologger-listener", CompatibilityTelemetrySurfaceKind.Autologger,
        "AutoLogger-Diagtrack-Listener",
        @"HKLM\SYSTEM\CurrentControlSet\Control\WMI\Autologger\AutoLogger-Diagtrack-Listener", "Start",
        CompatibilityTelemetrySurfaceDisposition.LockdownCandidate,
        "Exact-name legacy/build-sensitive DiagTrack listener. MOLDS never creates the session; an existing key is eligible for a Start-only exact-state transaction."),
    new("autologger.wifi-session", CompatibilityTelemetrySurfaceKind.Autologger, "WiFiSession",
        @"HKLM\SYSTEM\CurrentControlSet\Control\WMI\Autologger\WiFiSession", "Start",
        CompatibilityTelemetrySurfaceDisposition.SeparateBoundary,
        "Wireless diagnostics and troubleshooting surface. It is inventoried from aggressive all-autologger lists but excluded from automatic privacy mutation.")
  ];

  /// <summary>
  /// Must stay below SurfaceList, because static initializers run in textual order. Placed above
  /// it, this line would call Array.AsReadOnly on a still-null array and fail type initialization.
  /// The wrapper shares the array rather than copying it. Callers see the same 31 entries (7
  /// registry values, 1 environment variable, 6 services, 6 scheduled tasks, 1 executable, 10
  /// autologgers) but cannot replace any of them.
  /// </summary>
  public static IReadOnlyList<CompatibilityTelemetrySurfaceDefinition> All { get; } = Array.AsReadOnly(SurfaceList);
}
