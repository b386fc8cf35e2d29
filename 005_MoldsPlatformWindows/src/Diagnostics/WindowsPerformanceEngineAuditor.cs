namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
/// Conversions shared by the performance-engine readings.
/// </summary>
public static class WindowsPerformanceEngineAuditor
{
    /// <summary>
    /// Projects the reported page counts into bytes. Fails, with no bytes, when the counts are
    /// missing, the page size is zero or any product overflows 64 bits.
    /// </summary>
    public static bool TryProjectMemoryPages(SystemMemoryPageCounts? pages, out SystemMemoryByteCounts? bytes)
    {
        bytes = null;
        if (pages is null || pages.PageSizeBytes == 0)
        {
            return false;
        }

        try
        {
            ulong size = pages.PageSizeBytes;
            bytes = new SystemMemoryByteCounts(
                checked(pages.CommitTotalPages * size),
                checked(pages.CommitLimitPages * size),
                checked(pages.CommitPeakPages * size),
                checked(pages.PhysicalTotalPages * size),
                checked(pages.PhysicalAvailablePages * size),
                checked(pages.SystemCachePages * size));
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }
}
