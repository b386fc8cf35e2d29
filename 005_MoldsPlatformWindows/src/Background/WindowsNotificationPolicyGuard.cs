/*
 * Reads Windows notification Group Policy values from HKCU and HKLM to decide whether toasts are
 * disabled by policy and whether restoring the user's ToastEnabled preference should be blocked.
 * Capture reads three policy values in each hive, through the live Registry or an injected reader,
 * and folds them into a NotificationPolicySnapshot. ClassifyPolicyValue turns each raw read into a
 * pair of flags, read succeeded and policy enabled. Each public method takes a fresh snapshot and
 * leaves the decision to NotificationPolicySafetyPolicy.
 */
using Microsoft.Win32;
using Molds.Core.Execution;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Background;

internal sealed class WindowsNotificationPolicyGuard
{
    /// <summary>
    /// Null when the public constructor is used, which sends ReadPolicy to the live Registry.
    /// Otherwise it is called with the hive name ("HKCU" or "HKLM"), key path and value name.
    /// </summary>
    private readonly Func<string, string, string, PolicyValueReadResult>? _readPolicy;

    private const string PushNotificationPolicyPath =
        @"Software\Policies\Microsoft\Windows\CurrentVersion\PushNotifications";

    private const string ExplorerPolicyPath =
        @"Software\Policies\Microsoft\Windows\Explorer";

    private const string NotificationPreferencePath =
        @"Software\Microsoft\Windows\CurrentVersion\PushNotifications";

    private const string NotificationPreferenceValue = "ToastEnabled";

    public WindowsNotificationPolicyGuard()
    {
    }

    internal WindowsNotificationPolicyGuard(Func<string, string, string, PolicyValueReadResult> readPolicy)
    {
        _readPolicy = readPolicy ?? throw new ArgumentNullException(nameof(readPolicy));
    }

    public bool IsToastEffectivelyDisabled()
    {
        return NotificationPolicySafetyPolicy.IsToastEffectivelyDisabled(Capture());
    }

    public string? GetUnavailableReason()
    {
        // Null only when all six reads succeeded. Each call re-reads the Registry.
        return Capture().PolicyReadComplete
            ? null
            : "Windows notification policy ownership could not be verified safely. No " +
                "Registry preference was changed; retry after policy access is available.";
    }

    /// <summary>
    /// Returns null when the restore may proceed. Otherwise it returns a Blocked result. The single
    /// snapshot serves both the decision and the choice of message, so both see the same reads.
    /// </summary>
    public OperationResult? ValidateManualRestore(CurrentUserRegistryPreferenceState previousState)
    {
        ArgumentNullException.ThrowIfNull(previousState);

        var intent = ResolveRestoreIntent(previousState);
        var snapshot = Capture();
        if (!NotificationPolicySafetyPolicy.ShouldBlockManualRestore(snapshot, intent))
        {
            return null;
        }

        return snapshot.PolicyReadComplete
            ? OperationResult.Blocked(
                "Restore blocked before mutation because an active Windows notification policy " +
                "still controls toast notifications. No Registry preference was changed; remove " +
                "or change that external policy before retrying exact restore.")
            : OperationResult.Blocked(
                "Restore blocked before mutation because Windows notification policy ownership " +
                "could not be verified safely. No Registry preference was changed; retry after " +
                "policy access is available.");
    }

    internal static NotificationPreferenceRestoreIntent ResolveRestoreIntent(
        CurrentUserRegistryPreferenceState previousState)
    {
        ArgumentNullException.ThrowIfNull(previousState);

        // Matches the PushNotifications key path and the ToastEnabled name case-insensitively.
        // SingleOrDefault throws if more than one matching value turns up across matching keys.
        var value = previousState.Keys
            .Where(key => string.Equals(
                key.KeyPath,
                NotificationPreferencePath,
                StringComparison.OrdinalIgnoreCase))
            .SelectMany(key => key.Values)
            .SingleOrDefault(value => string.Equals(
                value.ValueName,
                NotificationPreferenceValue,
                StringComparison.OrdinalIgnoreCase));

        // An absent entry, or one recorded as not existing, maps to EnabledOrOsManaged.
        if (value is null || !value.Snapshot.Existed)
        {
            return NotificationPreferenceRestoreIntent.EnabledOrOsManaged;
        }

        // For example, DWord 0 gives ExplicitlyDisabled, DWord 1 or 5 gives EnabledOrOsManaged,
        // and a String value or a DWord with no data gives Unknown.
        return value.Snapshot.Kind == RegistryValueKind.DWord &&
            value.Snapshot.Value?.DWordValue is { } dword
                ? dword == 0
                    ? NotificationPreferenceRestoreIntent.ExplicitlyDisabled
                    : NotificationPreferenceRestoreIntent.EnabledOrOsManaged
                : NotificationPreferenceRestoreIntent.Unknown;
    }

    internal NotificationPolicySnapshot Capture()
    {
        var hkcuNoToast = ReadPolicy(
            "HKCU",
            PushNotificationPolicyPath,
            "NoToastApplicationNotification");
        var hklmNoToast = ReadPolicy(
            "HKLM",
            PushNotificationPolicyPath,
            "NoToastApplicationNotification");
        var hkcuNoLockScreenToast = ReadPolicy(
            "HKCU",
            PushNotificationPolicyPath,
            "NoToastApplicationNotificationOnLockScreen");
        var hklmNoLockScreenToast = ReadPolicy(
            "HKLM",
            PushNotificationPolicyPath,
            "NoToastApplicationNotificationOnLockScreen");
        var hkcuNoNotificationCenter = ReadPolicy(
            "HKCU",
            ExplorerPolicyPath,
            "DisableNotificationCenter");
        var hklmNoNotificationCenter = ReadPolicy(
            "HKLM",
            ExplorerPolicyPath,
            "DisableNotificationCenter");

        // Completeness is true only when every read succeeded. A failed read also reports
        // IsEnabled false, so only this flag tells a failure apart from an unset policy.
        return new NotificationPolicySnapshot(
            hkcuNoToast.ReadSucceeded &&
            hklmNoToast.ReadSucceeded &&
            hkcuNoLockScreenToast.ReadSucceeded &&
            hklmNoLockScreenToast.ReadSucceeded &&
            hkcuNoNotificationCenter.ReadSucceeded &&
            hklmNoNotificationCenter.ReadSucceeded,
            hkcuNoToast.IsEnabled,
            hklmNoToast.IsEnabled,
            hkcuNoLockScreenToast.IsEnabled,
            hklmNoLockScreenToast.IsEnabled,
            hkcuNoNotificationCenter.IsEnabled,
            hklmNoNotificationCenter.IsEnabled);
    }

    /// <summary>
    /// Any hive string other than "HKCU" is read from LocalMachine.
    /// </summary>
    private PolicyValueReadResult ReadPolicy(string hive, string keyPath, string valueName) =>
        _readPolicy is null
            ? ReadPolicyDword(
                hive == "HKCU" ? Microsoft.Win32.Registry.CurrentUser : Microsoft.Win32.Registry.LocalMachine,
                keyPath,
                valueName)
            : _readPolicy(hive, keyPath, valueName);

    internal static PolicyValueReadResult ClassifyPolicyValue(bool existed, RegistryValueKind? kind, object? value)
    {
        // A missing value counts as a successful "not enabled" read only when kind and value are
        // both null, which is what ReadPolicyDword passes.
        if (!existed)
        {
            return new PolicyValueReadResult(
                ReadSucceeded: kind is null && value is null,
                IsEnabled: false);
        }

        // The Registry returns DWORD data as int. DWord 1 gives succeeded and enabled, and DWord 0
        // gives succeeded and not enabled. DWord 2, or a String "1", counts as a failed read.
        return kind != RegistryValueKind.DWord || value is not int dword || dword is not (0 or 1)
            ? new PolicyValueReadResult(ReadSucceeded: false, IsEnabled: false)
            : new PolicyValueReadResult(ReadSucceeded: true, IsEnabled: dword == 1);
    }

    private static PolicyValueReadResult ReadPolicyDword(
        RegistryKey hive,
        string keyPath,
        string valueName)
    {
        try
        {
            using var key = hive.OpenSubKey(keyPath);
            // Checking the value names first separates an absent value from a present one, and a
            // missing key is treated the same as a missing value.
            if (key is null ||
                !key.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase))
            {
                return ClassifyPolicyValue(existed: false, kind: null, value: null);
            }

            var kind = key.GetValueKind(valueName);
            var value = key.GetValue(
                valueName,
                defaultValue: null,
                RegistryValueOptions.DoNotExpandEnvironmentNames);
            return ClassifyPolicyValue(existed: true, kind, value);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // IO, access and security errors become a failed read rather than an exception, so the
            // snapshot reports itself incomplete. Other exceptions still propagate.
            return new PolicyValueReadResult(ReadSucceeded: false, IsEnabled: false);
        }
    }

    internal sealed record PolicyValueReadResult(bool ReadSucceeded, bool IsEnabled);
}
