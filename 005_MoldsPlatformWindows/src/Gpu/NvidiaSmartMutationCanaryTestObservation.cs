/*
 * Positional record bundling a canary mutation result with the profile state snapshots captured
 * through the run, plus flags for exact cleanup and NPI execution.
 */
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

internal sealed record NvidiaSmartMutationCanaryTestObservation(
    NvidiaSmartMutationCanaryResult Result,
    NvidiaProfileStateSnapshot NaturalSnapshot,
    NvidiaProfileStateSnapshot PreconditionDesired,
    NvidiaProfileStateSnapshot PreconditionExpected,
    NvidiaProfileStateSnapshot ProductSmartState,
    NvidiaProfileStateSnapshot ProductRestoreState,
    NvidiaProfileStateSnapshot FinalNaturalState,
    bool ExactCleanupPerformed,
    bool NpiExecuted);
