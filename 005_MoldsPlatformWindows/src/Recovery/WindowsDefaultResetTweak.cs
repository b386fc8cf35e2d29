using System.Runtime.Versioning;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Recovery;

/// <summary>
/// The Windows default reset of one tweak over its own declared transport. Every step runs on the
/// tweak's reset participant; a backup it captures always leaves carrying the reset receipt of the
/// declared transport, so the reset is recognized and audited as a Windows default reset.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsDefaultResetTweak : ITweak
{
    private readonly ITweak _reset;

    private WindowsDefaultResetTweak(ITweak reset, WindowsDefaultTransportReset transport)
    {
        _reset = reset;
        Transport = transport;
    }

    /// <summary>
    /// Wraps <paramref name="reset"/>, which must be the reset of <paramref name="original"/>, and
    /// the transport declared for the same catalog id.
    /// </summary>
    public static ITweak Create(ITweak original, ITweak reset, WindowsDefaultTransportReset transport)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(reset);
        ArgumentNullException.ThrowIfNull(transport);
        if (!string.Equals(transport.TweakId, original.Metadata.Id, StringComparison.Ordinal) ||
            !string.Equals(reset.Metadata.Id, original.Metadata.Id, StringComparison.Ordinal))
        {
            throw new ArgumentException("The Windows default reset must belong to the tweak and its declared transport.", nameof(reset));
        }
        return new WindowsDefaultResetTweak(reset, transport);
    }

    /// <summary>The declared Windows default this reset returns to.</summary>
    public WindowsDefaultTransportReset Transport { get; }

    public TweakMetadata Metadata => _reset.Metadata;

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken) =>
        _reset.DetectAsync(context, cancellationToken);

    public async ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
    {
        var backup = await _reset.CaptureBackupAsync(context, detection, cancellationToken).ConfigureAwait(false);
        if (backup.Metadata.ContainsKey(WindowsDefaultTransportResetDefinitions.TransportMetadataKey))
        {
            return backup;
        }
        // The participant left no receipt, so the saved state is summarized from the detection
        // that preceded the backup.
        var summary = string.IsNullOrWhiteSpace(detection.StateFingerprint) ? detection.Message : detection.StateFingerprint;
        if (string.IsNullOrWhiteSpace(summary))
        {
            summary = "the state found before the reset to " + Transport.DefaultLabel;
        }
        if (summary.Length > WindowsDefaultTransportResetDefinitions.MaxSummaryLength)
        {
            summary = summary[..WindowsDefaultTransportResetDefinitions.MaxSummaryLength];
        }
        var metadata = new Dictionary<string, string>(backup.Metadata, StringComparer.Ordinal);
        foreach (var receipt in WindowsDefaultTransportResetDefinitions.ReceiptMetadata(Transport.Transport, summary))
        {
            metadata[receipt.Key] = receipt.Value;
        }
        return backup with { Metadata = metadata };
    }

    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) =>
        _reset.ApplyAsync(context, detection, cancellationToken);

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) =>
        _reset.VerifyAsync(context, detection, cancellationToken);

    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken) =>
        _reset.RollbackAsync(context, backup, cancellationToken);
}
