/*
 * Preset id, default capture length in seconds and minimum frame sample count for the
 * compatibility preflight.
 */
namespace Molds.Core.Gaming;

public static class GameModeCompatibilityConstants
{
    public const string PreflightPresetId = "compatibility-preflight";
    public const int DefaultDurationSeconds = 8;
    public const int DefaultMinimumFrameSamples = 60;
}
