namespace Molds.Platform.Windows.Processes;

/// <summary>
/// Captures the raw outcome of one selected-module metadata observation.
/// </summary>
/// <remarks>
/// A caller supplies the module selector. A typed invalid-argument rejection
/// constructs no attempt. A non-zero native status or failed entry tuple never
/// becomes accepted metadata. The buffer-intact marker is only observed
/// management state and is never inferred as an argument value. Arbitrary
/// native bytes remain owned by the native boundary and are not retained here.
/// These are the first timestamps captured immediately before and after one
/// native metadata call. They are not proof that the sole process reference
/// remained continuous for that interval. Observed process identity fields are
/// not canonical process identity.
/// </remarks>
internal sealed record SelectedModuleMetadataRead(
    bool Attempted,
    int? NativeResult,
    int? Win32Error,
    bool? BufferIntact,
    SelectedModuleMetadata? Metadata,
    string? ValidationError,
    string? ExceptionType,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    long StartedTimestamp,
    long CompletedTimestamp)
{
    /// <summary>
    /// Accepted is true only when metadata is present, so a non-zero native status, a validation
    /// error or an exception shows as false.
    /// </summary>
    public override string ToString()
    {
        // The text never includes the native result, the Win32 error or the metadata fields, only
        // whether metadata was accepted.
        return $"Selected module observation (accepted={Metadata is not null})";
    }
}
