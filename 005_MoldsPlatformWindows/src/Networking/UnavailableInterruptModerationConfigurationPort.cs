/*
 * Serves as the interrupt moderation port while changes are unqualified. One shared instance
 * exposes the pending reason and throws InvalidOperationException with that reason from both read
 * and compare-write, so no adapter value is ever read or written.
 */
using Molds.Core.Devices;

namespace Molds.Platform.Windows.Networking;

internal sealed class UnavailableInterruptModerationConfigurationPort
    : INetworkInterruptModerationConfigurationPort
{
    internal const string Pending = "Interrupt moderation changes are unavailable until adapter identity, driver schema and exact recovery are qualified.";
    internal static readonly UnavailableInterruptModerationConfigurationPort Instance = new();
    private UnavailableInterruptModerationConfigurationPort()
    {
    }

    public string QualificationPendingReason => Pending;

    /// <summary>
    /// The method is not async, so the exception is thrown at the call itself before any ValueTask
    /// exists.
    /// </summary>
    public ValueTask<InterruptModerationConfigurationObservation> ReadAsync(CancellationToken token)
    { throw new InvalidOperationException(Pending); }
    public ValueTask<InterruptModerationConfigurationObservation> CompareWriteAsync(
        InterruptModerationConfigurationObservation expected,
        InterruptModerationConfigurationObservation desired,
        Action setterEntered,
        CancellationToken token)
    { throw new InvalidOperationException(Pending); }
}
