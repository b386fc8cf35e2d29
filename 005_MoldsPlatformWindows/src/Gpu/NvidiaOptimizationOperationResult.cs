/*
 * Immutable record reporting whether an operation succeeded, whether it is applied, and a message.
 */
namespace Molds.Platform.Windows.Gpu;

public sealed record NvidiaOptimizationOperationResult(
    bool Succeeded,
    bool IsApplied,
    string Message);
