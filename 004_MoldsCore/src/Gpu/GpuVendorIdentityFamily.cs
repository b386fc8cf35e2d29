namespace Molds.Core.Gpu;

/// <summary>
/// Broad driver-row attribution. Intel is deliberately non-actionable; PhysX is
/// not expanded into a vendor family and remains separate from the CUDA/NVOCL row attribution.
/// </summary>
public enum GpuVendorIdentityFamily
{
    /// <summary>
    /// MicrosoftBasicDisplay is kept apart from Other because it is the fallback display driver.
    /// </summary>
    Nvidia,
    Intel,
    Amd,
    MicrosoftBasicDisplay,
    Other
}
