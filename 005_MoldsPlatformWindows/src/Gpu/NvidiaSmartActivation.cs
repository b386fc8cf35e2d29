/*
 * Declares the NVIDIA smart activation enums: a customer-facing status set and a finer internal
 * set, plus internal test scenarios and a one-member purpose tag for live acceptance.
 */
namespace Molds.Platform.Windows.Gpu;

internal enum NvidiaSmartCustomerActivationStatus
{
    Ready,
    AppliedAndVerified,
    AlreadyActiveAndRestorable,
    NoMutationNeeded,
    RequiresRestore,
    Ineligible,
    DetectionFailed,
    RecoveryRequired,
    ApplyFailed
}

/// <summary>
/// Has cases with no customer member of the same name, such as elevation, topology, restore and
/// permit results.
/// </summary>
internal enum NvidiaSmartInternalActivationStatus
{
    Ready,
    NotElevated,
    DetectionFailed,
    GraphicsEvidenceUnavailable,
    NvidiaGpuNotPresent,
    TopologyUnknown,
    TopologyContradictory,
    SmartIneligible,
    ExistingOwnershipRequiresRestore,
    RecoveryRequired,
    AppliedAndVerified,
    NoMutationNeeded,
    ApplyFailed,
    RestoreFailed,
    ExactRestoreVerified,
    InvalidAcceptancePermit
}

internal enum NvidiaSmartInternalActivationTestScenario
{
    EvaluateOnly,
    DetectionFailed,
    SmartIneligible,
    ExistingOwnership,
    RecoveryRequiredOwnership,
    ApplyOnly,
    ApplyAndRestore
}

internal enum NvidiaSmartLiveAcceptancePurpose
{
    SmartLiveAcceptance
}
