namespace Molds.Core.Gpu;

public enum NvidiaCanonicalRegistryReleaseDisposition
{
    /// <summary>
    /// Only FinalConsumer allows the shared registry state to be released.
    /// </summary>
    ConsumerNotActive,
    RemainingConsumers,
    FinalConsumer
}
