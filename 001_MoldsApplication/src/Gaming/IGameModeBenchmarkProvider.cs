using Molds.Core.Gaming;

namespace Molds.Application.Gaming;

/// <summary>
/// Creates preset benchmark workflows for a game mode profile.
/// </summary>
public interface IGameModeBenchmarkProvider
{
    GameModeBenchmarkProviderDescriptor Descriptor { get; }

    /// <summary>
    /// When measuredOrder is null, the provider picks the order.
    /// </summary>
    GameModePresetBenchmarkWorkflow CreateWorkflow(
        GameModeProfile profile,
        DateTimeOffset createdAtUtc,
        GameModePresetBenchmarkMeasuredOrder? measuredOrder = null);
}
