using System.Diagnostics;
using System.Management;
using System.Runtime.Versioning;
using Molds.Application.Bios;

namespace Molds.Platform.Windows.Bios;

/// <summary>
/// The OEM firmware interfaces MOLDS reads on Windows: the Dell, Lenovo and HP BIOS WMI classes.
/// They are read-only here: each one discovers and enumerates attributes, and none stages or
/// commits a value.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsBiosProviders
{
    /// <summary>One reader per supported OEM interface; an interface absent on this PC discovers as not present.</summary>
    public static IReadOnlyList<IBiosSettingsProvider> CreateReadOnly() =>
    [
        new WmiBiosSettingsReader(
            "dell-wmi-base-config", "Dell BIOS WMI", @"root\dcim\sysman\biosattributes", "EnumerationAttribute",
            item => Attribute(item, "AttributeName", First(item, "CurrentValue"), Strings(item, "PossibleValue"), Flag(item, "IsReadonly"))),
        new WmiBiosSettingsReader(
            "lenovo-wmi-bios-setting", "Lenovo BIOS WMI", @"root\wmi", "Lenovo_BiosSetting",
            LenovoAttribute),
        new WmiBiosSettingsReader(
            "hp-wmi-instrumented-bios", "HP Instrumented BIOS", @"root\HP\InstrumentedBIOS", "HP_BIOSEnumeration",
            item => Attribute(item, "Name", Text(item, "CurrentValue") ?? Text(item, "Value"), Strings(item, "PossibleValues"), Flag(item, "IsReadOnly"))),
    ];

    /// <summary>
    /// Catalogue entries mapped to documented OEM attribute names. A mapping needs a documented
    /// source for the attribute and each value; none is documented for this build, so no setting
    /// is read through an OEM interface and every setting keeps the firmware-setup guide.
    /// </summary>
    public static IReadOnlyList<BiosAttributeMapping> DocumentedMappings { get; } = [];

    /// <summary>
    /// An item whose name property is missing or blank yields null, and Query drops it. A null
    /// current value gives a representation such as "Name=".
    /// </summary>
    private static BiosProviderAttribute? Attribute(ManagementBaseObject item, string nameProperty, string? current, IReadOnlyList<string> allowed, bool readOnly)
        => Text(item, nameProperty) is { } name
            ? new BiosProviderAttribute
            {
                Name = name,
                CurrentValue = current,
                AllowedValues = allowed,
                NativeRepresentation = $"{name}={current}",
                IsReadOnly = readOnly,
            }
            : null;

    /// <summary>Lenovo packs one setting as "Name,Value" with an optional ";[Optional:A,B]" list.</summary>
    private static BiosProviderAttribute? LenovoAttribute(ManagementBaseObject item)
    {
        var setting = Text(item, "CurrentSetting");
        // No comma, or a comma at index 0 (an empty name), rejects the item.
        var comma = setting?.IndexOf(',') ?? -1;
        if (setting is null || comma <= 0)
        {
            return null;
        }

        var rest = setting[(comma + 1)..];
        var semicolon = rest.IndexOf(';');
        // The value runs from the first comma to the first semicolon. For example,
        // "BootMode,UEFI;[Optional:UEFI,Legacy]" gives the value "UEFI" and the allowed values
        // UEFI and Legacy.
        var value = semicolon < 0 ? rest : rest[..semicolon];
        var allowed = Array.Empty<string>();
        const string optional = "[Optional:";
        var start = rest.IndexOf(optional, StringComparison.OrdinalIgnoreCase);
        // The list is searched in all of rest, and it counts only when a closing "]" follows it.
        // Otherwise no allowed values are reported.
        if (start >= 0 && rest.IndexOf(']', start) is var end and > 0)
        {
            allowed = rest[(start + optional.Length)..end].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        // IsReadOnly is left unset here. The representation keeps the whole raw setting string,
        // unlike the name=value form of the other providers.
        return new BiosProviderAttribute
        {
            Name = setting[..comma].Trim(),
            CurrentValue = value.Trim(),
            AllowedValues = allowed,
            NativeRepresentation = setting,
        };
    }

    /// <summary>
    /// Only non-blank strings count. Arrays and other types read as null.
    /// </summary>
    private static string? Text(ManagementBaseObject item, string property)
        => Value(item, property) is string text && !string.IsNullOrWhiteSpace(text) ? text.Trim() : null;

    /// <summary>
    /// A Dell value may arrive as an array, and its first element is taken. An empty array gives
    /// null.
    /// </summary>
    private static string? First(ManagementBaseObject item, string property)
        => Value(item, property) switch
        {
            string[] values => values.FirstOrDefault(),
            string text => text,
            _ => null,
        };

    /// <summary>
    /// A single string that is not an array yields an empty list.
    /// </summary>
    private static IReadOnlyList<string> Strings(ManagementBaseObject item, string property)
        => Value(item, property) is string[] values ? values.Where(v => !string.IsNullOrWhiteSpace(v)).ToArray() : [];

    /// <summary>
    /// A missing property reads as false, and any other value counts as true when it is non-zero.
    /// </summary>
    private static bool Flag(ManagementBaseObject item, string property)
        => Value(item, property) switch
        {
            bool flag => flag,
            null => false,
            var number => Convert.ToInt64(number, System.Globalization.CultureInfo.InvariantCulture) != 0,
        };

    /// <summary>
    /// The indexer throws ManagementException for a property the class lacks. That reads as null,
    /// so layout differences between classes do not fail an item.
    /// </summary>
    private static object? Value(ManagementBaseObject item, string property)
    {
        try
        {
            return item[property];
        }
        catch (ManagementException)
        {
            return null;
        }
    }

    /// <summary>Reads one OEM WMI class; an absent namespace or class means the interface is not present.</summary>
    private sealed class WmiBiosSettingsReader(
        string providerId,
        string displayName,
        string scopePath,
        string className,
        Func<ManagementBaseObject, BiosProviderAttribute?> read) : IBiosSettingsReader
    {
        /// <summary>
        /// One bound covers connecting, getting the class and enumerating instances.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        public string ProviderId => providerId;

        public async Task<BiosProviderDiscovery> DiscoverAsync(CancellationToken cancellationToken)
        {
            var watch = Stopwatch.StartNew();
            // WMI calls block, so the probe runs on the thread pool. A token cancelled before it
            // starts throws out of DiscoverAsync instead of reporting Cancelled.
            var failure = await Task.Run(() => Probe(), cancellationToken).ConfigureAwait(false);
            // Any classified failure, access denied included, reports not present, with the kind
            // kept in Failure. WritesQualified is always false.
            return new BiosProviderDiscovery
            {
                ProviderId = providerId,
                DisplayName = displayName,
                Version = string.Empty,
                IsPresent = failure == BiosProviderFailureKind.None,
                Capabilities = BiosProviderCapabilities.Discover | BiosProviderCapabilities.Enumerate | BiosProviderCapabilities.Read,
                WritesQualified = false,
                Evidence = $@"WMI {scopePath}:{className}",
                Limitation = "Read-only: MOLDS does not write through this interface.",
                Failure = failure,
                Duration = watch.Elapsed,
            };
        }

        public async Task<BiosProviderReadResult> EnumerateAsync(CancellationToken cancellationToken)
        {
            var watch = Stopwatch.StartNew();
            try
            {
                // The token stops the task before it starts and is checked between items. Both
                // paths end in the OperationCanceledException handler.
                var attributes = await Task.Run(() => Query(cancellationToken), cancellationToken).ConfigureAwait(false);
                return new BiosProviderReadResult
                {
                    ProviderId = providerId,
                    Attributes = attributes,
                    ReadUtc = DateTimeOffset.UtcNow,
                    Duration = watch.Elapsed,
                };
            }
            catch (OperationCanceledException)
            {
                return Failed(BiosProviderFailureKind.Cancelled, "The read was cancelled.", watch.Elapsed);
            }
            catch (Exception exception) when (exception is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
            {
                // Exception types outside this filter propagate to the caller.
                return Failed(Classify(exception), exception.Message, watch.Elapsed);
            }
        }

        private BiosProviderReadResult Failed(BiosProviderFailureKind failure, string detail, TimeSpan duration) => new()
        {
            ProviderId = providerId,
            Failure = failure,
            Detail = detail,
            ReadUtc = DateTimeOffset.UtcNow,
            Duration = duration,
        };

        private BiosProviderFailureKind Probe()
        {
            try
            {
                // Getting the class proves that the namespace and class exist, without enumerating
                // any instances.
                using var management = new ManagementClass(Scope(), new ManagementPath(className), new ObjectGetOptions { Timeout = Timeout });
                management.Get();
                return BiosProviderFailureKind.None;
            }
            catch (Exception exception) when (exception is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
            {
                return Classify(exception);
            }
        }

        private IReadOnlyList<BiosProviderAttribute> Query(CancellationToken cancellationToken)
        {
            // ReturnImmediately with Rewindable false gives a forward-only stream, which the
            // single foreach reads once.
            using var searcher = new ManagementObjectSearcher(Scope(), new ObjectQuery("SELECT * FROM " + className),
                new System.Management.EnumerationOptions { Timeout = Timeout, ReturnImmediately = true, Rewindable = false });
            using var results = searcher.Get();
            var attributes = new List<BiosProviderAttribute>();
            foreach (ManagementBaseObject item in results)
            {
                // Each item is disposed after it is read, including when cancellation throws in
                // the middle of the loop.
                using (item)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (read(item) is { } attribute)
                    {
                        attributes.Add(attribute);
                    }
                }
            }

            return attributes;
        }

        private ManagementScope Scope() => new(scopePath, new ConnectionOptions { Timeout = Timeout });

        /// <summary>
        /// The COM HRESULT is the invalid-namespace status arriving as a COMException rather than a
        /// ManagementException.
        /// </summary>
        private static BiosProviderFailureKind Classify(Exception exception) => exception switch
        {
            UnauthorizedAccessException => BiosProviderFailureKind.AccessDenied,
            ManagementException { ErrorCode: ManagementStatus.InvalidNamespace or ManagementStatus.InvalidClass or ManagementStatus.NotFound }
                => BiosProviderFailureKind.NotPresent,
            ManagementException { ErrorCode: ManagementStatus.AccessDenied } => BiosProviderFailureKind.AccessDenied,
            ManagementException { ErrorCode: ManagementStatus.Timedout } => BiosProviderFailureKind.Timeout,
            ManagementException { ErrorCode: ManagementStatus.NotSupported } => BiosProviderFailureKind.NotSupported,
            System.Runtime.InteropServices.COMException { HResult: unchecked((int)0x8004100E) } => BiosProviderFailureKind.NotPresent,
            _ => BiosProviderFailureKind.Unknown,
        };
    }
}
