/*
 * Wraps a raw performance-decrease bitmask and exposes any bits outside the recognized set.
 */
namespace Molds.Core.Gpu;

public sealed record NvidiaPerformanceDecreaseInfo(uint RawReasons)
{
    /// <summary>
    /// Covers bits 0 to 4 and bit 31, the same bits as the Known table used by Describe.
    /// </summary>
    public const uint KnownMask = 0x8000001Fu;
    public uint UnrecognizedBits => RawReasons & ~KnownMask;
}
