using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Devices;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Networking;

/// <summary>
/// One numbered subkey of the network adapter class and the adapter GUID (NetCfgInstanceId) it
/// holds; a subkey without a readable GUID has a null InterfaceId.
/// </summary>
internal sealed record InterruptModerationConfigurationMapRow(string SubKeyName, Guid? InterfaceId);

/// <summary>
/// Reads the standardized *InterruptModeration keyword of one adapter from the network class key:
/// the class-to-adapter mapping, the driver identity, the keyword's Ndi schema and its stored value,
/// and turns one held capture into an observation with hashed identities. As the inspection reader
/// it reports two back-to-back captures of one read-only session; its qualification stays the
/// interface's pending default.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsInterruptModerationConfigurationObservationReader : IInterruptModerationConfigurationObservationReader
{
    internal const string Keyword = "*InterruptModeration";
    /// <summary>
    /// Upper bound on all class subkeys, counted before non-index names are filtered out.
    /// </summary>
    private const int MaximumClassRows = 1024;
    /// <summary>
    /// Upper bound on the enum value names, checked before any of them is read.
    /// </summary>
    private const int MaximumEnumerationEntries = 16;

    /// <summary>
    /// A selected observation and the hash of all the material it was built from, so two captures
    /// can be compared beyond their logical value.
    /// </summary>
    internal sealed record Selected(InterruptModerationConfigurationObservation Observation, string MaterialSha256);

    internal static IReadOnlyList<InterruptModerationConfigurationMapRow> ReadMapping(
        RegistryKey networkClass,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(networkClass);
        var names = networkClass.GetSubKeyNames();
        if (names.Length > MaximumClassRows)
            throw new InvalidDataException("The network class holds more adapter rows than its bound.");
        var rows = new List<InterruptModerationConfigurationMapRow>();
        // Only four-digit index names are mapped. Ordinal order makes the mapping serialize
        // identically on every read, which the material hash relies on.
        foreach (var name in names.Where(IsClassIndex).OrderBy(name => name, StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            using var row = networkClass.OpenSubKey(name, writable: false);
            // A row that vanished or holds no parsable GUID is still recorded, with a null id.
            Guid? id = row?.GetValue("NetCfgInstanceId") is string text && Guid.TryParse(text, out var guid) ? guid : null;
            rows.Add(new InterruptModerationConfigurationMapRow(name, id));
        }
        return rows.AsReadOnly();
    }

    /// <summary>The one class subkey mapped to the adapter; none or several is a failure.</summary>
    internal static string SelectSubKeyName(IReadOnlyList<InterruptModerationConfigurationMapRow> mapping, Guid selected)
        => TrySelectSubKeyName(mapping, selected)
           ?? throw new KeyNotFoundException("The selected adapter is not mapped to exactly one network class row.");

    internal static InterruptModerationConfigurationFrame CaptureHeldNative(
        Guid selected,
        RegistryKey networkClass,
        RegistryKey key,
        string selectedName,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(networkClass);
        ArgumentNullException.ThrowIfNull(key);
        var started = DateTimeOffset.UtcNow;
        token.ThrowIfCancellationRequested();
        var reportedClass = networkClass.Name;
        // The name is read from the native handle and later compared with the reported name plus
        // the subkey.
        var nativeClass = NativeRegistryKeyNameReader.Read(networkClass.Handle, token);
        var mapping = ReadMapping(networkClass, token);
        // Null when the adapter maps to no row or to several.
        var current = TrySelectSubKeyName(mapping, selected);
        var context = AcquireContext(reportedClass, nativeClass);
        token.ThrowIfCancellationRequested();

        RegistryValueSnapshot parameterType = Missing;
        var enumeration = new List<InterruptModerationConfigurationEnumEntry>();
        string[] enumerationSubKeys = [];
        using (var parameter = key.OpenSubKey(@"Ndi\params\" + Keyword, writable: false))
        {
            if (parameter is not null)
            {
                parameterType = ExactRegistryValueStore.Capture(parameter, "type");
                using var values = parameter.OpenSubKey("enum", writable: false);
                if (values is not null)
                {
                    // Enum subkeys are recorded, and Select requires there to be none.
                    enumerationSubKeys = values.GetSubKeyNames();
                    var names = values.GetValueNames();
                    if (names.Length > MaximumEnumerationEntries)
                        throw new InvalidDataException("The keyword enumeration exceeds its bound.");
                    foreach (var name in names.OrderBy(name => name, StringComparer.Ordinal))
                    {
                        // The unnamed default value is not an enumeration entry.
                        if (name.Length == 0) continue;
                        enumeration.Add(new InterruptModerationConfigurationEnumEntry(name, ExactRegistryValueStore.Capture(values, name)));
                    }
                }
            }
        }

        var frame = new InterruptModerationConfigurationFrame(
            context,
            reportedClass,
            nativeClass,
            mapping,
            current,
            key.Name,
            NativeRegistryKeyNameReader.Read(key.Handle, token),
            ExactRegistryValueStore.Capture(key, "DriverDesc"),
            ExactRegistryValueStore.Capture(key, "ProviderName"),
            ExactRegistryValueStore.Capture(key, "DriverVersion"),
            parameterType,
            enumeration.AsReadOnly(),
            key.GetValueNames().Contains(Keyword, StringComparer.OrdinalIgnoreCase)
                ? ExactRegistryValueStore.CaptureRoundTripChecked(key, Keyword)
                : Missing,
            started,
            DateTimeOffset.UtcNow)
        {
            EnumerationSubKeys = enumerationSubKeys,
        };
        // The held handle must still be the row the mapping names, under the name it was opened by.
        if (!string.Equals(current, selectedName, StringComparison.Ordinal))
            throw new InvalidDataException("The held adapter key no longer is the selected mapping row.");
        return frame;
    }

    /// <summary>
    /// Checks one capture is the complete supported shape (the adapter mapped once to the held
    /// key, a REG_SZ enum keyword with exactly the values zero and one, and a stored canonical
    /// value) inside the clock bracket, and builds its observation.
    /// </summary>
    internal static Selected Select(
        Guid selected,
        InterruptModerationConfigurationFrame frame,
        DateTimeOffset beforeClock,
        DateTimeOffset afterClock)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Both key names must be exactly the class name, a backslash and the mapped subkey,
        // compared case-insensitively.
        if (frame.SelectedSubKeyName is not { } subKey ||
            TrySelectSubKeyName(frame.Mapping, selected) != subKey ||
            frame.ReportedKeyName is not { } reportedKey ||
            frame.NativeKeyName is not { } nativeKey ||
            !reportedKey.Equals(frame.ReportedClassName + "\\" + subKey, StringComparison.OrdinalIgnoreCase) ||
            !nativeKey.Equals(frame.NativeClassName + "\\" + subKey, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The selected adapter key is not the one mapped row of the network class.");
        // Value names are unique, so two entries that are each "0" or "1" means both are present.
        // The type string "enum" may be in any casing.
        if (frame.ParameterType is not { Existed: true, Kind: RegistryValueKind.String, Value.StringValue: { } type } ||
            !type.Equals("enum", StringComparison.OrdinalIgnoreCase) ||
            frame.EnumerationSubKeys.Count != 0 ||
            frame.Enumeration.Count != 2 ||
            frame.Enumeration.Any(entry => entry.Name is not ("0" or "1") ||
                entry.Value is not { Existed: true, Kind: RegistryValueKind.String, Value.StringValue: not null }))
            throw new NotSupportedException("The keyword schema is not the standardized zero/one enumeration.");
        if (frame.Value is not { Existed: true, Kind: RegistryValueKind.String, Value.StringValue: { } logical } ||
            logical is not ("0" or "1"))
            throw new NotSupportedException("The stored keyword value is not a canonical REG_SZ zero or one.");
        // Both bracket checks are made before any hashing.
        if (frame.FinishedAtUtc < frame.StartedAtUtc || afterClock < beforeClock)
            throw new InvalidDataException("The capture or its observation interval runs backwards.");

        var driver = Hash(Serialize(new { frame.DriverDescription, frame.ProviderName, frame.DriverVersion }));
        var observation = new InterruptModerationConfigurationObservation(
            Hash(frame.Context.Serialize()),
            Hash(Serialize(new { Adapter = selected.ToString("D"), SubKey = subKey, Reported = reportedKey.ToUpperInvariant(), Native = nativeKey.ToUpperInvariant() })),
            driver,
            Hash(Serialize(new { Keyword, Type = type.ToLowerInvariant() })),
            Hash(Serialize(frame.Enumeration)),
            Keyword,
            1,
            Convert.ToBase64String(Encoding.Unicode.GetBytes(logical + '\0')),
            logical,
            frame.Enumeration.Select(entry => entry.Name).ToArray(),
            beforeClock,
            afterClock);
        // Covers every captured field except the capture times, so two captures made at different
        // moments still hash equal when nothing changed.
        var material = Hash(Serialize(new
        {
            frame.Context,
            frame.ReportedClassName,
            frame.NativeClassName,
            frame.Mapping,
            frame.SelectedSubKeyName,
            frame.ReportedKeyName,
            frame.NativeKeyName,
            frame.DriverDescription,
            frame.ProviderName,
            frame.DriverVersion,
            frame.ParameterType,
            frame.Enumeration,
            frame.EnumerationSubKeys,
            frame.Value,
        }));
        return new Selected(observation, material);
    }

    /// <summary>
    /// Two captures under one read-only session; they must describe the same material, and the
    /// reported observation spans both. Every failure becomes a status, never an exception, except
    /// cancellation.
    /// </summary>
    public InterruptModerationConfigurationReadReport ReadSelected(Guid interfaceId, CancellationToken token = default)
    {
        var started = DateTimeOffset.UtcNow;
        // A failure report carries no observation and a capture count of zero.
        InterruptModerationConfigurationReadReport Report(InterruptModerationConfigurationReadStatus status, Exception? failure = null) =>
            new(status, null, started, DateTimeOffset.UtcNow, 0, failure?.GetType().Name, failure?.HResult,
                (failure as System.ComponentModel.Win32Exception)?.NativeErrorCode);
        try
        {
            using var session = WindowsInterruptModerationConfigurationPort.OpenNativeSession(interfaceId, writable: false, token);
            var first = Select(interfaceId, session.Capture(token), DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
            var second = Select(interfaceId, session.Capture(token), DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
            var finished = DateTimeOffset.UtcNow;
            // Any difference in the hashed material between the two captures fails the read, even
            // when both hold the same logical value.
            if (first.MaterialSha256 != second.MaterialSha256)
                return Report(InterruptModerationConfigurationReadStatus.ChangedDuringRead);
            if (finished < started)
                return Report(InterruptModerationConfigurationReadStatus.InvalidObservationInterval);
            // The second observation is kept, re-timed to span both captures.
            var observation = InterruptModerationConfigurationPolicy.Freeze(second.Observation with
            {
                StartedAtUtc = started,
                FinishedAtUtc = finished,
            });
            return new(InterruptModerationConfigurationReadStatus.Succeeded, observation, started, finished, 2, null, null, null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is the one exception that escapes as an exception.
            throw;
        }
        catch (PlatformNotSupportedException exception)
        {
            return Report(InterruptModerationConfigurationReadStatus.Unavailable, exception);
        }
        catch (NotSupportedException exception)
        {
            return Report(InterruptModerationConfigurationReadStatus.UnsupportedObservation, exception);
        }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidDataException)
        {
            // Mapping and shape failures mean the adapter key was not acquired.
            return Report(InterruptModerationConfigurationReadStatus.NotAcquired, exception);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            System.Security.SecurityException or System.ComponentModel.Win32Exception or ObjectDisposedException)
        {
            return Report(InterruptModerationConfigurationReadStatus.Unavailable, exception);
        }
    }

    private static string? TrySelectSubKeyName(IReadOnlyList<InterruptModerationConfigurationMapRow> mapping, Guid selected)
    {
        ArgumentNullException.ThrowIfNull(mapping);
        // Two matches are enough to tell exactly one from several.
        var rows = mapping.Where(row => row.InterfaceId == selected).Take(2).ToArray();
        return rows.Length == 1 ? rows[0].SubKeyName : null;
    }

    /// <summary>
    /// "0007" qualifies, while "Properties" and non-ASCII digits do not.
    /// </summary>
    private static bool IsClassIndex(string name) => name.Length == 4 && name.All(char.IsAsciiDigit);

    /// <summary>
    /// Stands for an absent value: not existing, with no kind and no value.
    /// </summary>
    private static readonly RegistryValueSnapshot Missing = new(false, null, null);

    /// <summary>
    /// Native context of the held class key: machine, Windows version, architecture, Registry view,
    /// execution and account-domain SIDs, and the hash of the class key's reported and native names.
    /// </summary>
    private static LocalMachineRegistryPreferenceContext AcquireContext(string reportedClass, string nativeClass)
    {
        var accounts = RegistryAccountContextReader.AcquireNative();
        accounts.Validate();
        var context = new LocalMachineRegistryPreferenceContext(
            "Native",
            Hash("machine:" + Environment.MachineName.ToUpperInvariant()),
            Environment.OSVersion.Version.ToString(),
            RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => "X64",
                Architecture.Arm64 => "Arm64",
                Architecture.X86 => "X86",
                Architecture.Arm => "Arm",
                _ => throw new PlatformNotSupportedException("The operating system architecture is not reviewed."),
            },
            Environment.Is64BitOperatingSystem ? LocalMachineRegistryView.Registry64 : LocalMachineRegistryView.Registry32,
            accounts.ExecutionSidSha256,
            accounts.AccountDomainSidSha256,
            Hash(Serialize(new { Reported = reportedClass.ToUpperInvariant(), Native = nativeClass.ToUpperInvariant() })));
        // The context is validated before it enters any frame.
        context.Validate();
        return context;
    }

    private static string Serialize<T>(T value) => JsonSerializer.Serialize(value);

    private static string Hash(string material) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
}
