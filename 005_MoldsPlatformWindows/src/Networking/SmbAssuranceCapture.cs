/*
 * Reads four SMB client cache limits from the WMI SMB client configuration and turns them into a
 * checked snapshot with the times taken before and after the read. Capture calls an injected
 * acquisition function between two clock readings. By default that function is ReadNative, which
 * runs the GetConfiguration method under ManagementThreadTokenGuard. Capture then checks the
 * source, return code, clock order and property set, and returns either a snapshot or an error
 * string, never both. Listed exception types become error strings, while cancellation is rechecked
 * between steps and thrown rather than reported.
 */
using System.Management;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Linq;
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Networking;

internal sealed record SmbCacheProperty(string Name, object? Value);
internal sealed record SmbCacheAcquisition(string Namespace, string ClassName, string MethodName, uint? ReturnCode, IReadOnlyList<SmbCacheProperty>? Properties, string? Error = null);
/// <summary>
/// StartedUtc and EndedUtc bracket the single acquisition call, and Atomic and MutationAuthorized
/// are fixed to false.
/// </summary>
internal sealed record SmbClientCacheSnapshot(uint FileInfoCacheEntriesMax, uint DirectoryCacheEntriesMax, uint FileNotFoundCacheEntriesMax, uint DormantFileLimit, DateTimeOffset StartedUtc, DateTimeOffset EndedUtc) { public bool Atomic => false; public bool MutationAuthorized => false; }
internal sealed record SmbClientCacheReadResult(SmbClientCacheSnapshot? Snapshot, string? Error) { public bool Complete => Snapshot is not null && Error is null; }

[SupportedOSPlatform("windows10.0.19041")]
internal sealed class SmbClientCacheReader
{
    internal const string Namespace = @"Root\Microsoft\Windows\Smb";
    internal const string ClassName = "MSFT_SmbClientConfiguration", MethodName = "GetConfiguration";
    /// <summary>
    /// The order of these names decides which value goes into which snapshot field when Capture
    /// builds its result, and Capture also requires exactly this many properties.
    /// </summary>
    internal static IReadOnlyList<string> Properties { get; } = Array.AsReadOnly(["FileInfoCacheEntriesMax", "DirectoryCacheEntriesMax", "FileNotFoundCacheEntriesMax", "DormantFileLimit"]);
    private readonly Func<CancellationToken, SmbCacheAcquisition> _acquire;
    private readonly Func<DateTimeOffset> _utcNow;

    /// <summary>
    /// Uses the live WMI read and the system clock, while the other constructor lets callers supply
    /// both.
    /// </summary>
    internal SmbClientCacheReader() : this(ReadNative, () => DateTimeOffset.UtcNow) { }

    internal SmbClientCacheReader(Func<CancellationToken, SmbCacheAcquisition> acquire, Func<DateTimeOffset> utcNow)
    {
        ArgumentNullException.ThrowIfNull(acquire);
        ArgumentNullException.ThrowIfNull(utcNow);

        _acquire = acquire;
        _utcNow = utcNow;
    }

    internal SmbClientCacheReadResult Capture(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        DateTimeOffset started = _utcNow();

        SmbCacheAcquisition acquisition;
        try
        {
            acquisition = _acquire(cancellationToken);
        }
        catch (Exception exception) when (
            exception is ManagementException or COMException or UnauthorizedAccessException or TimeoutException or InvalidOperationException)
        {
            // When cancellation has been requested, a caught failure is thrown as cancellation
            // instead of being returned as an error string.
            cancellationToken.ThrowIfCancellationRequested();
            // A TimeoutException, for example, yields "SmbCache.Acquisition.TimeoutException", and
            // exception types not listed in the filter propagate to the caller.
            return new SmbClientCacheReadResult(null, $"SmbCache.Acquisition.{exception.GetType().Name}");
        }

        cancellationToken.ThrowIfCancellationRequested();
        DateTimeOffset ended = _utcNow();
        cancellationToken.ThrowIfCancellationRequested();

        // Any non-empty Error set by the acquisition, such as "PropertyType" or "OutputClass", is
        // reported here only as Inconclusive.
        if (acquisition is null || !string.IsNullOrEmpty(acquisition.Error))
        {
            return new SmbClientCacheReadResult(null, "SmbCache.Acquisition.Inconclusive");
        }

        // The namespace and class name match without regard to case, but the method name must
        // match exactly.
        if (!string.Equals(acquisition.Namespace, Namespace, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(acquisition.ClassName, ClassName, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(acquisition.MethodName, MethodName, StringComparison.Ordinal))
        {
            return new SmbClientCacheReadResult(null, "SmbCache.SourceMismatch");
        }

        if (acquisition.ReturnCode is null)
        {
            return new SmbClientCacheReadResult(null, "SmbCache.MissingCompletionCode");
        }

        // A provider return code of 5, for example, gives "SmbCache.ProviderCode.5".
        if (acquisition.ReturnCode is not 0U)
        {
            return new SmbClientCacheReadResult(null, $"SmbCache.ProviderCode.{acquisition.ReturnCode.Value}");
        }

        // Rejects a supplied clock that runs backwards between the two readings.
        if (ended < started)
        {
            return new SmbClientCacheReadResult(null, "SmbCache.ClockOrder");
        }

        // Together with the name and duplicate checks below, this ensures that each expected name
        // appears exactly once. Four entries, all known and with none repeated, must cover all
        // four names, so the dictionary lookups in the result cannot throw.
        if (acquisition.Properties is null || acquisition.Properties.Count != Properties.Count)
        {
            return new SmbClientCacheReadResult(null, "SmbCache.IncompleteProperties");
        }

        Dictionary<string, uint> values = new(StringComparer.OrdinalIgnoreCase);
        foreach (SmbCacheProperty property in acquisition.Properties)
        {
            // The value must be a boxed uint, so a null, an int or a string is rejected along with
            // an unknown or repeated name.
            if (property is null || !Properties.Contains(property.Name, StringComparer.OrdinalIgnoreCase) ||
                property.Value is not uint value || !values.TryAdd(property.Name, value))
            {
                return new SmbClientCacheReadResult(null, "SmbCache.InvalidOrAmbiguousProperty");
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        return new SmbClientCacheReadResult(
            new SmbClientCacheSnapshot(
                values[Properties[0]],
                values[Properties[1]],
                values[Properties[2]],
                values[Properties[3]],
                started,
                ended),
            null);
    }

    private static SmbCacheAcquisition ReadNative(CancellationToken cancellationToken)
        => ManagementThreadTokenGuard.Run(() => ReadNativeUnguarded(cancellationToken));

    private static SmbCacheAcquisition ReadNativeUnguarded(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The path targets the local machine.
        ManagementScope scope = new(@"\\.\" + Namespace);
        scope.Connect();
        cancellationToken.ThrowIfCancellationRequested();

        using ManagementClass configuration = new(scope, new ManagementPath(ClassName), null);
        // The method call is given a five-second timeout through InvokeMethodOptions.
        ManagementBaseObject? result = configuration.InvokeMethod(
            MethodName,
            null,
            new InvokeMethodOptions { Timeout = TimeSpan.FromSeconds(5) });
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A missing result or a ReturnValue that is not a uint leads to a null return code,
            // which Capture reports as MissingCompletionCode.
            if (result?["ReturnValue"] is not uint code)
            {
                return new SmbCacheAcquisition(Namespace, ClassName, MethodName, null, null);
            }

            if (code is not 0U)
            {
                return new SmbCacheAcquisition(Namespace, ClassName, MethodName, code, null);
            }

            ManagementBaseObject? output = result["Output"] as ManagementBaseObject;
            try
            {
                // The embedded Output object must be an instance of the same configuration class,
                // or the read is marked with the error "OutputClass".
                if (output is null ||
                    !string.Equals(output.ClassPath.ClassName, ClassName, StringComparison.OrdinalIgnoreCase))
                {
                    return new SmbCacheAcquisition(Namespace, ClassName, MethodName, code, null, "OutputClass");
                }

                List<SmbCacheProperty> values = new(Properties.Count);
                foreach (string name in Properties)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PropertyData? property = output.Properties[name];
                    // Each property must exist, must not be an array and must be of CIM type
                    // UInt32, so that Capture's uint check sees the expected values.
                    if (property is null || property.IsArray || property.Type != CimType.UInt32)
                    {
                        return new SmbCacheAcquisition(Namespace, ClassName, MethodName, code, null, "PropertyType");
                    }
                    values.Add(new SmbCacheProperty(name, property.Value));
                }

                return new SmbCacheAcquisition(Namespace, ClassName, MethodName, code, values);
            }
            finally
            {
                // Disposal is skipped when output is the same reference as result or
                // configuration, because those objects are disposed elsewhere: result in the outer
                // finally and configuration by its using declaration.
                if (output is not null && !ReferenceEquals(output, result) && !ReferenceEquals(output, configuration))
                {
                    WindowsCimDcomQuery.DisposeEmbeddedObject(output);
                }
            }
        }
        finally
        {
            if (result is not null && !ReferenceEquals(result, configuration))
            {
                WindowsCimDcomQuery.DisposeEmbeddedObject(result);
            }
        }
    }
}
