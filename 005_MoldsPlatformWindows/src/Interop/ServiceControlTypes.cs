/*
 * Holds the immutable results of a service start-type change: the raw native write outcome,
 * failure entries tagged with stage and error details, and an observation pairing the before and
 * after configuration with the outcome and native acknowledgement.
 */
namespace Molds.Platform.Windows.Interop;

internal readonly record struct ServiceStartTypeWriteResult(
    bool Succeeded,
    int? ErrorCode);

internal sealed record ServiceStartTypeFailure(
    string Stage,
    string ErrorType,
    int HResult,
    int? NativeCode,
    ServiceConfigurationReadStage? ReadStage,
    int? ReadErrorCode);

internal sealed record ServiceStartTypeChangeObservation
{
    public ServiceStartTypeChangeOutcome Outcome { get; init; }
    public ServiceConfigurationScalars? Before { get; init; }
    public ServiceConfigurationScalars? After { get; init; }
    public bool SetterEntered { get; init; }
    public bool? NativeAcknowledged { get; init; }
    public int? NativeErrorCode { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an unset list is never null.
    /// </summary>
    public IReadOnlyList<ServiceStartTypeFailure> Failures { get; init; } = Array.Empty<ServiceStartTypeFailure>();
    public bool CancellationAfterEntry { get; init; }
}
