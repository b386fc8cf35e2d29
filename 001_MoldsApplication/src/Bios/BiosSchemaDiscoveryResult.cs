/*
 * Holds one BIOS schema discovery outcome: an optional cache entry and read map, its source,
 * detail text and timings.
 */
using Molds.Core.Bios.Nvram;

namespace Molds.Application.Bios;

public sealed record BiosSchemaDiscoveryResult(
    BiosSchemaCacheEntry? Entry,
    NvramReadMap? ReadMap,
    string Source,
    string Detail,
    double CacheReadMilliseconds,
    double TotalMilliseconds);
