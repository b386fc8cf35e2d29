using System.Globalization;

namespace Molds.Core.Gpu;

/// <summary>
/// One driver value a row writes: where it lives, the sub key under that location (empty for the
/// location's own key), its name and its target. Bytes, when given, holds comma-separated hex
/// bytes ("32,00") and makes the value REG_BINARY; otherwise Dword is written as REG_DWORD.
/// </summary>
public sealed record GpuDriverRegistryValue(
    GpuDriverRegistryLocation Location,
    string SubKey,
    string Name,
    uint Dword,
    string? Bytes)
{
    /// <summary>
    /// The value the driver INF adds; a driver-default reset writes it back, and a value without
    /// one is removed by that reset.
    /// </summary>
    public uint? InfDefault { get; init; }

    /// <summary>
    /// Existing DWORD values a write may replace; empty accepts any existing state.
    /// </summary>
    public IReadOnlyList<uint> AcceptedOriginals { get; init; } = [];

    public bool IsBinary => Bytes is not null;

    /// <summary>The REG_BINARY target parsed from Bytes; empty for a DWORD value.</summary>
    public byte[] BinaryData => Bytes is null
        ? []
        : Bytes.Split(',').Select(part => byte.Parse(part.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();

    /// <summary>The target as shown to people, e.g. "REG_DWORD 0x1210 (4624)" or "REG_BINARY 00,00,00,00".</summary>
    public string DisplayValue => Bytes is not null
        ? "REG_BINARY " + Bytes
        : "REG_DWORD 0x" + Dword.ToString("X", CultureInfo.InvariantCulture) + " (" + Dword.ToString(CultureInfo.InvariantCulture) + ")";
}
