/*
 * Enums for a BIOS plan: its state, the actor behind a step, and the code given when a request is
 * refused.
 */
namespace Molds.Core.Bios;

/// <summary>
/// Numeric order is not progress order: Unsupported (13) through RestoredVerified (21) follow
/// StabilityObserved (12), so a check such as state &gt;= ConfigurationVerified also matches
/// failure and recovery states.
/// </summary>
public enum BiosPlanState
{
    Draft = 0,
    Resolved = 1,
    Planned = 2,
    PreflightPassed = 3,
    OriginalsDurable = 4,
    Authorized = 5,
    Staged = 6,
    GuidedPending = 7,
    PendingReboot = 8,
    PostBootVerification = 9,
    ConfigurationVerified = 10,
    StabilityObservationPending = 11,
    StabilityObserved = 12,
    Unsupported = 13,
    CancelledBeforeWrite = 14,
    Failed = 15,
    Partial = 16,
    UnknownOutcome = 17,
    DriftDetected = 18,
    RecoveryRequired = 19,
    RecoveryGuided = 20,
    RestoredVerified = 21,
}

public enum BiosPlanActor
{
    System = 0,
    User = 1,
    Provider = 2,
}

/// <summary>
/// Refusal codes start at zero, so an unset refusal field reads as NotPlannable rather than as
/// having no code.
/// </summary>
public enum BiosRefusalCode
{
    NotPlannable = 0,
    InvalidValue = 1,
    NotApplicable = 2,
    UnclassifiedChange = 3,
    PlatformCritical = 4,
    AcknowledgementRequired = 5,
    RouteUnavailable = 6,
    WriteNotQualified = 7,
    Conflict = 8,
    OverlappingChange = 9,
    BlockingPlanActive = 10,
    ContextUnidentified = 11,
    ContextChanged = 12,
    CatalogChanged = 13,
    AlreadyAtTarget = 14,
    SimulatedContext = 15,
    OriginalNotDurable = 16,
    OnBattery = 17,
}

