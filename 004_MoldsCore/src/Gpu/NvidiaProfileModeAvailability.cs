namespace Molds.Core.Gpu;

/// <summary>
/// Public availability state, orthogonal to any transaction lifecycle. The three-way spelling
/// keeps three independent approved bases distinct: pending acceptance, local absence,
/// and favorable behavior without an NVIDIA-specific local authority.
/// </summary>
public enum NvidiaProfileModeAvailability
{
    /// <summary>
    /// Available and AvailableThroughBaseProfileSettings can both be used; they differ in how the
    /// mode is delivered.
    /// </summary>
    Available,
    PendingLiveMutationAcceptance,
    UnavailableNoSafeDistinctGlobalMaximumCandidate,
    AvailableThroughBaseProfileSettings
}
