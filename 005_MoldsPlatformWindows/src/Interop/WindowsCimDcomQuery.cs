using System.Management;
using System.Runtime.InteropServices;

namespace Molds.Platform.Windows.Interop;

/// <summary>
/// Runs one WQL query over the local DCOM transport of System.Management and copies the selected
/// properties of each row. A failed query returns no rows and a reason; an empty reason means the
/// enumeration completed. A bounded query reads at most one row past its bound, so an overflowing
/// result is reported rather than silently truncated.
/// </summary>
internal static class WindowsCimDcomQuery
{
    private const int DefaultMaximumRows = 4096;
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(30);

    internal static IReadOnlyList<IReadOnlyDictionary<string, object?>> Execute(
        string namespacePath,
        string wql,
        IReadOnlyCollection<string> properties,
        CancellationToken cancellationToken,
        out string reason) =>
        ExecuteBounded(namespacePath, wql, properties, DefaultMaximumRows, cancellationToken, out reason);

    internal static IReadOnlyList<IReadOnlyDictionary<string, object?>> ExecuteBounded(
        string namespacePath,
        string wql,
        IReadOnlyCollection<string> properties,
        int maximum,
        CancellationToken cancellationToken,
        out string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(namespacePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(wql);
        ArgumentNullException.ThrowIfNull(properties);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximum);
        cancellationToken.ThrowIfCancellationRequested();
        var rows = new List<IReadOnlyDictionary<string, object?>>();
        try
        {
            var scope = new ManagementScope(@"\\.\" + namespacePath, new ConnectionOptions
            {
                Impersonation = ImpersonationLevel.Impersonate,
                Authentication = AuthenticationLevel.PacketPrivacy,
                Timeout = QueryTimeout,
            });
            scope.Connect();
            var options = new System.Management.EnumerationOptions
            {
                ReturnImmediately = true,
                Rewindable = false,
                Timeout = QueryTimeout,
            };
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql), options);
            using var results = searcher.Get();
            foreach (var item in results)
            {
                using (item)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (rows.Count == maximum + 1)
                    {
                        break;
                    }

                    var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    foreach (var name in properties)
                    {
                        var value = item.Properties[name].Value;
                        row[name] = value is DBNull ? null : value;
                    }

                    rows.Add(row);
                }
            }
        }
        catch (ManagementException exception)
        {
            reason = "Management:" + exception.ErrorCode;
            return [];
        }
        catch (COMException exception)
        {
            reason = $"Com:0x{exception.ErrorCode:X8}";
            return [];
        }
        catch (UnauthorizedAccessException)
        {
            reason = "AccessDenied";
            return [];
        }

        cancellationToken.ThrowIfCancellationRequested();
        reason = rows.Count > maximum ? "RowLimitExceeded" : string.Empty;
        return rows;
    }

    /// <summary>Releases an embedded object returned by a method call (an out parameter or result).</summary>
    internal static void DisposeEmbeddedObject(ManagementBaseObject value)
    {
        ArgumentNullException.ThrowIfNull(value);
        value.Dispose();
    }
}
