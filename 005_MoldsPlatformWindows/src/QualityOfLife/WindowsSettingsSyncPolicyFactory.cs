/*
 * Builds a local-machine registry tweak that sets two SettingSync policy DWORDs as one group:
 * DisableSettingSync to 2 and DisableSettingSyncUserOverride to 1. Create uses a store from
 * CreateSettingsSyncNativeBound. CreateForTesting builds a context-bound store from supplied
 * delegates. Both paths share Targets and CreateCore. The support reason is not handed to the
 * tweak directly: CreateCore wraps it so that every read passes through ReadSupportReason, which
 * rejects a non-null reason that is blank.
 */
using Molds.Core.Domain;
using Molds.Platform.Windows.Privacy;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.QualityOfLife;

internal static class WindowsSettingsSyncPolicyFactory
{
    /// <summary>
    /// Uses a store factory dedicated to this policy rather than a plain store constructor.
    /// GetSettingsSyncUnavailableReason is passed uncalled and is wrapped later by CreateCore.
    /// </summary>
    internal static LocalMachineRegistryPreferenceTweak Create() =>
        CreateCore(LocalMachineRegistryPreferenceGroupStore.CreateSettingsSyncNativeBound(Targets()),
            WindowsPrivacyFeaturePolicySupport.GetSettingsSyncUnavailableReason);

    internal static LocalMachineRegistryPreferenceTweak CreateForTesting(
        Func<LocalMachineRegistryPreferenceState> capture, Action<string, string, RegistryValueSnapshot> write,
        Action<string> removeEmptyKey, Func<LocalMachineRegistryPreferenceContext> readContext,
        Func<string?> unsupportedReason)
    {
        // Five null checks run before the context-bound store is created, so a missing delegate
        // never reaches the store.
        ArgumentNullException.ThrowIfNull(capture); ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(removeEmptyKey); ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateCore(LocalMachineRegistryPreferenceGroupStore.CreateContextBoundForTesting(Targets(), capture, write, removeEmptyKey, readContext),
            unsupportedReason);
    }

    /// <summary>
    /// Both values sit under the same key. The evidence text says the pair 2 and 0 allows user
    /// override and is a different intent, so changing only one of the two values changes the
    /// meaning.
    /// </summary>
    private static LocalMachineRegistryPreferenceTarget[] Targets() =>
        [new(@"Software\Policies\Microsoft\Windows\SettingSync", "DisableSettingSync", 2),
         new(@"Software\Policies\Microsoft\Windows\SettingSync", "DisableSettingSyncUserOverride", 1)];

    /// <summary>
    /// The lambda at the end defers validation: ReadSupportReason runs each time the tweak asks for
    /// the reason, not once during construction.
    /// </summary>
    private static LocalMachineRegistryPreferenceTweak CreateCore(LocalMachineRegistryPreferenceGroupStore store, Func<string?> unsupportedReasonProvider) => new(
        new()
        {
            Id = "qol.disable-settings-synchronization", Name = "Disable settings synchronization",
            Description = "Enforces the device policy that prevents users from enabling Windows settings synchronization. Affects all users. OneDrive file sync, individual backup groups and cloud content are separate. Effective synchronization behavior is not verified.",
            Classification = TweakClassification.Experimental | TweakClassification.VersionSensitive,
            Decision = ProductDecision.Advanced, Reversibility = Reversibility.Simple, RequiresRestart = false,
            Evidence = [
                "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-admx-settingsync",
                "Acquired Microsoft SettingSync.admx: DisableSettingSync=2 enables the policy; DisableSettingSyncUserOverride=1 prevents user override. The 2/0 pair permits user override and is not the same intent.",
                "Exact selected local policy values/types/absence use the existing prepared transaction, backup, acquired Registry64 context, verification and owned compare-before-restore pipeline. Native acquisition requires the selected policy leaf to exist; no container is created. Reviewed Windows build and edition support is checked before forward operations. Local restore does not rewind account, session or cloud history. Effective synchronization and management precedence are not verified; no performance gain has been measured."
            ]
        },
        store, "Settings synchronization is configured off with user override prevented; effective behavior is not verified.",
        "Settings synchronization is not configured off with user override prevented.",
        "The settings-sync device policy was configured off with user override prevented; effective behavior is not verified.",
        unsupportedReasonProvider: () => ReadSupportReason(unsupportedReasonProvider));

    /// <summary>
    /// Returns null or any text containing a non-space character unchanged. An empty or
    /// whitespace-only string throws InvalidDataException, so a reason that carries no message is
    /// never passed on as if it were valid.
    /// </summary>
    private static string? ReadSupportReason(Func<string?> read)
    {
        string? reason = read();
        // Examples: null returns null, "   " throws, and "Build not reviewed" is returned as is.
        // The null test must come first, because IsNullOrWhiteSpace is also true for null and
        // would otherwise make null throw.
        if (reason is not null && string.IsNullOrWhiteSpace(reason))
        {
            throw new InvalidDataException("Settings-sync device policy support observations are incomplete.");
        }
        return reason;
    }
}
