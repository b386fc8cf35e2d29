/*
 * Carries a SMART customer activation outcome: a status, optional evidence, and four boolean flags
 * covering apply and recovery.
 */
namespace Molds.Platform.Windows.Gpu;

internal sealed record NvidiaSmartCustomerActivationResult(
    NvidiaSmartCustomerActivationStatus Status,
    NvidiaSmartInternalActivationEvidence? Evidence,
    bool ApplyAttempted,
    bool InspectorFound,
    bool CanRestore,
    bool RecoveryRequired);
