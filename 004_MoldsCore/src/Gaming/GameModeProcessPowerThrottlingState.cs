/*
 * Holds two power-throttling bit masks: ControlMask marks which flags are managed, and StateMask
 * gives each managed flag's value. IsValid and ExecutionSpeedNeverThrottled read the masks, and
 * WithExecutionSpeedNeverThrottled returns a new record.
 */
namespace Molds.Core.Gaming;

/// <summary>Sets bounded execution-speed scheduling without stopping timer-resolution work.</summary>
public sealed record GameModeProcessPowerThrottlingState
{
    public const uint ExecutionSpeed = 1u;
    public const uint IgnoreTimerResolution = 4u;
    /// <summary>
    /// KnownMask is the union of the two flags above (1 | 4), so any other control bit fails
    /// IsValid.
    /// </summary>
    public const uint KnownMask = 5u;

    public GameModeProcessPowerThrottlingState(uint ControlMask, uint StateMask) {
        this.ControlMask = ControlMask;
        this.StateMask = StateMask;
    }

    public uint ControlMask { get; init; }
    public uint StateMask { get; init; }

    public bool IsValid => (ControlMask & ~KnownMask) == 0 && (StateMask & ~ControlMask) == 0;

    /// <summary>
    /// Sets the execution-speed control bit and clears its state bit, leaving timer-resolution bits
    /// unchanged: control 4, state 4 becomes control 5, state 4.
    /// </summary>
    public GameModeProcessPowerThrottlingState WithExecutionSpeedNeverThrottled() => new(ControlMask | ExecutionSpeed,
        StateMask & ~ExecutionSpeed);

    public bool ExecutionSpeedNeverThrottled => (ControlMask & ExecutionSpeed) != 0
                                                && (StateMask & ExecutionSpeed) == 0;

    public void Deconstruct(out uint ControlMask, out uint StateMask) {
        ControlMask = this.ControlMask;
        StateMask = this.StateMask;
    }
}
