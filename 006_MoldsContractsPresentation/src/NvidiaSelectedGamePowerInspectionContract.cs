/*
 * Holds display text for one power observation; each label keeps its placeholder until a producer
 * sets it at initialization, and Evidence starts empty.
 */
namespace Molds.Contracts.Presentation;

/// <summary>Read-only NVIDIA GPU power observation for the selected game profile.</summary>
public sealed record NvidiaSelectedGamePowerInspectionContract
{
    public bool IsObserved { get; init; }

    public string StatusLabel { get; init; } = "Not inspected";

    public string ValueLabel { get; init; } = "Not read";

    public string OriginLabel { get; init; } = "Not read";

    public string ProfileScopeLabel { get; init; } = "No profile observation";

    public IReadOnlyList<string> Evidence { get; init; } = [];

    /// <summary>
    /// Fixed at true; no initializer can change it.
    /// </summary>
    public bool IsReadOnly => true;
}
