/*
 * Declares the seams for reading GPU capability and AMD ADLX state. A disposable factory reports
 * whether it is current and enumerates adapters by index. A disposable adapter reads a descriptor.
 * A session health view exposes invalidation, and a read session returns typed queries for
 * identity and the Anti-Lag and Chill values.
 */
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Execution;
using Molds.Core.Gpu;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Gpu;

internal interface IGpuCapabilityFactory : IDisposable
{
    bool IsCurrent();

    GpuAdapterEnumeration Enumerate(uint index);
}

internal interface IGpuCapabilityAdapter : IDisposable
{
    GpuDescriptorRead ReadDescriptor();
}

internal interface IAdlxReadSessionHealth
{
    AdlxSessionInvalidation Invalidation { get; }
}

internal interface IAdlxAntiLagReadSession
{
    AdlxQuery<AdlxSessionGpu> ReadIdentity();

    AdlxQuery<byte> ReadAntiLagSupported();

    AdlxQuery<byte> ReadAntiLagEnabled();

    AdlxQuery<bool> ReadLevelInterface();

    AdlxQuery<int> ReadAntiLagLevel();

    AdlxQuery<byte> ReadChillSupported();

    AdlxQuery<byte> ReadChillEnabled();

    AdlxQuery<AdlxIntRange> ReadChillRange();

    AdlxQuery<int> ReadChillMinimum();

    AdlxQuery<int> ReadChillMaximum();
}

/// <summary>
/// Cleanup progress for an ADLX session: Pending, module release requested, four retained states,
/// and two uncertain outcomes.
/// </summary>
internal enum AdlxSessionCleanupState
{
    Pending,
    ModuleReleaseRequested,
    RetainedUnresolvedInterface,
    RetainedObjectUncertainty,
    RetainedTerminationFailure,
    RetainedCallbackFailure,
    ModuleReleaseUncertain,
    TerminationUncertain
}
