/*
 * Immutable record of one capability query: required status and start and end times, optional
 * error details, nullable support flags, and raw bytes with named raw fields. Record equality
 * compares the byte list and dictionary by reference, not by contents.
 */
using System.Collections.ObjectModel;

namespace Molds.Platform.Windows.Power;

public sealed record PowerSystemCapabilityObservation
{
    public required string Status { get; init; }
    public required DateTimeOffset StartedAtUtc { get; init; }
    public required DateTimeOffset EndedAtUtc { get; init; }
    public string? ErrorKind { get; init; }
    public int? NativeErrorCode { get; init; }
    /// <summary>
    /// Each flag stays null when the initializer leaves it out, so null stays distinct from a
    /// reported false.
    /// </summary>
    public bool? SystemS1ReportedSupported { get; init; }
    public bool? SystemS2ReportedSupported { get; init; }
    public bool? SystemS3ReportedSupported { get; init; }
    public bool? SystemS4ReportedSupported { get; init; }
    public bool? SystemS5ReportedSupported { get; init; }
    public bool? HiberFileReportedPresent { get; init; }
    public bool? HybridSleepReportedSupported { get; init; }
    public bool? S0LowPowerIdleReportedSupported { get; init; }
    public bool? SystemBatteriesReportedPresent { get; init; }
    public byte? HiberFileTypeRaw { get; init; }
    public string? HiberFileTypeMeaning { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers need no null check when the initializer leaves it
    /// out.
    /// </summary>
    public IReadOnlyList<byte> RawNativeBytes { get; init; } = Array.Empty<byte>();
    /// <summary>
    /// Defaults to an empty read-only dictionary for the same reason.
    /// </summary>
    public IReadOnlyDictionary<string, byte> RawFields { get; init; } = new ReadOnlyDictionary<string, byte>(new Dictionary<string, byte>());
    /// <summary>
    /// Computed, not stored: it is always false, and neither initializers nor with-expressions can
    /// change it.
    /// </summary>
    public bool WindowsConfigurationChangesMade => false;
}
