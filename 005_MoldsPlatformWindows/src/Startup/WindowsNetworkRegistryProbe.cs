/*
 * Reads receive side scaling (RSS) state for network adapters from the 64-bit view of the local
 * machine registry. It returns either a sorted, validated snapshot or null with a short reason
 * string. The capture walks the numbered adapter subkeys under the class branch, reads each
 * adapter's interface GUID and applies an optional filter. It then reads the *RSS keyword and
 * looks up a display name under the connection tree, falling back to DriverDesc and then to the
 * GUID text. Any registry access exception stops the whole capture, and the reason names the step,
 * the subkey or GUID, and the exception type. Cancellation throws instead of returning null.
 */
using System.Globalization;
using System.Security;
using System.Security.AccessControl;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Molds.Platform.Windows.Networking;

namespace Molds.Platform.Windows.Startup;

[SupportedOSPlatform("windows10.0.19041")]
internal static class WindowsNetworkRegistryProbe
{
    /// <summary>
    /// Root of the driver branch whose subkeys are enumerated; it is opened with enumerate-only
    /// rights.
    /// </summary>
    private const string NetworkAdapterClassPath = @"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}";
    /// <summary>
    /// Prefix for the per-interface keys; ReadConnectionName appends "\{guid}\Connection" to it.
    /// </summary>
    private const string NetworkConnectionRoot = @"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}";

    /// <summary>
    /// Applies no interface filter and discards the reason, so a null result here carries no
    /// explanation.
    /// </summary>
    public static ReceiveSideScalingSnapshot? CaptureReceiveSideScaling(CancellationToken cancellationToken)
    {
        return CaptureReceiveSideScaling(cancellationToken, null, out _);
    }

    public static ReceiveSideScalingSnapshot? CaptureReceiveSideScaling(CancellationToken cancellationToken, out string inconclusiveReason)
    {
        return CaptureReceiveSideScaling(cancellationToken, null, out inconclusiveReason);
    }

    /// <summary>
    /// A null or empty target set means every adapter is considered, while a non-empty set skips
    /// adapters whose NetCfgInstanceId is not in it. The reason is an empty string whenever a
    /// snapshot is returned.
    /// </summary>
    public static ReceiveSideScalingSnapshot? CaptureReceiveSideScaling(
        CancellationToken cancellationToken,
        IReadOnlySet<Guid>? targetInterfaceIds,
        out string inconclusiveReason)
    {
        inconclusiveReason = string.Empty;
        return CaptureReceiveSideScalingCore(cancellationToken, targetInterfaceIds, out inconclusiveReason);
    }

    private static ReceiveSideScalingSnapshot? CaptureReceiveSideScalingCore(
        CancellationToken cancellationToken)
    {
        return CaptureReceiveSideScalingCore(cancellationToken, null, out _);
    }

    private static ReceiveSideScalingSnapshot? CaptureReceiveSideScalingCore(
        CancellationToken cancellationToken,
        IReadOnlySet<Guid>? targetInterfaceIds,
        out string inconclusiveReason)
    {
        inconclusiveReason = string.Empty;
        // Cancellation surfaces as OperationCanceledException, never as an inconclusive null.
        cancellationToken.ThrowIfCancellationRequested();
        RegistryKey? classRoot;

        try
        {
            classRoot = OpenLocalMachineSubKey(
                NetworkAdapterClassPath,
                RegistryRights.EnumerateSubKeys);
        }
        catch (Exception exception) when (IsRegistryAccessException(exception))
        {
            // Neither a subkey nor a GUID is passed, so the reason looks like
            // "OpenClassRoot.SecurityException".
            inconclusiveReason = FormatRegistryExceptionReason("OpenClassRoot", null, null, exception);
            return null;
        }

        // Disposing through using is allowed on a null key; the missing branch is then reported by
        // the check inside.
        using (classRoot)
        {
            if (classRoot is null)
            {
                inconclusiveReason = "NetworkClassRegistryMissing";
                return null;
            }

            var adapters = new List<ReceiveSideScalingAdapter>();
            // These two flags record whether any adapter had *RSS and whether any of those values
            // could not be read; CompleteReceiveSideScalingSnapshot picks its reason from them.
            var sawRssKeyword = false;
            var sawInconclusiveRssKeyword = false;
            // Enumerate only the adapter class branch. The Network\{GUID} tree contains
            // connection identity metadata, not driver-owned RSS configuration.
            string[] subKeyNames;
            try
            {
                subKeyNames = classRoot.GetSubKeyNames();
            }
            catch (Exception exception) when (IsRegistryAccessException(exception))
            {
                inconclusiveReason = FormatRegistryExceptionReason("EnumerateClassRoot", null, null, exception);
                return null;
            }

            foreach (var subKeyName in subKeyNames)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Adapter instance subkeys have numeric names; other subkeys such as Properties
                // are not adapters and may deny query access.
                if (!int.TryParse(subKeyName, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                {
                    // NumberStyles.None accepts plain digits only, so "0001" passes while
                    // "Properties", "-1", " 1" and numbers beyond int range are skipped.
                    continue;
                }

                RegistryKey? adapterKey;

                try
                {
                    // Only QueryValues is requested, and a failure to open any numbered adapter
                    // aborts the entire capture rather than skipping that adapter.
                    adapterKey = classRoot.OpenSubKey(
                        subKeyName,
                        RegistryKeyPermissionCheck.ReadSubTree,
                        RegistryRights.QueryValues);
                }
                catch (Exception exception) when (IsRegistryAccessException(exception))
                {
                    inconclusiveReason = FormatRegistryExceptionReason("OpenAdapterSubkeyIdentityUnknown", subKeyName, null, exception);
                    return null;
                }

                using (adapterKey)
                {
                    // A subkey that was listed but cannot be found at open time also aborts, for
                    // example with "OpenAdapterSubkeyIdentityUnknown.0003.Missing".
                    if (adapterKey is null)
                    {
                        inconclusiveReason = $"OpenAdapterSubkeyIdentityUnknown.{subKeyName}.Missing";
                        return null;
                    }

                    string? rawInterfaceId;

                    try
                    {
                        rawInterfaceId = adapterKey.GetValue("NetCfgInstanceId", null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
                    }
                    catch (Exception exception) when (IsRegistryAccessException(exception))
                    {
                        inconclusiveReason = FormatRegistryExceptionReason("ReadNetCfgInstanceId", subKeyName, null, exception);
                        return null;
                    }
                    // Adapters with a missing, unparsable or all-zero instance GUID are skipped
                    // silently and add no reason.
                    if (!Guid.TryParse(
                        rawInterfaceId,
                        out var interfaceGuid) ||
                        interfaceGuid == Guid.Empty)
                    {
                        continue;
                    }

                    // The filter is applied before *RSS is read, so adapters outside the target
                    // set never set either flag.
                    if (targetInterfaceIds is not null && targetInterfaceIds.Count > 0 && !targetInterfaceIds.Contains(interfaceGuid))
                    {
                        continue;
                    }

                    object? rawRss;

                    try
                    {
                        rawRss = adapterKey.GetValue("*RSS", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    }
                    catch (Exception exception) when (IsRegistryAccessException(exception))
                    {
                        inconclusiveReason = FormatRegistryExceptionReason("ReadRssKeyword", subKeyName, interfaceGuid, exception);
                        return null;
                    }
                    // An adapter with no *RSS value is skipped and does not count as having the
                    // keyword.
                    if (rawRss is null)
                    {
                        continue;
                    }

                    sawRssKeyword = true;
                    var rssEnabled = TryReadBooleanKeyword(rawRss);

                    // An unreadable value voids the final snapshot, but scanning continues, so a
                    // later access error can still replace the reason.
                    if (rssEnabled is null)
                    {
                        sawInconclusiveRssKeyword = true;
                        continue;
                    }

                    // A missing connection key yields a null name with an empty reason; only an
                    // access exception aborts the capture.
                    var connectionName = ReadConnectionName(interfaceGuid, out var connectionNameInconclusiveReason);

                    if (!string.IsNullOrWhiteSpace(connectionNameInconclusiveReason))
                    {
                        inconclusiveReason = connectionNameInconclusiveReason;
                        return null;
                    }

                    // Fallback order: connection Name, then DriverDesc, then the GUID in "D" form.
                    // For example, an empty Name and a DriverDesc of "X" give "X".
                    if (string.IsNullOrWhiteSpace(connectionName))
                    {
                        connectionName = adapterKey.GetValue(
                            "DriverDesc",
                            null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames)
                            ?.ToString();
                    }

                    if (string.IsNullOrWhiteSpace(connectionName))
                    {
                        connectionName = interfaceGuid.ToString("D");
                    }

                    // The description is read separately from the name fallback and becomes an
                    // empty string when absent; the fourth argument is always the literal
                    // "Unknown".
                    adapters.Add(
                        new ReceiveSideScalingAdapter(
                            interfaceGuid,
                            connectionName,
                            adapterKey.GetValue(
                                "DriverDesc",
                                null,
                                RegistryValueOptions.DoNotExpandEnvironmentNames)
                                ?.ToString() ?? string.Empty,
                            "Unknown",
                            rssEnabled.Value));
                }
            }

            return CompleteReceiveSideScalingSnapshot(adapters, sawRssKeyword, sawInconclusiveRssKeyword, out inconclusiveReason);
        }
    }

    /// <summary>
    /// Turns the collected adapters into a result. Reasons are ranked so that an unsupported
    /// encoding wins over "NoReadableRssAdapters", which wins over "NoStandardRssKeyword".
    /// </summary>
    private static ReceiveSideScalingSnapshot? CompleteReceiveSideScalingSnapshot(
        List<ReceiveSideScalingAdapter> adapters,
        bool sawRssKeyword,
        bool sawInconclusiveRssKeyword,
        out string inconclusiveReason)
    {
        inconclusiveReason = string.Empty;

        // A single unreadable *RSS value rejects the snapshot even when other adapters were read
        // successfully.
        if (!sawRssKeyword || sawInconclusiveRssKeyword || adapters.Count == 0)
        {
            inconclusiveReason = sawInconclusiveRssKeyword
                ? "UnsupportedRssKeywordEncoding"
                : sawRssKeyword
                    ? "NoReadableRssAdapters"
                    : "NoStandardRssKeyword";
            return null;
        }

        // Adapters are sorted by name using a case-insensitive ordinal comparison, so "ethernet 2"
        // comes before "Wi-Fi".
        var snapshot = new ReceiveSideScalingSnapshot(
            adapters
                .OrderBy(
                    static adapter => adapter.Name,
                    StringComparer.OrdinalIgnoreCase)
                .ToArray());

        try
        {
            // Only InvalidDataException from validation is turned into a reason; any other
            // exception propagates to the caller.
            ReceiveSideScalingStore.ValidateSnapshot(snapshot, false);
        }
        catch (InvalidDataException)
        {
            inconclusiveReason = "AmbiguousOrIncompleteRssRegistrySnapshot";
            return null;
        }

        return snapshot;
    }

    /// <summary>
    /// Accepts DWORD (int) or QWORD (long) values of 0 or 1, plus recognised strings. Any other
    /// number, such as 2, and other value kinds, such as binary or multi-string, give null.
    /// </summary>
    private static bool? TryReadBooleanKeyword(object rawValue)
    {
        switch (rawValue)
        {
            case int int32 when int32 is 0 or 1:
                return int32 == 1;
            case long int64 when int64 is 0 or 1:
                return int64 == 1;
            case string text:
            {
                // Surrounding whitespace is removed and words are compared case-insensitively, so
                // " Enabled " returns true.
                var normalized = text.Trim();

                if (normalized.Equals("0", StringComparison.OrdinalIgnoreCase) ||
                    normalized.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                    normalized.Equals("disabled", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (normalized.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                    normalized.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                    normalized.Equals("enabled", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Also catches integer spellings such as "01", "+1" or "-0"; " 2" still yields
                // null.
                if (int.TryParse(
                    normalized,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var parsedInteger) &&
                    parsedInteger is 0 or 1)
                {
                    return parsedInteger == 1;
                }

                return null;
            }
            default:
                return null;
        }
    }

    private static string? ReadConnectionName(
        Guid interfaceGuid,
        out string inconclusiveReason)
    {
        inconclusiveReason = string.Empty;

        // The doubled braces in the verbatim interpolated string emit literal braces, giving
        // ...\{xxxxxxxx-xxxx-...}\Connection.
        var path =
            $@"{NetworkConnectionRoot}\{{{interfaceGuid:D}}}\Connection";

        RegistryKey? connectionKey;

        try
        {
            connectionKey = OpenLocalMachineSubKey(
                path,
                RegistryRights.QueryValues);
        }
        catch (Exception exception) when (IsRegistryAccessException(exception))
        {
            inconclusiveReason = FormatRegistryExceptionReason(
                "ReadConnectionName",
                null,
                interfaceGuid,
                exception);
            return null;
        }

        // A missing key or missing Name value gives null, and the caller then falls back to
        // DriverDesc.
        using (connectionKey)
        {
            return
                connectionKey?.GetValue(
                    "Name",
                    null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
        }
    }

    /// <summary>
    /// Always opens the 64-bit view regardless of process bitness. The base key is disposed after
    /// the open, the returned subkey belongs to the caller, and the result is null when the path
    /// does not exist.
    /// </summary>
    private static RegistryKey? OpenLocalMachineSubKey(string path, RegistryRights rights)
    {
        using var rootKey = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);

        return rootKey.OpenSubKey(
            path,
            RegistryKeyPermissionCheck.ReadSubTree,
            rights);
    }

    /// <summary>
    /// Only these three exception types become inconclusive reasons; any other exception escapes
    /// the capture.
    /// </summary>
    private static bool IsRegistryAccessException(Exception exception) =>
        exception is SecurityException or UnauthorizedAccessException or System.IO.IOException;

    /// <summary>
    /// A subkey name takes precedence over a GUID. For example, ("ReadRssKeyword", "0003", guid,
    /// UnauthorizedAccessException) gives "ReadRssKeyword.0003.UnauthorizedAccessException".
    /// </summary>
    private static string FormatRegistryExceptionReason(string operation, string? subKeyName, Guid? interfaceGuid, Exception exception)
    {
        var exceptionName = exception.GetType().Name;

        if (!string.IsNullOrWhiteSpace(subKeyName))
        {
            return $"{operation}.{subKeyName}.{exceptionName}";
        }

        if (interfaceGuid is { } guid)
        {
            return $"{operation}.{guid:D}.{exceptionName}";
        }

        return $"{operation}.{exceptionName}";
    }
}
