namespace Molds.Core.Gaming;

/// <summary>
/// Persisted workflow identifiers. These are deliberately not UI strings.
/// </summary>
public static class GameModePresetIds
{
    /// <summary>
    /// Persisted identifiers; changing a string orphans stored workflows that use it.
    /// </summary>
    public const string SupervisedBaseline = "supervised-baseline";
    public const string HybridPerformance = "hybrid-performance";
    public const string FullPerformanceCandidate = "full-performance-candidate";
    public const string Custom = "custom";
}
