/*
 * Offers one try-method that retains an unverified prepared mutation authority and returns whether
 * it was kept.
 */
using Molds.Core.Execution;
using System.Security.Cryptography;

namespace Molds.Platform.Windows.Gpu;

internal interface INvidiaProfileInspectorMutationLeaseRetention
{
    bool TryRetainUnverifiedMutationAuthority(
        NvidiaProfileInspectorPreparedMutationExecution authority);
}
