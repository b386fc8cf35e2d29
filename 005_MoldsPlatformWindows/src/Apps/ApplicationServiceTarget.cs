/*
 * Immutable pairing of a service name pattern with its minimum optimization level.
 */
namespace Molds.Platform.Windows.Apps;

internal sealed record ApplicationServiceTarget(
    string NamePattern,
    ApplicationOptimizationLevel MinimumLevel);
