using System;
using System.Collections.Generic;
using System.Linq;

namespace Molds.Core.Gaming;

// Canonical Play Boost switch IDs.
public static class PlayBoostIds
{
    public const string KernelPriority = "kernel-priority";
    public const string PerformanceCores = "performance-cores";
    public const string BackgroundEfficiency = "background-efficiency";
    public const string PowerPlan = "power-plan";
    public const string MemoryPurge = "memory-purge";
    public const string TimerMmcss = "timer-mmcss";
    public const string NetworkQos = "network-qos";
    public const string FullscreenShield = "fullscreen-shield";
    public const string SegmentHeap = "segment-heap";
    public const string IdleHold = "idle-hold";

    /// <summary>
    /// Canonical roster and order; presets, classification and normalization iterate this list, so
    /// a new switch must be added here to be resolved at all.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        KernelPriority, PerformanceCores, BackgroundEfficiency, PowerPlan, MemoryPurge, TimerMmcss, NetworkQos,
        FullscreenShield, SegmentHeap, IdleHold,
    ];
}

public static class PlayBoostPresets
{
    /// <summary>
    /// Every canonical switch is on in Competitive.
    /// </summary>
    public static IReadOnlyDictionary<string, bool> Competitive { get; } =
        PlayBoostIds.All.ToDictionary(id => id, _ => true, StringComparer.Ordinal);

    // Shield is excluded from the balanced preset.
    public static IReadOnlyDictionary<string, bool> Balanced { get; } =
        new Dictionary<string, bool>(StringComparer.Ordinal)
        {
            [PlayBoostIds.KernelPriority] = false,
            [PlayBoostIds.PerformanceCores] = true,
            [PlayBoostIds.BackgroundEfficiency] = true,
            [PlayBoostIds.PowerPlan] = false,
            [PlayBoostIds.MemoryPurge] = false,
            [PlayBoostIds.TimerMmcss] = true,
            [PlayBoostIds.NetworkQos] = true,
            [PlayBoostIds.FullscreenShield] = false,
            [PlayBoostIds.SegmentHeap] = false,
            [PlayBoostIds.IdleHold] = false,
        };

    /// <summary>
    /// Custom and any other mode have no preset and return null; callers fall back to Competitive.
    /// </summary>
    public static IReadOnlyDictionary<string, bool>? For(PlayBoostMode mode) => mode switch
    {
        PlayBoostMode.Competitive => Competitive,
        PlayBoostMode.Balanced => Balanced,
        _ => null,
    };

    // The named presets are checked semantically (every canonical switch and
    // its value) so a permuted JSON object is still recognized.
    public static PlayBoostMode Classify(IReadOnlyDictionary<string, bool> switches) =>
        Matches(switches, Competitive)
            ? PlayBoostMode.Competitive
            : Matches(switches, Balanced)
                ? PlayBoostMode.Balanced
                : PlayBoostMode.Custom;

    /// <summary>
    /// Keys outside the canonical roster are ignored, but a missing canonical key fails the match,
    /// so a partial map classifies as Custom.
    /// </summary>
    private static bool Matches(IReadOnlyDictionary<string, bool> switches, IReadOnlyDictionary<string, bool> preset) =>
        PlayBoostIds.All.All(id => switches.TryGetValue(id, out var on) && on == preset[id]);
}

public sealed record PlayBoostSettings
{
    public int SchemaVersion { get; init; } = 1;

    public PlayBoostMode Mode { get; init; } = PlayBoostMode.Competitive;

    // A toggle the map omits reads from the selected preset, or from the
    // Competitive preset when the mode has no preset of its own.
    public Dictionary<string, bool> Switches { get; init; } =
        new(StringComparer.Ordinal);

    public bool AutoBoost { get; init; }

    /// <summary>
    /// The indexer throws for an ID outside the canonical roster when the map lacks it, since
    /// presets hold only canonical IDs.
    /// </summary>
    public bool IsOn(string id) => Switches.TryGetValue(id, out var on)
        ? on
        : (PlayBoostPresets.For(Mode) ?? PlayBoostPresets.Competitive)[id];

    /// <summary>
    /// Normalizes a persisted document to the complete switch roster.
    /// A stored value remains authoritative; every absent member reads from the
    /// selected preset. Custom stays Custom; any other mode is reclassified
    /// from the resolved switches.
    /// </summary>
    public PlayBoostSettings Normalize()
    {
        // Every canonical ID is resolved, so the result always holds exactly the full roster and
        // drops any unknown stored keys.
        var resolved = PlayBoostIds.All.ToDictionary(
            id => id,
            id => IsOn(id),
            StringComparer.Ordinal);
        // A non-Custom mode whose resolved switches match neither preset becomes Custom; for
        // example, Balanced with power-plan stored as true reclassifies to Custom.
        var normalizedMode = Mode == PlayBoostMode.Custom
            ? PlayBoostMode.Custom
            : PlayBoostPresets.Classify(resolved);

        // The schema version is forced to 1 whatever was stored.
        return this with { SchemaVersion = 1, Switches = resolved, Mode = normalizedMode };
    }

    public static PlayBoostSettings Default { get; } = new();
}

// One registry value as observed before Play Boost touched it, together with
// the state it was set to.
public sealed record PlayBoostRegistryOriginal
{
    public required string KeyPath { get; init; }
    public required string ValueName { get; init; }
    /// <summary>
    /// When false, Kind and Data are not meaningful and restoring means deleting the value rather
    /// than writing it back.
    /// </summary>
    public required bool Existed { get; init; }
    public string? Kind { get; init; }
    public string? Data { get; init; }
    public required string AppliedKind { get; init; }
    public required string AppliedData { get; init; }
}

// Recovery record for a per-executable launch: the original registry values
// and which keys the launch created.
public sealed record PlayBoostLaunchRecord
{
    public required string ExecutablePath { get; init; }
    public required string Boost { get; init; }
    /// <summary>
    /// The created-key flags mark keys the launch made, so recovery can remove them instead of
    /// leaving empty keys behind.
    /// </summary>
    public required bool CreatedImageKey { get; init; }
    public required bool CreatedPerfOptionsKey { get; init; }
    public required IReadOnlyList<PlayBoostRegistryOriginal> Values { get; init; }
}
