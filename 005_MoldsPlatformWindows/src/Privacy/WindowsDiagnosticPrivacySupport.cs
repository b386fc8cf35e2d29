/*
 * Decides, from HKLM policy values, whether the CEIP, diagnostic-data and Windows Error Reporting
 * controls can be applied, detected or restored. The CEIP policy and the Internet Communication
 * error-reporting policy are captured as exact registry snapshots and sorted into four states by
 * strict classifiers. Each public method captures the live value and delegates to an internal
 * overload that takes a snapshot, so callers can supply their own. Restore preflights run before
 * any write and return a Blocked result, or null to let the restore proceed. Detection formatters
 * look values up in a saved LocalMachineRegistryPreferenceState by key path and value name.
 */
using Molds.Core.Domain;
using Molds.Core.Privacy;
using Molds.Platform.Windows.Registry;
using Microsoft.Win32;
using System.Globalization;

namespace Molds.Platform.Windows.Privacy;

internal static class WindowsDiagnosticPrivacySupport
{
    private const string CurrentVersionPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private const string CeipPolicyPath = @"SOFTWARE\Policies\Microsoft\SQMClient\Windows";
    private const string DiagnosticDataPolicyPath = @"SOFTWARE\Policies\Microsoft\Windows\DataCollection";
    private const string WindowsErrorReportingPolicyPath = @"SOFTWARE\Policies\Microsoft\Windows\Windows Error Reporting";
    private const string InternetCommunicationErrorReportingPolicyPath = @"SOFTWARE\Policies\Microsoft\PCHealth\ErrorReporting";

    /// <summary>
    /// True only when the live CEIPEnable value is a clean DWORD 0.
    /// </summary>
    public static bool IsCeipDisabledByPolicy()
    {
        return IsCeipDisabledByPolicy(CaptureCeipPolicy());
    }

    internal static bool IsCeipDisabledByPolicy(RegistryValueSnapshot policy)
    {
        return ClassifyCeipPolicy(policy) == CeipPolicyState.Disabled;
    }

    public static string? GetCeipUnavailableReason()
    {
        return GetCeipUnavailableReason(CaptureCeipPolicy());
    }

    internal static string? GetCeipUnavailableReason(RegistryValueSnapshot policy)
    {
        // An absent value or DWORD 0 allows writing, DWORD 1 means a policy forces participation,
        // and anything else, such as DWORD 2 or a string, is reported as unestablished.
        return ClassifyCeipPolicy(policy) switch
        {
            CeipPolicyState.Absent or CeipPolicyState.Disabled => null,
            CeipPolicyState.Enabled => "An active Windows policy forces Customer Experience Improvement Program participation, so the normal CEIP preference is not authoritative. No Registry value will be written.",
            _ => "The Windows CEIP policy could not be established as an absent value or a supported DWORD configuration. No Registry value will be written."
        };
    }

    public static OperationResult? GetCeipRestorePreflight(LocalMachineRegistryPreferenceState previousState)
    {
        ArgumentNullException.ThrowIfNull(previousState);
        return GetCeipRestorePreflight(previousState, CaptureCeipPolicy());
    }

    internal static OperationResult? GetCeipRestorePreflight(
        LocalMachineRegistryPreferenceState previousState,
        RegistryValueSnapshot policy)
    {
        ArgumentNullException.ThrowIfNull(previousState);

        // Only an absent policy lets restore continue; a Disabled (DWORD 0) policy, like an
        // Enabled one, falls to the last arm and is blocked with the active-policy message.
        return ClassifyCeipPolicy(policy) switch
        {
            CeipPolicyState.Absent => null,
            CeipPolicyState.Invalid => OperationResult.Blocked(
                "Restore blocked before mutation because the Windows CEIP policy could not be established as an absent value or a supported DWORD configuration. No Registry preference was changed."),
            _ => OperationResult.Blocked(
                "Restore blocked before mutation because an active Windows CEIP policy now controls participation. No Registry preference was changed; remove or change that external policy before retrying exact restore.")
        };
    }

    private static RegistryValueSnapshot CaptureCeipPolicy()
    {
        using RegistryKey? policy = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(CeipPolicyPath);
        // A missing policy key becomes a not-existed snapshot with no kind or value, which
        // ClassifyCeipPolicy maps to Absent.
        return policy is null ? new RegistryValueSnapshot(false, null, null) : ExactRegistryValueStore.Capture(policy, "CEIPEnable");
    }

    private enum CeipPolicyState
    {
        Absent,
        Disabled,
        Enabled,
        Invalid
    }

    /// <summary>
    /// Classification is strict: a snapshot that did not exist must also carry no kind or value,
    /// and one that exists must be a DWORD whose other typed fields are all null. For example,
    /// DWORD 0 gives Disabled, DWORD 1 gives Enabled, and DWORD 5 or a QWORD 0 gives Invalid.
    /// </summary>
    private static CeipPolicyState ClassifyCeipPolicy(RegistryValueSnapshot policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        if (!policy.Existed)
        {
            // A not-existed snapshot that still carries a kind or value is inconsistent, so it is
            // Invalid rather than Absent.
            return policy.Kind is null && policy.Value is null ? CeipPolicyState.Absent : CeipPolicyState.Invalid;
        }

        return policy.Kind == RegistryValueKind.DWord &&
               policy.Value is { StringValue: null, QWordValue: null, MultiStringValue: null, BinaryBase64: null } value
            ? value.DWordValue switch
            {
                0 => CeipPolicyState.Disabled,
                1 => CeipPolicyState.Enabled,
                _ => CeipPolicyState.Invalid
            }
            : CeipPolicyState.Invalid;
    }

    public static bool IsDiagnosticDataOffPolicy()
    {
        // ReadDword yields null for a missing key or value and for non-int data such as a QWORD or
        // the string "0", so only a stored DWORD 0 counts.
        int? policy = ReadDword(DiagnosticDataPolicyPath, "AllowTelemetry");
        return policy == 0;
    }

    public static string? GetDiagnosticDataUnavailableReason()
    {
        using RegistryKey? currentVersion = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(CurrentVersionPath);
        string? edition = currentVersion?.GetValue("EditionID", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        // A missing key or an unparsable build number leaves build at 0, and the evaluator
        // receives that 0 as it is.
        _ = int.TryParse(
            currentVersion?.GetValue("CurrentBuildNumber", null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString(),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out int build);
        // The raw AllowTelemetry DWORD, or null when it is absent or not a DWORD, is evaluated
        // together with the edition and build.
        int? policy = ReadDword(DiagnosticDataPolicyPath, "AllowTelemetry");
        DiagnosticDataPolicyCompatibilityResult result = DiagnosticDataPolicyCompatibility.Evaluate(
            edition,
            build,
            policy);
        return result.IsSupported ? null : result.Message;
    }

    public static string FormatDiagnosticDataDetection(
        LocalMachineRegistryPreferenceState state,
        bool desired)
    {
        ArgumentNullException.ThrowIfNull(state);

        // The lookup uses the saved state, not the live registry. A missing key or value gives a
        // null snapshot, which is passed on as not existing, not a DWORD and with no value.
        RegistryValueSnapshot? snapshot = FindSnapshot(
            state,
            DiagnosticDataPolicyPath,
            "AllowTelemetry");
        return DiagnosticPrivacyDetectionPresentation.FormatDiagnosticData(
            snapshot?.Existed == true,
            snapshot?.Kind == RegistryValueKind.DWord,
            snapshot?.Value?.DWordValue);
    }

    /// <summary>
    /// True only when the live DoReport value under the PCHealth policy key is a clean DWORD 0.
    /// </summary>
    public static bool IsWindowsErrorReportingDisabledByInternetCommunicationPolicy()
    {
        return IsWindowsErrorReportingDisabledByInternetCommunicationPolicy(CaptureErrorReportingPolicy());
    }

    internal static bool IsWindowsErrorReportingDisabledByInternetCommunicationPolicy(RegistryValueSnapshot policy)
    {
        return ClassifyErrorReportingPolicy(policy) == ErrorReportingPolicyState.Zero;
    }

    public static string? GetWindowsErrorReportingUnavailableReason()
    {
        return GetWindowsErrorReportingUnavailableReason(CaptureErrorReportingPolicy());
    }

    internal static string? GetWindowsErrorReportingUnavailableReason(RegistryValueSnapshot policy)
    {
        // Only an Invalid policy makes the control unavailable; DoReport 0 or 1, or no value at
        // all, lets it proceed.
        return ClassifyErrorReportingPolicy(policy) == ErrorReportingPolicyState.Invalid
            ? "The separate Internet Communication error-reporting policy could not be established as an absent value or a supported DWORD configuration. No Registry value will be written."
            : null;
    }

    public static OperationResult? GetWindowsErrorReportingRestorePreflight(LocalMachineRegistryPreferenceState previousState)
    {
        ArgumentNullException.ThrowIfNull(previousState);
        // When the saved state itself had Disabled set to DWORD 1, restore proceeds without
        // reading the live Internet Communication policy at all.
        if (HasSavedDisabledReportingPolicy(previousState))
            return null;

        return GetWindowsErrorReportingRestorePreflight(previousState, CaptureErrorReportingPolicy());
    }

    internal static OperationResult? GetWindowsErrorReportingRestorePreflight(
        LocalMachineRegistryPreferenceState previousState,
        RegistryValueSnapshot policy)
    {
        ArgumentNullException.ThrowIfNull(previousState);
        ArgumentNullException.ThrowIfNull(policy);
        if (HasSavedDisabledReportingPolicy(previousState))
            return null;

        // Without a saved Disabled value of 1, DoReport absent or 1 allows restore, DoReport 0
        // blocks it because the separate policy turns reporting off, and any other shape blocks it
        // as unestablished.
        return ClassifyErrorReportingPolicy(policy) switch
        {
            ErrorReportingPolicyState.Absent or ErrorReportingPolicyState.One => null,
            ErrorReportingPolicyState.Zero => OperationResult.Blocked(
                "Restore blocked before mutation because the separate Internet Communication policy now turns off Windows Error Reporting. No Registry preference was changed; remove or change that external policy before retrying exact restore."),
            _ => OperationResult.Blocked(
                "Restore blocked before mutation because the separate Internet Communication error-reporting policy could not be established as an absent value or a supported DWORD configuration. No Registry preference was changed.")
        };
    }

    /// <summary>
    /// Reuses the strict DoReport classifier on the saved Disabled snapshot, so only a saved clean
    /// DWORD 1 counts; a saved DWORD 0 or a missing entry returns false.
    /// </summary>
    private static bool HasSavedDisabledReportingPolicy(LocalMachineRegistryPreferenceState previousState)
    {
        RegistryValueSnapshot? snapshot = FindSnapshot(
            previousState,
            WindowsErrorReportingPolicyPath,
            "Disabled");
        return snapshot is not null && ClassifyErrorReportingPolicy(snapshot) == ErrorReportingPolicyState.One;
    }

    private static RegistryValueSnapshot CaptureErrorReportingPolicy()
    {
        using RegistryKey? policy = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(InternetCommunicationErrorReportingPolicyPath);
        // A missing PCHealth key is treated as an absent DoReport value.
        return policy is null ? new RegistryValueSnapshot(false, null, null) : ExactRegistryValueStore.Capture(policy, "DoReport");
    }

    private enum ErrorReportingPolicyState
    {
        Absent,
        Zero,
        One,
        Invalid
    }

    /// <summary>
    /// Follows the same strict rules as the CEIP classifier, with states named by value: a clean
    /// DWORD 0 is Zero, 1 is One, and every other existing shape is Invalid.
    /// </summary>
    private static ErrorReportingPolicyState ClassifyErrorReportingPolicy(RegistryValueSnapshot policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        if (!policy.Existed)
        {
            return policy.Kind is null && policy.Value is null ? ErrorReportingPolicyState.Absent : ErrorReportingPolicyState.Invalid;
        }

        return policy.Kind == RegistryValueKind.DWord &&
               policy.Value is { StringValue: null, QWordValue: null, MultiStringValue: null, BinaryBase64: null } value
            ? value.DWordValue switch
            {
                0 => ErrorReportingPolicyState.Zero,
                1 => ErrorReportingPolicyState.One,
                _ => ErrorReportingPolicyState.Invalid
            }
            : ErrorReportingPolicyState.Invalid;
    }

    public static string FormatWindowsErrorReportingDetection(
        LocalMachineRegistryPreferenceState state,
        bool desired)
    {
        ArgumentNullException.ThrowIfNull(state);

        RegistryValueSnapshot? snapshot = FindSnapshot(
            state,
            WindowsErrorReportingPolicyPath,
            "Disabled");
        // Combines the saved Disabled value with a fresh read of the live Internet Communication
        // policy, so the message can change even when the saved state does not.
        return DiagnosticPrivacyDetectionPresentation.FormatWindowsErrorReporting(
            snapshot?.Existed == true,
            snapshot?.Kind == RegistryValueKind.DWord,
            snapshot?.Value?.DWordValue,
            IsWindowsErrorReportingDisabledByInternetCommunicationPolicy());
    }

    /// <summary>
    /// Both lookups ignore case. SingleOrDefault returns null when nothing matches but throws
    /// InvalidOperationException if two keys or two values match the same name.
    /// </summary>
    private static RegistryValueSnapshot? FindSnapshot(
        LocalMachineRegistryPreferenceState state,
        string keyPath,
        string valueName)
    {
        LocalMachineRegistryKeyState? key = state.Keys.SingleOrDefault(
            item => string.Equals(item.KeyPath, keyPath, StringComparison.OrdinalIgnoreCase));
        return key?.Values.SingleOrDefault(
            item => string.Equals(item.ValueName, valueName, StringComparison.OrdinalIgnoreCase))?.Snapshot;
    }

    private static int? ReadDword(string keyPath, string valueName)
    {
        using RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);
        object? value = key?.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // Only a boxed int matches, which is how a REG_DWORD is returned; QWORD, string and binary
        // values give null.
        return value is int dword ? dword : null;
    }
}
