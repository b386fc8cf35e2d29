/*
 * Holds the records for a Windows graphics observation and a correlation report, plus a check of
 * an ADLX PnP string capture done byte by byte. The report's match flag comes from its outcome,
 * while all of its other qualification properties are fixed at false. ValidateObservation requires
 * the observation to lie inside the capture's UTC window and every byte to be copied singly and in
 * order. It also requires the decoded ASCII text to equal the reported text.
 */
using System.Text;
using Molds.Core.Domain;
using Molds.Platform.Windows.Detection;

namespace Molds.Platform.Windows.Gpu;

/// <summary>Immutable same-provider Windows graphics observation record.</summary>
internal sealed record AdlxWindowsGraphicsObservation(
    Guid CaptureId,
    string ProviderStatus,
    int? RawCount,
    IReadOnlyList<WindowsGraphicsAdapterData> Rows,
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc,
    double ElapsedMilliseconds);

/// <summary>Sanitized exact-identifier observation report. It authorizes nothing.</summary>
internal sealed record AdlxGpuCorrelationReport(
    Guid SdkSessionId,
    Guid WindowsCaptureId,
    AdlxGpuCorrelationOutcome Outcome,
    GraphicsAdapterEnumerationStatus? WindowsStatus,
    GraphicsAdapterInventoryReason? WindowsReason,
    int? RawCount,
    int? AdjudicatedCount,
    int? ExactDuplicateCount,
    int? RawExactMatchCount,
    bool? AcquisitionIntervalsOverlap,
    [property: System.Text.Json.Serialization.JsonIgnore] HardwareDevice? ObservedAdapter,
    string? ErrorKind)
{
    internal bool ObservedIdentifierMatch => Outcome == AdlxGpuCorrelationOutcome.ObservedExactIdentifierMatch;
    /// <summary>
    /// These flags are constants, so no outcome can make a report claim them.
    /// </summary>
    internal bool AtomicSnapshot => false;
    internal bool FreshnessQualified => false;
    internal bool PersistentGpuBindingVerified => false;
    internal bool ModuleAndDriverBindingVerified => false;
    internal bool RecoveryQualified => false;
    internal bool MutationAuthorized => false;

    /// <summary>
    /// Only outcome and status are printed, so ObservedAdapter never appears in text output.
    /// </summary>
    public override string ToString() => $"ADLX observed GPU correlation; outcome={Outcome}; status={WindowsStatus}; identity omitted";
}

internal static class AdlxObservedGpuCorrelation
{
    internal const int MaximumObservedAdapters = 128;

    private static bool ValidateObservation(AdlxPnpStringObservation observation, AdlxPnpStringRead capture, out string? text)
    {
        text = null;
        // The observation must be acquired with no managed HRESULT and have a valid interval
        // nested in the capture's. Its byte and copy lists must be present, of equal length, and
        // hold between 2 and capture.MaximumBytes entries.
        if (observation is not { Acquired: true, ManagedHResult: null } || !Interval(observation.StartedUtc, observation.EndedUtc, observation.ElapsedMilliseconds) ||
            observation.StartedUtc < capture.StartedUtc || observation.EndedUtc > capture.EndedUtc || observation.ReportedBytes is null || observation.Copies is null ||
            observation.ReportedBytes.Count < 2 || observation.ReportedBytes.Count > capture.MaximumBytes || observation.Copies.Count != observation.ReportedBytes.Count)
            return false;
        int count = observation.ReportedBytes.Count;
        if (count < 2 || count > capture.MaximumBytes || observation.Copies.Count != count) return false;
        // The lists are copied into local arrays, and the lengths are checked again after the
        // copy. A list whose length changed in between is rejected, and the last byte must be the
        // zero terminator.
        var bytes = new byte[count]; var copies = new AdlxPnpCopyStep[count];
        for (int i = 0; i < count; i++) { bytes[i] = observation.ReportedBytes[i]; copies[i] = observation.Copies[i]; }
        if (observation.ReportedBytes.Count != count || observation.Copies.Count != count || bytes[^1] != 0) return false;
        for (int i = 0; i < bytes.Length; i++)
        {
            // Every byte except the terminator must be printable ASCII from 32 to 126. For
            // example, with count 4, bytes 0 to 2 are printable and byte 3 is zero.
            var copy = copies[i]; bool invalid = i < bytes.Length - 1 && (bytes[i] < 32 || bytes[i] > 126);
            // Each copy step must read exactly one byte at its own offset, with a nonzero native
            // return and one byte transferred. It must carry no error, and it cannot start before
            // the previous step ended.
            invalid = invalid || copy is null || copy.Offset != i || copy.RequestedBytes != 1;
            invalid = invalid || copy.NativeReturnValue is null or 0;
            invalid = invalid || copy.ReportedTransferredBytes != 1UL || copy.ErrorKind is not null || copy.ManagedHResult is not null ||
                      copy.EndedTimestamp < copy.StartedTimestamp || i > 0 && copy.StartedTimestamp < copies[i - 1].EndedTimestamp;
            if (invalid) return false;
        }
        // The terminator is dropped when decoding, and text stays set even when the ordinal
        // comparison fails.
        text = Encoding.ASCII.GetString(bytes, 0, bytes.Length - 1);
        return string.Equals(text, observation.AsciiText, StringComparison.Ordinal);
    }

    /// <summary>
    /// Both offsets must be zero (UTC), the end cannot come before the start, and the elapsed time
    /// must be finite and non-negative.
    /// </summary>
    private static bool Interval(DateTimeOffset started, DateTimeOffset ended, double elapsed) =>
        started.Offset == TimeSpan.Zero && ended.Offset == TimeSpan.Zero && ended >= started && double.IsFinite(elapsed) && elapsed >= 0;
}
