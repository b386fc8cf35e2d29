/*
 * Copies an AdlxAntiLagReadReport field by field into the AdlxCoupledStateCapture schema from
 * Molds.Core.Gpu, tagged with a caller-supplied capture id. Each observation keeps its result,
 * output, error kind, HResult and timing unchanged, and a field never read stays null. Only the
 * GPU, range and invalidation values are rebuilt as schema types, and none of the report's
 * computed judgements are carried over.
 */
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// Exact copy of one process-local read-only report into the shared backup
/// schema.
/// </summary>
internal static class AdlxCoupledBackupProjection
{
    /// <summary>
    /// An absent ChillRange stays null, while a range read without output keeps its result and
    /// error with a null range.
    /// </summary>
    internal static AdlxCoupledStateCapture Capture(
        AdlxAntiLagReadReport report,
        Guid captureId)
    {
        ArgumentNullException.ThrowIfNull(report);
        return new AdlxCoupledStateCapture(
            1,
            captureId,
            report.StartedUtc,
            report.EndedUtc,
            report.ElapsedMilliseconds,
            Identity(report.IdentityBefore),
            Identity(report.IdentityAfter),
            Primitive(report.AntiLagSupported),
            Primitive(report.AntiLagEnabled),
            Primitive(report.LevelInterface),
            Primitive(report.AntiLagLevel),
            Primitive(report.ChillSupported),
            Primitive(report.ChillEnabled),
            report.ChillRange is null
                ? null
                : new AdlxCapturedField<AdlxCapturedRange>(
                    report.ChillRange.Result,
                    report.ChillRange.RawOutput is { } range
                        ? new AdlxCapturedRange(
                            range.Minimum,
                            range.Maximum,
                            range.Step)
                        : null,
                    report.ChillRange.ErrorKind,
                    report.ChillRange.ManagedHResult,
                    report.ChillRange.StartedUtc,
                    report.ChillRange.EndedUtc,
                    report.ChillRange.ElapsedMilliseconds),
            Primitive(report.ChillMinimum),
            Primitive(report.ChillMaximum),
            report.ContextInvalidation is { } invalidation
                ? new AdlxCapturedInvalidation(invalidation.NativeResult, invalidation.Stage)
                : null);
    }

    /// <summary>
    /// A null observation maps to null, so a field the reader skipped stays distinguishable from
    /// one that was read and failed.
    /// </summary>
    internal static AdlxCapturedField<T>? Primitive<T>(AdlxObservation<T>? field)
        where T : struct =>
        field is null
            ? null
            : new AdlxCapturedField<T>(
                field.Result,
                field.RawOutput,
                field.ErrorKind,
                field.ManagedHResult,
                field.StartedUtc,
                field.EndedUtc,
                field.ElapsedMilliseconds);

    /// <summary>
    /// Only SessionId and GpuUniqueId of the GPU identity are carried into the captured field.
    /// </summary>
    internal static AdlxCapturedField<AdlxCapturedGpu>? Identity(
        AdlxObservation<AdlxSessionGpu>? field) =>
        field is null
            ? null
            : new AdlxCapturedField<AdlxCapturedGpu>(
                field.Result,
                field.RawOutput is { } gpu
                    ? new AdlxCapturedGpu(gpu.SessionId, gpu.GpuUniqueId)
                    : null,
                field.ErrorKind,
                field.ManagedHResult,
                field.StartedUtc,
                field.EndedUtc,
                field.ElapsedMilliseconds);
}
