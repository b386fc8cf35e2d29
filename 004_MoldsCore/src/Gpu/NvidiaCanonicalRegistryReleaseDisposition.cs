namespace Molds.Core.Gpu;

public enum NvidiaCanonicalRegistryReleaseDisposition
{
    /// <summary>
    /// The numeric values are explicit, so the order of the members does not define them. Only
    /// RestoreOriginal, given to the final consumer, allows the shared registry state to be
    /// released; Retain means other consumers remain.
    /// </summary>
    RestoreOriginal = 2,
    Retain = 1,
    ConsumerNotActive = 3,
}
