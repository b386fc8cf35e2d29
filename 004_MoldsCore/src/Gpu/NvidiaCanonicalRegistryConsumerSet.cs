namespace Molds.Core.Gpu;

/// <summary>
/// The exact active-consumer set recorded in historical canonical-registry attestations, and the
/// immutable result of a pure consumer acquire or release decision.
/// </summary>
public sealed record NvidiaCanonicalRegistryConsumerSet(IReadOnlyList<string> ActiveConsumers);
