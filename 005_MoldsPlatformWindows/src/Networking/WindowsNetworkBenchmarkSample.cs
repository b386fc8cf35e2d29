/*
 * Immutable record of one network benchmark run against a target, pairing the adapter identity,
 * attempt counts and timeout with the run summary.
 */
using Molds.Core.Benchmarking;

namespace Molds.Platform.Windows.Networking;

public sealed record WindowsNetworkBenchmarkSample
{
    /// <summary>
    /// Attribution status is the one property not marked required; it stays "Unverified" unless an
    /// object initializer sets it.
    /// </summary>
    public WindowsNetworkBenchmarkSample() => AdapterAttributionStatus = "Unverified";

    public required string Target { get; init; }
    public required string AdapterName { get; init; }
    public required string AdapterDescription { get; init; }
    public string AdapterAttributionStatus { get; init; }
    public required int WarmupAttempts { get; init; }
    public required int MeasuredAttempts { get; init; }
    public required int TimeoutMilliseconds { get; init; }
    public required NetworkBenchmarkRunSummary Summary { get; init; }
}
