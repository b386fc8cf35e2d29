/*
 * Reads machine-wide App Privacy policy values from the registry, read-only, and turns them into
 * assessments: a disposition plus a message. Callers use two kinds of public method. The IsX
 * methods report whether the external policy already gives the desired state, and the
 * GetXBlockingReason methods return a message when current-user writes must be refused. Each
 * registry-reading private overload captures value snapshots first. When at least one value
 * exists, it also reads the edition and build. It then passes everything to an internal overload,
 * so those overloads can be driven with hand-built snapshots. The general path accepts any
 * non-blank name. The supported-policy, location and voice paths add stricter shape and build
 * checks.
 */
using Microsoft.Win32;
using Molds.Core.Privacy;
using Molds.Platform.Windows.Registry;
using System.Globalization;

namespace Molds.Platform.Windows.Privacy;

internal static class WindowsAppPrivacyPolicySupport
{
    /// <summary>
    /// Every evaluation opens this subkey of HKLM without write access; if the key is absent, no
    /// policy value under it is treated as existing.
    /// </summary>
    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\AppPrivacy";

    /// <summary>
    /// Uses the general path, which accepts any non-blank name and skips both the build check and
    /// the list-shape checks.
    /// </summary>
    public static bool IsForceDeny(string policyValueName)
    {
        return Evaluate(policyValueName).IsDesiredByExternalControl;
    }

    /// <summary>
    /// Returns null unless the assessment blocks current-user writes; otherwise it prefixes the
    /// assessment message with the "Apply is unavailable" text.
    /// </summary>
    public static string? GetBlockingReason(string policyValueName)
    {
        var result = Evaluate(policyValueName);
        return result.BlocksCurrentUserWrite ? $"Apply is unavailable because {result.Message}" : null;
    }

    /// <summary>
    /// Only names listed in GetMinimumSupportedPolicyBuild are accepted; any other name throws
    /// ArgumentException before the registry is touched.
    /// </summary>
    public static bool IsForceDenyForSupportedPolicy(string policyValueName)
    {
        return EvaluateSupportedPolicy(policyValueName).IsDesiredByExternalControl;
    }

    public static string? GetSupportedPolicyBlockingReason(string policyValueName)
    {
        var result = EvaluateSupportedPolicy(policyValueName);
        return result.BlocksCurrentUserWrite ? $"Apply is unavailable because {result.Message}" : null;
    }

    public static bool IsLocationForceDeny() => EvaluateLocationPolicy().IsDesiredByExternalControl;

    public static string? GetLocationPolicyBlockingReason()
    {
        var result = EvaluateLocationPolicy();
        return result.BlocksCurrentUserWrite ? $"Apply is unavailable because {result.Message}" : null;
    }

    /// <summary>
    /// Only the key's presence is checked; no value under it is read.
    /// </summary>
    private static AppPrivacyExternalPolicyAssessment EvaluateLocationPolicy()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PolicyKey, writable: false);

        return EvaluateLocationPolicy(key is not null);
    }

    /// <summary>
    /// Has only two outcomes: Unsupported when the key exists, Unconfigured when it does not, so
    /// location never reaches ForceDeny through this method.
    /// </summary>
    internal static AppPrivacyExternalPolicyAssessment EvaluateLocationPolicy(bool keyExists)
    {
        // The key alone is not location-policy evidence because it can carry a different policy.
        return keyExists
            ? new(AppPrivacyExternalPolicyDisposition.Unsupported, "The AppPrivacy machine-policy key is present, but the complete location-policy boundary is not acquired. This can make the location preference unavailable even when this key contains another policy; existing policy will not be modified.")
            : new(AppPrivacyExternalPolicyDisposition.Unconfigured, "The AppPrivacy machine-policy key is absent; no external location policy is inferred.");
    }

    public static bool IsVoiceForceDeny() => EvaluateVoicePolicy().IsDesiredByExternalControl;

    public static string? GetVoicePolicyBlockingReason()
    {
        var result = EvaluateVoicePolicy();
        return result.BlocksCurrentUserWrite ? $"Apply is unavailable because {result.Message}" : null;
    }

    /// <summary>
    /// When neither voice value exists, the edition and build are not read, and null and 0 are
    /// passed instead.
    /// </summary>
    private static AppPrivacyExternalPolicyAssessment EvaluateVoicePolicy()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PolicyKey, writable: false);
        // This absent snapshot has Existed false and a null kind and value, which is exactly what
        // IsSupportedDefaultMaterial accepts for a missing value.
        var missing = new RegistryValueSnapshot(false, null, null);
        var basePolicy = key is null ? missing : ExactRegistryValueStore.Capture(key, "LetAppsActivateWithVoice");
        var aboveLockPolicy = key is null ? missing : ExactRegistryValueStore.Capture(key, "LetAppsActivateWithVoiceAboveLock");

        if (!basePolicy.Existed && !aboveLockPolicy.Existed)
        {
            return EvaluateVoicePolicy(basePolicy, aboveLockPolicy, null, 0);
        }

        using var currentVersion = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
            writable: false);

        // NumberStyles.None accepts digits only, so "12345" parses to 12345, while a missing
        // value, a non-string value or text with spaces or a sign gives build 0.
        return EvaluateVoicePolicy(
            basePolicy,
            aboveLockPolicy,
            currentVersion?.GetValue("EditionID") as string,
            int.TryParse(
                currentVersion?.GetValue("CurrentBuildNumber") as string,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var build)
                ? build
                : 0);
    }

    /// <summary>
    /// Checks run in a fixed order: value shape, then range, then build and edition compatibility
    /// (only if a value exists), then the base value. For example, a base value of 3 gives
    /// Unsupported, and an above-lock value of 2 with no base value gives Unconfigured once
    /// compatibility passes.
    /// </summary>
    internal static AppPrivacyExternalPolicyAssessment EvaluateVoicePolicy(
        RegistryValueSnapshot basePolicy,
        RegistryValueSnapshot aboveLockPolicy,
        string? editionId,
        int build)
    {
        ArgumentNullException.ThrowIfNull(basePolicy);
        ArgumentNullException.ThrowIfNull(aboveLockPolicy);

        // Because || short-circuits, the range checks run only after both shape checks pass, and
        // those checks guarantee a non-null DWordValue for any existing value.
        if (!IsSupportedDefaultMaterial(basePolicy) || !IsSupportedDefaultMaterial(aboveLockPolicy)
            || basePolicy.Existed && basePolicy.Value!.DWordValue is not (>= 0 and <= 2)
            || aboveLockPolicy.Existed && aboveLockPolicy.Value!.DWordValue is not (>= 0 and <= 2))
        {
            return new(
                AppPrivacyExternalPolicyDisposition.Unsupported,
                "The selected voice-activation policy material is incomplete or unsupported.");
        }

        // Compatibility is consulted only when a value exists, so an unconfigured machine never
        // depends on the edition or build.
        if (basePolicy.Existed || aboveLockPolicy.Existed)
        {
            var support = WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
                editionId,
                build,
                18362,
                "voice-activation");
            if (!support.IsSupported)
            {
                return new(AppPrivacyExternalPolicyDisposition.Unsupported, support.Message);
            }
        }

        // The above-lock value affects validation and compatibility only; the disposition comes
        // from the base DWORD alone, where 2 means ForceDeny, 1 means ForceAllow and 0 means
        // UserControlled.
        return basePolicy.Existed
            ? basePolicy.Value!.DWordValue switch
            {
                2 => new(
                    AppPrivacyExternalPolicyDisposition.ForceDeny,
                    "The supported machine policy is configured to force-deny voice activation; effective activation is not verified."),
                1 => new(
                    AppPrivacyExternalPolicyDisposition.ForceAllow,
                    "The supported machine policy is configured to force-allow voice activation; a current-user preference cannot override it."),
                _ => new(
                    AppPrivacyExternalPolicyDisposition.UserControlled,
                    "Base voice activation remains user-controlled; above-lock configuration alone does not establish global denial.")
            }
            : new(
                AppPrivacyExternalPolicyDisposition.Unconfigured,
                "Base voice activation is not configured; above-lock configuration alone does not establish global denial.");
    }

    /// <summary>
    /// The name is validated before the key is opened, so an unlisted name throws without any
    /// registry access. The three list values are found by appending fixed suffixes to the name.
    /// </summary>
    private static AppPrivacyExternalPolicyAssessment EvaluateSupportedPolicy(string policyValueName)
    {
        ValidateSelectedPolicyName(policyValueName);
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PolicyKey, writable: false);

        var missing = new RegistryValueSnapshot(false, null, null);
        var defaultPolicy = key is null ? missing : ExactRegistryValueStore.Capture(key, policyValueName);
        var forceAllowList = key is null ? missing : ExactRegistryValueStore.Capture(key, policyValueName + "_ForceAllowTheseApps");
        var forceDenyList = key is null ? missing : ExactRegistryValueStore.Capture(key, policyValueName + "_ForceDenyTheseApps");
        var userControlList = key is null ? missing : ExactRegistryValueStore.Capture(key, policyValueName + "_UserInControlOfTheseApps");

        if (!defaultPolicy.Existed && !forceAllowList.Existed && !forceDenyList.Existed && !userControlList.Existed)
        {
            return EvaluateSupportedPolicy(policyValueName, defaultPolicy, forceAllowList, forceDenyList, userControlList, null, 0);
        }

        using var currentVersion = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion",
            writable: false);
        return EvaluateSupportedPolicy(
            policyValueName,
            defaultPolicy,
            forceAllowList,
            forceDenyList,
            userControlList,
            currentVersion?.GetValue("EditionID") as string,
            int.TryParse(
                currentVersion?.GetValue("CurrentBuildNumber") as string,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var build)
                ? build
                : 0);
    }

    /// <summary>
    /// The force-deny list is only shape-checked here and is not passed on. Its minimum build comes
    /// from the per-name table, so "LetAppsAccessTasks" is checked against 15063.
    /// </summary>
    internal static AppPrivacyExternalPolicyAssessment EvaluateSupportedPolicy(
        string policyValueName,
        RegistryValueSnapshot defaultPolicy,
        RegistryValueSnapshot forceAllowList,
        RegistryValueSnapshot forceDenyList,
        RegistryValueSnapshot userControlList,
        string? editionId,
        int build)
    {
        ValidateSelectedPolicyName(policyValueName);
        ArgumentNullException.ThrowIfNull(defaultPolicy);
        ArgumentNullException.ThrowIfNull(forceAllowList);
        ArgumentNullException.ThrowIfNull(forceDenyList);
        ArgumentNullException.ThrowIfNull(userControlList);

        // Any malformed value, such as a DWORD stored in a list slot, makes the whole policy
        // Unsupported before build or edition are considered.
        if (!IsSupportedDefaultMaterial(defaultPolicy)
            || !IsSupportedListMaterial(forceAllowList)
            || !IsSupportedListMaterial(forceDenyList)
            || !IsSupportedListMaterial(userControlList))
        {
            return new(
                AppPrivacyExternalPolicyDisposition.Unsupported,
                $"{policyValueName} contains incomplete or unsupported machine-policy material.");
        }

        if (defaultPolicy.Existed || forceAllowList.Existed || forceDenyList.Existed || userControlList.Existed)
        {
            var support = WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
                editionId,
                build,
                GetMinimumSupportedPolicyBuild(policyValueName),
                policyValueName);
            if (!support.IsSupported)
            {
                return new(AppPrivacyExternalPolicyDisposition.Unsupported, support.Message);
            }
        }

        // Both representation flags are passed as true because IsSupportedListMaterial has already
        // rejected every kind other than String, ExpandString and MultiString.
        return AppPrivacyPolicyCompatibility.Evaluate(
            policyValueName,
            defaultPolicy.Existed,
            defaultPolicy.Kind == Microsoft.Win32.RegistryValueKind.DWord,
            defaultPolicy.Value?.DWordValue,
            HasConfiguredEntries(forceAllowList),
            true,
            HasConfiguredEntries(userControlList),
            true);
    }

    /// <summary>
    /// The returned build is discarded; the call is made only for the exception it throws on an
    /// unlisted name.
    /// </summary>
    private static void ValidateSelectedPolicyName(string policyValueName)
    {
        _ = GetMinimumSupportedPolicyBuild(policyValueName);
    }

    /// <summary>
    /// Acts as both the allow-list of accepted names and the minimum-build table; for example,
    /// "LetAppsAccessEmail" maps to 14393, and a name absent from both arms throws.
    /// </summary>
    private static int GetMinimumSupportedPolicyBuild(string policyValueName)
    {
        return policyValueName switch
        {
            "LetAppsAccessTasks" or "LetAppsGetDiagnosticInfo" => 15063,
            "LetAppsAccessPhone" or "LetAppsAccessEmail" or "LetAppsAccessAccountInfo"
            or "LetAppsAccessCallHistory" or "LetAppsAccessContacts" or "LetAppsAccessCalendar"
            or "LetAppsAccessMessaging" or "LetAppsAccessRadios" => 14393,
            _ => throw new ArgumentException(
                "This qualified path accepts only the individually reviewed App Privacy policy names.",
                nameof(policyValueName))
        };
    }

    /// <summary>
    /// An existing value must be a DWORD whose snapshot carries only DWordValue. An absent value
    /// must have no kind and no value, so a snapshot marked absent but carrying a kind is rejected.
    /// </summary>
    private static bool IsSupportedDefaultMaterial(RegistryValueSnapshot snapshot)
    {
        return snapshot.Existed
            ? snapshot.Kind == Microsoft.Win32.RegistryValueKind.DWord
                && snapshot.Value?.DWordValue is not null
                && snapshot.Value.StringValue is null
                && snapshot.Value.QWordValue is null
                && snapshot.Value.MultiStringValue is null
                && snapshot.Value.BinaryBase64 is null
            : snapshot.Kind is null && snapshot.Value is null;
    }

    /// <summary>
    /// String and ExpandString values must carry only StringValue. MultiString values must carry
    /// only MultiStringValue, with no null items. Any other kind, such as DWord, is rejected.
    /// </summary>
    private static bool IsSupportedListMaterial(RegistryValueSnapshot snapshot)
    {
        if (!snapshot.Existed)
        {
            return snapshot.Kind is null && snapshot.Value is null;
        }

        return snapshot.Kind switch
        {
            Microsoft.Win32.RegistryValueKind.String or Microsoft.Win32.RegistryValueKind.ExpandString =>
                snapshot.Value is { StringValue: not null, DWordValue: null, QWordValue: null, MultiStringValue: null, BinaryBase64: null },
            Microsoft.Win32.RegistryValueKind.MultiString =>
                snapshot.Value is { StringValue: null, DWordValue: null, QWordValue: null, MultiStringValue: not null, BinaryBase64: null } value
                && value.MultiStringValue.All(static item => item is not null),
            _ => false
        };
    }

    /// <summary>
    /// Valid only after IsSupportedListMaterial has passed, which makes the null-forgiving reads
    /// hold. Whitespace-only entries do not count, so the items "" and " " give false.
    /// </summary>
    private static bool HasConfiguredEntries(RegistryValueSnapshot snapshot)
    {
        return snapshot.Existed
            ? snapshot.Kind == Microsoft.Win32.RegistryValueKind.MultiString
                ? snapshot.Value!.MultiStringValue!.Any(static item => !string.IsNullOrWhiteSpace(item))
                : !string.IsNullOrWhiteSpace(snapshot.Value!.StringValue)
            : false;
    }

    /// <summary>
    /// A missing key is evaluated as if every value were absent. The edition and build are never
    /// read on this path.
    /// </summary>
    private static AppPrivacyExternalPolicyAssessment Evaluate(string policyValueName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(policyValueName);

        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PolicyKey, writable: false);
        if (key is null)
        {
            return AppPrivacyPolicyCompatibility.Evaluate(policyValueName, false, false, null, false, true, false, true);
        }

        var defaultPolicy = ExactRegistryValueStore.Capture(key, policyValueName);
        var forceAllowList = ReadAppList(key, policyValueName + "_ForceAllowTheseApps");
        var userControlList = ReadAppList(key, policyValueName + "_UserInControlOfTheseApps");

        return AppPrivacyPolicyCompatibility.Evaluate(
            policyValueName,
            defaultPolicy.Existed,
            defaultPolicy.Kind == Microsoft.Win32.RegistryValueKind.DWord,
            defaultPolicy.Value?.DWordValue,
            forceAllowList.IsConfigured,
            forceAllowList.RepresentationSupported,
            userControlList.IsConfigured,
            userControlList.RepresentationSupported);
    }

    /// <summary>
    /// Only the value kind decides whether the representation is supported; an existing DWORD list
    /// gives IsConfigured false and RepresentationSupported false, while an absent value counts as
    /// supported and unconfigured.
    /// </summary>
    private static AppPrivacyPolicyListState ReadAppList(Microsoft.Win32.RegistryKey key, string valueName)
    {
        var observed = ExactRegistryValueStore.Capture(key, valueName);
        if (!observed.Existed)
        {
            return new AppPrivacyPolicyListState(IsConfigured: false, RepresentationSupported: true);
        }

        var configured = observed.Kind switch
        {
            Microsoft.Win32.RegistryValueKind.String or Microsoft.Win32.RegistryValueKind.ExpandString =>
                !string.IsNullOrWhiteSpace(observed.Value?.StringValue),
            Microsoft.Win32.RegistryValueKind.MultiString =>
                observed.Value?.MultiStringValue?.Any(static item => !string.IsNullOrWhiteSpace(item)) == true,
            _ => false
        };

        var support = observed.Kind is Microsoft.Win32.RegistryValueKind.String
            or Microsoft.Win32.RegistryValueKind.ExpandString
            or Microsoft.Win32.RegistryValueKind.MultiString;
        return new AppPrivacyPolicyListState(configured, support);
    }

    /// <summary>
    /// Carries the two list facts that the general path passes to
    /// AppPrivacyPolicyCompatibility.Evaluate.
    /// </summary>
    private sealed record AppPrivacyPolicyListState(bool IsConfigured, bool RepresentationSupported);
}
