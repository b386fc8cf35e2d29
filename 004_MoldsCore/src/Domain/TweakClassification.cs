/*
 * Bit flags that tag one tweak with several traits at once. None is zero, and Experimental |
 * RestartRequired equals 4 + 256 = 260.
 */
namespace Molds.Core.Domain;

[Flags]
public enum TweakClassification
{
    None = 0,
    SafeAndDocumented = 1 << 0,
    HardwareSpecific = 1 << 1,
    Experimental = 1 << 2,
    Obsolete = 1 << 3,
    Excluded = 1 << 4,
    CommunitySupported = 1 << 5,
    VersionSensitive = 1 << 6,
    Privacy = 1 << 7,
    RestartRequired = 1 << 8,
    AdvancedRecovery = 1 << 9,
    Gaming = 1 << 10
}
