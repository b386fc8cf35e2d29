namespace Molds.Contracts.Hardware;

/// <summary>
/// The class a saved NVIDIA Base Profile setting original was recorded with. Values are stored as
/// numbers in backups, so they must not be renumbered.
/// </summary>
public enum NvidiaBaseProfileOriginalClass
{
    /// <summary>The setting had no override in the profile.</summary>
    Absent = 0,

    /// <summary>The setting held the driver's predefined value.</summary>
    Predefined = 1,

    /// <summary>The setting held a user value.</summary>
    User = 2
}
