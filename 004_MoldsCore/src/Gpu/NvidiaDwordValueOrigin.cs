namespace Molds.Core.Gpu;

/// <summary>
/// Read source of a setting in the actual NVIDIA default profile. The enum remains
/// closed so component-specific generic values can be added without renumbering.
/// </summary>
public enum NvidiaDwordValueOrigin
{
    /// <summary>
    /// Unknown is the default; the others name the profile the value was read from.
    /// </summary>
    Unknown,
    CurrentProfile,
    GlobalProfile,
    BaseProfile,
    DefaultProfile
}
