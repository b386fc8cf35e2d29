namespace Molds.Core.Privacy;

/// <summary>
/// Structural CompatTelRunner source families. Exactly one nested service and seven scheduled
/// task identities are cataloged; neither pack has file or firewall surfaces.
/// Registry owns advisory reason proof only, never location or intervention authority.
/// MachineEnvironmentVariable owns the UnifiedTelemetry machine-scope UTC opt-out/readback boundary:
/// never mutate it, never use AC/NoConnectedUser to emulate it, and never allow deployment/package
/// cleanup. ProcessBinary owns the GameInput ingress process identity seen at
/// %ProgramFiles%\WindowsApps\Microsoft.GameInput_2.1.3403.22907_x86__8wekyb3d8bbwe
/// \GameInputSvc.exe.
/// </summary>
public enum CompatibilityTelemetrySurfaceKind
{
    /// <summary>
    /// RegistryValue provides evidence of the reason only and never a location to write to.
    /// </summary>
    RegistryValue,
    Service,
    ScheduledTask,
    MachineEnvironmentVariable,
    ProcessBinary,
    Autologger,
    PolicyValue,
    AppCompatGuardClsid,
    InterruptDiagnostic
}
