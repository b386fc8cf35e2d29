namespace Molds.Contracts.Presentation;

/// <summary>
/// Explicit operator choice for whether Molds reads the OBS standard profile.
/// </summary>
public enum ObsConfigurationSelection
{
    /// <summary>
    /// Unselected is zero, so a default value never counts as a choice to read the profile.
    /// </summary>
    Unselected = 0,
    StandardUserConfiguration = 1,
    PortableOrCustom = 2
}
