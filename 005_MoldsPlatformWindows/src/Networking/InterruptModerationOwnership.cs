/*
 * Public port that reads and compare-writes an interrupt moderation configuration asynchronously.
 * CompareWriteAsync takes an expected observation, a desired observation and a setterEntered
 * callback. An internal disposable session captures a configuration frame and writes a canonical
 * value.
 */
using System.Numerics;
using System.Threading.Channels;
using Microsoft.Win32.SafeHandles;
using Molds.Core.Devices;

namespace Molds.Platform.Windows.Networking;

public interface INetworkInterruptModerationConfigurationPort
{
    string? QualificationPendingReason { get; }
    ValueTask<InterruptModerationConfigurationObservation> ReadAsync(CancellationToken token);
    ValueTask<InterruptModerationConfigurationObservation> CompareWriteAsync(
        InterruptModerationConfigurationObservation expected,
        InterruptModerationConfigurationObservation desired,
        Action setterEntered,
        CancellationToken token);
}

internal interface IInterruptModerationConfigurationSession : IDisposable
{
    InterruptModerationConfigurationFrame Capture(CancellationToken token);
    void WriteCanonicalValue(string logicalValue);
}
