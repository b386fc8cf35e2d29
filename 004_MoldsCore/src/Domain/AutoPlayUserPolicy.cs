namespace Molds.Core.Domain;

/// <summary>
/// NonVolumeDevices (0) is the default.
/// </summary>
public enum AutoPlayUserPolicy
{
    NonVolumeDevices = 0,
    AutorunCommands = 1,
    AllDriveTypes = 2,
}
