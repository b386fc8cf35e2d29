namespace Molds.Core.Gpu;

/// <summary>The exact active-consumer set recorded in historical canonical-registry attestations.</summary>
public sealed record NvidiaCanonicalRegistryConsumerSet(IReadOnlyList<string> ActiveConsumers);
