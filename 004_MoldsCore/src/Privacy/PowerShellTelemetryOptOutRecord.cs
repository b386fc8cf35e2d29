namespace Molds.Core.Privacy;

/// <summary>Raw prior value of one environment-variable scope.</summary>
/// <param name="Existed">Whether the exact variable existed before MOLDS changed it.</param>
/// <param name="Value">The exact prior value when <paramref name="Existed"/> is true; otherwise null.</param>
public sealed record PowerShellTelemetryEnvironmentValue(
    bool Existed,
    string? Value,
    string? RegistryValueKind = null);

/// <summary>Exact prior state for the documented POWERSHELL_TELEMETRY_OPTOUT environment variable.</summary>
public sealed record PowerShellTelemetryOptOutState(
    PowerShellTelemetryEnvironmentValue Machine,
    PowerShellTelemetryEnvironmentValue CurrentUser);
