/*
 * Reads Anti-Lag and Chill capability state from an IAdlxAntiLagReadSession one field at a time
 * and collects the results in an immutable AdlxAntiLagReadReport. The report's computed properties
 * then judge how complete and coherent the read was. Capture reads the GPU identity first. It then
 * reads each dependent field only when its gate reads as supported, and re-reads the identity at
 * the end. After each step it asks the session's health for an invalidation, and a set
 * invalidation ends the capture early through Finish. Observe wraps each query with its own timing
 * and turns native-loading and COM failures into recorded errors, while cancellation throws.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Molds.Platform.Windows.Gpu;

internal sealed record AdlxAntiLagReadReport
{
    internal required AdlxObservation<AdlxSessionGpu> IdentityBefore { get; init; }
    internal AdlxObservation<AdlxSessionGpu>? IdentityAfter { get; init; }
    internal AdlxObservation<byte>? AntiLagSupported { get; init; }
    internal AdlxObservation<byte>? AntiLagEnabled { get; init; }
    internal AdlxObservation<bool>? LevelInterface { get; init; }
    internal AdlxObservation<int>? AntiLagLevel { get; init; }
    internal AdlxObservation<byte>? ChillSupported { get; init; }
    internal AdlxObservation<byte>? ChillEnabled { get; init; }
    internal AdlxObservation<AdlxIntRange>? ChillRange { get; init; }
    internal AdlxObservation<int>? ChillMinimum { get; init; }
    internal AdlxObservation<int>? ChillMaximum { get; init; }
    internal DateTimeOffset StartedUtc { get; init; }
    internal DateTimeOffset EndedUtc { get; init; }
    internal double ElapsedMilliseconds { get; init; }
    internal AdlxSessionInvalidation? ContextInvalidation { get; init; }

    /// <summary>
    /// Requires both identity reads to succeed with equal values and a non-empty session id, so a
    /// session that changed or was invalidated mid-read fails. When Capture skips reads for a
    /// missing identity, IdentityAfter stays null and this is false.
    /// </summary>
    internal bool ContextConsistent =>
        ContextInvalidation is null &&
        IdentityBefore.Acquired &&
        IdentityAfter is { Acquired: true } &&
        IdentityBefore.RawOutput!.Value.SessionId != Guid.Empty &&
        IdentityBefore.RawOutput == IdentityAfter.RawOutput;

    internal bool? AntiLagIsSupported => Boolean(AntiLagSupported);
    internal bool? ChillIsSupported => Boolean(ChillSupported);
    /// <summary>
    /// Enabled flags are reported only once the matching support read decodes to true; a support
    /// read of false or unknown yields null here even if an enabled value is present.
    /// </summary>
    internal bool? AntiLagIsEnabled => AntiLagIsSupported == true ? Boolean(AntiLagEnabled) : null;
    internal bool? ChillIsEnabled => ChillIsSupported == true ? Boolean(ChillEnabled) : null;
    /// <summary>
    /// Accepts only levels 0 and 1 read through an acquired interface; any other level, such as 2,
    /// gives null.
    /// </summary>
    internal int? Level => LevelInterface is { Acquired: true, RawOutput: true } &&
        AntiLagLevel is { Acquired: true, RawOutput: 0 or 1 } ? AntiLagLevel.RawOutput : null;
    /// <summary>
    /// Matches result code 6 with a false output and no recorded exception, so an interface read
    /// that merely failed does not count as absent.
    /// </summary>
    internal bool LevelInterfaceKnownAbsent =>
        LevelInterface is { Result: 6, RawOutput: false, ErrorKind: null };

    /// <summary>
    /// Each feature is known when support is false, or when support is true and the enabled flag
    /// decoded; a null support read makes this false.
    /// </summary>
    internal bool EnabledStatesAcquired =>
        ContextConsistent &&
        SupportAndEnabledKnown(AntiLagIsSupported, AntiLagIsEnabled) &&
        SupportAndEnabledKnown(ChillIsSupported, ChillIsEnabled);

    /// <summary>
    /// False when both Anti-Lag and Chill read as enabled at the same time.
    /// </summary>
    internal bool CoupledStateConsistent =>
        EnabledStatesAcquired &&
        (AntiLagIsEnabled != true || ChillIsEnabled != true);

    /// <summary>
    /// Needs the range and both limits acquired, each limit inside the range and the minimum not
    /// above the maximum; for example, a minimum of 90 with a maximum of 60 fails.
    /// </summary>
    internal bool ChillLimitsUnderstood =>
        ChillRange is { Acquired: true, RawOutput: { } range } &&
        ChillMinimum is { Acquired: true, RawOutput: { } minimum } &&
        ChillMaximum is { Acquired: true, RawOutput: { } maximum } &&
        range.Contains(minimum) &&
        range.Contains(maximum) &&
        minimum <= maximum;

    /// <summary>
    /// An unsupported feature needs no further fields, while a supported one also needs its level
    /// or its understood Chill limits.
    /// </summary>
    internal bool AllSupportedFieldsAcquired =>
        EnabledStatesAcquired &&
        ((AntiLagIsSupported == false || Level is not null) &&
         (ChillIsSupported == false || ChillLimitsUnderstood));

    internal bool AtomicSnapshot => false;
    internal bool PersistentGpuBindingVerified => false;
    internal bool NativeTransportQualified => false;
    internal bool MutationAuthorized => false;

    /// <summary>
    /// Maps an acquired byte 0 to false and 1 to true; a failed read or any other byte, such as 2,
    /// becomes null rather than true.
    /// </summary>
    internal static bool? Boolean(AdlxObservation<byte>? observation) =>
        observation is { Acquired: true, RawOutput: 0 } ? false :
        observation is { Acquired: true, RawOutput: 1 } ? true :
        null;

    private static bool SupportAndEnabledKnown(
        bool? supported,
        bool? enabled) =>
        supported == false || (supported == true && enabled is not null);
}

/// <summary>
/// Capability-only native ADLX Anti-Lag reader. Every observable field is
/// independent. No production registry, process, 3D, Windows-setting, wake, or
/// mutation operation exists in this type.
/// </summary>
internal static class AdlxAntiLagStateReader
{
    /// <summary>
    /// The clock taken here is passed on to Finish, so ElapsedMilliseconds covers the whole
    /// capture, while each Observe call times only its own query.
    /// </summary>
    internal static AdlxAntiLagReadReport Capture(
        IAdlxAntiLagReadSession session,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        cancellationToken.ThrowIfCancellationRequested();

        var started = DateTimeOffset.UtcNow;
        var clock = Stopwatch.GetTimestamp();
        var identityBefore = Observe(session.ReadIdentity, cancellationToken);
        var report = new AdlxAntiLagReadReport
        {
            IdentityBefore = identityBefore,
            StartedUtc = started
        };
        // This check follows every read, so a report cut short keeps exactly the fields read
        // before the invalidation appeared.
        if (StopForCommittedInvalidation(session, report, cancellationToken, clock, out var stopped))
        {
            return stopped;
        }

        // Without an acquired identity and a non-empty session id, no capability reads are made
        // and the report is finished with only IdentityBefore, leaving IdentityAfter null.
        if (identityBefore is { Acquired: true, RawOutput: { } rawIdentity } && rawIdentity.SessionId != Guid.Empty)
        {
            var antiLagSupported = Observe(session.ReadAntiLagSupported, cancellationToken);
            report = report with { AntiLagSupported = antiLagSupported };
            if (StopForCommittedInvalidation(session, report, cancellationToken, clock, out stopped))
            {
                return stopped;
            }

            // Enabled and level reads happen only when support decodes to true; an unknown support
            // value skips them just as false does.
            if (AdlxAntiLagReadReport.Boolean(antiLagSupported) == true)
            {
                report = report with
                {
                    AntiLagEnabled = Observe(session.ReadAntiLagEnabled, cancellationToken)
                };
                if (StopForCommittedInvalidation(session, report, cancellationToken, clock, out stopped))
                {
                    return stopped;
                }

                var levelInterface = Observe(session.ReadLevelInterface, cancellationToken);
                report = report with { LevelInterface = levelInterface };
                if (StopForCommittedInvalidation(session, report, cancellationToken, clock, out stopped))
                {
                    return stopped;
                }

                // The level is read only after the interface read returned true.
                if (levelInterface is { Acquired: true, RawOutput: true })
                {
                    report = report with { AntiLagLevel = Observe(session.ReadAntiLagLevel, cancellationToken) };
                    if (StopForCommittedInvalidation(session, report, cancellationToken, clock, out stopped))
                    {
                        return stopped;
                    }
                }
            }

            // Chill reads run whatever the Anti-Lag results were.
            var chillSupported = Observe(session.ReadChillSupported, cancellationToken);
            report = report with { ChillSupported = chillSupported };
            if (StopForCommittedInvalidation(session, report, cancellationToken, clock, out stopped))
            {
                return stopped;
            }

            if (AdlxAntiLagReadReport.Boolean(chillSupported) == true)
            {
                report = report with { ChillEnabled = Observe(session.ReadChillEnabled, cancellationToken) };
                if (StopForCommittedInvalidation(session, report, cancellationToken, clock, out stopped))
                {
                    return stopped;
                }

                report = report with { ChillRange = Observe(session.ReadChillRange, cancellationToken) };
                if (StopForCommittedInvalidation(session, report, cancellationToken, clock, out stopped))
                {
                    return stopped;
                }

                report = report with { ChillMinimum = Observe(session.ReadChillMinimum, cancellationToken) };
                if (StopForCommittedInvalidation(session, report, cancellationToken, clock, out stopped))
                {
                    return stopped;
                }

                report = report with { ChillMaximum = Observe(session.ReadChillMaximum, cancellationToken) };
                if (StopForCommittedInvalidation(session, report, cancellationToken, clock, out stopped))
                {
                    return stopped;
                }
            }

            // The second identity read lets ContextConsistent detect a GPU or session change
            // during the capture. No invalidation check follows it, but Finish still records any
            // invalidation.
            report = report with
            {
                IdentityAfter = Observe(session.ReadIdentity, cancellationToken)
            };
        }

        return Finish(session, report, cancellationToken, clock);
    }

    private static AdlxObservation<T> Observe<T>(
        Func<AdlxQuery<T>> query,
        CancellationToken cancellationToken)
        where T : struct
    {
        // Checked before the call so that a cancelled capture makes no further native query.
        cancellationToken.ThrowIfCancellationRequested();
        var started = DateTimeOffset.UtcNow;
        var clock = Stopwatch.GetTimestamp();
        int? result = null;
        T? output = null;
        string? error = null;
        int? hresult = null;
        try
        {
            var raw = query();
            result = raw.Result;
            output = raw.Output;
        }
        catch (Exception exception) when (
            exception is DllNotFoundException or
                EntryPointNotFoundException or
                PlatformNotSupportedException or
                COMException or
                Win32Exception)
        {
            // Only the listed interop failures become recorded errors, holding the exception type
            // name and HResult; any other exception propagates out of Capture.
            error = exception.GetType().Name;
            hresult = exception.HResult;
        }
        // A cancellation raised during the query throws here and discards a result that was
        // already obtained.
        cancellationToken.ThrowIfCancellationRequested();
        return new AdlxObservation<T>(
            result,
            output,
            error,
            started,
            DateTimeOffset.UtcNow,
            Stopwatch.GetElapsedTime(clock).TotalMilliseconds)
        {
            ManagedHResult = hresult
        };
    }

    private static bool StopForCommittedInvalidation(
        IAdlxAntiLagReadSession session,
        AdlxAntiLagReadReport report,
        CancellationToken cancellationToken,
        long clock,
        out AdlxAntiLagReadReport stopped)
    {
        // Sessions that do not implement IAdlxReadSessionHealth can never stop early.
        if (session is IAdlxReadSessionHealth { Invalidation: not null })
        {
            stopped = Finish(session, report, cancellationToken, clock);
            return true;
        }

        // The out value is meaningful only when true is returned, and callers use it only then.
        stopped = null!;
        return false;
    }

    private static AdlxAntiLagReadReport Finish(
        IAdlxAntiLagReadSession session,
        AdlxAntiLagReadReport report,
        CancellationToken cancellationToken,
        long clock)
    {
        // Cancellation here throws instead of returning a finished report, even after all reads
        // succeeded.
        cancellationToken.ThrowIfCancellationRequested();
        // The invalidation is copied even when nothing stopped early, so one appearing after the
        // last check still makes ContextConsistent false.
        return report with
        {
            ContextInvalidation = (session as IAdlxReadSessionHealth)?.Invalidation,
            EndedUtc = DateTimeOffset.UtcNow,
            ElapsedMilliseconds = Stopwatch.GetElapsedTime(clock).TotalMilliseconds
        };
    }
}
