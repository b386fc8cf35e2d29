namespace Molds.Core.Gpu;

/// <summary>
/// Hardware configuration hint, not a policy variant. V3 record 30 is Desktop-only because
/// Laptop Studio's intentionally large enlisted-DLL allowlist is out of the first-release scope.
/// </summary>
public enum NvidiaProfileDeviceClass
{
    /// <summary>
    /// Unknown is the default and never selects a laptop or desktop plan by itself.
    /// </summary>
    Unknown,
    Desktop,
    Laptop,
    HybridLaptop
}
