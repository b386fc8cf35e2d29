/*
 * Records that pass BIOS provider data around: a mapping from a provider entry to a firmware
 * attribute name and its value table, a discovery paired with an optional read, and a capability
 * paired with guide status.
 */
using System;
using System.Collections.Generic;
using Molds.Core.Bios;
using Molds.Core.Bios.Nvram;

namespace Molds.Application.Bios;

public sealed record BiosAttributeMapping
{
    public required string ProviderId { get; init; }
    public required string EntryId { get; init; }
    public required string AttributeName { get; init; }
    /// <summary>
    /// Only the default dictionary ignores key case; one assigned through init keeps its own
    /// comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<string> ProductScope { get; init; } = [];
    public required string SourceId { get; init; }
}
public sealed record BiosProviderSnapshot(BiosProviderDiscovery Discovery, BiosProviderReadResult? Read);
public sealed record BiosSettingAvailability(Molds.Core.Bios.BiosSettingCapability Capability, bool GuideAvailable, string? MappedAttribute);
