/*
 * Immutable record of one configured pagefile: its name digest and its initial and maximum sizes
 * in megabytes.
 */
namespace Molds.Platform.Windows.Diagnostics;

public sealed record ConfiguredPagefileRow(
    string NameDigest,
    uint InitialSizeMb,
    uint MaximumSizeMb);
