/*
 * Validates a request for a timer session bound to one executable and returns a plan holding its
 * normalized full path, bounded duration, optional period and a fixed set of warnings.
 * ValidateForExecution sends an existing plan back through Create, so every check runs again
 * before use, and MatchesExactTarget compares an observed process path with the plan's path. The
 * release flags and request scope are getter-only constants, so no initializer or input can change
 * them.
 */
namespace Molds.Core.Performance;

public sealed record TimerResolutionSessionRequest
{
    public required string ExecutablePath { get; init; }

    /// <summary>
    /// The finite upper bound for the supervised timer session.
    /// No duration is inferred from target executable, title, or detected game.
    /// </summary>
    public required TimeSpan MaximumDuration { get; init; }
    /// <summary>
    /// Null means no period is fixed here; this planner only rejects zero and applies no upper
    /// bound or clamping.
    /// </summary>
    public uint? RequestedPeriodMilliseconds { get; init; }
}

public sealed record TimerResolutionSessionPlan
{
    public required string NormalizedExecutablePath { get; init; }
    public required TimeSpan MaximumDuration { get; init; }
    public uint? RequestedPeriodMilliseconds { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }

    /// <summary>
    /// Getter-only properties, so every plan reports these as true whatever values it was built
    /// from.
    /// </summary>
    public bool ReleaseOnTargetExit => true;
    public bool ReleaseOnCancellation => true;
    public bool ReleaseOnTimeout => true;

    // A WinMM timer request is scoped to the calling process and is not inherited
    // by an external game. These read-only predicates deliberately avoid pretending
    // that a successful call verified the target's observed timer interval.
    public TimerResolutionRequestScope RequestScope => TimerResolutionRequestScope.CallingProcess;
    public bool ExternalProcessEffectVerified => false;
}

public sealed class TimerResolutionSessionPlanner
{
    /// <summary>
    /// Both bounds are inclusive: exactly 250 ms and exactly 24 h pass, while 249 ms or 24 h plus
    /// one tick throw.
    /// </summary>
    public static readonly TimeSpan MinimumDuration = TimeSpan.FromMilliseconds(250);
    public static readonly TimeSpan MaximumDuration = TimeSpan.FromHours(24);

    public TimerResolutionSessionPlan Create(TimerResolutionSessionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Checks run in order (path present, path qualified, duration, period), and the first
        // failure throws, so each call reports one problem.
        if (string.IsNullOrWhiteSpace(request.ExecutablePath))
        {
            throw new ArgumentException(
                "An exact executable path is required for a supervised timer session.",
                nameof(request));
        }

        // Relative paths such as "game.exe" are rejected rather than resolved, so the target never
        // depends on the current directory.
        if (!Path.IsPathFullyQualified(request.ExecutablePath))
        {
            throw new ArgumentException(
                "The supervised timer-session target must use a fully qualified executable path.",
                nameof(request));
        }

        if (request.MaximumDuration < MinimumDuration ||
            request.MaximumDuration > MaximumDuration)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                $"The supervised timer-session duration must be between {MinimumDuration} and {MaximumDuration}.");
        }

        // The pattern matches only a non-null zero, so a null period passes.
        if (request.RequestedPeriodMilliseconds is 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                "A requested timer period must be greater than zero.");
        }

        // On an already qualified path this only normalizes segments, e.g.
        // "C:\Games\..\Games\a.exe" becomes "C:\Games\a.exe".
        var normalizedExecutablePath = Path.GetFullPath(request.ExecutablePath);
        return new TimerResolutionSessionPlan
        {
            NormalizedExecutablePath = normalizedExecutablePath,
            MaximumDuration = request.MaximumDuration,
            RequestedPeriodMilliseconds = request.RequestedPeriodMilliseconds,
            Warnings =
            [
                "The MOLDS-owned timer request follows the exact supervised process lifetime; the external process does not inherit the request.",
                "On Windows 10 version 2004 and later, the request applies to the calling MOLDS process. Effective timer precision in the external game is not verified.",
                "On Windows 11, higher resolution is not guaranteed for an occluded, minimized, invisible, or inaudible window-owning caller.",
                "Cancellation or timeout releases the MOLDS-owned timer request but does not terminate the target process.",
                "A high-resolution timer request can increase scheduler activity and power use while active."
            ]
        };
    }

    /// <summary>
    /// Revalidates a value that may have been deserialized or received at a
    /// process boundary before WinMM is allowed to request a timer resolution.
    /// </summary>
    public TimerResolutionSessionPlan ValidateForExecution(TimerResolutionSessionPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // Rebuilding through Create re-applies each check, so a bad duration or a zero period in
        // the incoming plan throws here, and the result carries fresh warnings instead of the
        // incoming list.
        var normalized = Create(new TimerResolutionSessionRequest
        {
            ExecutablePath = plan.NormalizedExecutablePath,
            MaximumDuration = plan.MaximumDuration,
            RequestedPeriodMilliseconds = plan.RequestedPeriodMilliseconds
        });

        // A stored path that still normalizes differently, such as one containing "..", fails; a
        // difference only in letter case passes, and the returned plan keeps the renormalized
        // spelling.
        if (!string.Equals(
            plan.NormalizedExecutablePath,
            normalized.NormalizedExecutablePath,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "The supervised timer-session plan must retain its exact normalized executable path.",
                nameof(plan));
        }

        return normalized;
    }

    public bool MatchesExactTarget(
        TimerResolutionSessionPlan plan,
        string? observedExecutablePath)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // A missing or relative observed path is treated as no match rather than an error.
        if (string.IsNullOrWhiteSpace(observedExecutablePath) ||
            !Path.IsPathFullyQualified(observedExecutablePath))
        {
            return false;
        }

        // Normalized the same way as the plan's path, so "C:\Games\.\a.exe" matches
        // "C:\Games\a.exe", and letter case is ignored.
        var observed = Path.GetFullPath(observedExecutablePath);
        return string.Equals(
            plan.NormalizedExecutablePath,
            observed,
            StringComparison.OrdinalIgnoreCase);
    }
}
