/*
 * Runtime pagefile record with name digest, allocated base size, current and peak usage in
 * megabytes, and a temporary flag.
 */
namespace Molds.Platform.Windows.Diagnostics;

public sealed record RuntimePagefileRow(
    string NameDigest,
    uint AllocatedBaseSizeMb,
    uint CurrentUsageMb,
    uint PeakUsageMb,
    bool TemporaryPagefile);
