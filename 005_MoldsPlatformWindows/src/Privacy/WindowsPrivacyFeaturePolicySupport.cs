/*
 * Decides, for each Windows feature policy, whether this machine's edition and build allow the
 * policy to be controlled. It returns null when the policy can be controlled and a readable reason
 * when it cannot. Parameterless public methods read EditionID and CurrentBuildNumber from HKLM
 * through GetUnavailableReason, sometimes with a summary of policy values already set, and pass
 * them to WindowsPrivacyFeaturePolicyCompatibility or to a per-feature definition. The internal
 * overloads take the edition and build as arguments instead. Most features pass their result
 * through ReviewedFeaturePolicySupportReason, which replaces any specific reason with one fixed
 * refusal text naming the minimum build. A missing edition or build either throws
 * InvalidDataException or comes back as a message, depending on the flags each caller passes.
 */
using Microsoft.Win32;
using System.Globalization;
using System.Collections.Immutable;
using Molds.Core.Privacy;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Privacy;

/// <summary>
/// Stateless: each method either reads the registry again or works only on its arguments, so calls
/// may come in any order and share nothing between them.
/// </summary>
internal static class WindowsPrivacyFeaturePolicySupport
{
    /// <summary>
    /// Key under HKLM read for EditionID and CurrentBuildNumber. When it is missing, both
    /// observations stay unset and the build is treated as 0.
    /// </summary>
    private const string CurrentVersionPath = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
    /// <summary>
    /// Policy key shared by the cross-device experiences and clipboard history summaries.
    /// </summary>
    private const string WindowsSystemPolicyPath = "SOFTWARE\\Policies\\Microsoft\\Windows\\System";
    /// <summary>
    /// Policy key whose DisableLocation value feeds the device location summary.
    /// </summary>
    private const string LocationPolicyPath = "SOFTWARE\\Policies\\Microsoft\\Windows\\LocationAndSensors";
    /// <summary>
    /// Policy key whose fAllowToGetHelp and fAllowUnsolicited values feed the Remote Assistance
    /// summary.
    /// </summary>
    private const string RemoteAssistancePolicyPath = "SOFTWARE\\Policies\\Microsoft\\Windows NT\\Terminal Services";

    /// <summary>
    /// Checks the running machine against build 19041 with the product floor on and a complete
    /// identity required, so a blank EditionID or an unreadable build throws instead of returning a
    /// message. Any non-null reason is replaced by the fixed reviewed-scope refusal.
    /// </summary>
    public static string GetAutoPlayUserPolicyUnavailableReason()
    {
        try
        {
            return ReviewedFeaturePolicySupportReason(
                GetUnavailableReason(
                    minimumBuild: 19041,
                    featureLabel: "AutoPlay user policy",
                    existingPolicySummary: null,
                    productBuildFloor: true,
                    requireCompleteVersion: true,
                    editionNoteOnly: false),
                featureLabel: "AutoPlay user policy",
                minimumBuild: 19041);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Registry I/O, access and security failures come out as InvalidDataException with a
            // feature-specific text. The InvalidDataException thrown by
            // RequirePolicySupportIdentity is not in the filter and passes through unchanged.
            throw new InvalidDataException(
                "AutoPlay user policy support observations could not be acquired.");
        }
    }

    /// <summary>
    /// Argument-based AutoPlay check: the edition and build come from the caller and are validated
    /// first, then the AutoPlayUserPolicyDefinitions verdict decides support. The definition's own
    /// message is dropped in favour of the fixed text.
    /// </summary>
    internal static string GetAutoPlayUserPolicyUnavailableReason(
        string editionId,
        int build)
    {
        // A blank edition or a build of 0 or less throws before any evaluation; for example, build
        // 0 with a non-empty edition still throws.
        RequirePolicySupportIdentity(editionId, build, "AutoPlay user policy");
        var compatibility = Molds.Core.Domain.AutoPlayUserPolicyDefinitions.EvaluateSupport(
            editionId,
            build);

        // The 19041 passed here only appears in the refusal text. It plays no part in the
        // decision, which rests on the definition's verdict.
        return ReviewedFeaturePolicySupportReason(
            compatibility.IsSupported
                ? null
                : compatibility.Message,
            featureLabel: "AutoPlay user policy",
            minimumBuild: 19041);
    }

    /// <summary>
    /// Same flow as the AutoPlay check, at build 19041, for the Aero Shake user policy.
    /// </summary>
    public static string GetAeroShakeUnavailableReason()
    {
        try
        {
            return ReviewedFeaturePolicySupportReason(
                GetUnavailableReason(
                    minimumBuild: 19041,
                    featureLabel: "Aero Shake user policy",
                    existingPolicySummary: null,
                    productBuildFloor: true,
                    requireCompleteVersion: true,
                    editionNoteOnly: false),
                featureLabel: "Aero Shake user policy",
                minimumBuild: 19041);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new InvalidDataException(
                "Aero Shake user policy support observations could not be acquired.");
        }
    }

    /// <summary>
    /// Argument-based Aero Shake check. AeroShakePolicyDefinition decides, and any refusal becomes
    /// the fixed text naming build 19041.
    /// </summary>
    internal static string GetAeroShakeUnavailableReason(
        string editionId,
        int build)
    {
        RequirePolicySupportIdentity(editionId, build, "Aero Shake user policy");
        var compatibility = Molds.Core.Domain.AeroShakePolicyDefinition.EvaluateSupport(
            editionId,
            build);

        return ReviewedFeaturePolicySupportReason(
            compatibility.IsSupported
                ? null
                : compatibility.Message,
            featureLabel: "Aero Shake user policy",
            minimumBuild: 19041);
    }

    /// <summary>
    /// Registry-backed Open With Store check with a 22000 floor. It is wrapped like the other
    /// reviewed features, so registry failures become InvalidDataException.
    /// </summary>
    public static string GetStoreOpenWithUnavailableReason()
    {
        try
        {
            return ReviewedFeaturePolicySupportReason(
                GetUnavailableReason(
                    minimumBuild: 22000,
                    featureLabel: "Open With Store user policy",
                    existingPolicySummary: null,
                    productBuildFloor: true,
                    requireCompleteVersion: true,
                    editionNoteOnly: false),
                featureLabel: "Open With Store user policy",
                minimumBuild: 22000);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new InvalidDataException(
                "Open With Store user policy support observations could not be acquired.");
        }
    }

    /// <summary>
    /// Argument-based Store Open With check. StoreOpenWithPolicyDefinition decides, and a refusal
    /// names build 22000.
    /// </summary>
    internal static string GetStoreOpenWithUnavailableReason(
        string editionId,
        int build)
    {
        RequirePolicySupportIdentity(editionId, build, "Open With Store user policy");
        var compatibility = Molds.Core.Domain.StoreOpenWithPolicyDefinition.EvaluateSupport(
            editionId,
            build);
        return ReviewedFeaturePolicySupportReason(
            compatibility.IsSupported
                ? null
                : compatibility.Message,
            featureLabel: "Open With Store user policy",
            minimumBuild: 22000);
    }

    public static string GetCloudSearchUnavailableReason()
    {
        const int requiredSectionBuild = 19041;
        // Math.Max(19041, 16299) gives 19041, so the section build is the effective floor. Raising
        // either constant changes the minimum passed both to the registry check and to the refusal
        // text.
        var minimumBuild = Math.Max(requiredSectionBuild, 16299);
        try
        {
            return ReviewedFeaturePolicySupportReason(
                GetUnavailableReason(
                    minimumBuild: minimumBuild,
                    featureLabel: "Cloud-search device policy",
                    existingPolicySummary: null,
                    productBuildFloor: true,
                    requireCompleteVersion: true,
                    editionNoteOnly: false),
                featureLabel: "Cloud-search device policy",
                minimumBuild: minimumBuild);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new InvalidDataException(
                "Cloud-search device policy support observations could not be acquired.");
        }
    }

    /// <summary>
    /// Computes the same maximum as the public form on its own. The two must stay equal, or the
    /// registry-backed and argument-based checks judge against different floors.
    /// </summary>
    internal static string GetCloudSearchUnavailableReason(
        string editionId,
        int build)
    {
        const int requiredSectionBuild = 19041;
        var minimumBuild = Math.Max(
            requiredSectionBuild,
            16299);
        RequirePolicySupportIdentity(editionId, build, "Cloud-search device policy");
        // Uses the generic compatibility evaluator rather than a feature-specific definition,
        // passing the product floor explicitly.
        var compatibility = WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
            editionId,
            build,
            minimumBuild,
            "Cloud-search device policy",
            existingPolicySummary: null,
            productBuildFloor: true);
        return ReviewedFeaturePolicySupportReason(
            compatibility.IsSupported
                ? null
                : compatibility.Message,
            featureLabel: "Cloud-search device policy",
            minimumBuild: minimumBuild);
    }

    /// <summary>
    /// Registry-backed Find My Device check at build 19041, with the usual identity requirement and
    /// fixed refusal text.
    /// </summary>
    public static string GetFindMyDeviceUnavailableReason()
    {
        try
        {
            return ReviewedFeaturePolicySupportReason(
                GetUnavailableReason(
                    minimumBuild: 19041,
                    featureLabel: "Find My Device policy",
                    existingPolicySummary: null,
                    productBuildFloor: true,
                    requireCompleteVersion: true,
                    editionNoteOnly: false),
                featureLabel: "Find My Device policy",
                minimumBuild: 19041);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new InvalidDataException(
                "Find My Device policy support observations could not be acquired.");
        }
    }

    /// <summary>
    /// FindMyDevicePolicyDefinition here comes from the Core privacy namespace, unlike the domain
    /// definitions used by the other argument-based checks.
    /// </summary>
    internal static string GetFindMyDeviceUnavailableReason(
        string editionId,
        int build)
    {
        RequirePolicySupportIdentity(editionId, build, "Find My Device policy");
        var compatibility = Molds.Core.Privacy.FindMyDevicePolicyDefinition.EvaluateSupport(
            editionId,
            build);

        return ReviewedFeaturePolicySupportReason(
            compatibility.IsSupported
                ? null
                : compatibility.Message,
            featureLabel: "Find My Device policy",
            minimumBuild: 19041);
    }

    /// <summary>
    /// Registry-backed Settings-sync check with a 22000 floor and the fixed refusal text.
    /// </summary>
    public static string GetSettingsSyncUnavailableReason()
    {
        try
        {
            return ReviewedFeaturePolicySupportReason(
                GetUnavailableReason(
                    minimumBuild: 22000,
                    featureLabel: "Settings-sync device policy",
                    existingPolicySummary: null,
                    productBuildFloor: true,
                    requireCompleteVersion: true,
                    editionNoteOnly: false),
                featureLabel: "Settings-sync device policy",
                minimumBuild: 22000);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new InvalidDataException(
                "Settings-sync device policy support observations could not be acquired.");
        }
    }

    /// <summary>
    /// SettingsSyncPolicyDefinition decides. The 22000 passed on appears only in the refusal
    /// message.
    /// </summary>
    internal static string GetSettingsSyncUnavailableReason(
        string editionId,
        int build)
    {
        RequirePolicySupportIdentity(editionId, build, "Settings-sync device policy");
        var compatibility = Molds.Core.Domain.SettingsSyncPolicyDefinition.EvaluateSupport(
            editionId,
            build);

        return ReviewedFeaturePolicySupportReason(
            compatibility.IsSupported
                ? null
                : compatibility.Message,
            featureLabel: "Settings-sync device policy",
            minimumBuild: 22000);
    }

    /// <summary>
    /// Registry-backed LLMNR check with a 22000 floor, wrapped so that registry failures surface as
    /// InvalidDataException.
    /// </summary>
    public static string GetLlmnrUnavailableReason()
    {
        try
        {
            return ReviewedFeaturePolicySupportReason(
                GetUnavailableReason(
                    minimumBuild: 22000,
                    featureLabel: "LLMNR device policy",
                    existingPolicySummary: null,
                    productBuildFloor: true,
                    requireCompleteVersion: true,
                    editionNoteOnly: false),
                featureLabel: "LLMNR device policy",
                minimumBuild: 22000);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new InvalidDataException(
                "LLMNR device policy support observations could not be acquired.");
        }
    }

    /// <summary>
    /// LlmnrPolicyDefinition decides support for the given edition and build. A refusal becomes the
    /// fixed text naming 22000.
    /// </summary>
    internal static string GetLlmnrUnavailableReason(
        string editionId,
        int build)
    {
        RequirePolicySupportIdentity(editionId, build, "LLMNR device policy");
        var compatibility = Molds.Core.Domain.LlmnrPolicyDefinition.EvaluateSupport(
            editionId,
            build);

        return ReviewedFeaturePolicySupportReason(
            compatibility.IsSupported
                ? null
                : compatibility.Message,
            featureLabel: "LLMNR device policy",
            minimumBuild: 22000);
    }

    /// <summary>
    /// Registry-backed pagefile-clearing check at build 19041, with the product floor and a
    /// complete identity required.
    /// </summary>
    public static string GetClearPagefileShutdownUnavailableReason()
    {
        try
        {
            return ReviewedFeaturePolicySupportReason(
                GetUnavailableReason(
                    minimumBuild: 19041,
                    featureLabel: "Shutdown pagefile-clearing policy",
                    existingPolicySummary: null,
                    productBuildFloor: true,
                    requireCompleteVersion: true,
                    editionNoteOnly: false),
                featureLabel: "Shutdown pagefile-clearing policy",
                minimumBuild: 19041);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new InvalidDataException(
                "Shutdown pagefile-clearing policy support observations could not be acquired.");
        }
    }

    /// <summary>
    /// Calls EvaluateProductScope rather than EvaluateSupport on its definition. The result is read
    /// through the same IsSupported and Message pair.
    /// </summary>
    internal static string GetClearPagefileShutdownUnavailableReason(
        string editionId,
        int build)
    {
        RequirePolicySupportIdentity(editionId, build, "Shutdown pagefile-clearing policy");
        var compatibility =
            Molds.Core.Domain.ClearPagefileShutdownPolicyDefinition.EvaluateProductScope(
                editionId,
                build);

        return ReviewedFeaturePolicySupportReason(
            compatibility.IsSupported
                ? null
                : compatibility.Message,
            featureLabel: "Shutdown pagefile-clearing policy",
            minimumBuild: 19041);
    }

    /// <summary>
    /// Unlike most checks here, this returns the evaluator's own message unchanged instead of the
    /// fixed refusal text, and judges against build 10240.
    /// </summary>
    public static string GetRemoteJumpListUnavailableReason()
    {
        try
        {
            const int sourceDatedMinimumBuild = 10240;
            return GetUnavailableReason(
                minimumBuild: sourceDatedMinimumBuild,
                featureLabel: "remote Jump List user policy",
                existingPolicySummary: null,
                productBuildFloor: true,
                requireCompleteVersion: true,
                editionNoteOnly: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new InvalidDataException(
                "Remote Jump List user policy support observations could not be acquired.");
        }
    }

    /// <summary>
    /// Argument-based remote Jump List check. It validates the identity, then returns null or
    /// RemoteJumpListPolicyDefinition's message without rewording it.
    /// </summary>
    internal static string GetRemoteJumpListUnavailableReason(
        string editionId,
        int build)
    {
        RequirePolicySupportIdentity(editionId, build, "remote Jump List user policy");
        var compatibility =
            Molds.Core.Domain.RemoteJumpListPolicyDefinition.EvaluateSupport(
                editionId,
                build);
        return compatibility.IsSupported
            ? null
            : compatibility.Message;
    }

    /// <summary>
    /// The section build is declared outside the try, and the same value feeds both the check and
    /// the refusal text.
    /// </summary>
    public static string GetRecentlyAddedAppsUnavailableReason()
    {
        const int recentAppsSectionBuild = 19041;
        try
        {
            return ReviewedFeaturePolicySupportReason(
                GetUnavailableReason(
                    minimumBuild: recentAppsSectionBuild,
                    featureLabel: "Recently added apps device policy",
                    existingPolicySummary: null,
                    productBuildFloor: true,
                    requireCompleteVersion: true,
                    editionNoteOnly: false),
                featureLabel: "Recently added apps device policy",
                minimumBuild: recentAppsSectionBuild);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new InvalidDataException(
                "Recently added apps device policy support observations could not be acquired.");
        }
    }

    /// <summary>
    /// Validates the identity before evaluating. It repeats the 19041 constant from the public
    /// form, so the two must change together.
    /// </summary>
    internal static string GetRecentlyAddedAppsUnavailableReason(
        string editionId,
        int build)
    {
        RequirePolicySupportIdentity(editionId, build, "Recently added apps device policy");
        const int recentAppsSectionBuild = 19041;
        var compatibility = WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
            editionId,
            build,
            recentAppsSectionBuild,
            "Recently added apps device policy",
            existingPolicySummary: null,
            productBuildFloor: true);
        return ReviewedFeaturePolicySupportReason(
            compatibility.IsSupported
                ? null
                : compatibility.Message,
            featureLabel: "Recently added apps device policy",
            minimumBuild: recentAppsSectionBuild);
    }

    /// <summary>
    /// Reads any HideRecommendedSection value already set under the Explorer policy key before the
    /// version check, because arguments are evaluated first. That read sits inside the try, so its
    /// registry failures are converted as well. The product floor is off here, and the evaluator's
    /// message is returned as is.
    /// </summary>
    public static string GetStartRecommendedSectionUnavailableReason()
    {
        try
        {
            const string keyPath = "SOFTWARE\\Policies\\Microsoft\\Windows\\Explorer";
            const int requiredSectionBuild = 22621;
            return GetUnavailableReason(
                minimumBuild: requiredSectionBuild,
                featureLabel: "Start Recommended section",
                existingPolicySummary: ReadPolicySummary(
                    keyPath,
                    ["HideRecommendedSection"]),
                productBuildFloor: false,
                requireCompleteVersion: true,
                editionNoteOnly: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new InvalidDataException(
                "Start Recommended section support observations could not be acquired.");
        }
    }

    /// <summary>
    /// The existing summary defaults to null. The product floor argument is omitted here, whereas
    /// the public form passes false.
    /// </summary>
    internal static string GetStartRecommendedSectionUnavailableReason(
        string editionId,
        int build,
        string existingPolicySummary = null)
    {
        RequirePolicySupportIdentity(editionId, build, "Start Recommended section");
        const int minimumBuild = 22621;
        var compatibility = WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
            editionId,
            build,
            minimumBuild,
            "Start Recommended section",
            existingPolicySummary);

        return compatibility.IsSupported
            ? null
            : compatibility.Message;
    }

    /// <summary>
    /// There is no try block and requireCompleteVersion is false. Registry failures therefore
    /// propagate as their own exception types, and a missing edition or build reaches the evaluator
    /// as null and 0 instead of throwing. Any existing DisableLocation value is passed along as the
    /// policy summary.
    /// </summary>
    public static string GetDeviceLocationUnavailableReason()
    {
        return GetUnavailableReason(
            minimumBuild: 22000,
            featureLabel: "device location",
            existingPolicySummary: ReadPolicySummary(LocationPolicyPath, ["DisableLocation"]),
            requireCompleteVersion: false,
            editionNoteOnly: false);
    }

    /// <summary>
    /// Summarises up to three System policy values in the order listed. For example, EnableCdp and
    /// EnableMmx both set to DWORD 0 give two segments joined by "; ".
    /// </summary>
    public static string GetCrossDeviceExperiencesUnavailableReason()
    {
        return GetUnavailableReason(
            minimumBuild: 22000,
            featureLabel: "cross-device experiences",
            existingPolicySummary: ReadPolicySummary(
                WindowsSystemPolicyPath,
                ["EnableCdp", "AllowCrossDeviceClipboard", "EnableMmx"]),
            requireCompleteVersion: false,
            editionNoteOnly: false);
    }

    /// <summary>
    /// Passes any existing fAllowToGetHelp and fAllowUnsolicited values as the summary, under the
    /// same unwrapped, non-throwing identity rules as device location.
    /// </summary>
    public static string GetRemoteAssistanceUnavailableReason()
    {
        return GetUnavailableReason(
            minimumBuild: 22000,
            featureLabel: "Remote Assistance",
            existingPolicySummary: ReadPolicySummary(RemoteAssistancePolicyPath, ["fAllowToGetHelp", "fAllowUnsolicited"]),
            requireCompleteVersion: false,
            editionNoteOnly: false);
    }

    /// <summary>
    /// This is the only check here with a 14393 floor. It summarises the DataCollection
    /// DoNotShowFeedbackNotifications value.
    /// </summary>
    public static string GetFeedbackNotificationsUnavailableReason()
    {
        return GetUnavailableReason(
            minimumBuild: 14393,
            featureLabel: "feedback notifications",
            existingPolicySummary: ReadPolicySummary(
                "SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection",
                ["DoNotShowFeedbackNotifications"]),
            requireCompleteVersion: false,
            editionNoteOnly: false);
    }

    /// <summary>
    /// Registry-backed Settings online tips check at 19041, with the fixed refusal text and
    /// filtered exception conversion.
    /// </summary>
    public static string GetSettingsOnlineTipsUnavailableReason()
    {
        try
        {
            return ReviewedFeaturePolicySupportReason(
                GetUnavailableReason(
                    minimumBuild: 19041,
                    featureLabel: "Settings online tips",
                    existingPolicySummary: null,
                    productBuildFloor: true,
                    requireCompleteVersion: true,
                    editionNoteOnly: false),
                featureLabel: "Settings online tips",
                minimumBuild: 19041);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new InvalidDataException(
                "Settings online tips support observations could not be acquired.");
        }
    }

    /// <summary>
    /// Uses the generic evaluator with the product floor on. The literal 19041 appears twice and
    /// also matches the public form.
    /// </summary>
    internal static string GetSettingsOnlineTipsUnavailableReason(
        string editionId,
        int build)
    {
        RequirePolicySupportIdentity(editionId, build, "Settings online tips");
        var compatibility = WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
            editionId,
            build,
            19041,
            "Settings online tips",
            existingPolicySummary: null,
            productBuildFloor: true);
        return ReviewedFeaturePolicySupportReason(
            compatibility.IsSupported
                ? null
                : compatibility.Message,
            featureLabel: "Settings online tips",
            minimumBuild: 19041);
    }

    /// <summary>
    /// Throws InvalidDataException when the edition is null, empty or whitespace, or when the build
    /// is zero or negative. Callers reach it before any evaluation, so no verdict is formed from
    /// incomplete observations.
    /// </summary>
    private static void RequirePolicySupportIdentity(
        string editionId,
        int build,
        string featureLabel)
    {
        if (string.IsNullOrWhiteSpace(editionId) || build <= 0)
        {
            throw new InvalidDataException(
                featureLabel + " support requires acquired Windows build and edition observations.");
        }
    }

    /// <summary>
    /// Collapses every unsupported outcome into one fixed message: the specific reason is only
    /// tested for null and otherwise discarded. For "LLMNR device policy" and 22000, the text
    /// begins with that label and names build 22000. A null input gives a null result, meaning
    /// supported.
    /// </summary>
    private static string ReviewedFeaturePolicySupportReason(
        string unsupportedReason,
        string featureLabel,
        int minimumBuild)
    {
        if (unsupportedReason is not null)
        {
            return $"{featureLabel} support is not established for the acquired Windows build/edition within the scope reviewed by MOLDS. Build {minimumBuild} or later and reviewed Pro, Enterprise, Education or IoT Enterprise editions are required for this control. This does not establish a direct-Registry prohibition on other editions. No Registry value will be written.";
        }

        return null;
    }

    /// <summary>
    /// Summarises an existing AllowClipboardHistory value. A missing identity goes to the evaluator
    /// instead of throwing.
    /// </summary>
    public static string GetClipboardHistoryUnavailableReason()
    {
        return GetUnavailableReason(
            minimumBuild: 22000,
            featureLabel: "clipboard history",
            existingPolicySummary: ReadPolicySummary(
                WindowsSystemPolicyPath,
                ["AllowClipboardHistory"]),
            requireCompleteVersion: false,
            editionNoteOnly: false);
    }

    /// <summary>
    /// Takes the edition-note path with the product floor off. Because requireCompleteVersion stays
    /// false, an unreadable edition or build produces a returned message rather than an exception.
    /// </summary>
    public static string GetWidgetsPolicyUnavailableReason()
    {
        return GetUnavailableReason(
            minimumBuild: 22000,
            featureLabel: "Windows 11 Widgets",
            existingPolicySummary: ReadPolicySummary(
                "SOFTWARE\\Policies\\Microsoft\\Dsh",
                ["AllowNewsAndInterests"]),
            productBuildFloor: false,
            editionNoteOnly: true);
    }

    /// <summary>
    /// Takes the edition-note path with the product floor on. It summarises any existing
    /// NoAutoUpdate value under the WindowsUpdate AU policy key.
    /// </summary>
    public static string GetAutomaticUpdatesPolicyUnavailableReason()
    {
        return GetUnavailableReason(
            minimumBuild: 22000,
            featureLabel: "Windows 11 automatic-update configuration",
            existingPolicySummary: ReadPolicySummary(
                "SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU",
                ["NoAutoUpdate"]),
            productBuildFloor: true,
            editionNoteOnly: true);
    }

    /// <summary>
    /// Takes the edition-note path with the product floor on. It summarises any existing
    /// DisableFileSyncNGSC value.
    /// </summary>
    public static string GetOneDriveFileSyncPolicyUnavailableReason()
    {
        return GetUnavailableReason(
            minimumBuild: 22000,
            featureLabel: "OneDrive file-storage and sync policy",
            existingPolicySummary: ReadPolicySummary(
                "SOFTWARE\\Policies\\Microsoft\\Windows\\OneDrive",
                ["DisableFileSyncNGSC"]),
            productBuildFloor: true,
            editionNoteOnly: true);
    }

    /// <summary>
    /// Takes the edition-note path with the product floor on. It summarises any existing
    /// AutoDownload value under the WindowsStore policy key.
    /// </summary>
    public static string GetStoreAutoUpdatePolicyUnavailableReason()
    {
        return GetUnavailableReason(
            minimumBuild: 22000,
            featureLabel: "automatic Store app-update policy",
            existingPolicySummary: ReadPolicySummary(
                "SOFTWARE\\Policies\\Microsoft\\WindowsStore",
                ["AutoDownload"]),
            productBuildFloor: true,
            editionNoteOnly: true);
    }

    /// <summary>
    /// Returns a message instead of throwing when the edition or build is missing. Any build at or
    /// above the minimum counts as supported without consulting the edition, and only older builds
    /// go to the evaluator. With a 22000 minimum, build 22631 returns null, while build 19045
    /// returns the evaluator's message.
    /// </summary>
    internal static string GetEditionNoteScopedUnavailableReason(
        string editionId,
        int build,
        int minimumBuild,
        string featureLabel,
        string existingPolicySummary,
        bool productBuildFloor)
    {
        if (string.IsNullOrWhiteSpace(editionId) || build <= 0)
        {
            return $"The Windows edition and build could not be read for the {featureLabel} policy. No Registry value will be written.";
        }

        if (build >= minimumBuild)
        {
            return null;
        }

        var compatibility = WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
            editionId,
            build,
            minimumBuild,
            featureLabel,
            existingPolicySummary,
            productBuildFloor);
        // Only reached below the minimum. The evaluator's Message is returned directly, without
        // the IsSupported test used on the other paths.
        return compatibility.Message;
    }

    /// <summary>
    /// Shared registry-backed path: it reads the edition and build, optionally enforces a complete
    /// identity, then routes to either the edition-note check or the generic evaluator. All three
    /// flags default to false, so callers that omit them get no identity throw and the standard
    /// evaluator.
    /// </summary>
    private static string GetUnavailableReason(
        int minimumBuild,
        string featureLabel,
        string existingPolicySummary,
        bool productBuildFloor = false,
        bool requireCompleteVersion = false,
        bool editionNoteOnly = false)
    {
        // A missing CurrentVersion key gives null here, and the null-conditional reads below then
        // leave both observations unset.
        using var currentVersion = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(CurrentVersionPath);
        // An EditionID stored as a non-string value becomes null through the as cast.
        var editionId = currentVersion?
            .GetValue("EditionID", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        // ToString lets a build stored as a non-string value still be parsed.
        var buildData = currentVersion?
            .GetValue("CurrentBuildNumber", null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
        // Parsed with the invariant culture: "22631" gives 22631, while null, empty or non-numeric
        // text gives 0, which RequirePolicySupportIdentity treats as missing.
        var currentBuild =
            int.TryParse(
                buildData,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var buildNumber)
                ? buildNumber
                : 0;
        // Runs before either evaluation path, so with this flag set an incomplete identity throws
        // instead of reaching the edition-note message.
        if (requireCompleteVersion)
        {
            RequirePolicySupportIdentity(editionId, currentBuild, featureLabel);
        }

        // Takes precedence over the generic evaluation; the remaining lines run only when this
        // flag is false.
        if (editionNoteOnly)
        {
            return GetEditionNoteScopedUnavailableReason(
                editionId,
                currentBuild,
                minimumBuild,
                featureLabel,
                existingPolicySummary,
                productBuildFloor);
        }

        var compatibility = WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
            editionId,
            currentBuild,
            minimumBuild,
            featureLabel,
            existingPolicySummary,
            productBuildFloor);
        // Null means supported. Otherwise the evaluator's message is returned, and callers may
        // still replace it with the fixed text.
        return compatibility.IsSupported
            ? null
            : compatibility.Message;
    }

    /// <summary>
    /// Renders one existing value for a policy summary. Only a DWORD whose value arrives as an int
    /// shows its number; for example, kind DWord with value 1 gives
    /// "HKLM\&lt;keyPath&gt;\AllowClipboardHistory = DWORD 1". Any other kind, or a DWORD passed
    /// with a null or non-int value, shows only the kind name followed by "(value withheld)".
    /// </summary>
    internal static string FormatExistingPolicyValue(
        string keyPath,
        string valueName,
        RegistryValueKind kind,
        object value)
    {
        if (kind != RegistryValueKind.DWord || value is not int dwordValue)
        {
            return $"HKLM\\{keyPath}\\{valueName} = {kind} (value withheld)";
        }

        return $"HKLM\\{keyPath}\\{valueName} = DWORD {dwordValue}";
    }

    /// <summary>
    /// Builds a "; "-joined description of the named values present under an HKLM policy key, in
    /// the order of valueNames. Returns null when the key is absent or none of the names exist, so
    /// callers pass null through as "nothing set".
    /// </summary>
    private static string ReadPolicySummary(
        string keyPath,
        IReadOnlyCollection<string> valueNames)
    {
        using var policyKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);
        if (policyKey is null)
        {
            return null;
        }

        // Presence is tested case-insensitively against the key's actual value names, so
        // GetValueKind is only called for names that exist.
        var presentValueNames = policyKey.GetValueNames();
        var segments = new List<string>();
        foreach (var valueName in valueNames)
        {
            if (!presentValueNames.Contains(valueName, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            var kind = policyKey.GetValueKind(valueName);
            // The value itself is read only for DWORD entries. Other kinds pass null, and
            // FormatExistingPolicyValue withholds them.
            var value = kind == RegistryValueKind.DWord
                ? policyKey.GetValue(
                    valueName,
                    defaultValue: null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames)
                : null;
            segments.Add(FormatExistingPolicyValue(keyPath, valueName, kind, value));
        }

        // An empty segment list gives null rather than an empty string, so "no values set" and
        // "key missing" look the same to callers.
        return segments.Count == 0
            ? null
            : string.Join("; ", segments);
    }
}
