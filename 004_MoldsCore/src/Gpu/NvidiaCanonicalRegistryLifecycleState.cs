/*
 * Lifecycle stages of the shared NVIDIA registry state, plus a recovery-required state.
 */
namespace Molds.Core.Gpu;

public enum NvidiaCanonicalRegistryLifecycleState
{
    Preparing,
    Applying,
    Active,
    Restoring,
    RecoveryRequired
}
