using System.Runtime.Versioning;
using Molds.Core.Performance;

namespace Molds.Platform.Windows.Timers;

/// <summary>
/// Represents one successful timeBeginPeriod call. Dispose triggers the matching timeEndPeriod call.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class TimerResolutionLease : IDisposable
{
    private readonly TimerResolutionRequestController _owner;
    private readonly object _sync = new();
    /// <summary>
    /// Starts true because a lease exists only after its controller's timeBeginPeriod succeeded.
    /// </summary>
    private bool _active = true;

    internal TimerResolutionLease(
        TimerResolutionRequestController owner,
        TimerResolutionRequestPlan plan,
        uint acquireReturnCode)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(plan);

        _owner = owner;
        Plan = plan;
        AcquireReturnCode = acquireReturnCode;
    }

    /// <summary>
    /// Gets the immutable canonical request represented by this lease.
    /// </summary>
    public TimerResolutionRequestPlan Plan { get; }

    /// <summary>
    /// Gets the native timeBeginPeriod return code. A value of zero means the request succeeded.
    /// </summary>
    public uint AcquireReturnCode { get; }

    internal bool IsOwnedBy(TimerResolutionRequestController owner) => ReferenceEquals(_owner, owner);

    /// <summary>
    /// Gets a value indicating whether this MOLDS request still holds timer resolution.
    /// </summary>
    public bool IsActive
    {
        get
        {
            lock (_sync)
            {
                return _active;
            }
        }
    }

    /// <summary>
    /// Releases this lease through the timeEndPeriod call matching its exact canonical value.
    /// </summary>
    public TimerResolutionReleaseResult Release()
    {
        // Holding the lease lock across the controller call stops two concurrent releases from
        // both calling timeEndPeriod.
        lock (_sync)
        {
            if (!_active)
            {
                // A repeated release is a successful no-op with code 0 and AlreadyReleased set,
                // never a second native call.
                return new TimerResolutionReleaseResult(
                    ReturnCode: 0,
                    Succeeded: true,
                    AlreadyReleased: true);
            }

            var result = _owner.Release(this);
            if (result.Succeeded)
            {
                // The lease stays active after a failed release, matching the controller still
                // tracking it.
                _active = false;
            }

            return result;
        }
    }

    public void Dispose()
    {
        // Dispose throws on failure so a using block cannot silently leave the resolution raised;
        // a lease already released disposes quietly.
        var result = Release();
        if (!result.Succeeded)
        {
            throw new InvalidOperationException(
                $"timeEndPeriod failed with multimedia result code {result.ReturnCode}.");
        }
    }
}
