/*
 * Declares the composite profile kinds, the single compilation mode SharedBaseOnly, and the
 * statuses a profile plan compilation ends in, with Compiled first.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Molds.Core.Execution;
using Molds.Core.Gpu;

namespace Molds.Platform.Windows.Gpu;

internal enum NvidiaCompositeProfileKind
{
    Gsync,
    Competitive,
    Maximum
}

internal enum NvidiaProfilePlanCompilationMode
{
    SharedBaseOnly
}

internal enum NvidiaProfilePlanCompilationStatus
{
    Compiled,
    IneligibleResolution,
    BlockedResolution,
    InvalidResolution,
    MissingSelectedPlan,
    UnsupportedPlanIdentity,
    TierPlanMismatch,
    DeviceClassPlanMismatch,
    CapabilityMismatch,
    MaximumUnavailableForFirstRelease,
    CatalogMismatch
}
