/*
 * Models a reviewed BIOS change as immutable records and moves it through a fixed lifecycle table.
 * A BiosChangePlan carries the machine binding, one BiosPlannedChange per setting, and an
 * append-only history of transitions. BiosPlanStateMachine.Transition checks each requested move
 * against the Allowed table and throws BiosPlanTransitionException if the move is not listed.
 * Otherwise it returns a copy with the new state and one more history entry. The classification
 * helpers answer three questions from the state alone: whether a write may have run, whether new
 * mutation must wait, and whether resuming leads back to verification. The class keeps no state
 * besides its read-only table, so callers must persist each returned plan themselves.
 */
namespace Molds.Core.Bios;

/// <summary>
/// One setting's change, holding the value observed before, the proposed value, its risk, and the
/// result recorded later.
/// </summary>
public sealed record BiosPlannedChange
{
    public required string EntryId { get; init; }
    public required string EntryName { get; init; }
    public required BiosObservedValue Original { get; init; }
    public required BiosOriginalStatus OriginalStatus { get; init; }
    public required string Proposed { get; init; }
    public required BiosRiskLevel RiskLevel { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, so callers can enumerate it without a check.
    /// </summary>
    public IReadOnlyList<string> RiskReasons { get; init; } = Array.Empty<string>();
    public bool RiskAcknowledged { get; init; }
    public string? ProviderAttribute { get; init; }
    /// <summary>
    /// Starts as NotAttempted, so an item built without an outcome reads as untouched.
    /// </summary>
    public BiosItemOutcome Outcome { get; init; } = BiosItemOutcome.NotAttempted;
    public BiosObservedValue? LastVerified { get; init; }
    public string? OutcomeDetail { get; init; }
}

/// <summary>An exact BIOS change the operator reviewed. Machine-bound and revisioned.</summary>
public sealed record BiosChangePlan
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Takes CurrentSchemaVersion, which is 1, unless an initializer sets it.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public required string PlanId { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
    public required string CatalogRevision { get; init; }

    /// <summary>Captured once per plan, before the first observe or preview, never re-derived.</summary>
    public required BiosApplicationRoute Route { get; init; }
    public required BiosMachineContext Machine { get; init; }
    /// <summary>Opaque, keyed, domain-separated hash. Raw serials and SMBIOS UUIDs never leave the plan.</summary>
    public required string MachineBindingHash { get; init; }
    public string? ProviderId { get; init; }
    public string? ProviderVersion { get; init; }

    /// <summary>
    /// A new plan starts in Draft with empty Items and History arrays rather than null ones.
    /// </summary>
    public BiosPlanState State { get; init; } = BiosPlanState.Draft;
    public IReadOnlyList<BiosPlannedChange> Items { get; init; } = Array.Empty<BiosPlannedChange>();
    public IReadOnlyList<BiosPlanTransition> History { get; init; } = Array.Empty<BiosPlanTransition>();

    /// <summary>
    /// Transition sets this only when the target is Authorized and copies it unchanged on every
    /// other move.
    /// </summary>
    public DateTimeOffset? AuthorizedUtc { get; init; }
    /// <summary>The reboot the plan was staged across. A different boot id proves the writer ran before this boot.</summary>
    public string? BootIdAtPendingReboot { get; init; }
    public DateTimeOffset? WriteIntentUtc { get; init; }

    /// <summary>
    /// Transition copies Revision unchanged.
    /// </summary>
    public int Revision { get; init; }
}

/// <summary>Constructing a transition the state machine does not allow is a defect, never a runtime choice.</summary>
public sealed class BiosPlanTransitionException : InvalidOperationException
{
    /// <summary>
    /// The message names both states, for example "A BIOS plan cannot move from Draft to Staged.",
    /// and From and To keep them for inspection.
    /// </summary>
    public BiosPlanTransitionException(BiosPlanState from, BiosPlanState to)
        : base($"A BIOS plan cannot move from {from} to {to}.")
    {
        From = from;
        To = to;
    }

    public BiosPlanState From { get; }
    public BiosPlanState To { get; }
}

/// <summary>
/// One state machine governs BIOS work, even when the actor is an AI agent: no state skipped, no
/// confirmation forged. Every transition names an operator or a verifier.
/// </summary>
public static class BiosPlanStateMachine
{
    /// <summary>
    /// Each key lists its only legal next states. For example, Draft reaches Authorized only
    /// through Resolved, Planned, PreflightPassed and OriginalsDurable. CancelledBeforeWrite is
    /// listed only for Authorized and earlier states. Unsupported, CancelledBeforeWrite and
    /// RestoredVerified map to empty arrays, which makes them terminal. StabilityObserved still
    /// leads to RecoveryRequired, and RecoveryRequired and RecoveryGuided can alternate.
    /// </summary>
    private static readonly Dictionary<BiosPlanState, BiosPlanState[]> Allowed = new()
    {
        [BiosPlanState.Draft] = [BiosPlanState.Resolved, BiosPlanState.Unsupported, BiosPlanState.CancelledBeforeWrite],
        [BiosPlanState.Resolved] = [BiosPlanState.Planned, BiosPlanState.Unsupported, BiosPlanState.CancelledBeforeWrite],
        [BiosPlanState.Planned] = [BiosPlanState.PreflightPassed, BiosPlanState.Failed, BiosPlanState.CancelledBeforeWrite, BiosPlanState.DriftDetected],
        [BiosPlanState.PreflightPassed] = [BiosPlanState.OriginalsDurable, BiosPlanState.Failed, BiosPlanState.CancelledBeforeWrite, BiosPlanState.DriftDetected],
        [BiosPlanState.OriginalsDurable] = [BiosPlanState.Authorized, BiosPlanState.CancelledBeforeWrite, BiosPlanState.DriftDetected],
        [BiosPlanState.Authorized] = [BiosPlanState.Staged, BiosPlanState.GuidedPending, BiosPlanState.CancelledBeforeWrite, BiosPlanState.DriftDetected, BiosPlanState.Failed, BiosPlanState.Partial, BiosPlanState.UnknownOutcome],
        [BiosPlanState.Staged] = [BiosPlanState.PendingReboot, BiosPlanState.Partial, BiosPlanState.Failed, BiosPlanState.UnknownOutcome],
        [BiosPlanState.GuidedPending] = [BiosPlanState.PendingReboot, BiosPlanState.RecoveryGuided, BiosPlanState.UnknownOutcome],
        [BiosPlanState.PendingReboot] = [BiosPlanState.PostBootVerification],
        [BiosPlanState.PostBootVerification] = [BiosPlanState.ConfigurationVerified, BiosPlanState.DriftDetected, BiosPlanState.Partial, BiosPlanState.UnknownOutcome, BiosPlanState.RecoveryRequired, BiosPlanState.RestoredVerified],
        // Applied means observed clean, not proven. The observation window does that, or rolls back.
        [BiosPlanState.ConfigurationVerified] = [BiosPlanState.StabilityObservationPending, BiosPlanState.RecoveryRequired],
        [BiosPlanState.StabilityObservationPending] = [BiosPlanState.StabilityObserved, BiosPlanState.RecoveryRequired],
        [BiosPlanState.StabilityObserved] = [BiosPlanState.RecoveryRequired],
        [BiosPlanState.Failed] = [BiosPlanState.RecoveryRequired],
        [BiosPlanState.Partial] = [BiosPlanState.RecoveryRequired, BiosPlanState.RecoveryGuided],
        [BiosPlanState.UnknownOutcome] = [BiosPlanState.PendingReboot, BiosPlanState.PostBootVerification, BiosPlanState.RecoveryRequired],
        [BiosPlanState.DriftDetected] = [BiosPlanState.RecoveryRequired, BiosPlanState.RecoveryGuided],
        [BiosPlanState.RecoveryRequired] = [BiosPlanState.RecoveryGuided],
        [BiosPlanState.RecoveryGuided] = [BiosPlanState.PostBootVerification, BiosPlanState.RecoveryRequired],
        [BiosPlanState.Unsupported] = Array.Empty<BiosPlanState>(),
        [BiosPlanState.CancelledBeforeWrite] = Array.Empty<BiosPlanState>(),
        [BiosPlanState.RestoredVerified] = Array.Empty<BiosPlanState>(),
    };

    /// <summary>
    /// A state missing from the table gives false instead of throwing. No state lists itself, so
    /// asking to stay in the same state is refused.
    /// </summary>
    public static bool CanTransition(BiosPlanState from, BiosPlanState to) =>
        Allowed.TryGetValue(from, out var next) && next.Contains(to);

    /// <summary>
    /// A state missing from the table yields an empty list, which IsTerminal then reports as
    /// terminal.
    /// </summary>
    public static IReadOnlyList<BiosPlanState> NextStates(BiosPlanState from) =>
        Allowed.TryGetValue(from, out var next) ? next : Array.Empty<BiosPlanState>();

    /// <summary>Pure transition: returns a revised plan and never mutates its input. Journal-first callers persist before acting.</summary>
    public static BiosChangePlan Transition(
        BiosChangePlan plan,
        BiosPlanState to,
        BiosPlanActor actor,
        string reason,
        DateTimeOffset utc)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // The check uses the plan's current State, so a stale plan whose state has already moved
        // on can be rejected here.
        if (!CanTransition(plan.State, to))
        {
            throw new BiosPlanTransitionException(plan.State, to);
        }

        // The with-expression builds a new plan. History becomes a new collection made of the old
        // entries plus one entry holding from, to, utc, actor and reason, and the input's list is
        // left as it was. For example, authorizing at time T and then staging keeps AuthorizedUtc
        // at T.
        var next = plan with
        {
            State = to,
            History = [.. plan.History, new BiosPlanTransition(plan.State, to, utc, actor, reason)],
            AuthorizedUtc = to == BiosPlanState.Authorized ? utc : plan.AuthorizedUtc,
        };
        return next;
    }

    /// <summary>Every state reachable only after this plan's writer is known to have run.</summary>
    public static bool IsWriteReachable(BiosPlanState state) => state switch
    {
        BiosPlanState.Staged or BiosPlanState.GuidedPending or BiosPlanState.PendingReboot or
        BiosPlanState.PostBootVerification or BiosPlanState.ConfigurationVerified or
        BiosPlanState.StabilityObservationPending or BiosPlanState.StabilityObserved or
        BiosPlanState.Failed or BiosPlanState.Partial or BiosPlanState.UnknownOutcome or
        BiosPlanState.DriftDetected or BiosPlanState.RecoveryRequired or BiosPlanState.RecoveryGuided => true,
        _ => false,
    };

    /// <summary>
    /// True for the three states with empty arrays and for any state absent from the table.
    /// StabilityObserved is not terminal because it can still reach RecoveryRequired.
    /// </summary>
    public static bool IsTerminal(BiosPlanState state) => NextStates(state).Count == 0;

    /// <summary>
    /// Matches IsWriteReachable except for ConfigurationVerified, StabilityObservationPending and
    /// StabilityObserved. A plan that has verified or is observing stability therefore does not
    /// block new mutation.
    /// </summary>
    public static bool BlocksNewMutation(BiosPlanState state) => state switch
    {
        BiosPlanState.Staged or BiosPlanState.GuidedPending or BiosPlanState.PendingReboot or
        BiosPlanState.PostBootVerification or BiosPlanState.Failed or BiosPlanState.Partial or BiosPlanState.UnknownOutcome or
        BiosPlanState.DriftDetected or BiosPlanState.RecoveryRequired or BiosPlanState.RecoveryGuided => true,
        _ => false,
    };

    /// <summary>
    /// Per the table, each of these states is PostBootVerification or leads on to PendingReboot or
    /// PostBootVerification. Failed, Partial, DriftDetected and RecoveryRequired block mutation but
    /// are not in this set.
    /// </summary>
    public static bool ResumesWithVerification(BiosPlanState state) => state switch
    {
        BiosPlanState.Staged or BiosPlanState.GuidedPending or BiosPlanState.PendingReboot or
        BiosPlanState.PostBootVerification or BiosPlanState.UnknownOutcome or BiosPlanState.RecoveryGuided => true,
        _ => false,
    };

    /// <summary>Product-facing wording for every lifecycle state, so no surface reinvents it.</summary>
    public static string Describe(BiosPlanState state) => state switch
    {
        BiosPlanState.Draft => "Draft",
        BiosPlanState.Resolved => "Resolved against this machine",
        BiosPlanState.Planned => "Planned",
        BiosPlanState.PreflightPassed => "Preflight passed",
        BiosPlanState.OriginalsDurable => "Originals saved",
        BiosPlanState.Authorized => "Authorized",
        BiosPlanState.Staged => "Accepted by firmware interface, pending reboot",
        BiosPlanState.GuidedPending => "Waiting for you in firmware setup",
        BiosPlanState.PendingReboot => "Pending reboot",
        BiosPlanState.PostBootVerification => "Verifying after reboot",
        BiosPlanState.ConfigurationVerified => "Configuration verified",
        BiosPlanState.StabilityObservationPending => "Observing stability",
        BiosPlanState.StabilityObserved => "Stability observed",
        BiosPlanState.Unsupported => "Unsupported",
        BiosPlanState.CancelledBeforeWrite => "Cancelled before any write",
        BiosPlanState.Failed => "Failed",
        BiosPlanState.Partial => "Partially applied",
        BiosPlanState.UnknownOutcome => "Outcome unknown, read again",
        BiosPlanState.DriftDetected => "Changed outside MOLDS",
        BiosPlanState.RecoveryRequired => "Recovery required",
        BiosPlanState.RestoredVerified => "Restored and verified",
        _ => "Recovery guided",
    };
}
