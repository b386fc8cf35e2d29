/*
 * Checks a PCI latency value against the published RM encoding and builds the reason text for a
 * request that has no qualified Windows driver binding. Only the text for a value outside the
 * encoding includes that value.
 */
using System.Globalization;

namespace Molds.Core.Gpu;

/// <summary>Published Windows display-driver latency encoding for the private PCI-latency method.</summary>
public static class NvidiaPciLatencyEncoding
{
    /// <summary>
    /// Accepts uint.MaxValue or any value whose low three bits are clear, so 32 passes and 33
    /// fails.
    /// </summary>
    public static bool IsDocumentedRmEncoding(uint value) => value == uint.MaxValue || (value & 7) == 0;

    public static string UnqualifiedWindowsBindingReason(uint value)
    {
        if (!IsDocumentedRmEncoding(value))
        {
            return "The supplied PCI latency value " +
                value.ToString(CultureInfo.InvariantCulture) +
                " does not match the published RM encoding, and its Windows driver binding is unqualified. Existing MOLDS-owned state can still be restored.";
        }

        return "This PCI latency request has no qualified Windows driver binding. Existing MOLDS-owned state can still be restored.";
    }
}
