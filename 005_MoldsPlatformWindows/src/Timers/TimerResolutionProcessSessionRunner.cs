/*
 * Supervises one target process under a timer-resolution lease. RunAsync validates the session
 * plan, reads the process's executable path and start time with retries, and refuses to go on
 * unless that path matches the plan's exact target. Only then does it take a lease from the
 * controller and wait for the process to exit, bounded by caller cancellation and the plan's
 * maximum duration. The lease is released in a finally block, and the outcome is folded into a
 * single result. The controller is the only state the runner holds, and it also supplies the
 * outstanding-request counts.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using Molds.Core.Performance;
using Molds.Platform.Windows.Processes;

namespace Molds.Platform.Windows.Timers;

/// <summary>
/// Supervises a process together with one explicit maximum-performance or bounded-period timer request.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class TimerResolutionProcessSessionRunner
{
    private readonly TimerResolutionRequestController _controller;
    private readonly TimerResolutionSessionPlanner _sessionPlanner = new();

    /// <summary>
    /// Initializes a runner backed by process-local reference-counted Windows multimedia timer requests.
    /// </summary>
    public TimerResolutionProcessSessionRunner()
        : this(new TimerResolutionRequestController())
    {
    }

    /// <summary>
    /// Lets a caller supply the controller, so the counts reported here are that controller's
    /// counts.
    /// </summary>
    internal TimerResolutionProcessSessionRunner(TimerResolutionRequestController controller)
    {
        ArgumentNullException.ThrowIfNull(controller);
        _controller = controller;
    }

    /// <summary>
    /// Gets the number of active process-local MOLDS timer-resolution requests.
    /// </summary>
    public int OutstandingRequestCount => _controller.OutstandingRequestCount;

    /// <summary>
    /// Acquires an explicit maximum-performance or bounded-period timer request while the exact process runs and releases it afterward.
    /// </summary>
    public async Task<TimerResolutionProcessSessionResult> RunAsync(
        Process targetProcess,
        TimerResolutionSessionPlan sessionPlan,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(targetProcess);
        ArgumentNullException.ThrowIfNull(sessionPlan);
        cancellationToken.ThrowIfCancellationRequested();
        // The validated plan replaces the argument, and everything below uses the returned
        // instance.
        sessionPlan = _sessionPlanner.ValidateForExecution(sessionPlan);

        var processId = targetProcess.Id;
        // Identity is read before any lease exists, so a process that cannot be identified never
        // causes a timeBeginPeriod call.
        var (observedPath, processStartTimeUtc) = await ReadProcessIdentityAsync(
            targetProcess,
            cancellationToken).ConfigureAwait(false);
        var exactTargetVerified = _sessionPlanner.MatchesExactTarget(sessionPlan, observedPath);
        // A mismatch throws rather than returning a Failed result, because nothing has been
        // acquired yet.
        if (!exactTargetVerified)
        {
            throw new InvalidOperationException(
                "The observed process executable does not match the exact supervised timer-session target.");
        }

        // Checked after verification and before acquisition, so a process that already exited
        // yields Failed with no lease taken.
        if (targetProcess.HasExited)
        {
            return new TimerResolutionProcessSessionResult
            {
                Status = TimerResolutionProcessSessionStatus.Failed,
                ProcessId = processId,
                ExecutablePath = observedPath,
                ProcessStartTimeUtc = processStartTimeUtc,
                SessionPlan = sessionPlan,
                ExactTargetVerified = true,
                TargetExited = true,
                TargetExitCode = targetProcess.ExitCode,
                OutstandingMoldsRequests = _controller.OutstandingRequestCount,
                Error = "The target process exited before the timer-resolution session could start."
            };
        }

        TimerResolutionLease? lease = null;
        TimerResolutionReleaseResult? releaseResult = null;
        TimerResolutionLease? pendingLease = null;
        var releaseCompletionUnknown = false;
        string? releaseError = null;
        var cancellationObserved = false;
        var timeoutObserved = false;
        var targetExited = false;
        int? targetExitCode = null;
        string? error = null;
        // The timeout starts counting here, so MaximumDuration covers acquisition as well as the
        // wait.
        using var timeoutSource = new CancellationTokenSource(sessionPlan.MaximumDuration);
        using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);

        try
        {
            // A last cancellation check just before acquiring, so a cancelled call never begins a
            // timer period.
            cancellationToken.ThrowIfCancellationRequested();
            // MaximumPerformance is distinct from an explicit one-millisecond request.
            // Acquisition waits until the exact executable path has been verified
            // against the approved session plan.
            lease = sessionPlan.RequestedPeriodMilliseconds is { } requestedPeriod
                ? _controller.Acquire(requestedPeriod)
                : _controller.AcquireMaximumPerformance();

            try
            {
                // The linked token ends the wait on either caller cancellation or the plan's
                // timeout.
                await targetProcess.WaitForExitAsync(linkedSource.Token);
                targetExited = true;
                targetExitCode = targetProcess.ExitCode;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The filter checks the caller's token first, so if both fire, cancellation wins
                // over timeout.
                cancellationObserved = true;
            }
            catch (OperationCanceledException)
            {
                // Any other cancellation here can only come from the timeout source.
                timeoutObserved = true;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Reached when cancellation is thrown before acquisition. The lease stays null.
            cancellationObserved = true;
        }
        catch (Exception exception)
        {
            // Catches acquisition failures, such as a nonzero timeBeginPeriod result. The lease is
            // then null.
            error = exception.Message;
        }
        finally
        {
            // Runs on every path. ReleaseOwnedLease absorbs ordinary exceptions, so this block
            // does not replace an earlier outcome with a new throw.
            var releaseObservation = ReleaseOwnedLease(lease);
            releaseResult = releaseObservation.Result;
            pendingLease = releaseObservation.PendingLease;
            releaseCompletionUnknown = releaseObservation.CompletionUnknown;
            releaseError = releaseObservation.Error;
            // An earlier error is kept, and a release error is reported only when nothing else
            // failed.
            error ??= releaseError;
        }

        // The lifecycle counts as complete when no lease was taken, or when release succeeded and
        // the lease is no longer active. If timeEndPeriod returns nonzero, the session fails even
        // though the process exited.
        var lifecycleCompleted = lease is null
            || (!lease.IsActive && releaseResult is not null && releaseResult.Succeeded);
        TimerResolutionProcessSessionStatus status;
        // Order of precedence: error or unfinished release, then cancellation, then timeout, then
        // exit.
        if (error is not null || !lifecycleCompleted)
        {
            status = TimerResolutionProcessSessionStatus.Failed;
        }
        else if (cancellationObserved)
        {
            status = TimerResolutionProcessSessionStatus.Cancelled;
        }
        else if (timeoutObserved)
        {
            status = TimerResolutionProcessSessionStatus.TimedOut;
        }
        else
        {
            status = targetExited
                ? TimerResolutionProcessSessionStatus.Completed
                : TimerResolutionProcessSessionStatus.Failed;
        }

        // OutstandingMoldsRequests is read after release, so it shows what the controller still
        // holds, including other callers' leases.
        return new TimerResolutionProcessSessionResult
        {
            Status = status,
            ProcessId = processId,
            ExecutablePath = observedPath,
            ProcessStartTimeUtc = processStartTimeUtc,
            SessionPlan = sessionPlan,
            TimerPlan = lease?.Plan,
            ExactTargetVerified = exactTargetVerified,
            LeaseAcquired = lease is not null,
            LeaseReleased = lifecycleCompleted,
            PendingReleaseLease = pendingLease,
            ReleaseCompletionUnknown = releaseCompletionUnknown,
            ReleaseError = releaseError,
            AcquireReturnCode = lease?.AcquireReturnCode,
            ReleaseReturnCode = releaseResult?.ReturnCode,
            TargetExited = targetExited,
            TargetExitCode = targetExitCode,
            CancellationObserved = cancellationObserved,
            TimeoutObserved = timeoutObserved,
            OutstandingMoldsRequests = _controller.OutstandingRequestCount,
            Error = error
        };
    }

    /// <summary>
    /// Turns a release attempt into an observation instead of an exception. A null lease counts as
    /// released with no result. An already-released lease reports success through Release's
    /// AlreadyReleased path.
    /// </summary>
    internal static TimerResolutionSessionReleaseObservation ReleaseOwnedLease(
        TimerResolutionLease? lease)
    {
        if (lease is null)
        {
            return new TimerResolutionSessionReleaseObservation(
                Released: true,
                Result: null,
                PendingLease: null,
                CompletionUnknown: false,
                Error: null);
        }

        try
        {
            var result = lease.Release();
            // PendingLease is set only while the lease is still active, such as after a nonzero
            // timeEndPeriod code, so the caller keeps a handle it can release again.
            return new TimerResolutionSessionReleaseObservation(
                Released: result.Succeeded,
                Result: result,
                PendingLease: lease.IsActive ? lease : null,
                CompletionUnknown: false,
                Error: result.Succeeded
                    ? null
                    : $"timeEndPeriod failed with multimedia result code {result.ReturnCode}.");
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException
            and not StackOverflowException
            and not AccessViolationException)
        {
            // Reached when Release throws, for example when the controller no longer tracks the
            // lease. Out-of-memory, stack-overflow and access-violation exceptions are not caught
            // here and propagate.
            return new TimerResolutionSessionReleaseObservation(
                Released: false,
                Result: null,
                PendingLease: lease.IsActive ? lease : null,
                CompletionUnknown: true,
                Error: "Timer lease release threw "
                    + exception.GetType().Name
                    + "; native completion is unknown.");
        }
    }

    /// <summary>
    /// Makes up to 20 attempts with a 25 ms delay between them. There is no delay after the last
    /// attempt, so the wait adds up to about 19 × 25 = 475 ms.
    /// </summary>
    private static async Task<(string Path, DateTimeOffset StartTimeUtc)> ReadProcessIdentityAsync(
        Process process,
        CancellationToken cancellationToken)
    {
        Exception? lastError = null;
        for (var attempt = 1; attempt <= 20; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Refresh drops cached process data, so HasExited and StartTime are read fresh on
                // each attempt.
                process.Refresh();
                if (process.HasExited)
                {
                    // This exception matches the catch filter below, so an exited process is
                    // retried like a transient failure until attempts run out.
                    throw new InvalidOperationException(
                        "The supervised process exited before its identity could be verified.");
                }

                // StartTime is local time and is converted to UTC before it is wrapped.
                return (ReadExecutablePath(process), new DateTimeOffset(process.StartTime.ToUniversalTime()));
            }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
            {
                lastError = exception;
                if (attempt == 20)
                {
                    // The last failure becomes the inner exception of the final throw.
                    break;
                }

                // Cancellation during the delay ends the retries with an
                // OperationCanceledException.
                await Task.Delay(TimeSpan.FromMilliseconds(25), cancellationToken).ConfigureAwait(false);
            }
        }

        throw new InvalidOperationException(
            "The supervised process identity could not be resolved after startup.",
            lastError);
    }

    /// <summary>
    /// Resolves the image path from the process id and rethrows resolver failures as
    /// InvalidOperationException, which the retry filter in ReadProcessIdentityAsync catches.
    /// </summary>
    private static string ReadExecutablePath(Process process)
    {
        try
        {
            return WindowsProcessImagePathResolver.Resolve(process.Id);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            throw new InvalidOperationException(
                "The supervised process executable path could not be resolved.",
                exception);
        }
    }
}
