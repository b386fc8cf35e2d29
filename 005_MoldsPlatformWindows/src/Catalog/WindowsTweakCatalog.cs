/*
 * Builds the full list of Windows tweaks by appending fixed instances and factory outputs in one
 * set order, then hands that list to ExactRegistryRecipeFactory.Upgrade and returns the upgraded
 * result. An optional installed-memory probe is stored per instance and reaches only
 * CatalogRegistryRecipeFactory. The public constructor leaves the probe null, and CreateForTesting
 * supplies one. Find rebuilds the whole catalog on every call and returns the first tweak whose id
 * matches, ignoring case.
 */
using Molds.Core.Contracts;
using Molds.Platform.Windows.Background;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.QualityOfLife;
using Molds.Platform.Windows.Apps;
using Molds.Platform.Windows.Bios;
using Molds.Platform.Windows.Gaming;
using Molds.Platform.Windows.Gpu;
using Molds.Platform.Windows.Memory;
using Molds.Platform.Windows.Networking;
using Molds.Platform.Windows.Power;
using Molds.Platform.Windows.Recipes;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Catalog;

public sealed class WindowsTweakCatalog
{
    /// <summary>
    /// Null for instances from the public constructor; passed unchanged to
    /// CatalogRegistryRecipeFactory.CreateAll either way.
    /// </summary>
    private readonly Func<int?>? _installedMemoryKilobytes;

    public WindowsTweakCatalog()
    {
    }

    /// <summary>
    /// Rejecting null here means every instance built through CreateForTesting carries a probe.
    /// </summary>
    private WindowsTweakCatalog(Func<int?> installedMemoryKilobytes) =>
        _installedMemoryKilobytes = installedMemoryKilobytes ?? throw new ArgumentNullException(nameof(installedMemoryKilobytes));

    /// <summary>
    /// The same catalog, with the installed memory that the catalog recipes read taken from the
    /// given probe instead of the native call.
    /// </summary>
    internal static WindowsTweakCatalog CreateForTesting(Func<int?> installedMemoryKilobytes) => new(installedMemoryKilobytes);

    /// <summary>
    /// Each call creates fresh tweak objects, and the order of the Add and AddRange calls below is
    /// the list order that Find searches.
    /// </summary>
    public IReadOnlyList<ITweak> CreateAll()
    {
        var tweaks = new List<ITweak>();
        tweaks.AddRange(WindowsBiosRuntime.CreateAll());
        tweaks.Add(new WindowsMouseAccelerationTweak());
        tweaks.Add(new SuppressAccessibilityShortcutsTweak());
        tweaks.Add(new ReduceWindowsAnimationsTweak());
        tweaks.Add(new DisableTransparencyEffectsTweak());
        tweaks.Add(new RepairTcpAutoTuningTweak());
        tweaks.Add(new EnableReceiveSideScalingTweak());
        tweaks.Add(new NetworkInterruptModerationTweak());
        // Only adapter tweaks whose id starts with "network.adapter." are kept; the prefix test is
        // ordinal and case-sensitive, so an id beginning "Network.Adapter." is dropped.
        tweaks.AddRange(NetworkAdapterKeywordTweak.CreateAll()
            .Where(tweak => tweak.Metadata.Id.StartsWith("network.adapter.", StringComparison.Ordinal)));
        tweaks.Add(WindowsLlmnrPolicyFactory.Create());
        tweaks.Add(WindowsIpv4PreferencePresetFactory.Create());
        tweaks.Add(WindowsSmbClientStoredCacheConfigurationFactory.Create());
        tweaks.Add(WindowsQosNetworkControlStoredMappingsFactory.Create());
        tweaks.Add(WindowsPageCombiningFactory.Create());
        tweaks.Add(WindowsClearPagefileShutdownPolicyFactory.Create());
        tweaks.Add(new TrimOptimizationStatusTweak());
        tweaks.Add(new TweakerResidueScanTweak());
        tweaks.Add(new ServiceResidueKeyCleanupTweak());
        tweaks.Add(WindowsAhciLinkPowerPolicyFactory.Create());
        tweaks.Add(WindowsProcessorIdleAcFactory.Create());
        tweaks.AddRange(WindowsSelectedPowerIndexFactory.CreateAll());
        tweaks.AddRange(NvidiaV3BaseProfileTweak.CreateAll());
        tweaks.AddRange(NvidiaBaseProfileSettingTweak.CreateAll());
        // This is the only entry given the memory probe, so changing the probe affects only these
        // recipes.
        tweaks.AddRange(CatalogRegistryRecipeFactory.CreateAll(_installedMemoryKilobytes));
        tweaks.AddRange(CatalogTaskBundleTweak.CreateAll());
        tweaks.AddRange(ApplicationUpdaterTaskTweak.CreateAll());
        tweaks.Add(WindowsUserPresenceQosPolicyFactory.Create());
        tweaks.Add(WindowsFirefoxTelemetryPolicyFactory.Create());
        tweaks.AddRange(WindowsFirefoxUpdatePolicyFactory.CreateAll());
        tweaks.AddRange(WindowsEdgeBackgroundPolicyFactory.CreateAll());
        tweaks.AddRange(WindowsEdgeManualUpdatePolicyFactory.CreateAll());
        tweaks.AddRange(WindowsChromeBackgroundPolicyFactory.CreateAll());
        tweaks.AddRange(WindowsBrowserBalancedMemoryPolicyFactory.CreateAll());
        tweaks.AddRange(WindowsBravePreferencePolicyFactory.CreateAll());
        // Each scope value yields one tweak, so these lines add five service-startup tweaks.
        tweaks.Add(ScopedWin32ServiceStartupFactory.Create(Win32ServiceStartupScope.AdobeUpdateService));
        tweaks.Add(ScopedWin32ServiceStartupFactory.Create(Win32ServiceStartupScope.AdobeAcrobatUpdateService));
        tweaks.Add(ScopedWin32ServiceStartupFactory.Create(Win32ServiceStartupScope.GoogleLegacyUpdateService));
        tweaks.Add(ScopedWin32ServiceStartupFactory.Create(Win32ServiceStartupScope.GoogleLegacyUpdateMachineService));
        tweaks.Add(ScopedWin32ServiceStartupFactory.Create(Win32ServiceStartupScope.MozillaMaintenanceService));
        tweaks.Add(WindowsGoogleUpdaterStartupFactory.Create(Molds.Core.Domain.GoogleUpdaterStartupScope.Service));
        tweaks.Add(WindowsGoogleUpdaterStartupFactory.Create(Molds.Core.Domain.GoogleUpdaterStartupScope.InternalService));
        tweaks.AddRange(WindowsApplicationPreferenceTweaks.CreateAll());
        tweaks.AddRange(WindowsBackgroundPreferenceTweaks.CreateAll());
        tweaks.AddRange(WindowsPrivacyPreferenceTweaks.CreateAll());
        tweaks.AddRange(WindowsQualityOfLifePreferenceTweaks.CreateAll());
        tweaks.AddRange(WindowsGamingPreferenceTweaks.CreateAll());
        tweaks.AddRange(MoldsParityTweakCatalog.CreateAll());

        // The caller receives Upgrade's result rather than the assembled list, so any entries
        // Upgrade replaces or changes are what Find and callers see.
        return ExactRegistryRecipeFactory.Upgrade(tweaks);
    }

    public ITweak? Find(string id)
    {
        // Null, empty or whitespace ids throw before the catalog is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        // Matching is ordinal but case-insensitive, so "Network.Adapter.X" finds
        // "network.adapter.x"; if two tweaks share an id, the one added earlier wins, and no match
        // returns null.
        return CreateAll().FirstOrDefault(tweak => string.Equals(tweak.Metadata.Id, id, StringComparison.OrdinalIgnoreCase));
    }
}
