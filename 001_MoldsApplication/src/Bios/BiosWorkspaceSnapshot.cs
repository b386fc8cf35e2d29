using Molds.Core.Bios;

namespace Molds.Application.Bios;

/// <summary>
/// One refresh of the BIOS workspace: the catalog, the machine context, what every provider
/// reported, the per-entry availability built from them and the stored plans.
/// </summary>
public sealed record BiosWorkspaceSnapshot
{
    public required BiosCatalogDocument Catalog { get; init; }
    public required BiosMachineContext Context { get; init; }
    public required IReadOnlyList<BiosProviderSnapshot> Providers { get; init; }

    /// <summary>Availability keyed by catalog entry id.</summary>
    public required IReadOnlyDictionary<string, BiosSettingAvailability> Availability { get; init; }

    public required IReadOnlyList<BiosChangePlan> Plans { get; init; }

    /// <summary>Stored plans that could not be read; they are reported, never used.</summary>
    public IReadOnlyList<string> UnreadablePlans { get; init; } = [];

    public DateTimeOffset ReadUtc { get; init; }

    /// <summary>Wall-clock time the refresh took.</summary>
    public TimeSpan Duration { get; init; }
}
