/*
 * Immutable pairing of a task path pattern with its minimum optimization level.
 */
namespace Molds.Platform.Windows.Apps;

internal sealed record ApplicationTaskTarget(
    string PathPattern,
    ApplicationOptimizationLevel MinimumLevel);
