/*
 * Browser policy enums: background behaviour for Chrome and Edge, the Edge channel update mode,
 * the browser a balanced memory policy targets, and the memory preset.
 */
namespace Molds.Core.Domain;

public enum ChromeBackgroundPolicy
{
    BackgroundMode = 0,
    IntensiveWakeUpThrottling = 1,
}

public enum EdgeBackgroundPolicy
{
    BackgroundMode = 0,
    StartupBoost = 1,
}

public enum EdgeChannelUpdateMode
{
    ManualOnly = 0,
    Disabled = 1,
}

public enum BrowserBalancedMemoryPolicy
{
    Chrome = 0,
    Edge = 1,
    Brave = 2,
}

public enum BrowserMemoryPreset
{
    Balanced = 0,
    Maximum = 1,
}
