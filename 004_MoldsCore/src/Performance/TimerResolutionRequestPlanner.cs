/*
 * Clamps a requested timer period into a reported supported range and returns an immutable plan
 * pairing the requested and target periods with warnings. Create validates the range, rejects
 * zero, clamps, then adds warnings; CreateMaximumPerformance is Create asked for the minimum
 * period.
 */
namespace Molds.Core.Performance;

public sealed record TimerResolutionCapabilities(
    uint MinimumPeriodMilliseconds,
    uint MaximumPeriodMilliseconds)
{
    /// <summary>
    /// For example, 1–1000 is valid, while 0–10 and 5–2 are not.
    /// </summary>
    public bool IsValid => MinimumPeriodMilliseconds > 0
                           && MaximumPeriodMilliseconds >= MinimumPeriodMilliseconds;
}

public sealed record TimerResolutionRequestPlan
{
    public required uint RequestedPeriodMilliseconds { get; init; }
    public required uint TargetPeriodMilliseconds { get; init; }
    public required TimerResolutionCapabilities Capabilities { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }

    /// <summary>
    /// True only when Create clamped, e.g. a request of 2000 against a maximum of 1000 gives target
    /// 1000.
    /// </summary>
    public bool WasClamped => RequestedPeriodMilliseconds != TargetPeriodMilliseconds;

    // Windows 10 version 2004 and later scope a timer request to the calling
    // process. Windows 11 can also ignore high timer resolution for an
    // occluded, minimized, invisible, or inaudible window owner. These values are
    // therefore read-only descriptions of the request, not a claimed outcome.
    public TimerResolutionRequestScope RequestScope => TimerResolutionRequestScope.CallingProcess;
    public uint? VerifiedEffectivePeriodMilliseconds => null;
    public bool ExternalProcessEffectVerified => false;
}

public sealed class TimerResolutionRequestPlanner
{
    public TimerResolutionRequestPlan CreateMaximumPerformance(
        TimerResolutionCapabilities capabilities)
    {
        // Asking for the minimum always lands inside the range, so this path never gets the clamp
        // warning and always gets the power warning.
        return Create(capabilities, capabilities.MinimumPeriodMilliseconds);
    }

    public TimerResolutionRequestPlan Create(
        TimerResolutionCapabilities capabilities,
        uint requestedPeriodMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(capabilities);

        // Checked before clamping because Math.Clamp throws when the minimum exceeds the maximum.
        if (!capabilities.IsValid)
        {
            throw new ArgumentException("Timer-resolution capabilities are invalid.", nameof(capabilities));
        }

        // Zero is rejected rather than clamped up, even when the range would lift it to a legal
        // value.
        if (requestedPeriodMilliseconds == 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(requestedPeriodMilliseconds),
                "The requested timer period must be greater than zero.");
        }

        // With a range of 1–1000, a request of 5000 becomes 1000 and a request of 4 stays 4.
        var targetPeriod = Math.Clamp(
            requestedPeriodMilliseconds,
            capabilities.MinimumPeriodMilliseconds,
            capabilities.MaximumPeriodMilliseconds);

        // These two scope warnings appear in every plan regardless of the period requested.
        var warnings = new List<string>
        {
            "On Windows 10 version 2004 and later, this request belongs to the calling MOLDS process; it does not verify higher timer resolution in an external game.",
            "On Windows 11, an occluded, minimized, invisible, or inaudible window-owning caller is not guaranteed higher timer resolution. A successful request does not measure effective wait precision."
        };

        if (targetPeriod != requestedPeriodMilliseconds)
        {
            warnings.Add(
                $"The requested period {requestedPeriodMilliseconds} ms was clamped to the supported range {capabilities.MinimumPeriodMilliseconds}-{capabilities.MaximumPeriodMilliseconds} ms.");
        }

        // Compared against the target, not the request: with a minimum of 2, a request of 1
        // becomes 2 and gets both the clamp and the power warning.
        if (targetPeriod == capabilities.MinimumPeriodMilliseconds)
        {
            warnings.Add(
                "The minimum supported period can increase scheduler activity, power use, and battery drain while the request is active.");
        }

        return new TimerResolutionRequestPlan
        {
            RequestedPeriodMilliseconds = requestedPeriodMilliseconds,
            TargetPeriodMilliseconds = targetPeriod,
            Capabilities = capabilities,
            Warnings = warnings
        };
    }
}
