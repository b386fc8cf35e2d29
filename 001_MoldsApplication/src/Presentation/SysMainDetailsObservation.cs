/*
 * Runs Detect for one of four exact tweak ids in an observation-only mode and returns only its
 * message. The id selects a single context property set to "true". A shared semaphore lets one
 * observation run at a time, and Detect runs on the thread pool. A result that reports anything
 * but NotApplicable, or any state fingerprint, is refused. CanPublish lets callers discard a
 * finished result that is no longer wanted.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Application.Presentation;

/// <summary>
/// Runs only the selected action's display-only observation.
/// </summary>
public static class SysMainDetailsObservation
{
    public const string TweakId = "molds.advanced.disable-sysmain";
    public const string ContextProperty = "molds.sysmain-details-observation";
    public const string LogFileTweakId = "molds.cleanup.logs";
    public const string LogFileContextProperty =
        "molds.cleanup-log-details-observation";
    public const string TemporaryFileTweakId =
        "molds.cleanup.temp";
    public const string TemporaryFileContextProperty =
        "molds.cleanup-temp-details-observation";
    public const string RecycleBinTweakId =
        "molds.cleanup.recycle-bin";
    public const string RecycleBinContextProperty =
        "molds.cleanup-recycle-details-observation";

    /// <summary>
    /// Comparison is ordinal and case-sensitive, so "MOLDS.CLEANUP.LOGS" is not supported.
    /// </summary>
    public static bool SupportsId(string selectedId) =>
        selectedId == TweakId
        || selectedId == LogFileTweakId
        || selectedId == TemporaryFileTweakId
        || selectedId == RecycleBinTweakId;

    /// <summary>
    /// All four conditions must hold. A stale request, closed details or a cancelled token each
    /// block publishing.
    /// </summary>
    public static bool CanPublish(
        string selectedId,
        bool requestIsCurrent,
        bool isDetailsOpen,
        CancellationToken cancellationToken) =>
        SupportsId(selectedId)
        && requestIsCurrent
        && isDetailsOpen
        && !cancellationToken.IsCancellationRequested;

    /// <summary>
    /// Enters the shared observation gate before running Detect, so
    /// observations are serialized.
    /// </summary>
    public static async Task<string> ReadAsync(
        ITweak tweak,
        SystemProfile system,
        SemaphoreSlim observationGate,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tweak);
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(observationGate);

        string requestedId = tweak.Metadata.Id;
        if (!SupportsId(requestedId))
        {
            throw new ArgumentException(
                "This details observation requires a supported exact identity.",
                nameof(tweak));
        }

        // Waiting stays outside the try block, so Release runs only after the gate was acquired.
        // Cancellation while waiting throws without touching the semaphore.
        await observationGate
            .WaitAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // The token is checked again because cancellation may have arrived while the gate was
            // held by another observation.
            cancellationToken.ThrowIfCancellationRequested();
            var context = new TweakExecutionContext(
                Guid.NewGuid(),
                DateTimeOffset.UtcNow,
                system,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    [requestedId switch
                    {
                        LogFileTweakId =>
                            LogFileContextProperty,
                        TemporaryFileTweakId =>
                            TemporaryFileContextProperty,
                        RecycleBinTweakId =>
                            RecycleBinContextProperty,
                        _ => ContextProperty,
                    }] =
                    "true",
                });

            // Task.Run moves detection off the caller's context. Its token only stops the work
            // from starting; Detect itself receives the same token.
            var detection = await Task
                .Run(
                    async () => await tweak.DetectAsync(
                            context,
                            cancellationToken)
                        .ConfigureAwait(false),
                    cancellationToken)
                .ConfigureAwait(false);
            // A result completed after cancellation is discarded here rather than returned.
            cancellationToken.ThrowIfCancellationRequested();
            // An observation must not look like an eligibility decision, so any other
            // applicability or any fingerprint throws.
            if (detection.Applicability != Applicability.NotApplicable
                || detection.StateFingerprint is not null)
            {
                throw new InvalidOperationException(
                    "A details observation cannot establish action eligibility.");
            }

            return detection.Message;
        }
        finally
        {
            observationGate.Release();
        }
    }
}
