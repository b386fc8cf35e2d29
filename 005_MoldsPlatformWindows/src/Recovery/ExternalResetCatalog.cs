/*
 * Routes a tweak id or tweak instance to its declared reset across several definition catalogs.
 * CanReset answers whether a reset exists. CreateResetTweak builds it: it checks the two BIOS
 * tweak types first, then the recipe catalog, then per-domain definition lookups, and for
 * transport declarations it dispatches on the original's concrete type through
 * CreateTransportReset. IsResetBackup classifies backup artifacts by schema version and metadata
 * keys, and IsResetParticipant classifies tweak instances. IsWindowsDefaultReset rejects ids that
 * the recipe catalog claims, so the two routes in CanReset never both accept an id.
 */
using System.Runtime.Versioning;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Recovery;

/// <summary>Back-end reset routing from a tweak to its declared Windows default reset.</summary>
[SupportedOSPlatform("windows10.0.19041")]
public static class ExternalResetCatalog
{
    /// <summary>Operator-entrypoint reset declarations: the documented-default recipe set plus Windows default resets.</summary>
    public static bool CanReset(string tweakId)
    {
        // Either route is enough. Because IsWindowsDefaultReset rejects recipe-catalog ids, an id
        // is accepted by at most one of them.
        if (Recipes.MoldsExternalResetCatalog.CanReset(tweakId) || IsWindowsDefaultReset(tweakId)) return true;
        return false;
    }

    /// <summary>Does a Windows-owned value, documented BIOS option, task declaration, adapter setting or supported transport have a declared reset?</summary>
    public static bool IsWindowsDefaultReset(string tweakId) =>
        !string.IsNullOrWhiteSpace(tweakId) &&
        !Recipes.MoldsExternalResetCatalog.CanReset(tweakId) &&
        ((tweakId.StartsWith("bios.nvram.", StringComparison.Ordinal) && Core.Bios.Nvram.NvramRecipeDefinitions.IsBundled &&
          Core.Bios.Nvram.NvramRecipeDefinitions.Find(tweakId) is { HasDocumentedOff: true }) ||
        (tweakId.StartsWith("bios.nvram.", StringComparison.Ordinal) && Core.Bios.Nvram.NvramTweakCatalog.Find(tweakId["bios.nvram.".Length..]) is not null) ||
        WindowsDefaultResetDefinitions.Find(tweakId) is not null ||
        Core.Privacy.CatalogTaskBundleDefinitions.Find(tweakId) is not null ||
        Core.Network.NetworkAdapterKeywordDefinitions.Find(tweakId) is not null ||
        Core.Network.NetworkAdapterKeywordSetDefinitions.Find(tweakId) is not null ||
        ApplicationUpdaterTaskDefinitions.Find(tweakId) is not null ||
        Core.Network.NetworkAdapterBindingDefinitions.Find(tweakId) is not null ||
        WindowsDefaultTransportResetDefinitions.Find(tweakId) is not null);

    /// <summary>
    /// Creates the reset for a tweak. For BIOS tweaks, a documented-default-reset
    /// backup yields the native default write; otherwise the documented-off
    /// companion. Other tweaks use the reset declared for their catalog ID.
    /// </summary>
    public static ITweak CreateResetTweak(ITweak original) => CreateResetTweak(original, null);
    /// <summary>
    /// Type checks and lookups run in a fixed order and the first match wins, so an id listed in
    /// several catalogs resolves to the earliest one below.
    /// </summary>
    public static ITweak CreateResetTweak(ITweak original, BackupArtifact? sourceBackup)
    {
        ArgumentNullException.ThrowIfNull(original);
        // The id is read from the original's metadata and used for every catalog lookup after the
        // BIOS type checks.
        var id = original.Metadata.Id;
        // For BIOS dual-mode tweaks, the backup's operation metadata selects the reset. Only the
        // exact value "bios-documented-default-reset" gives the historical native default; a null
        // backup or a missing key yields null from GetValueOrDefault and falls to CreateTurnOff.
        if (original is Core.Bios.Nvram.BiosDualModeTweak dual)
            return sourceBackup?.Metadata.GetValueOrDefault("operation") == "bios-documented-default-reset"
                ? dual.CreateHistoricalNativeDefaultReset()
                : dual.CreateTurnOff(false);
        // Uses the same operation test as the dual-mode branch, choosing between the recipe's
        // default reset and its turn-off companion.
        if (original is Core.Bios.Nvram.NvramRecipeTweak nvram)
            return sourceBackup?.Metadata.GetValueOrDefault("operation") == "bios-documented-default-reset"
                ? nvram.CreateDefaultReset()
                : nvram.CreateTurnOff();
        // The recipe catalog is consulted before every per-domain definition table.
        if (Recipes.MoldsExternalResetCatalog.CanReset(id)) return Recipes.MoldsExternalResetCatalog.CreateResetTweak(original);
        if (Core.Privacy.CatalogTaskBundleDefinitions.Find(id) is { } task) return Privacy.CatalogTaskBundleTweak.CreateWindowsDefaultReset(task);
        if (ApplicationUpdaterTaskDefinitions.Find(id) is { } updater) return Privacy.ApplicationUpdaterTaskTweak.Create(updater, true);
        if (Core.Network.NetworkAdapterKeywordDefinitions.Find(id) is { } keyword) return new Tweaks.NetworkAdapterKeywordTweak(keyword, resetToDriverDefault: true);
        if (Core.Network.NetworkAdapterKeywordSetDefinitions.Find(id) is { } keywordSet) return new Tweaks.NetworkAdapterKeywordSetTweak(keywordSet, resetToDriverDefault: true);
        // Only the binding reset also receives the original's metadata.
        if (Core.Network.NetworkAdapterBindingDefinitions.Find(id) is { } binding) return new Tweaks.NetworkAdapterBindingTweak(binding, catalogMetadata: original.Metadata, resetToWindowsDefault: true);
        // Registry recipe resets are built from both the original tweak and its matched recipe.
        if (WindowsDefaultResetDefinitions.Find(id) is { } recipe) return Tweaks.ExactRegistryRecipeTweak.CreateReset(original, recipe);
        // A transport reset is built in two steps: CreateTransportReset produces the native reset,
        // and WindowsDefaultResetTweak.Create wraps it together with the original and the
        // transport declaration.
        if (WindowsDefaultTransportResetDefinitions.Find(id) is { } transport) return WindowsDefaultResetTweak.Create(original, CreateTransportReset(original, transport), transport);
        // Reached only when neither the BIOS types nor any lookup above matched this tweak.
        throw new NotSupportedException($"No Windows default reset exists for '{id}'.");
    }

    /// <summary>
    /// Most arms require both the declared transport kind and the original's concrete type, so a
    /// known transport paired with an unexpected tweak type falls through to the throwing default
    /// arm. GpuDriverRegistryDefault is the only arm with no type check and builds its reset from
    /// the id alone. The PowerAcIndex arm throws when the factory returns null.
    /// </summary>
    private static ITweak CreateTransportReset(ITweak original, WindowsDefaultTransportReset transport) => transport.Transport switch
    {
        WindowsDefaultResetTransport.MouseAcceleration when original is Tweaks.WindowsMouseAccelerationTweak v => v.CreateWindowsDefaultReset(),
        WindowsDefaultResetTransport.AccessibilityShortcuts when original is Tweaks.SuppressAccessibilityShortcutsTweak => Tweaks.SuppressAccessibilityShortcutsTweak.CreateWindowsDefaultReset(),
        WindowsDefaultResetTransport.WindowsAnimations when original is Tweaks.ReduceWindowsAnimationsTweak => Tweaks.ReduceWindowsAnimationsTweak.CreateWindowsDefaultReset(),
        WindowsDefaultResetTransport.PowerAcIndex when original is Core.Power.SelectedPowerIndexAcTweak or Core.Power.ProcessorIdleAcTweak =>
            Power.WindowsSelectedPowerIndexFactory.CreateWindowsDefaultReset(original.Metadata.Id) ?? throw new NotSupportedException(
                $"No Windows default AC index is declared for '{original.Metadata.Id}'."),
        WindowsDefaultResetTransport.BcdBootBoolean when original is BcdBootBooleanTweak v => v.CreateWindowsDefaultReset(),
        WindowsDefaultResetTransport.BcdBootElement when original is BcdBootElementTweak v => v.CreateWindowsDefaultReset(),
        WindowsDefaultResetTransport.NvidiaBaseProfileDriverDefault when original is Gpu.NvidiaBaseProfileSettingTweak v => v.CreateDriverDefaultReset(),
        WindowsDefaultResetTransport.NvidiaBaseProfileDriverDefault when original is Gpu.NvidiaV3BaseProfileTweak v => v.CreateDriverDefaultReset(),
        WindowsDefaultResetTransport.NvidiaEccFactoryDefault when original is Gpu.NvidiaEccConfigurationTweak v => v.CreateFactoryDefaultReset(),
        WindowsDefaultResetTransport.NetbiosOverTcpip when original is Recipes.MoldsCompositeTweak v =>
            Recipes.MoldsParityTweakCatalog.NetbiosWindowsDefaultReset(v),
        WindowsDefaultResetTransport.Hibernation when original is Recipes.MoldsHibernationReservationTweak v => v.CreateWindowsDefaultReset(),
        WindowsDefaultResetTransport.MemoryCompression or WindowsDefaultResetTransport.PageCombining when original is Recipes.MoldsMMAgentTweak v => v.CreateWindowsDefaultReset(),
        WindowsDefaultResetTransport.ServiceStartup when original is Recipes.MoldsDynamicMachineRegistryTweak v =>
            v.CreateWindowsDefaultReset(WindowsDefaultTransportResetDefinitions.ServiceDefaults(original.Metadata.Id)),
        WindowsDefaultResetTransport.ClassicContextMenu when original is QualityOfLife.WindowsClassicContextMenuTweak v => v.CreateWindowsDefaultReset(),
        WindowsDefaultResetTransport.WindowedGameOptimizations when original is Gaming.WindowsWindowedGameOptimizationsTweak v => v.CreateWindowsDefaultReset(),
        WindowsDefaultResetTransport.PowerSchemeSelection when original is Recipes.MoldsPowerPlanTweak v =>
            Power.BalancedPowerSchemeSelectionReset.CreateNative(v.Metadata),
        WindowsDefaultResetTransport.GpuDriverRegistryDefault =>
            Gpu.GpuDriverRegistryValuesTweak.CreateDriverDefaultReset(original.Metadata.Id),
        _ => throw new NotSupportedException($"The Windows default reset transport does not match '{original.Metadata.Id}'."),
    };

    /// <summary>Does this backup record a declared reset operation?</summary>
    public static bool IsResetBackup(BackupArtifact backup)
    {
        // A null backup throws before any metadata is read.
        ArgumentNullException.ThrowIfNull(backup);
        // All four conditions must hold, together with a catalog entry found after stripping the
        // prefix. For example, "bios.nvram.X" is looked up as "X".
        if (backup.SchemaVersion == 4 &&
            backup.Metadata.GetValueOrDefault("scope") == "bios.nvram.dual.v1" &&
            backup.Metadata.GetValueOrDefault("operation") == "bios-dual-option-reset" &&
            backup.TweakId.StartsWith("bios.nvram.", StringComparison.Ordinal) &&
            Core.Bios.Nvram.NvramTweakCatalog.Find(backup.TweakId["bios.nvram.".Length..]) is not null)
            return true;

        // Each operation is bound to one schema version and one definition capability: default
        // reset needs schema 2 and a complete default, option reset needs schema 3 and a
        // documented off.
        // Recipe ids all start with "bios.nvram.", so other backups never load the pinned recipes.
        if (backup.TweakId.StartsWith("bios.nvram.", StringComparison.Ordinal) &&
            Core.Bios.Nvram.NvramRecipeDefinitions.Find(backup.TweakId) is { } definition &&
            backup.Metadata.TryGetValue("scope", out var scope) &&
            scope == "bios.nvram.experimental-recipe.v2" &&
            backup.Metadata.TryGetValue("operation", out var operation) &&
            ((operation == "bios-documented-default-reset" && backup.SchemaVersion == 2 && definition.HasCompleteDefault) ||
             (operation == "bios-documented-option-reset" && backup.SchemaVersion == 3 && definition.HasDocumentedOff)))
            return true;

        // Backups that match neither BIOS rule are left to the recipe catalog and the Windows
        // default definitions.
        return Recipes.MoldsExternalResetCatalog.IsResetBackup(backup) || WindowsDefaultResetDefinitions.IsResetBackup(backup);
    }

    /// <summary>True for a tweak that declares its own reset state, including the documented-off BIOS companion, descriptor-backed catalog resets, and documented transport resets such as mouse acceleration.</summary>
    public static bool IsResetParticipant(ITweak tweak)
    {
        // The type checks run in order and the first match decides; each known type reports its
        // own reset flag, so a non-reset instance of that type returns false here.
        if (tweak is Core.Bios.Nvram.BiosDualModeTweak dual) return dual.IsReset;
        // Either the default reset form or the documented-off form of an NVRAM recipe tweak counts
        // as a reset participant.
        if (tweak is Core.Bios.Nvram.NvramRecipeTweak nvram) return nvram.IsDefaultReset || nvram.IsDocumentedOffReset;
        if (tweak is Tweaks.ExactRegistryRecipeTweak exact) return exact.IsWindowsDefaultReset;
        if (tweak is Privacy.CatalogTaskBundleTweak privacy) return privacy.IsWindowsDefaultReset;
        if (tweak is Privacy.ApplicationUpdaterTaskTweak updater) return updater.IsWindowsDefaultReset;
        if (tweak is Tweaks.NetworkAdapterKeywordTweak keyword) return keyword.IsDriverDefaultReset;
        if (tweak is Tweaks.NetworkAdapterKeywordSetTweak keywordSet) return keywordSet.IsDriverDefaultReset;
        if (tweak is Tweaks.NetworkAdapterBindingTweak binding) return binding.IsWindowsDefaultReset;
        if (tweak is Gpu.GpuDriverRegistryValuesTweak driverRegistry) return driverRegistry.IsDriverDefaultReset;
        // Any WindowsDefaultResetTweak counts, since CreateResetTweak produces one only for
        // transport resets.
        if (tweak is WindowsDefaultResetTweak) return true;
        // Tweaks of any other type are judged by the recipe catalog alone.
        return Recipes.MoldsExternalResetCatalog.IsResetTweak(tweak);
    }
}
