/*
 * Names the MMAgent channel operations, plus a disposable lease that observes the native
 * provider's snapshot under a cancellation token.
 */
namespace Molds.Platform.Windows.Memory;

internal enum MMAgentChannelOperation
{
    Identity,
    Read,
    Disable,
    Enable,
}

internal interface IMMAgentNativeProviderLease : IDisposable
{
    MMAgentNativeProviderSnapshot Observe(CancellationToken token);
}
