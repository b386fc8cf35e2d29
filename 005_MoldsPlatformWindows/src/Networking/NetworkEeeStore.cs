using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Molds.Platform.Windows.Processes;

namespace Molds.Platform.Windows.Networking;

/// <summary>
/// Reads and sets the standardized *EEE advanced property of a physical adapter through the
/// NetAdapter cmdlets, together with the power facts and the route to a benchmark target that
/// the EEE experiment is judged by. Adapter and property identities are kept as SHA-256 digests
/// of the interface GUID, PnP device id and property instance id, so a replaced adapter with the
/// same name never matches.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class NetworkEeeStore
{
    /// <summary>Consecutive matching reads that make a state stable.</summary>
    internal const int RequiredStableReads = 3;

    /// <summary>Reads taken at most while waiting for a stable state (a link reset takes seconds).</summary>
    private const int MaximumStableSamples = 15;

    private const string Succeeded = "Succeeded";
    private const string Keyword = "*EEE";

    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

    private const string CaptureScript = @"$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$WarningPreference = 'SilentlyContinue'
[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false)
$request = [System.Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('{REQUEST}')) | ConvertFrom-Json
$physical = @(Get-NetAdapter -Physical -ErrorAction Stop)
$active = @($physical | Where-Object { [string]$_.Status -eq 'Up' })
if ($request.mode -eq 'active') {
    $candidates = $active
} else {
    $candidates = @($physical | Where-Object {
        [string]$_.Name -ceq [string]$request.adapterName -and
        [string]$_.InterfaceDescription -ceq [string]$request.interfaceDescription })
}
$selected = if ($candidates.Count -eq 1) { $candidates[0] } else { $null }
$status = 'Succeeded'
$property = $null
if ($null -eq $selected) {
    $status = if ($request.mode -eq 'active') { 'NoUniqueActiveAdapter' } else { 'AdapterNotFound' }
} else {
    $literal = [System.Management.Automation.WildcardPattern]::Escape([string]$selected.Name)
    if ($request.mode -eq 'configure') {
        Set-NetAdapterAdvancedProperty -Name $literal -RegistryKeyword '*EEE' -RegistryValue @($request.values) -ErrorAction Stop
    }
    $properties = @(Get-NetAdapterAdvancedProperty -Name $literal -RegistryKeyword '*EEE' -ErrorAction SilentlyContinue)
    if ($properties.Count -eq 0) {
        $status = 'PropertyMissing'
    } elseif ($properties.Count -gt 1) {
        $status = 'PropertyAmbiguous'
    } else {
        $p = $properties[0]
        $property = [pscustomobject]@{
            adapterName = [string]$selected.Name
            interfaceDescription = [string]$selected.InterfaceDescription
            adapterStatus = [string]$selected.Status
            interfaceGuid = [string]$selected.InterfaceGuid
            pnpDeviceId = [string]$selected.PnPDeviceID
            instanceId = [string]$p.InstanceID
            registryKeyword = [string]$p.RegistryKeyword
            displayName = [string]$p.DisplayName
            displayValue = [string]$p.DisplayValue
            registryValues = @($p.RegistryValue | ForEach-Object { [string]$_ })
        }
    }
}
$route = $null
if ($null -ne $selected -and -not [string]::IsNullOrWhiteSpace([string]$request.target)) {
    try {
        $address = $null
        if (-not [System.Net.IPAddress]::TryParse([string]$request.target, [ref]$address)) {
            $address = @([System.Net.Dns]::GetHostAddresses([string]$request.target))[0]
        }
        $indexes = @(Find-NetRoute -RemoteIPAddress $address.ToString() -ErrorAction Stop |
            ForEach-Object { $_.InterfaceIndex } | Select-Object -Unique)
        $route = ($indexes.Count -eq 1 -and $indexes[0] -eq $selected.ifIndex)
    } catch {
        $route = $null
    }
}
[pscustomobject]@{
    complete = $true
    status = $status
    activeAdapters = @($active | ForEach-Object { [string]$_.Name })
    property = $property
    routeMatches = $route
} | ConvertTo-Json -Depth 4 -Compress";

    private readonly WindowsCommandRunner _commands = new();
    private readonly Func<string, CancellationToken, ValueTask<WindowsCommandResult>>? _runPowerShell;
    private readonly Func<(bool BatteryPresent, bool? IsOnExternalPower)> _readPower;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public NetworkEeeStore()
    {
        _readPower = ReadSystemPower;
        _delay = Task.Delay;
    }

    /// <summary>Runs the scripts, power reads and waits through the given delegates instead of Windows.</summary>
    internal NetworkEeeStore(
        Func<string, CancellationToken, ValueTask<WindowsCommandResult>> runPowerShell,
        Func<(bool BatteryPresent, bool? IsOnExternalPower)> readPower,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _runPowerShell = runPowerShell ?? throw new ArgumentNullException(nameof(runPowerShell));
        _readPower = readPower ?? throw new ArgumentNullException(nameof(readPower));
        _delay = delay ?? ((_, _) => Task.CompletedTask);
    }

    /// <summary>True when the store runs through injected delegates rather than the real shell.</summary>
    internal bool HasInjectedTransport => _runPowerShell is not null;

    /// <summary>
    /// One read of the single active physical adapter. With none or several active, the status is
    /// NoUniqueActiveAdapter and no property is read; no route is checked.
    /// </summary>
    public ValueTask<NetworkEeeSystemState> CaptureAsync(CancellationToken cancellationToken)
        => ReadAsync(new Request("active", null, null, null, null), null, cancellationToken);

    /// <summary>One read of the adapter named by the acquired property, with the route to <paramref name="target"/>.</summary>
    public ValueTask<NetworkEeeSystemState> CaptureForAdapterAsync(
        NetworkEeePropertyState property,
        string? target,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(property);
        return ReadAsync(new Request("adapter", property.AdapterName, property.InterfaceDescription, target, null), target, cancellationToken);
    }

    /// <summary>
    /// Reads the named adapter once a second until <see cref="RequiredStableReads"/> consecutive
    /// reads show the expected values (and identities, when given), or the sample limit is
    /// reached. The last read is returned with the final run length as StableMatchCount.
    /// </summary>
    public async ValueTask<NetworkEeeSystemState> CaptureStableForAdapterAsync(
        string adapterName,
        string interfaceDescription,
        IReadOnlyList<string> expectedValues,
        string? target,
        CancellationToken cancellationToken,
        string? adapterIdentitySha256 = null,
        string? propertyIdentitySha256 = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterName);
        ArgumentException.ThrowIfNullOrWhiteSpace(interfaceDescription);
        ArgumentNullException.ThrowIfNull(expectedValues);
        var request = new Request("adapter", adapterName, interfaceDescription, target, null);
        var streak = 0;
        NetworkEeeSystemState state;
        var sample = 0;
        while (true)
        {
            state = await ReadAsync(request, target, cancellationToken).ConfigureAwait(false);
            var matches = state.ProbeStatus == Succeeded && state.Property is { } read &&
                read.AdapterName == adapterName && read.InterfaceDescription == interfaceDescription &&
                read.RegistryKeyword == Keyword && read.RegistryValues.SequenceEqual(expectedValues, StringComparer.Ordinal) &&
                (adapterIdentitySha256 is null || read.AdapterIdentitySha256 == adapterIdentitySha256) &&
                (propertyIdentitySha256 is null || read.PropertyIdentitySha256 == propertyIdentitySha256) &&
                (string.IsNullOrWhiteSpace(target) || state.RouteMatchesAdapter == true);
            streak = matches ? streak + 1 : 0;
            if (streak >= RequiredStableReads || ++sample >= MaximumStableSamples) break;
            await _delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
        }
        return state with { StableMatchCount = streak };
    }

    /// <summary>
    /// Writes <paramref name="values"/> to *EEE on the acquired adapter, but only while the adapter
    /// and property still carry the acquired identities; then waits for a stable state. A changed
    /// identity returns that observation unwritten, so the caller's stable match fails.
    /// </summary>
    public async ValueTask<NetworkEeeSystemState> ConfigureAsync(
        NetworkEeePropertyState property,
        IReadOnlyList<string> values,
        string? target,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(property);
        ArgumentNullException.ThrowIfNull(values);
        if (!HasIdentity(property) || property.RegistryKeyword != Keyword || values.Count != 1 || values[0] is not ("0" or "1"))
            throw new InvalidDataException("Only a standardized *EEE value of 0 or 1 on an acquired adapter identity can be written.");
        var current = await CaptureForAdapterAsync(property, target, cancellationToken).ConfigureAwait(false);
        if (current.Property is not { } live ||
            live.AdapterIdentitySha256 != property.AdapterIdentitySha256 ||
            live.PropertyIdentitySha256 != property.PropertyIdentitySha256)
            return current with { StableMatchCount = 0 };
        await ReadAsync(new Request("configure", property.AdapterName, property.InterfaceDescription, target, values), target, cancellationToken)
            .ConfigureAwait(false);
        return await CaptureStableForAdapterAsync(property.AdapterName, property.InterfaceDescription, values, target,
            cancellationToken, property.AdapterIdentitySha256, property.PropertyIdentitySha256).ConfigureAwait(false);
    }

    /// <summary>True when both identity digests were acquired.</summary>
    public static bool HasIdentity(NetworkEeePropertyState? property)
        => property is not null &&
           !string.IsNullOrWhiteSpace(property.AdapterIdentitySha256) &&
           !string.IsNullOrWhiteSpace(property.PropertyIdentitySha256);

    /// <summary>
    /// A succeeded read of the same adapter (name, description and identities) and keyword whose
    /// values equal <paramref name="values"/> exactly.
    /// </summary>
    public static bool Matches(NetworkEeeSystemState state, NetworkEeePropertyState property, IReadOnlyList<string> values)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(property);
        ArgumentNullException.ThrowIfNull(values);
        return state.ProbeStatus == Succeeded && state.Property is { } read &&
            read.AdapterName == property.AdapterName &&
            read.InterfaceDescription == property.InterfaceDescription &&
            read.AdapterIdentitySha256 == property.AdapterIdentitySha256 &&
            read.PropertyIdentitySha256 == property.PropertyIdentitySha256 &&
            read.RegistryKeyword == property.RegistryKeyword &&
            read.RegistryValues.SequenceEqual(values, StringComparer.Ordinal);
    }

    /// <summary>
    /// <see cref="Matches"/> held for the required consecutive reads, and, when asked, the target
    /// route left through the adapter.
    /// </summary>
    public static bool StableMatches(NetworkEeeSystemState state, NetworkEeePropertyState property, IReadOnlyList<string> values, bool requireRouteMatch)
        => Matches(state, property, values) &&
           state.StableMatchCount >= RequiredStableReads &&
           (!requireRouteMatch || state.RouteMatchesAdapter == true);

    private async ValueTask<NetworkEeeSystemState> ReadAsync(Request request, string? target, CancellationToken cancellationToken)
    {
        var (batteryPresent, externalPower) = _readPower();
        var encoded = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(request, JsonOptions));
        var script = CaptureScript.Replace("{REQUEST}", encoded, StringComparison.Ordinal);
        var result = _runPowerShell is null
            ? await RunWindowsPowerShellAsync(script, cancellationToken).ConfigureAwait(false)
            : await _runPowerShell(script, cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            // A failed configure must reach the caller; a failed read is reported as its status.
            if (request.Mode == "configure")
                throw new InvalidOperationException($"The *EEE write failed with exit code {result.ExitCode}.");
            return Failed(batteryPresent, externalPower, target);
        }
        Envelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<Envelope>(result.StandardOutput, JsonOptions);
        }
        catch (JsonException)
        {
            envelope = null;
        }
        if (envelope is not { Complete: true, Status: { } status })
            return Failed(batteryPresent, externalPower, target);
        var active = envelope.ActiveAdapters ?? [];
        return new NetworkEeeSystemState
        {
            ProbeStatus = status,
            BatteryPresent = batteryPresent,
            IsOnExternalPower = externalPower,
            ActivePhysicalAdapterCount = active.Count,
            ActivePhysicalAdapters = active,
            Property = envelope.Property is { } raw && status == Succeeded ? ToProperty(raw) : null,
            Target = target,
            RouteMatchesAdapter = envelope.RouteMatches,
        };
    }

    private static NetworkEeeSystemState Failed(bool batteryPresent, bool? externalPower, string? target) => new()
    {
        ProbeStatus = "Failed",
        BatteryPresent = batteryPresent,
        IsOnExternalPower = externalPower,
        ActivePhysicalAdapterCount = 0,
        Target = target,
    };

    private static NetworkEeePropertyState ToProperty(RawProperty raw)
    {
        var adapterIdentity = Hash("adapter", raw.InterfaceGuid, raw.PnpDeviceId);
        return new NetworkEeePropertyState
        {
            AdapterName = raw.AdapterName ?? string.Empty,
            InterfaceDescription = raw.InterfaceDescription ?? string.Empty,
            AdapterStatus = raw.AdapterStatus ?? string.Empty,
            RegistryKeyword = raw.RegistryKeyword ?? string.Empty,
            DisplayName = raw.DisplayName ?? string.Empty,
            DisplayValue = raw.DisplayValue ?? string.Empty,
            RegistryValues = raw.RegistryValues ?? [],
            AdapterIdentitySha256 = adapterIdentity,
            PropertyIdentitySha256 = adapterIdentity is null ? null : Hash("property", adapterIdentity, raw.InstanceId, raw.RegistryKeyword),
        };
    }

    /// <summary>Null when any part is missing, so a partial identity is never taken for a whole one.</summary>
    private static string? Hash(string kind, params string?[] parts)
    {
        if (parts.Any(string.IsNullOrWhiteSpace)) return null;
        var text = kind + "\n" + string.Join("\n", parts.Select(part => part!.Length + ":" + part));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    private async ValueTask<WindowsCommandResult> RunWindowsPowerShellAsync(string script, CancellationToken cancellationToken)
    {
        var executable = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        return await _commands.RunAsync(
            executable,
            new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-Command", script },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// GetSystemPowerStatus: BatteryFlag 128 means no system battery; ACLineStatus 1 is external
    /// power, 0 is battery, anything else is unknown. A failed call counts as a battery of unknown
    /// power, which blocks portable-system experiments.
    /// </summary>
    private static (bool BatteryPresent, bool? IsOnExternalPower) ReadSystemPower()
    {
        if (!GetSystemPowerStatus(out var status)) return (true, null);
        var battery = status.BatteryFlag != 128;
        bool? external = status.ACLineStatus switch { 1 => true, 0 => false, _ => null };
        return (battery, external);
    }

    private sealed record Request(string Mode, string? AdapterName, string? InterfaceDescription, string? Target, IReadOnlyList<string>? Values);

    private sealed record Envelope(bool? Complete, string? Status, IReadOnlyList<string>? ActiveAdapters, RawProperty? Property, bool? RouteMatches);

    private sealed record RawProperty(
        string? AdapterName,
        string? InterfaceDescription,
        string? AdapterStatus,
        string? InterfaceGuid,
        string? PnpDeviceId,
        string? InstanceId,
        string? RegistryKeyword,
        string? DisplayName,
        string? DisplayValue,
        IReadOnlyList<string>? RegistryValues);

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}
