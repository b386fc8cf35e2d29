namespace Molds.Platform.Windows.Networking;

/// <summary>How many adapters a batch restarted and, when some failed, why.</summary>
public sealed record NetworkAdapterRestartSummary(int Restarted, bool Succeeded, IReadOnlyList<string> Failures);

/// <summary>
/// Collects the adapter restarts of one run so each adapter restarts once at the end instead of
/// once per changed setting. Outside a batch a restart runs at once. A batch that is disposed
/// without being completed still restarts what it collected, so no adapter is left unrestarted.
/// </summary>
public sealed class NetworkAdapterRestartBatch : IDisposable
{
    private static readonly AsyncLocal<NetworkAdapterRestartBatch?> Current = new();
    private readonly NetworkAdapterRestartBatch? _outer;
    private readonly Dictionary<string, Action> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();
    private bool _closed;

    private NetworkAdapterRestartBatch(NetworkAdapterRestartBatch? outer) => _outer = outer;

    /// <summary>Starts a batch for the current flow of execution.</summary>
    public static NetworkAdapterRestartBatch Begin()
    {
        var batch = new NetworkAdapterRestartBatch(Current.Value);
        Current.Value = batch;
        return batch;
    }

    /// <summary>
    /// Runs <paramref name="restart"/> now and returns true, or, inside an open batch, keeps it for
    /// the batch's end (once per adapter) and returns false.
    /// </summary>
    internal static bool RestartOrDefer(string classIndex, Action restart)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(classIndex);
        ArgumentNullException.ThrowIfNull(restart);
        if (Current.Value is { } batch && batch.TryDefer(classIndex, restart))
        {
            return false;
        }

        restart();
        return true;
    }

    /// <summary>Restarts every collected adapter once and reports the outcome.</summary>
    public NetworkAdapterRestartSummary Complete()
    {
        Dictionary<string, Action> pending;
        lock (_sync)
        {
            if (_closed)
            {
                return new NetworkAdapterRestartSummary(0, true, []);
            }

            _closed = true;
            pending = new Dictionary<string, Action>(_pending, StringComparer.OrdinalIgnoreCase);
            _pending.Clear();
        }

        Leave();
        var restarted = 0;
        var failures = new List<string>();
        foreach (var (classIndex, restart) in pending.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            try
            {
                restart();
                restarted++;
            }
            catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or IOException or UnauthorizedAccessException or System.Management.ManagementException or System.Runtime.InteropServices.COMException)
            {
                failures.Add($"Adapter {classIndex} could not be restarted ({exception.GetType().Name}); restart it or Windows to apply its settings.");
            }
        }

        return new NetworkAdapterRestartSummary(restarted, failures.Count == 0, failures);
    }

    public void Dispose() => Complete();

    private bool TryDefer(string classIndex, Action restart)
    {
        lock (_sync)
        {
            if (_closed)
            {
                return false;
            }

            _pending.TryAdd(classIndex, restart);
            return true;
        }
    }

    private void Leave()
    {
        if (ReferenceEquals(Current.Value, this))
        {
            Current.Value = _outer;
        }
    }
}
