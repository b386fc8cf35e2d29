/*
 * Immutable result records for a Windows baseline integrity check. The supplemental probe holds a
 * keyboard-repeat report and three read values (mouse data queue size, keyboard data queue size
 * and the svchost split threshold in KB). Each value comes with a read status, a value kind and an
 * error text. The Windows report wraps a core assessment together with that probe, the probe
 * diagnostics and a flag saying whether configuration was changed.
 */
using Molds.Core.Recovery;
using Molds.Platform.Windows.Input;

namespace Molds.Platform.Windows.Diagnostics;

public sealed record BaselineSupplementalProbe
{
    public required string Status { get; init; }

    public KeyboardRepeatReadReport? KeyboardRepeat { get; init; }

    /// <summary>
    /// Nullable, so a value that was not obtained stays distinct from a real zero; the status, kind
    /// and error fields that follow describe how this read went.
    /// </summary>
    public uint? MouseDataQueueSize { get; init; }

    public InputQueueReadStatus MouseDataQueueReadStatus { get; init; }

    public string? MouseDataQueueValueKind { get; init; }

    public string? MouseDataQueueReadError { get; init; }

    public uint? KeyboardDataQueueSize { get; init; }

    public InputQueueReadStatus KeyboardDataQueueReadStatus { get; init; }

    public string? KeyboardDataQueueValueKind { get; init; }

    public string? KeyboardDataQueueReadError { get; init; }

    public uint? SvcHostSplitThresholdInKb { get; init; }

    public InputQueueReadStatus SvcHostSplitThresholdReadStatus { get; init; }

    public string? SvcHostSplitThresholdValueKind { get; init; }

    public string? SvcHostSplitThresholdReadError { get; init; }
}

public sealed record WindowsBaselineIntegrityReport
{
    public required string Status { get; init; }

    public required BaselineIntegrityReport Assessment { get; init; }

    public required BaselineSupplementalProbe SupplementalProbe { get; init; }

    public required WindowsProbeDiagnosticsReport ProbeDiagnostics { get; init; }

    /// <summary>
    /// Not required, so it is false unless the producer sets it.
    /// </summary>
    public bool WindowsConfigurationChangesMade { get; init; }
}
