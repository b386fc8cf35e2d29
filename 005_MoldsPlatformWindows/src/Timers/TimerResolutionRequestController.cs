using System.Runtime.Versioning;
using Molds.Core.Performance;

namespace Molds.Platform.Windows.Timers;

public sealed record TimerResolutionReleaseResult(
    uint ReturnCode,
    bool Succeeded,
    bool AlreadyReleased);

/// <summary>
/// Owns MOLDS reference-counted requests for the Windows multimedia timer resolution.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class TimerResolutionRequestController
{
    /// <summary>
    /// A multimedia result of zero means success; any other code is treated as failure.
    /// </summary>
    private const uint TimerNoError = 0;

    private readonly IMultimediaTimerApi _api;
    private readonly TimerResolutionRequestPlanner _planner = new();
    private readonly object _sync = new();
    /// <summary>
    /// Reference equality lets two leases with equal plans count as separate requests.
    /// </summary>
    private readonly HashSet<TimerResolutionLease> _leases =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Initializes a controller backed by the native Windows multimedia timer API.
    /// </summary>
    public TimerResolutionRequestController()
        : this(new WindowsMultimediaTimerApi())
    {
    }

    internal TimerResolutionRequestController(IMultimediaTimerApi api)
    {
        ArgumentNullException.ThrowIfNull(api);
        _api = api;
    }

    /// <summary>
    /// Gets the number of active MOLDS-owned timer-resolution requests.
    /// </summary>
    public int OutstandingRequestCount
    {
        get
        {
            lock (_sync)
            {
                return _leases.Count;
            }
        }
    }

    /// <summary>
    /// Retrieves the timer period range published by Windows. The value is not a guarantee of an active period.
    /// </summary>
    public TimerResolutionCapabilities QueryCapabilities() => _api.QueryCapabilities();

    /// <summary>
    /// Acquires this process's native maximum-performance timer-resolution request.
    /// </summary>
    public TimerResolutionLease AcquireMaximumPerformance()
    {
        var capabilities = QueryCapabilities();
        var plan = _planner.CreateMaximumPerformance(capabilities);
        return Acquire(plan);
    }

    /// <summary>
    /// Acquires an explicit target period. 1 ms remains an explicit exception below the ordinary lower bound.
    /// </summary>
    public TimerResolutionLease Acquire(uint requestedPeriodMilliseconds)
    {
        var capabilities = QueryCapabilities();
        var plan = _planner.Create(capabilities, requestedPeriodMilliseconds);
        return Acquire(plan);
    }

    private TimerResolutionLease Acquire(TimerResolutionRequestPlan plan)
    {
        var lease = new TimerResolutionLease(this, plan, TimerNoError);

        lock (_sync)
        {
            // Capacity is reserved before the native call so the Add after a successful
            // timeBeginPeriod cannot fail and leave an untracked request; checked guards against
            // count overflow.
            _leases.EnsureCapacity(checked(_leases.Count + 1));

            // The native call and the tracking both happen under the lock, so
            // OutstandingRequestCount never shows a request mid-acquisition.
            var result = _api.BeginPeriod(plan.TargetPeriodMilliseconds);
            if (result != TimerNoError)
            {
                throw new InvalidOperationException(
                    $"timeBeginPeriod failed with multimedia result code {result}.");
            }

            _leases.Add(lease);
        }

        return lease;
    }

    internal bool Owns(TimerResolutionLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);
        return lease.IsOwnedBy(this);
    }

    internal TimerResolutionReleaseResult Release(TimerResolutionLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);

        lock (_sync)
        {
            // Only leases still tracked by this controller may call timeEndPeriod, which keeps
            // begin and end calls paired.
            if (!_leases.Contains(lease))
            {
                throw new InvalidOperationException(
                    "The timer-resolution lease was not acquired by this MOLDS controller.");
            }

            // The release must pass the same period as the matching begin call; the plan is
            // immutable, so the value cannot drift.
            var result = _api.EndPeriod(lease.Plan.TargetPeriodMilliseconds);
            if (result != TimerNoError)
            {
                // On failure the lease stays tracked and counted, so a retry remains possible.
                return new TimerResolutionReleaseResult(result, Succeeded: false, AlreadyReleased: false);
            }

            _leases.Remove(lease);
            return new TimerResolutionReleaseResult(result, Succeeded: true, AlreadyReleased: false);
        }
    }
}
