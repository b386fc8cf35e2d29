/*
 * Reads one boolean MMAgent setting through WMI by invoking the PS_MMAgent class's Get method and
 * taking the named property from its single output. An unlisted property name, a missing or
 * ambiguous output, a non-boolean value or one of the caught WMI errors gives null rather than an
 * exception. Cancellation still throws. ReadAsync moves the blocking call onto the thread pool.
 * Interpret works on plain records, so the selection rule runs without WMI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Memory;

/// <summary>
/// IsBoolean is true only for a scalar CIM Boolean, so a Boolean array does not count.
/// </summary>
internal sealed record MMAgentCimProperty(string Name, bool IsBoolean, object? Value);

internal static class WindowsMMAgentCimReader
{
    private const string Namespace = @"\\.\root\Microsoft\Windows\PS_MMAgent";
    private const string ClassName = "PS_MMAgent";

    internal static ValueTask<bool?> ReadAsync(string property, CancellationToken cancellationToken) =>
        new(Task.Run(() => Read(property, cancellationToken), cancellationToken));

    internal static bool? Read(string property, CancellationToken cancellationToken)
    {
        // The ordinal match means "memorycompression" is rejected before any WMI work starts.
        if (!Documented.Contains(property, StringComparer.Ordinal)) return null;
        cancellationToken.ThrowIfCancellationRequested();
        return ManagementThreadTokenGuard.Run(() =>
        {
            try
            {
                ManagementScope scope = new(Namespace);
                scope.Connect();
                using ManagementClass provider = new(scope, new(ClassName), null);
                using ManagementBaseObject? result = provider.InvokeMethod("Get", null, new InvokeMethodOptions
                    { Timeout = TimeSpan.FromSeconds(5) });
                // The token is not passed into WMI, so cancellation is noticed only after the call
                // returns or hits its 5-second timeout.
                cancellationToken.ThrowIfCancellationRequested();
                if (result?["cmdletOutput"] is not ManagementBaseObject[] outputs) return null;
                try
                {
                    // Each output becomes a list of zero or one entries. Two outputs make the
                    // count 2, so Interpret returns null.
                    return Interpret(outputs.Select(output =>
                        output.Properties[property] is { } candidate
                            ? ((IReadOnlyList<MMAgentCimProperty>)[
                                new(candidate.Name,
                                    candidate.Type == CimType.Boolean && !candidate.IsArray,
                                    candidate.Value)])
                            : Array.Empty<MMAgentCimProperty>()).ToArray(), property);
                }
                finally
                {
                    // Every output is disposed, even when Interpret throws.
                    foreach (ManagementBaseObject output in outputs) output.Dispose();
                }
            }
            catch (Exception exception)
                when (exception is ManagementException or COMException or UnauthorizedAccessException
                    or InvalidCastException or ArgumentException or TimeoutException)
            {
                // OperationCanceledException is not in the filter, so it still reaches the caller.
                return null;
            }
        });
    }

    internal static bool? Interpret(
        IReadOnlyList<IReadOnlyList<MMAgentCimProperty>>? outputs, string property)
    {
        if (outputs is not { Count: 1 } || !Documented.Contains(property, StringComparer.Ordinal)) return null;
        MMAgentCimProperty[] selected = [.. outputs[0].Where(item => string.Equals(item.Name, property, StringComparison.Ordinal))];
        // For example, MemoryCompression typed Boolean with the value true gives true. The same
        // value typed as a string gives null.
        return selected.Length == 1 && selected[0]?.IsBoolean is true && selected[0].Value is bool value
            ? value : null;
    }

    private static readonly string[] Documented =
    [
        "MemoryCompression", "PageCombining", "ApplicationLaunchPrefetching",
        "ApplicationPreLaunch", "OperationAPI",
    ];
}
