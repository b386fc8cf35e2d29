/*
 * How ready a benchmark provider is. Available is the zero default.
 */
namespace Molds.Core.Gaming;

public enum GameModeBenchmarkProviderAvailability
{
    Available,
    TechnicalSpikeRequired,
    GameAdapterRequired,
    PlannedOptIn
}
