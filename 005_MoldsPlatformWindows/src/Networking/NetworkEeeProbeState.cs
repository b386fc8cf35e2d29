using System.Security.Cryptography;
using System.Text.Json;

namespace Molds.Platform.Windows.Networking;

/// <summary>The physical adapter properties exposed for one selected interface snapshot.</summary>
public sealed record NetworkEeePropertyState
{
    /// <summary>Gets the operating-system adapter alias.</summary>
    public required string AdapterName { get; init; }

    /// <summary>Gets the operating-system interface description.</summary>
    public required string InterfaceDescription { get; init; }

    /// <summary>Gets the exact adapter status reported by the OS.</summary>
    public required string AdapterStatus { get; init; }

    /// <summary>Gets the Advanced Property's driver keyword.</summary>
    public required string RegistryKeyword { get; init; }

    /// <summary>Gets the vendor's displayed property name.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Gets the driver's raw displayed property value.</summary>
    public required string DisplayValue { get; init; }

    /// <summary>Gets the allowed raw driver values, when the driver reports them.</summary>
    public required IReadOnlyList<string> RegistryValues { get; init; }

    /// <summary>Gets a deterministic adapter identity digest.</summary>
    public string? AdapterIdentitySha256 { get; init; }

    /// <summary>Gets a deterministic property identity for repeated reads.</summary>
    public string? PropertyIdentitySha256 { get; init; }
}

/// <summary>Current Windows EEE facts for the selected adapter and target mapping.</summary>
public sealed record NetworkEeeSystemState
{
    /// <summary>Gets the semantic probe outcome.</summary>
    public required string ProbeStatus { get; init; }

    /// <summary>Gets whether Windows reports battery hardware.</summary>
    public required bool BatteryPresent { get; init; }

    /// <summary>Gets whether the host runs on external power, when known.</summary>
    public bool? IsOnExternalPower { get; init; }

    /// <summary>Gets the number of active physical adapters.</summary>
    public required int ActivePhysicalAdapterCount { get; init; }

    /// <summary>Gets the active physical adapter names.</summary>
    public IReadOnlyList<string> ActivePhysicalAdapters { get; init; } = Array.Empty<string>();

    /// <summary>Gets the selected adapter's Advanced Property snapshot, when available.</summary>
    public NetworkEeePropertyState? Property { get; init; }

    /// <summary>Gets the target property value.</summary>
    public string? Target { get; init; }

    /// <summary>Gets whether the default route uses the selected adapter, when known.</summary>
    public bool? RouteMatchesAdapter { get; init; }

    /// <summary>Gets the number of consecutive historical matching samples.</summary>
    public int StableMatchCount { get; init; }
    /// <summary>Gets the selected adapter fingerprint.</summary>
    public string AdapterFingerprint => Property is null ? string.Empty : $"{Property.AdapterName} | {Property.InterfaceDescription}";
}
