namespace Molds.Core.Gaming;

/// <summary>
/// Stable binary IDs. Labels and suggestions may change without changing samples.
/// </summary>
public static class GameModeBenchmarkProviderIds
{
    /// <summary>
    /// These ids are stored with samples, so changing a string orphans every existing benchmark
    /// sample.
    /// </summary>
    public const string ManualScene = "manual-scene";
    public const string Replay = "replay";
    public const string BuiltIn = "built-in";
    public const string BackgroundLearning = "background-learning";
}
