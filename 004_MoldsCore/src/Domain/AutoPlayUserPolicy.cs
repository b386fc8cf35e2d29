namespace Molds.Core.Domain;

/// <summary>
/// Closed set of selectable AutoPlay behaviours. Every member maps one-to-one to a
/// documented AutoPlay policy. NonVolumeDevices (0) is the default.
/// </summary>
public enum AutoPlayUserPolicy
{
    /// <summary>Current-user restriction of AutoPlay for portable devices (MTP cameras/phones).</summary>
    NonVolumeDevices = 0,

    /// <summary>
    /// Current-user policy that prevents commands from removable drives' autorun.inf.
    /// </summary>
    AutorunCommands = 1,

    /// <summary>Current-user policy disables AutoPlay for all drive types. MTP devices are separate.</summary>
    AllDriveTypes = 2,
}
