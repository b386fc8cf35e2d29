/*
 * Builds the tweak list that the inspect/apply/restore engine works with. Existing tweaks whose
 * ids match a known recipe or definition are rewrapped in their transport-specific tweak type,
 * with the original kept as legacy. Definitions not yet present are then appended after them.
 * Registry-recipe tweaks get metadata either from their catalog entry or built from the recipe,
 * plus an eligibility delegate that walks a fixed chain of reasons. A read-only helper reads the
 * Windows edition and build from HKLM CurrentVersion for those gates and notes. IO, access and
 * security errors during reads become a reason string or a null or zero value instead of an
 * exception.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Gpu;
using Molds.Core.Network;
using Molds.Platform.Windows.Gpu;

namespace Molds.Platform.Windows.Tweaks;

/// <summary>
/// Adapts exported exact-original Registry recipes to the existing inspect/apply/restore engine and prepended
/// catalog. Presence, original type and data are restored; MOLDS therefore does not infer missing types or
/// recreate keys.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal static class ExactRegistryRecipeFactory
{
    /// <summary>
    /// Appended to the evidence of every recipe tweak made by Create, whichever metadata path it
    /// takes.
    /// </summary>
    private const string TransportEvidence =
        "Exact originals (presence, type, data and key presence) through the exact Registry recipe transport; " +
        "Restore returns only values that still hold what MOLDS wrote.";

    internal static IReadOnlyList<ITweak> Upgrade(IReadOnlyList<ITweak> tweaks)
    {
        // Existing tweaks come first and keep their order, so catalog order survives and new items
        // only trail it.
        var upgraded = UpgradeExisting(tweaks);
        // Ids are compared ignoring case. The set is built once, before anything is added, so it
        // reflects only the existing tweaks.
        var present = upgraded.Select(tweak => tweak.Metadata.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var additions = new List<ITweak>();
        additions.AddRange(upgraded);
        additions.AddRange(ExactRegistryRecipeDefinitions.All
            .Where(recipe => !present.Contains(recipe.Id))
            .Select(recipe => Create(recipe)));
        additions.AddRange(NetworkAdapterKeywordSetDefinitions.All
            .Where(set => !present.Contains(set.Id))
            .Select(set => (ITweak)new NetworkAdapterKeywordSetTweak(set)));
        // The GPU driver factory is given the same id set, so it can see which ids already exist.
        additions.AddRange(GpuDriverRegistryValuesTweak.CreateNew(present));
        // The ECC tweak is added only when no existing tweak has the id "molds.nvidia.disable-ecc"
        // (in any casing).
        additions.AddRange(present.Contains("molds.nvidia.disable-ecc")
            ? []
            : [new NvidiaEccConfigurationTweak()]);
        return additions;
    }

    /// <summary>
    /// Tweaks already of a transport type pass through unchanged, so running Upgrade again does not
    /// wrap them twice. The remaining arms are tried in order (binding, GPU forward, exact recipe,
    /// keyword, keyword set), and the first match wins. Unmatched tweaks are returned as they are,
    /// so count and order are preserved.
    /// </summary>
    private static IReadOnlyList<ITweak> UpgradeExisting(IReadOnlyList<ITweak> tweaks) => tweaks.Select(tweak =>
        tweak switch
        {
            ExactRegistryRecipeTweak or NetworkAdapterKeywordTweak or NetworkAdapterKeywordSetTweak
                or GpuDriverRegistryValuesTweak or NetworkAdapterBindingTweak => tweak,
            _ when NetworkAdapterBindingDefinitions.Find(tweak.Metadata.Id) is { } binding =>
                new NetworkAdapterBindingTweak(binding, legacy: tweak),
            _ when GpuDriverRegistryDefinitions.FindForward(tweak.Metadata.Id) is { } gpu =>
                new GpuDriverRegistryValuesTweak(gpu, legacy: tweak),
            _ when ExactRegistryRecipeDefinitions.Find(tweak.Metadata.Id) is { } recipe =>
                Create(recipe, tweak),
            _ when NetworkAdapterKeywordDefinitions.Find(tweak.Metadata.Id) is { } keyword =>
                new NetworkAdapterKeywordTweak(keyword, legacy: tweak),
            _ when NetworkAdapterKeywordSetDefinitions.Find(tweak.Metadata.Id) is { } set =>
                new NetworkAdapterKeywordSetTweak(set, legacy: tweak),
            _ => tweak
        }).ToList();

    /// <summary>
    /// The eligibility delegate is null only when the recipe has no gate at all. Otherwise a
    /// non-null result from the recipe's own Eligibility callback wins. If it has none, the service
    /// key, required keys, minimum build and GPU Lab hold are checked in that order, and the first
    /// non-null reason is returned; null means eligible. For example, a recipe whose only gate is
    /// MinimumBuild 22000 gets through the first three checks with null and is decided by
    /// BuildUnsupportedReason. The edition note is a lambda, so the edition is read each time it is
    /// invoked rather than when Create runs.
    /// </summary>
    internal static ITweak Create(ExactRegistryRecipe recipe, ITweak? legacy = null) =>
        // Recipes that keep their catalog metadata reuse it, so descriptions and owners cannot drift from the catalog.
        ExactRegistryRecipeTweak.CreateRecipe(
            recipe.KeepsCatalogMetadata && legacy is not null
                ? CatalogMetadata(recipe, legacy.Metadata)
                : CreateMetadata(recipe),
            recipe.Values,
            recipe.RequiredServiceKey is null && recipe.RequiredLocalMachineKeys.Count == 0 &&
                recipe.RequiredCurrentUserKeys.Count == 0 && recipe.MinimumBuild == 0 &&
                recipe.Eligibility is null && recipe.GpuLabPolicyId is null
                ? null
                : context => recipe.Eligibility?.Invoke(context.System) is { } stoppedOnBuild
                    ? stoppedOnBuild
                    : (recipe.RequiredServiceKey is { } serviceKey ? ServiceKeyMissingReason(serviceKey) : null) ??
                        RequiredKeyMissingReason(recipe) ??
                        BuildUnsupportedReason(recipe) ??
                        GpuLabHeldReason(recipe),
            () => recipe.EditionNote(WindowsEditionInfo.ReadEditionClass()),
            legacy,
            null);

    /// <summary>Catalog metadata with the exact transport evidence appended.</summary>
    internal static TweakMetadata CatalogMetadata(ExactRegistryRecipe recipe, TweakMetadata legacy) => legacy with
    {
        Evidence = [.. recipe.Evidence, TransportEvidence]
    };

    /// <summary>
    /// While an earlier MOLDS GPU Lab change owns this policy, the recipe must not claim "Ready" for the value
    /// that change is holding. Held, but reversible: restoring the GPU-Lab change lifts this.
    /// </summary>
    private static string? GpuLabHeldReason(ExactRegistryRecipe recipe) =>
        recipe.GpuLabPolicyId is { } policyId && WindowsNvidiaOptimizationService.HasOwnedRegistryBackup(policyId)
            ? "An earlier MOLDS GPU Lab change still holds this value; restore it in the GPU extras on this page " +
                "first, so the value keeps a single owner."
            : null;

    private static string? BuildUnsupportedReason(ExactRegistryRecipe recipe)
    {
        // Zero means the recipe has no build gate, and the registry read is skipped entirely.
        if (recipe.MinimumBuild == 0)
        {
            return null;
        }
        // ReadBuild yields (0, 0) when the values cannot be read, and that pair is passed on as it
        // is.
        var (build, updateBuildRevision) = WindowsEditionInfo.ReadBuild();
        return recipe.BuildUnsupportedReason(build, updateBuildRevision);
    }

    private static string? RequiredKeyMissingReason(ExactRegistryRecipe recipe)
    {
        try
        {
            // The explicit 64-bit view reads the native hive even from a 32-bit process.
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // Machine keys are checked before user keys, and the first missing key ends the scan
            // with its message.
            foreach (var keyPath in recipe.RequiredLocalMachineKeys)
            {
                using var key = machine.OpenSubKey(keyPath, false);
                if (key is null)
                {
                    return "This Windows build does not have the feature this setting changes.";
                }
            }
            using var user = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            foreach (var keyPath in recipe.RequiredCurrentUserKeys)
            {
                using var key = user.OpenSubKey(keyPath, false);
                if (key is null)
                {
                    return "The application this setting belongs to has not created its settings for this user.";
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            return "The feature registration could not be read.";
        }
        return null;
    }

    // A missing driver registration makes the recipe ineligible on this PC.
    private static string? ServiceKeyMissingReason(string service)
    {
        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // Only the existence of the service key is tested; none of its values are read.
            using var key = machine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{service}", false);
            return key is null ? $@"The {service} driver is not installed on this PC." : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            return $@"The {service} driver registration could not be read.";
        }
    }

    /// <summary>
    /// Level 'X' maps to Experimental and VersionSensitive, and every other level to
    /// SafeAndDocumented. Decision is Core only for 'S', so both 'X' and any other level are
    /// Advanced. Reversibility is always Simple.
    /// </summary>
    internal static TweakMetadata CreateMetadata(ExactRegistryRecipe recipe) => new()
    {
        Id = recipe.Id,
        Name = recipe.Name,
        Description = recipe.Description,
        Classification = recipe.Level == 'X'
            ? TweakClassification.Experimental | TweakClassification.VersionSensitive
            : TweakClassification.SafeAndDocumented,
        Decision = recipe.Level == 'S' ? ProductDecision.Core : ProductDecision.Advanced,
        Reversibility = Reversibility.Simple,
        RequiresRestart = recipe.RequiresRestart,
        Evidence = [.. recipe.Evidence, TransportEvidence]
    };
}

/// <summary>Read-only Windows edition and build: passive observation for recipe gating, no writes and no shell access.</summary>
[SupportedOSPlatform("windows10.0.19041")]
internal static class WindowsEditionInfo
{
    /// <summary>
    /// Shared by the edition and build reads.
    /// </summary>
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    internal static string? ReadEditionId()
    {
        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var version = machine.OpenSubKey(CurrentVersionKey, false);
            // Only a REG_SZ EditionID is accepted; other kinds give null. GetValueKind throws
            // IOException when the value is absent, so a missing EditionID ends in the catch and
            // also returns null.
            return version?.GetValueKind("EditionID") == RegistryValueKind.String
                ? version.GetValue("EditionID") as string
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            // A null edition id still reaches WindowsEditionClassifier.Classify through
            // ReadEditionClass.
            return null;
        }
    }

    /// <summary>The read-only edition class gating recipe notes.</summary>
    internal static WindowsEditionClass ReadEditionClass() =>
        WindowsEditionClassifier.Classify(ReadEditionId());

    /// <summary>The dotted build: CurrentBuildNumber is the REG_SZ numeric build, UBR the REG_DWORD revision beside it.</summary>
    internal static (int Build, int UpdateBuildRevision) ReadBuild()
    {
        try
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var version = machine.OpenSubKey(CurrentVersionKey, false);
            // NumberStyles.None accepts digits only, so "19045" parses to 19045, while " 19045" or
            // "-1" fails and gives 0.
            var build = version?.GetValueKind("CurrentBuildNumber") == RegistryValueKind.String &&
                int.TryParse(version.GetValue("CurrentBuildNumber") as string, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var parsed)
                    ? parsed
                    : 0;
            // A DWORD comes back as int. If UBR is absent, GetValueKind throws IOException, so the
            // whole read returns (0, 0) even when the build number parsed.
            var updateBuildRevision = version?.GetValueKind("UBR") == RegistryValueKind.DWord &&
                version.GetValue("UBR") is int revision ? revision : 0;
            return (build, updateBuildRevision);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            // Callers see (0, 0) both for an unreadable key and for a missing value.
            return (0, 0);
        }
    }
}
