using System.Linq;
using System.Text.Json;

namespace Molds.Core.Domain;

/// <summary>
/// Curated registry recipe with an exact operation contract: no thermal, overlay,
/// crash, persistence, hidden compatibility, dependency, filesystem, ACL, network, URI,
/// or policy-removal operation.
/// </summary>
public sealed record ExactRegistryRecipe(
    string Id,
    string Name,
    string Description,
    IReadOnlyList<RecipeRegistryValue> Values,
    string ScopeLabel,
    char Level,
    IReadOnlyList<string> Evidence)
{
    /// <summary>Labeled edition difference shown ahead of each launch, if any.</summary>
    public Func<WindowsEditionClass, string?> EditionNote { get; init; } = _ => null;

    /// <summary>Optional current-user hive-relative key that must already exist before the leaf value is written.</summary>
    public string? RequiredServiceKey { get; init; }

    /// <summary>Optional local-machine hive-relative key that must already exist before its leaf value is written.</summary>
    public IReadOnlyList<string> RequiredLocalMachineKeys { get; init; } = Array.Empty<string>();

    /// <summary>Optional current-user hive-relative key that must already exist before its leaf value is written.</summary>
    public IReadOnlyList<string> RequiredCurrentUserKeys { get; init; } = Array.Empty<string>();

    /// <summary>
    /// True only when every value deletes an entry under the current user's Run key; an empty value
    /// list never counts, even though All would hold for it.
    /// </summary>
    public bool RemovesStartupEntries =>
        Values.Count > 0 && Values.All(value =>
            value.IsAbsent
            && value.Hive == RecipeRegistryHive.CurrentUser
            && value.KeyPath == @"Software\Microsoft\Windows\CurrentVersion\Run");

    /// <summary>Oldest build this recipe supports (0 = any build).</summary>
    public int MinimumBuild { get; init; }

    /// <summary>Build-specific revision floors for fixes backported within a feature branch.</summary>
    public IReadOnlyDictionary<int, int> MinimumRevision { get; init; } = new Dictionary<int, int>();

    /// <summary>Why this build cannot take the recipe, or null when it can — never silent inapplicability.</summary>
    public string? BuildUnsupportedReason(int build, int revision)
    {
        // A build of 0 or less is treated as unknown and skips the build floor, and a MinimumBuild
        // of 0 never rejects, so only a known build below the floor fails here.
        if (build > 0 && build < MinimumBuild)
            return $"This Windows build ({build}) predates this policy; it needs build {MinimumBuild} or later.";

        // Builds with no revision floor pass, as does any revision at or above the floor; e.g. a
        // floor of 4000 for 22631 rejects 22631.3990 but accepts 22631.4000.
        if (!MinimumRevision.TryGetValue(build, out var required) || revision >= required)
            return null;

        // Reached only when this exact build has a floor and the revision is below it; other
        // builds on the same branch are not checked.
        return $"This Windows build needs update {build}.{required} or later for this policy; install the latest Windows updates.";
    }

    /// <summary>Deterministic state-independent eligibility, including domain or channel exclusions.</summary>
    public Func<SystemProfile, string?>? Eligibility { get; init; }

    /// <summary>True when the rule is a series-end leftover on a successor branch: metadata kept, new receipts refused.</summary>
    public bool KeepsCatalogMetadata { get; init; }

    /// <summary>True when the change needs an explicit Explorer restart to take effect.</summary>
    public bool RequiresRestart { get; init; }

    /// <summary>Rule id of the overlay recipe this one exposes GPU-side detail for, if any.</summary>
    public string? GpuLabPolicyId { get; init; }
}
