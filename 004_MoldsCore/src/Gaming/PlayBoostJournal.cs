/*
 * Keeps what a boost changed, holding each original value next to the value applied: per
 * background process its CPU set IDs and whether its priority was lowered, and per power setting
 * its AC value. The journal groups launch, background and power-index entries under a schema
 * version.
 */
using System.Text.Json.Serialization;

namespace Molds.Core.Gaming;

public sealed record PlayBoostBackgroundRecord
{
    public required int ProcessId { get; init; }
    /// <summary>
    /// Kept beside ProcessId because a process ID alone can be reused by a later process once the
    /// first one exits.
    /// </summary>
    public required long CreationTimeUtcTicks { get; init; }
    public required string ImageName { get; init; }
    public required IReadOnlyList<uint> OriginalCpuSetIds { get; init; }
    public required IReadOnlyList<uint> AppliedCpuSetIds { get; init; }
    public required bool PriorityLowered { get; init; }
}

public sealed record PlayBoostPowerIndexRecord
{
    public required Guid SchemeGuid { get; init; }
    public required Guid SubgroupGuid { get; init; }
    public required Guid SettingGuid { get; init; }
    public required string Alias { get; init; }
    public required uint OriginalAcValue { get; init; }
    public required uint AppliedAcValue { get; init; }
}

public sealed record PlayBoostJournal
{
    public int SchemaVersion { get; init; } = 1;
    public List<PlayBoostLaunchRecord> Launch { get; init; } = [];
    public List<PlayBoostBackgroundRecord> Background { get; init; } = [];
    public List<PlayBoostPowerIndexRecord> PowerIndexes { get; init; } = [];

    /// <summary>
    /// True only when all three lists are empty; it is computed, so it is left out of the
    /// serialized journal.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => Launch.Count == 0 && Background.Count == 0 && PowerIndexes.Count == 0;
}
