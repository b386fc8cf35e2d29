/*
 * Holds the outcome of one power-mask query on a process. ProcessPowerMaskRead records how the
 * attempt went: status, native result, error, handle reference bookkeeping, and both wall-clock
 * and Stopwatch times. It also carries a ProcessPowerMaskSnapshot with the three raw values read
 * back. WindowsProcessPowerThrottlingReader.Observe builds both and leaves Snapshot null unless
 * the status is Observed. The snapshot decodes only bits 1 and 4 of the masks, exposes every other
 * bit as uninterpreted, and reports several flags that are fixed at false whatever the masks hold.
 */
using System;

namespace Molds.Platform.Windows.Processes;

internal sealed record ProcessPowerMaskSnapshot
{
    public ProcessPowerMaskSnapshot(uint Version, uint ControlMask, uint StateMask)
    {
        this.Version = Version;
        this.ControlMask = ControlMask;
        this.StateMask = StateMask;
    }

    public uint Version { get; init; }
    public uint ControlMask { get; init; }
    public uint StateMask { get; init; }
    /// <summary>
    /// A set bit in ControlMask makes the matching StateMask bit explicit, and a clear control bit
    /// gives null whatever StateMask holds. Example: ControlMask 5 with StateMask 1 gives true here
    /// and false for the timer-resolution property.
    /// </summary>
    public bool? ExplicitExecutionSpeedThrottling =>
        (ControlMask & 1u) == 0 ? null :
        (StateMask & 1u) != 0;
    /// <summary>
    /// Same rule applied to bit 4, so ControlMask 1 makes this null.
    /// </summary>
    public bool? ExplicitIgnoreTimerResolution =>
        (ControlMask & 4u) == 0 ? null :
        (StateMask & 4u) != 0;
    /// <summary>
    /// Clears the two decoded bits and keeps the rest, so ControlMask 0x0D yields 0x08.
    /// </summary>
    public uint UninterpretedControlMask => ControlMask & ~(1u | 4u);
    public uint UninterpretedStateMask => StateMask & ~(1u | 4u);
    /// <summary>
    /// These four are constants, not derived from the masks, so they read false for any snapshot.
    /// </summary>
    public bool EffectiveSchedulingKnown => false;
    public bool TimerResolutionMeasured => false;
    public bool MutationAuthorized => false;
    public bool NativeQualified => false;

    /// <summary>
    /// Out parameters follow constructor order, so positional deconstruction mirrors construction.
    /// </summary>
    public void Deconstruct(out uint Version, out uint ControlMask, out uint StateMask)
    {
        Version = this.Version;
        ControlMask = this.ControlMask;
        StateMask = this.StateMask;
    }
}

internal sealed record ProcessPowerMaskRead
{
    public ProcessPowerMaskRead(
        ProcessPowerReadStatus Status,
        ProcessPowerMaskSnapshot? Snapshot,
        bool QueryAttempted,
        int? NativeResult,
        int? Win32Error,
        string? ErrorType,
        bool ReferenceAcquired,
        bool ReferenceReleased,
        bool BorrowedHandleClosedAtEnd,
        DateTimeOffset StartedUtc,
        DateTimeOffset CompletedUtc,
        long StartedTimestamp,
        long CompletedTimestamp)
    {
        this.Status = Status;
        this.Snapshot = Snapshot;
        this.QueryAttempted = QueryAttempted;
        this.NativeResult = NativeResult;
        this.Win32Error = Win32Error;
        this.ErrorType = ErrorType;
        this.ReferenceAcquired = ReferenceAcquired;
        this.ReferenceReleased = ReferenceReleased;
        this.BorrowedHandleClosedAtEnd = BorrowedHandleClosedAtEnd;
        this.StartedUtc = StartedUtc;
        this.CompletedUtc = CompletedUtc;
        this.StartedTimestamp = StartedTimestamp;
        this.CompletedTimestamp = CompletedTimestamp;
    }

    public ProcessPowerReadStatus Status { get; init; }
    public ProcessPowerMaskSnapshot? Snapshot { get; init; }
    public bool QueryAttempted { get; init; }
    public int? NativeResult { get; init; }
    public int? Win32Error { get; init; }
    public string? ErrorType { get; init; }
    public bool ReferenceAcquired { get; init; }
    public bool ReferenceReleased { get; init; }
    public bool BorrowedHandleClosedAtEnd { get; init; }
    public DateTimeOffset StartedUtc { get; init; }
    public DateTimeOffset CompletedUtc { get; init; }
    public long StartedTimestamp { get; init; }
    public long CompletedTimestamp { get; init; }
    /// <summary>
    /// Fixed at false, independent of every recorded field.
    /// </summary>
    public bool ProcessApplicationIdentityKnown => false;
    public bool MutationAuthorized => false;

    public void Deconstruct(
        out ProcessPowerReadStatus Status,
        out ProcessPowerMaskSnapshot? Snapshot,
        out bool QueryAttempted,
        out int? NativeResult,
        out int? Win32Error,
        out string? ErrorType,
        out bool ReferenceAcquired,
        out bool ReferenceReleased,
        out bool BorrowedHandleClosedAtEnd,
        out DateTimeOffset StartedUtc,
        out DateTimeOffset CompletedUtc,
        out long StartedTimestamp,
        out long CompletedTimestamp)
    {
        Status = this.Status;
        Snapshot = this.Snapshot;
        QueryAttempted = this.QueryAttempted;
        NativeResult = this.NativeResult;
        Win32Error = this.Win32Error;
        ErrorType = this.ErrorType;
        ReferenceAcquired = this.ReferenceAcquired;
        ReferenceReleased = this.ReferenceReleased;
        BorrowedHandleClosedAtEnd = this.BorrowedHandleClosedAtEnd;
        StartedUtc = this.StartedUtc;
        CompletedUtc = this.CompletedUtc;
        StartedTimestamp = this.StartedTimestamp;
        CompletedTimestamp = this.CompletedTimestamp;
    }
}
