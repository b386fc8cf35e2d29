/*
 * Builds four tweak objects that switch off Windows background behaviour through registry values:
 * three current-user preferences (Storage Sense, content suggestions, toast notifications) and one
 * local-machine packaged-app policy. Each setting has a production factory and a variant taking
 * injected delegates, and both feed one private Core method, so the metadata, targets and status
 * texts are defined once. Whether a change may be applied is decided by reason providers: null
 * admits the change, while a non-null string blocks it and explains why. Storage Sense consults
 * the device policy in the 64-bit machine hive, and the packaged-app policy is gated on the
 * Windows edition and build.
 */
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Background;

internal static class WindowsBackgroundPreferenceTweaks
{
    /// <summary>
    /// Shared by the production and injected store constructions, so both variants of the
    /// packaged-app tweak target the same policy key.
    /// </summary>
    private const string AppPrivacyPolicyPath = @"SOFTWARE\Policies\Microsoft\Windows\AppPrivacy";
    public const string DisableAutomaticStorageSenseId = "background.disable-automatic-storage-sense";
    public const string DisableContentSuggestionsId = "background.disable-content-suggestions";
    public const string DisableToastNotificationsId = "background.disable-toast-notifications";
    public const string RestrictBackgroundAppActivityId = "background.restrict-store-background-activity";

    /// <summary>
    /// Builds fresh tweak instances on every call, in a fixed order: Storage Sense, content
    /// suggestions, toasts, then packaged-app background activity.
    /// </summary>
    public static IReadOnlyList<ITweak> CreateAll() => [CreateDisableAutomaticStorageSense(), CreateDisableContentSuggestionsComponent(), CreateDisableToastNotifications(), CreateRestrictStoreBackgroundActivity()];

    /// <summary>
    /// Uses the one-argument store constructor, without the capture, write, remove and read
    /// delegates that the injected variant supplies, and gates the tweak on the real device-policy
    /// check.
    /// </summary>
    internal static ITweak CreateDisableAutomaticStorageSense() => CreateDisableAutomaticStorageSenseCore(
        new(StorageSenseTargets()),
        GetStorageSenseUnavailableReason);

    /// <summary>
    /// All five delegates are checked up front, so a null one throws ArgumentNullException before
    /// any store or tweak is built.
    /// </summary>
    internal static ITweak CreateDisableAutomaticStorageSenseForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<string?> unsupportedReasonProvider)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);
        return CreateDisableAutomaticStorageSenseCore(
            new(StorageSenseTargets(), capture, writeValue, removeEmptyKey, readContext),
            unsupportedReasonProvider);
    }

    /// <summary>
    /// Returns a new array on each call with one target: the key path, the value name "01" and the
    /// desired value 0.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] StorageSenseTargets() =>
    [
        new(
            @"Software\Microsoft\Windows\CurrentVersion\StorageSense\Parameters\StoragePolicy",
            "01",
            0)
    ];

    /// <summary>
    /// The provider is passed by name because the optional external-control and restore parameters
    /// used by the toast tweak are skipped here; the three strings are the configured,
    /// not-configured and just-applied status texts.
    /// </summary>
    private static ITweak CreateDisableAutomaticStorageSenseCore(
        CurrentUserRegistryPreferenceGroupStore store,
        Func<string?> unsupportedReasonProvider) =>
        new CurrentUserRegistryPreferenceTweak(
            new()
            {
                Id = DisableAutomaticStorageSenseId,
                Name = "Disable automatic Storage Sense",
                Description = "Sets the current-user Storage Sense preference to off. Effective cleanup behavior depends on Windows and management policy; automatic disk-space cleanup may be reduced.",
                Classification = TweakClassification.Privacy | TweakClassification.SafeAndDocumented,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence = ["Supplied tweak-source audit: avoid uncontrolled background maintenance during measured gaming sessions.", "Windows Settings current-user Storage Sense preference."]
            },
            store,
            "The current-user Storage Sense preference is configured off.",
            "The current-user Storage Sense preference is not explicitly configured off.",
            "The current-user Storage Sense preference was configured off; effective cleanup was not verified.",
            unsupportedReasonProvider: unsupportedReasonProvider);

    /// <summary>
    /// Opens the machine hive with the 64-bit view explicitly, so a 32-bit process reads the same
    /// policy key instead of the redirected one. Only IO, access and security exceptions become a
    /// blocking reason; any other exception propagates to the caller.
    /// </summary>
    internal static string? GetStorageSenseUnavailableReason()
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var policyKey = hive.OpenSubKey(@"Software\Policies\Microsoft\Windows\StorageSense", writable: false);
            // A missing key and a key without the value both mean no device policy, and are
            // classified as absent; the name lookup ignores case.
            if (policyKey is null || !policyKey.GetValueNames().Contains("AllowStorageSenseGlobal", StringComparer.OrdinalIgnoreCase))
            {
                return ClassifyStorageSensePolicy(false, null, null);
            }

            // The kind and raw value go to the classifier unconverted; expansion is suppressed,
            // and any kind other than DWord is rejected there anyway.
            return ClassifyStorageSensePolicy(
                true,
                policyKey.GetValueKind("AllowStorageSenseGlobal"),
                policyKey.GetValue("AllowStorageSenseGlobal", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // A read failure blocks the change rather than admitting it, because a forcing policy
            // cannot be ruled out.
            return "The Storage Sense device policy could not be read. No preference change is admitted.";
        }
    }

    /// <summary>
    /// Pure classifier returning null when the preference change is admitted. Traces: (false, null,
    /// null) gives null; (false, DWord, null) gives the inconsistency text; (true, DWord, 0) gives
    /// null; (true, DWord, 1) gives the forced-on text; (true, DWord, 2) and (true, String, "1")
    /// give the unsupported text.
    /// </summary>
    internal static string? ClassifyStorageSensePolicy(bool existed, RegistryValueKind? kind, object? value)
    {
        if (!existed)
        {
            // An absent policy must arrive with neither kind nor value; anything else is treated
            // as a contradictory observation and blocks the change.
            return kind is not null || value is not null
                ? "The Storage Sense device-policy observation is inconsistent. No preference change is admitted."
                : null;
        }

        // RegistryKey returns DWord data as a boxed int, so the pattern requires both the DWord
        // kind and an int equal to exactly 0 or 1.
        if (kind is not RegistryValueKind.DWord || value is not int configured || configured is not 0 and not 1)
        {
            return "The Storage Sense device policy is unreadable or unsupported. No preference change is admitted.";
        }

        // Policy value 0 does not force Storage Sense on, so the user preference may still be
        // changed.
        return configured is 1
            ? "A device policy forces Storage Sense on. Changing this user preference cannot disable that policy."
            : null;
    }

    /// <summary>
    /// Unlike the other factories, no unsupported-reason provider is passed for content
    /// suggestions.
    /// </summary>
    internal static ITweak CreateDisableContentSuggestionsComponent() =>
        CreateDisableContentSuggestionsCore(new(ContentSuggestionTargets()));

    internal static ITweak CreateDisableContentSuggestionsComponentForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        return CreateDisableContentSuggestionsCore(new(ContentSuggestionTargets(), capture, writeValue, removeEmptyKey, readContext));
    }

    /// <summary>
    /// Four values under the same ContentDeliveryManager key, each with desired value 0. The
    /// description and all three status texts say "four", so changing this list means updating
    /// those texts too.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] ContentSuggestionTargets() =>
    [
        new(@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SoftLandingEnabled", 0),
        new(@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SystemPaneSuggestionsEnabled", 0),
        new(@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338389Enabled", 0),
        new(@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338393Enabled", 0)
    ];

    private static ITweak CreateDisableContentSuggestionsCore(
        CurrentUserRegistryPreferenceGroupStore store) =>
        new CurrentUserRegistryPreferenceTweak(
            new()
            {
                Id = DisableContentSuggestionsId,
                Name = "Disable Windows tips and content suggestions",
                Description = "Sets four current-user Windows tip and content-suggestion preferences to off. Visible content and effective suggestion behavior are not verified; no apps or content are removed.",
                Classification = TweakClassification.Privacy | TweakClassification.SafeAndDocumented,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence = ["Supplied project requirement: remove optional Windows background distractions without bulk debloat.", "Windows current-user ContentDeliveryManager preferences."]
            },
            store,
            "The four selected Windows tip and content-suggestion preferences are configured to off; visible effects are not verified.",
            "At least one selected Windows tip or content-suggestion preference is not configured to off; effective behavior is not verified.",
            "The four selected Windows tip and content-suggestion preferences were configured to off; visible effects are not verified.");

    /// <summary>
    /// One guard instance supplies all three delegates as bound method groups, so the availability
    /// check, the external-suppression check and the restore validation share that instance.
    /// </summary>
    internal static ITweak CreateDisableToastNotifications()
    {
        var guard = new WindowsNotificationPolicyGuard();
        return CreateDisableToastNotificationsCore(
            new(ToastNotificationTargets()),
            guard.GetUnavailableReason,
            guard.IsToastEffectivelyDisabled,
            guard.ValidateManualRestore);
    }

    /// <summary>
    /// Seven delegates are validated, matching the production path's store delegates plus the three
    /// guard methods.
    /// </summary>
    internal static ITweak CreateDisableToastNotificationsForTesting(
        Func<CurrentUserRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<string?> unsupportedReasonProvider,
        Func<bool> isDesiredByExternalControl,
        Func<CurrentUserRegistryPreferenceState, OperationResult> manualRestorePreflight)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(unsupportedReasonProvider);
        ArgumentNullException.ThrowIfNull(isDesiredByExternalControl);
        ArgumentNullException.ThrowIfNull(manualRestorePreflight);
        return CreateDisableToastNotificationsCore(
            new(ToastNotificationTargets(), capture, writeValue, removeEmptyKey, readContext),
            unsupportedReasonProvider,
            isDesiredByExternalControl,
            manualRestorePreflight);
    }

    /// <summary>
    /// A single ToastEnabled target with desired value 0.
    /// </summary>
    private static CurrentUserRegistryPreferenceTarget[] ToastNotificationTargets() =>
    [
        new(@"Software\Microsoft\Windows\CurrentVersion\PushNotifications", "ToastEnabled", 0)
    ];

    /// <summary>
    /// Passes the external-control check and the restore preflight positionally. The first status
    /// text accepts either ToastEnabled set off or a detected application-toast suppression policy,
    /// and this matches the isDesiredByExternalControl delegate supplied here.
    /// </summary>
    private static ITweak CreateDisableToastNotificationsCore(
        CurrentUserRegistryPreferenceGroupStore store,
        Func<string?> unsupportedReasonProvider,
        Func<bool> isDesiredByExternalControl,
        Func<CurrentUserRegistryPreferenceState, OperationResult> manualRestorePreflight) =>
        new CurrentUserRegistryPreferenceTweak(
            new()
            {
                Id = DisableToastNotificationsId,
                Name = "Disable toast notifications",
                Description = "Sets the current-user toast preference to off for focused use. Effective delivery depends on Windows, application settings and policy; important alerts may be missed.",
                Classification = TweakClassification.Privacy | TweakClassification.SafeAndDocumented,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence = [
                    "Supplied project requirement: suppress notifications during performance-focused use.",
                    "Selected current-user PushNotifications scalar; its modern consumer mapping and effective delivery are not independently verified here."
                ]
            },
            store,
            "The toast preference is configured off or an application-toast policy requests suppression; effective alert delivery is not verified.",
            "The toast preference is not explicitly configured off and no application-toast suppression policy was detected; effective alert delivery is not verified.",
            "The current-user toast preference was configured off; effective alert delivery is not verified.",
            isDesiredByExternalControl,
            manualRestorePreflight,
            unsupportedReasonProvider);

    /// <summary>
    /// The target sits under the machine policy path with value 2, which the evidence text records
    /// as Force Deny. The availability check is the edition and build gate below.
    /// </summary>
    private static ITweak CreateRestrictStoreBackgroundActivity() =>
        CreateRestrictStoreBackgroundActivityCore(
            new(
                [
                    new(AppPrivacyPolicyPath, "LetAppsRunInBackground", 2)
                ]),
            unsupportedReason: WindowsBackgroundAppOptimizationSupport.GetUnavailableReason);

    /// <summary>
    /// The local-machine store takes no context reader, so only four delegates are validated here.
    /// </summary>
    internal static ITweak CreateRestrictStoreBackgroundActivityForTesting(
        Func<LocalMachineRegistryPreferenceState> capture,
        Action<string, string, RegistryValueSnapshot> writeValue,
        Action<string> removeEmptyKey,
        Func<string?> unsupportedReason)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(writeValue);
        ArgumentNullException.ThrowIfNull(removeEmptyKey);
        ArgumentNullException.ThrowIfNull(unsupportedReason);
        return CreateRestrictStoreBackgroundActivityCore(
            new(
                [
                    new(AppPrivacyPolicyPath, "LetAppsRunInBackground", 2)
                ],
                capture,
                writeValue,
                removeEmptyKey),
            unsupportedReason);
    }

    /// <summary>
    /// The only tweak here built on the local-machine store. It is also the only one marked
    /// SnapshotAndRestart and RequiresRestart, and it is not tagged Privacy.
    /// </summary>
    private static ITweak CreateRestrictStoreBackgroundActivityCore(
        LocalMachineRegistryPreferenceGroupStore store,
        Func<string?> unsupportedReason) =>
        new LocalMachineRegistryPreferenceTweak(
            new()
            {
                Id = RestrictBackgroundAppActivityId,
                Name = "Restrict Microsoft Store app background activity",
                Description = "Sets the documented Windows device-policy default to Force Deny background activity for supported packaged apps. Per-app overrides still apply. Actual activity is not verified; affected apps or Windows may need restarting. Notifications and synchronization may be interrupted.",
                Classification = TweakClassification.SafeAndDocumented,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.SnapshotAndRestart,
                RequiresRestart = true,
                Evidence = [
                    "Microsoft Policy CSP - Privacy: LetAppsRunInBackground default value 2 (Force Deny); per-app policy settings override the default.",
                    "Microsoft documents that communication notifications and email synchronization may stop when background access is forced off.",
                    "Candidate21 keeps this Windows packaged-app policy in Core instead of mixing it with installed-application cleanup."
                ]
            },
            store,
            "The packaged-app background default policy is configured to Force Deny; actual app activity is not verified.",
            "The packaged-app background default policy is not explicitly configured to Force Deny; actual app activity depends on Windows and per-app settings.",
            "The packaged-app background default policy was configured to Force Deny; per-app overrides remain unchanged, and actual app activity is not verified.",
            unsupportedReasonProvider: unsupportedReason);
}

/// <summary>
/// Decides whether this machine may receive the LetAppsRunInBackground policy, based on its edition
/// and build number.
/// </summary>
internal static class WindowsBackgroundAppOptimizationSupport
{
    private const string CurrentVersionPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    /// <summary>
    /// Reads EditionID as a string and parses CurrentBuildNumber with invariant integer rules. A
    /// missing key, a missing value or text such as "abc" yields build 0, which then fails the
    /// build check; "19045" parses to 19045.
    /// </summary>
    public static string? GetUnavailableReason()
    {
        // Uses the default registry view of LocalMachine, unlike the Storage Sense read, which
        // requests the 64-bit view explicitly.
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(CurrentVersionPath, writable: false);
        var edition = key?.GetValue("EditionID", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        var build = int.TryParse(key?.GetValue("CurrentBuildNumber", null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsedBuild) ? parsedBuild : 0;
        return GetUnavailableReason(edition, build);
    }

    /// <summary>
    /// The build is checked before the edition, so ("Professional", 14393) reports the build
    /// reason. Only at build 15063 or later does the edition decide, and a null edition is shown as
    /// "Unknown" in the message.
    /// </summary>
    internal static string? GetUnavailableReason(string? editionId, int build)
    {
        if (build < 15063)
            return "The documented LetAppsRunInBackground policy requires Windows 10 build 15063 or later. No policy value will be written.";

        return IsSupportedPolicyEdition(editionId)
            ? null
            : $"The documented LetAppsRunInBackground policy is not supported on Windows edition '{editionId ?? "Unknown"}'. No unsupported policy value will be written.";
    }

    /// <summary>
    /// Passes the edition, 15063 for both build arguments and the policy name to the shared
    /// compatibility evaluator, and uses only its IsSupported flag.
    /// </summary>
    internal static bool IsSupportedPolicyEdition(string? editionId) =>
        Core.Privacy.WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
            editionId,
            15063,
            15063,
            "LetAppsRunInBackground").IsSupported;
}
