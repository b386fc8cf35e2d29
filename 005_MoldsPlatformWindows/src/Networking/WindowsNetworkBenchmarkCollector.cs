/*
 * Measures ICMP round-trip latency to a host and summarizes it, and separately looks up a default
 * gateway address. CollectAsync checks its limits and sends warmup pings whose results are
 * discarded. It then sends a fixed series of measured pings, all through one Ping instance, buffer
 * and option set. SendAsync turns each reply into a success flag and an optional round-trip time.
 * The observations go to NetworkBenchmarkCalculator, and the returned sample marks its adapter
 * fields as unverified because the pings are not tied to any adapter.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Molds.Core.Benchmarking;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Networking;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsNetworkBenchmarkCollector
{
    /// <summary>
    /// A constant, so every sample this collector returns reports the same attribution status.
    /// </summary>
    public static string CurrentAdapterAttributionStatus => "Unverified";

    internal static string GetAdapterAttributionError() =>
        "The current ICMP probe transport is not source-bound; its measured adapter and route are unverified. A per-adapter EEE comparison requires a qualified source-bound measurement transport. No adapter setting was changed.";

    /// <summary>
    /// The trimmed target is used both for sending and in the sample. The token is checked between
    /// pings and during delays but is not passed into a pending ping, so cancellation takes effect
    /// after that ping finishes or times out.
    /// </summary>
    public async ValueTask<WindowsNetworkBenchmarkSample> CollectAsync(
        string target,
        int warmupAttempts = 3,
        int measuredAttempts = 20,
        int timeoutMilliseconds = 1500,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            throw new ArgumentException("A non-empty ping target is required.", nameof(target));
        }
        // The accepted ranges are warmups of 0 or more, 10 to 200 measured attempts, and a timeout
        // of 250 to 10000 ms. A negative warmup count is reported under the measuredAttempts
        // parameter name.
        if (warmupAttempts < 0 || measuredAttempts is < 10 or > 200)
        {
            throw new ArgumentOutOfRangeException(nameof(measuredAttempts), "Measured attempts must be between 10 and 200 and warmups must not be negative.");
        }
        if (timeoutMilliseconds is < 250 or > 10000)
        {
            throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds), "The timeout must be between 250 and 10000 milliseconds.");
        }

        using var ping = new Ping();
        var buffer = new byte[32];
        // A TTL of 64 with the don't-fragment flag set, applied to every warmup and measured ping,
        // each carrying the same 32-byte zero payload.
        var options = new PingOptions(64, dontFragment: true);
        for (var index = 0; index < warmupAttempts; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await SendAsync(ping, target.Trim(), timeoutMilliseconds, buffer, options);
            // Warmups are spaced 50 ms apart, and this delay throws if the token is cancelled
            // during the wait.
            await Task.Delay(50, cancellationToken);
        }

        var observations = new List<NetworkProbeObservation>(measuredAttempts);
        for (var index = 0; index < measuredAttempts; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            observations.Add(await SendAsync(ping, target.Trim(), timeoutMilliseconds, buffer, options));
            // Skips the 75 ms pause after the last measured ping, so 20 attempts incur 19 pauses.
            if (index + 1 < measuredAttempts)
            {
                await Task.Delay(75, cancellationToken);
            }
        }

        // The second argument is half the measured count with a floor of 10. For example, 20
        // attempts give max(10, 10) = 10, 50 give 25, and 200 give 100.
        var summary = new NetworkBenchmarkCalculator().Summarize(observations, Math.Max(10, measuredAttempts / 2));
        return new WindowsNetworkBenchmarkSample
        {
            Target = target.Trim(),
            AdapterName = "Unverified",
            AdapterDescription = "Unverified",
            AdapterAttributionStatus = CurrentAdapterAttributionStatus,
            WarmupAttempts = warmupAttempts,
            MeasuredAttempts = measuredAttempts,
            TimeoutMilliseconds = timeoutMilliseconds,
            Summary = summary
        };
    }

    /// <summary>
    /// Returns null when no adapter qualifies or none has a usable gateway. Empty or whitespace
    /// name and description filters are ignored; otherwise the match is exact and case-sensitive.
    /// </summary>
    public static string? ResolveDefaultGateway(string? adapterName = null, string? adapterDescription = null)
    {
        // Sorting by link speed, fastest first, means the first adapter that has a gateway decides
        // the result.
        var adapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
            .Where(adapter => adapter.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel)
            .Where(adapter => string.IsNullOrWhiteSpace(adapterName) || adapter.Name.Equals(adapterName, StringComparison.Ordinal))
            .Where(adapter => string.IsNullOrWhiteSpace(adapterDescription) || adapter.Description.Equals(adapterDescription, StringComparison.Ordinal))
            .OrderByDescending(adapter => adapter.Speed)
            .ToArray();
        foreach (var adapter in adapters)
        {
            var gateway = adapter.GetIPProperties().GatewayAddresses
                .Select(gateway => gateway.Address)
                .Where(address => !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.IPv6Any))
                .OrderBy(address => address.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                .ToArray();
            if (gateway.Length > 0)
            {
                return gateway[0].ToString();
            }
        }

        return null;
    }

    /// <summary>
    /// Any non-success status, such as a timeout, becomes a failed observation with no round-trip
    /// time. PingException and SocketException are also mapped to a failure; other exceptions
    /// propagate to CollectAsync.
    /// </summary>
    private static async ValueTask<NetworkProbeObservation> SendAsync(Ping ping, string target, int timeoutMilliseconds, byte[] buffer, PingOptions options)
    {
        try
        {
            var reply = await ping.SendPingAsync(target, timeoutMilliseconds, buffer, options);
            return new NetworkProbeObservation
            {
                Succeeded = reply.Status == IPStatus.Success,
                RoundTripTimeMs = reply.Status == IPStatus.Success ? reply.RoundtripTime : null
            };
        }
        catch (PingException)
        {
            return new NetworkProbeObservation { Succeeded = false };
        }
        catch (SocketException)
        {
            return new NetworkProbeObservation { Succeeded = false };
        }
    }
}
