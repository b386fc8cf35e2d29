using System.ComponentModel;
using System.Globalization;
using System.Runtime.Versioning;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// Read-only row that reports what the Service Control Manager says about the QoS Packet
/// Scheduler driver (Psched). It never changes the driver or its bindings.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class MoldsQosDriverStatusTweak : ITweak
{
    /// <summary>
    /// The service name handed to the status reader. No other service is ever queried.
    /// </summary>
    private const string DriverServiceName = "Psched";
    private const string ReadOnlyReason = "This row only reports the QoS Packet Scheduler driver status; no change is offered.";
    private readonly Func<string, ServiceStatusObservation> _readStatus;

    public MoldsQosDriverStatusTweak(TweakMetadata metadata)
        : this(metadata, WindowsServiceStatusProbe.ReadObservation)
    {
    }

    /// <summary>
    /// The reader can be injected so the status mapping runs without querying the Service Control
    /// Manager. The public constructor passes WindowsServiceStatusProbe.ReadObservation.
    /// </summary>
    internal MoldsQosDriverStatusTweak(TweakMetadata metadata, Func<string, ServiceStatusObservation> readStatus)
    {
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        _readStatus = readStatus ?? throw new ArgumentNullException(nameof(readStatus));
    }

    public TweakMetadata Metadata { get; }

    /// <summary>
    /// The status is always reported as NotApplicable, with no fingerprint, because the row has
    /// nothing to apply.
    /// </summary>
    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string status;
        try
        {
            var observation = _readStatus(DriverServiceName);
            // Arms are tried top to bottom. On a successful read, raw states 4 and 1 win over an
            // effective state of Pending, and any other successful read reports an unknown state.
            // ServiceAbsent is consulted only when the read did not succeed.
            status = observation switch
            {
                null => "not reported",
                { ReadSucceeded: true, RawState: 4 } => "running",
                { ReadSucceeded: true, RawState: 1 } => "stopped",
                { ReadSucceeded: true, EffectiveState: "Pending" } => "changing state",
                { ReadSucceeded: true } => "in an unknown state",
                { ServiceAbsent: true } => "not installed",
                _ => "unavailable (error " + (observation.ErrorCode?.ToString(CultureInfo.InvariantCulture) ?? "not reported") + ")"
            };
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or UnauthorizedAccessException
            or DllNotFoundException or EntryPointNotFoundException or PlatformNotSupportedException)
        {
            // Only the exception type name is reported, not its message. Exceptions outside the
            // listed types propagate to the caller.
            status = "unavailable (" + exception.GetType().Name + ")";
        }
        return ValueTask.FromResult(TweakDetection.NotApplicable(
            $"Windows reports the QoS Packet Scheduler driver as {status}. Loaded-module identity and packet processing are not verified."));
    }

    /// <summary>
    /// Backup throws, while the other members return Blocked, so a flow that captures a backup
    /// before applying stops here.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) =>
        throw new InvalidOperationException(ReadOnlyReason);

    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) =>
        ValueTask.FromResult(OperationResult.Blocked(ReadOnlyReason));

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) =>
        ValueTask.FromResult(OperationResult.Blocked(ReadOnlyReason));

    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken) =>
        ValueTask.FromResult(OperationResult.Blocked(ReadOnlyReason));
}
