namespace Molds.Core.Gaming;

/// <summary>
/// Zero-valid configuration evidence for one observed preset. Its binding is the
/// same evidence used to evaluate a comparable pair and quality threshold.
/// </summary>
public sealed record GameModeBenchmarkCaptureConfigurationEvidence
{
    /// <summary>
    /// This ties the configuration evidence to a single capture attempt.
    /// </summary>
    public required Guid CaptureId { get; init; }
    /// <summary>
    /// Warmup captures still carry a binding, even though they are not analyzed.
    /// </summary>
    public required bool IsWarmup { get; init; }
    public required GameModeBundleCaptureBinding Binding { get; init; }
}
