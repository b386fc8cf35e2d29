/*
 * Public results of detecting the first-release NVIDIA profile. One enum gives a status covering
 * ownership, restorability and external change. The other names the backend that produced it, from
 * none through the DRS fast probes to the unavailable and invalid cases.
 */
using Molds.Core.Execution;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

public enum NvidiaFirstReleaseProfileDetectionStatus
{
    NvidiaUnavailable,
    OriginalUnowned,
    SmartMatchedExternally,
    SmartActiveRestorable,
    LegacyActiveRestorable,
    ChangedExternally,
    RecoveryRequired,
    DetectionUnavailable
}

public enum NvidiaFirstReleaseProfileDetectionBackend
{
    None,
    NvapiDrsFastProbeTargeted,
    NvapiDrsFastProbeCompleteOwnership,
    NvidiaProfileGateUnavailable,
    NvapiDrsUnavailable,
    ProtectedStateInvalid
}
