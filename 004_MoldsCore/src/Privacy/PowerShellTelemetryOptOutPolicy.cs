/*
 * Decides whether a PowerShell telemetry opt-out, held as machine and current-user environment
 * values, is in force, and computes the state to write to enforce it. IsEffective needs both
 * scopes to have a supported registry kind, the machine scope to opt out, and the user scope to be
 * absent or to opt out as well. AppliedStateFor rewrites only the failing scopes to "1" as String.
 * StatesEqual compares states field by field, and GetEffectiveValue lets a present user value win
 * over the machine one.
 */
namespace Molds.Core.Privacy;

public static class PowerShellTelemetryOptOutPolicy
{
    public const string AppliedValue = "1";
    public const string AppliedRegistryValueKind = "String";

    public static bool IsEffective(PowerShellTelemetryOptOutState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        return IsSupportedRepresentation(state.Machine) &&
               IsSupportedRepresentation(state.CurrentUser) &&
               IsOptOutValue(state.Machine) &&
               (!state.CurrentUser.Existed || IsOptOutValue(state.CurrentUser));
    }

    public static bool IsSupportedRepresentation(PowerShellTelemetryEnvironmentValue state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Missing values and blank kinds count as supported; otherwise only String or ExpandString
        // pass, case-sensitively, so "DWord" or "string" fails.
        return !state.Existed ||
               string.IsNullOrWhiteSpace(state.RegistryValueKind) ||
               state.RegistryValueKind.Equals(AppliedRegistryValueKind, StringComparison.Ordinal) ||
               state.RegistryValueKind.Equals("ExpandString", StringComparison.Ordinal);
    }

    public static bool IsOptOutValue(PowerShellTelemetryEnvironmentValue state)
    {
        ArgumentNullException.ThrowIfNull(state);

        if (!state.Existed || string.IsNullOrWhiteSpace(state.Value))
        {
            return false;
        }

        // Trimming lets " 1 " count; "TRUE" and "Yes" match case-insensitively, while "0", "false"
        // or "on" give false.
        string value = state.Value.Trim();
        return value.Equals("1", StringComparison.Ordinal) ||
               value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    public static PowerShellTelemetryOptOutState AppliedStateFor(PowerShellTelemetryOptOutState previous)
    {
        ArgumentNullException.ThrowIfNull(previous);

        return new PowerShellTelemetryOptOutState(
            IsOptOutValue(previous.Machine)
                ? previous.Machine
                : new PowerShellTelemetryEnvironmentValue(true, AppliedValue, AppliedRegistryValueKind),
            previous.CurrentUser.Existed && !IsOptOutValue(previous.CurrentUser)
                ? new PowerShellTelemetryEnvironmentValue(true, AppliedValue, AppliedRegistryValueKind)
                : previous.CurrentUser);
    }

    public static bool StatesEqual(
        PowerShellTelemetryOptOutState left,
        PowerShellTelemetryOptOutState right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        return ValuesEqual(left.Machine, right.Machine) && ValuesEqual(left.CurrentUser, right.CurrentUser);
    }

    public static string? GetEffectiveValue(PowerShellTelemetryOptOutState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        return state.CurrentUser.Existed ? state.CurrentUser.Value : state.Machine.Value;
    }

    /// <summary>
    /// Comparison is ordinal and null-aware, so a null Value differs from an empty one and "String"
    /// differs from "string".
    /// </summary>
    private static bool ValuesEqual(
        PowerShellTelemetryEnvironmentValue left,
        PowerShellTelemetryEnvironmentValue right) =>
        left.Existed == right.Existed &&
        string.Equals(left.Value, right.Value, StringComparison.Ordinal) &&
        string.Equals(left.RegistryValueKind, right.RegistryValueKind, StringComparison.Ordinal);
}
