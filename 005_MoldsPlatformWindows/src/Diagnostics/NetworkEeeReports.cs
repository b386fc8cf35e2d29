namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
/// Read-only verdict on whether the single active physical adapter's *EEE setting may be tried in
/// a session-bound dry run. The adapter fields are null when no property was found.
/// </summary>
public sealed record NetworkEeeReadinessReport
{
    public required string Status { get; init; }

    public required bool BatteryPresent { get; init; }

    public bool? IsOnExternalPower { get; init; }

    public required int ActivePhysicalAdapterCount { get; init; }

    public string? AdapterName { get; init; }

    public string? InterfaceDescription { get; init; }

    public string? RegistryKeyword { get; init; }

    public required IReadOnlyList<string> RegistryValues { get; init; }

    /// <summary>ReadyForSessionBoundDryRun, BlockedUntilExternalPower or ReadOnlyReview.</summary>
    public required string Decision { get; init; }

    public required string Assessment { get; init; }

    public required bool WindowsConfigurationChangesMade { get; init; }
}

/// <summary>
/// Read-only check that the adapter recorded in a benchmark session is back on its original EEE
/// baseline: the expected values held for the required consecutive reads and the target route
/// stayed on that adapter.
/// </summary>
public sealed record NetworkEeeSessionBaselineReport
{
    public required string Status { get; init; }

    public required string AdapterName { get; init; }

    public required string InterfaceDescription { get; init; }

    public required string Target { get; init; }

    public required IReadOnlyList<string> ExpectedRegistryValues { get; init; }

    /// <summary>Empty when no property was read.</summary>
    public IReadOnlyList<string> ObservedRegistryValues { get; init; } = [];

    public required int StableMatchCount { get; init; }

    public bool? RouteMatchesAdapter { get; init; }

    public required bool BaselineRestored { get; init; }

    /// <summary>BaselineRestored, RestoreRequired or InvalidSessionContext.</summary>
    public required string Decision { get; init; }

    public required string Assessment { get; init; }

    public required bool WindowsConfigurationChangesMade { get; init; }
}
