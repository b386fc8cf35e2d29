/*
 * Declares two immutable records for NVIDIA profile policy: per-mode availability flags with an
 * unavailable-reason code, and the first-release policy with its schema version, scope, gate
 * fingerprint and acceptance evidence. Both are positional records, so equality compares every
 * member.
 */
namespace Molds.Core.Gpu;

public sealed record NvidiaProfileModeAvailabilityDescriptor(
    NvidiaProfilePublicMode Mode,
    NvidiaProfileModeAvailability Availability,
    bool Visible,
    bool Selectable,
    bool InternalCompilationAuthorized,
    bool BackendApplyImplemented,
    bool LiveDetectionVerified,
    bool LiveNoOpVerified,
    bool LiveMutationVerified,
    bool LiveRestoreVerified,
    bool CustomerApplyAuthorized,
    bool RestoreOriginalWhenOwned,
    bool NoMutationWhenUnowned,
    bool DistinctContentAvailable,
    bool ControlledLiveExperimentAuthorized,
    string UnavailableReasonCode);

/// <summary>
/// Readiness and authorization are independent booleans here, and the record enforces no relation
/// between them.
/// </summary>
public sealed record NvidiaProfileFirstReleasePolicy(
    int SchemaVersion,
    NvidiaProfileFirstReleaseScope Scope,
    string Stage14AGateFingerprint,
    NvidiaSmartLiveMutationAcceptanceEvidence SmartLiveMutationAcceptance,
    bool MaximumDeferredToFutureLab,
    bool SwitchingRequiredForFirstRelease,
    bool MaximumAcLossMonitorRequiredForFirstRelease,
    bool ProductionReady,
    bool CustomerApplyAuthorized);
