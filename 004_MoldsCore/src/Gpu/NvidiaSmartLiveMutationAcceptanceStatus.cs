namespace Molds.Core.Gpu;

/// <summary>
/// Any disposition other than Passed, including Blocked and Preserved, keeps general
/// NVIDIA Profile availability pending. Blocked still establishes no authority.
/// </summary>
public enum NvidiaSmartLiveMutationAcceptanceStatus
{
    /// <summary>
    /// The only member; any other disposition cannot be stored in this type.
    /// </summary>
    Passed
}
