/*
 * Outcomes of matching an ADLX GPU against Windows and PnP evidence, with the exact match last.
 */
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

internal enum AdlxGpuCorrelationOutcome
{
    InvalidWindowsEvidence,
    WindowsObservationLimit,
    WindowsInventoryUnavailable,
    InvalidPnpEvidence,
    PnpValuesChanged,
    NoExactIdentifierMatch,
    RawAndNormalizedIdentifierDisagree,
    ObservedExactIdentifierMatch
}
