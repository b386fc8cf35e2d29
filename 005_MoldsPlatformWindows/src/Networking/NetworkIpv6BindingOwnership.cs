/*
 * IPv6 settings: disabled-component bit flags, the possible states of reading that bitmap, and the
 * temporary-address and identifier-randomization switches.
 */
using Microsoft.Win32.SafeHandles;

namespace Molds.Platform.Windows.Networking;

/// <summary>
/// Each member is a single bit from 0x1 to 0x80, so any combination fits in the low eight bits. For
/// example, Tunnel6to4 | TunnelTeredo is 0x2 | 0x8 = 0xA.
/// </summary>
[Flags]
internal enum Ipv6DisabledComponentFlags : uint
{
    Tunnel = 0x1,
    Tunnel6to4 = 0x2,
    TunnelIsatap = 0x4,
    TunnelTeredo = 0x8,
    NativeIncludingPpp = 0x10,
    PreferIpv4DefaultPrefix = 0x20,
    TunnelCp = 0x40,
    TunnelIpTls = 0x80,
}

internal enum Ipv6ComponentBitmapState
{
    NotAcquired,
    NotConfigured,
    InvalidSnapshot,
    UnexpectedType,
    UnsupportedBits,
    Configured,
    ObservationContradiction,
}

internal enum Ipv6TemporaryAddressGeneration : uint
{
    Disabled = 0,
    Enabled = 1,
    Always = 2,
    /// <summary>
    /// uint.MaxValue (0xFFFFFFFF) stays apart from the explicit settings 0, 1 and 2.
    /// </summary>
    UseProtocolDefault = uint.MaxValue,
}

internal enum Ipv6IdentifierRandomization : byte
{
    Disabled = 0,
    Enabled = 1,
    /// <summary>
    /// byte.MaxValue (255) keeps the default marker apart from 0 and 1.
    /// </summary>
    UseProtocolDefault = byte.MaxValue,
}
