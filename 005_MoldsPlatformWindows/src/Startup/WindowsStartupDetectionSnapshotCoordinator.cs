using System.Runtime.Versioning;
using System.Text.Json;
using Molds.Core.Domain;
using Molds.Platform.Windows.Networking;
using Molds.Platform.Windows.Processes;
using Molds.Platform.Windows.Recipes;

namespace Molds.Platform.Windows.Startup;

/// <summary>
/// Shares the process-heavy network and memory-manager reads among every control detected in one
/// startup-detection session (the "molds.startup-detection-session" property of the context): the
/// adapter bindings, RSS and TCP auto-tuning are read once together, and the MMAgent switches
/// once. Outside a session every Try method returns null and the control does its own read. A new
/// session id replaces the cached reads; the first caller's token is bound to the shared read.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal static class WindowsStartupDetectionSnapshotCoordinator
{
    private const string SessionProperty = "molds.startup-detection-session";

    private const string BindingScript = "$ErrorActionPreference = 'Stop'; " +
        "ConvertTo-Json -InputObject @(Get-NetAdapterBinding -AllBindings -IncludeHidden -ErrorAction Stop | Select-Object Name,ComponentID,Enabled) -Compress";

    private const string MMAgentScript = "$ErrorActionPreference = 'Stop'; $a = Get-MMAgent -ErrorAction Stop; " +
        "$o = [ordered]@{}; foreach ($p in $a.PSObject.Properties) { if ($p.Value -is [bool]) { $o[$p.Name] = $p.Value } }; " +
        "[pscustomobject]$o | ConvertTo-Json -Compress";

    private static readonly object Sync = new();
    private static string? _session;
    private static Task<WindowsStartupDetectionSnapshot>? _network;
    private static Task<IReadOnlyDictionary<string, bool>>? _memoryAgent;

    internal static async ValueTask<IReadOnlyList<MoldsNetworkBindingState>?> TryGetNetworkBindingsAsync(
        TweakExecutionContext context,
        CancellationToken cancellationToken) =>
        (await TryGetNetworkAsync(context, cancellationToken).ConfigureAwait(false))?.NetworkBindings;

    internal static async ValueTask<TcpAutoTuningSnapshot?> TryGetTcpAutoTuningAsync(
        TweakExecutionContext context,
        CancellationToken cancellationToken) =>
        (await TryGetNetworkAsync(context, cancellationToken).ConfigureAwait(false))?.TcpAutoTuning;

    /// <summary>
    /// The shared RSS snapshot, only when it lists every candidate adapter; otherwise null, so the
    /// control reads the adapters itself rather than judging from an incomplete list.
    /// </summary>
    internal static async ValueTask<ReceiveSideScalingSnapshot?> TryGetReceiveSideScalingAsync(
        TweakExecutionContext context,
        IReadOnlySet<Guid> candidateIds,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidateIds);
        var snapshot = (await TryGetNetworkAsync(context, cancellationToken).ConfigureAwait(false))?.ReceiveSideScaling;
        if (snapshot is null)
        {
            return null;
        }

        var listed = snapshot.Adapters.Select(static adapter => adapter.InterfaceGuid).ToHashSet();
        return candidateIds.All(listed.Contains) ? snapshot : null;
    }

    /// <summary>The boolean MMAgent switches by property name, read once per session.</summary>
    internal static async ValueTask<IReadOnlyDictionary<string, bool>?> TryGetMMAgentAsync(
        TweakExecutionContext context,
        CancellationToken cancellationToken)
    {
        if (Session(context) is not { } session)
        {
            return null;
        }

        Task<IReadOnlyDictionary<string, bool>> shared;
        lock (Sync)
        {
            Rebind(session);
            shared = _memoryAgent ??= ReadMMAgentAsync(cancellationToken);
        }

        return await shared.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async ValueTask<WindowsStartupDetectionSnapshot?> TryGetNetworkAsync(
        TweakExecutionContext context,
        CancellationToken cancellationToken)
    {
        if (Session(context) is not { } session)
        {
            return null;
        }

        Task<WindowsStartupDetectionSnapshot> shared;
        lock (Sync)
        {
            Rebind(session);
            shared = _network ??= ReadNetworkAsync(cancellationToken);
        }

        return await shared.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private static string? Session(TweakExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return context.Properties.TryGetValue(SessionProperty, out var session) && !string.IsNullOrWhiteSpace(session)
            ? session
            : null;
    }

    /// <summary>Called under the lock: a new session drops the previous session's reads.</summary>
    private static void Rebind(string session)
    {
        if (string.Equals(_session, session, StringComparison.Ordinal))
        {
            return;
        }

        _session = session;
        _network = null;
        _memoryAgent = null;
    }

    private static async Task<WindowsStartupDetectionSnapshot> ReadNetworkAsync(CancellationToken cancellationToken)
    {
        var bindings = ReadBindingsAsync(cancellationToken);
        var rss = new ReceiveSideScalingStore().CaptureAsync(cancellationToken).AsTask();
        var tcp = new TcpAutoTuningStore().CaptureAsync(cancellationToken).AsTask();
        await Task.WhenAll(bindings, rss, tcp).ConfigureAwait(false);
        return new WindowsStartupDetectionSnapshot(bindings.Result, rss.Result, tcp.Result);
    }

    /// <summary>
    /// Every adapter binding of every component. Empty output or a non-array root is a failed
    /// enumeration, never an absence of bindings.
    /// </summary>
    private static async Task<IReadOnlyList<MoldsNetworkBindingState>> ReadBindingsAsync(CancellationToken cancellationToken)
    {
        var output = await RunPowerShellAsync(BindingScript, cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(output);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("The network binding enumeration did not return an explicit array.");
        }

        var bindings = new List<MoldsNetworkBindingState>();
        foreach (var row in document.RootElement.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object ||
                !row.TryGetProperty("Name", out var name) || name.ValueKind != JsonValueKind.String ||
                !row.TryGetProperty("ComponentID", out var component) || component.ValueKind != JsonValueKind.String ||
                !row.TryGetProperty("Enabled", out var enabled) || enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                string.IsNullOrWhiteSpace(name.GetString()) || string.IsNullOrWhiteSpace(component.GetString()))
            {
                throw new InvalidDataException("The network binding enumeration contains an incomplete row.");
            }

            bindings.Add(new MoldsNetworkBindingState(name.GetString()!, component.GetString()!, enabled.GetBoolean()));
        }

        return bindings;
    }

    private static async Task<IReadOnlyDictionary<string, bool>> ReadMMAgentAsync(CancellationToken cancellationToken)
    {
        var output = await RunPowerShellAsync(MMAgentScript, cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(output);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The MMAgent query did not return an object.");
        }

        var switches = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False) || !switches.TryAdd(property.Name, property.Value.GetBoolean()))
            {
                throw new InvalidDataException("The MMAgent query returned an ambiguous switch.");
            }
        }

        return switches;
    }

    /// <summary>A zero exit code and an empty error stream are required; the output must not be empty.</summary>
    private static async Task<string> RunPowerShellAsync(string script, CancellationToken cancellationToken)
    {
        var result = await new WindowsCommandRunner().RunAsync(
            Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", WindowsPowerShellScript.QuietProgress + script],
            cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0 || !string.IsNullOrWhiteSpace(result.StandardError) || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            throw new InvalidOperationException($"The startup detection query failed with exit code {result.ExitCode}.");
        }

        return result.StandardOutput;
    }
}
