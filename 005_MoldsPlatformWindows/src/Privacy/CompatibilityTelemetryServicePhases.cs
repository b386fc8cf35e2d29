namespace Molds.Platform.Windows.Privacy;

// Holds the startup and runtime steps that apply or restore one compatibility-telemetry service.
internal sealed class CompatibilityTelemetryServicePhases
{
    /// <summary>
    /// All four delegates are required; a null one fails construction so a half-configured phase
    /// set can never reach apply or restore.
    /// </summary>
    internal CompatibilityTelemetryServicePhases(
        Func<CompatibilityTelemetryServiceState, CancellationToken, ValueTask> applyStartup,
        Func<CompatibilityTelemetryServiceState, CancellationToken, ValueTask> applyRuntime,
        Func<CompatibilityTelemetryServiceState, CancellationToken, ValueTask> restoreStartup,
        Func<CompatibilityTelemetryServiceState, CancellationToken, ValueTask> restoreRuntime)
    {
        ApplyStartup = applyStartup ?? throw new ArgumentNullException(nameof(applyStartup));
        ApplyRuntime = applyRuntime ?? throw new ArgumentNullException(nameof(applyRuntime));
        RestoreStartup = restoreStartup ?? throw new ArgumentNullException(nameof(restoreStartup));
        RestoreRuntime = restoreRuntime ?? throw new ArgumentNullException(nameof(restoreRuntime));
    }

    /// <summary>
    /// Startup and runtime steps are held apart so each can be applied or restored on its own.
    /// </summary>
    internal Func<CompatibilityTelemetryServiceState, CancellationToken, ValueTask> ApplyStartup { get; }

    internal Func<CompatibilityTelemetryServiceState, CancellationToken, ValueTask> ApplyRuntime { get; }

    internal Func<CompatibilityTelemetryServiceState, CancellationToken, ValueTask> RestoreStartup { get; }

    internal Func<CompatibilityTelemetryServiceState, CancellationToken, ValueTask> RestoreRuntime { get; }

    // An absent service, an automatic/manual start type, or a disabled and stopped
    // service can be returned to its original state.
    internal static bool HasSupportedRecoverySequence(CompatibilityTelemetryServiceState state) =>
        !state.Exists ||
        state.StartType is 2 or 3 ||
        state.StartType == 4 && state.StateCode == 1;
}
