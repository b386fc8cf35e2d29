/*
 * Groups one BiosImpact per measured effect, from average frame rate through power and noise to
 * boot. Each member starts as its own default BiosImpact, so an unset effect is a non-null object.
 */
namespace Molds.Core.Bios;

public sealed record BiosImpactSet
{
    public BiosImpact AvgFps { get; init; } = new();
    public BiosImpact FrametimeOnePercentLows { get; init; } = new();
    public BiosImpact MemoryLatency { get; init; } = new();
    public BiosImpact DpcIsr { get; init; } = new();
    public BiosImpact InputLatency { get; init; } = new();
    public BiosImpact Power { get; init; } = new();
    public BiosImpact Temperature { get; init; } = new();
    public BiosImpact Noise { get; init; } = new();
    public BiosImpact Boot { get; init; } = new();
}
