/*
 * Immutable snapshot of availability, applied and ownership flags, a message, and optional policy
 * and diagnostics.
 */
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

/// <summary>
/// The last two parameters default to null, so callers may omit them.
/// </summary>
public sealed record NvidiaOptimizationState(
    bool IsAvailable,
    bool IsApplied,
    bool IsOwnedByMolds,
    string Message,
    NvidiaDynamicPstatePolicyState? DynamicPstatePolicy = null,
    NvidiaRuntimeDiagnosticSnapshot? RuntimeDiagnostics = null);
