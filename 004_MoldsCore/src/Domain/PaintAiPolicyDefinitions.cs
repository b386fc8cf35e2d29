/*
 * Describes several Windows registry policy settings as constants (key path, value name, desired
 * DWORD value, evidence link and pending-qualification text) and provides gate methods that decide
 * whether a target system is in scope. Each gate first passes edition and build to
 * WindowsPrivacyFeaturePolicyCompatibility.Evaluate. If that result is unsupported, the gate
 * returns it unchanged; only then does it apply its own conditions, such as a servicing-revision
 * branch or caller-supplied consumer, management or authority flags. The three Paint variants
 * share one key path and are chosen by Get. The QoS records range-check their values only when
 * Validate is called.
 */
using Molds.Core.Privacy;

namespace Molds.Core.Domain;

/// <summary>
/// EvidenceFragment in each entry built by Get is the ValueName in lowercase, for example
/// "DisableCocreator" pairs with "disablecocreator".
/// </summary>
public sealed record PaintAiPolicyDefinition(string Id, string Name, string ValueName,
    string EvidenceFragment);

public static class PaintAiPolicyDefinitions
{
    public const string ImageCreatorId = "qol.disable-paint-image-creator-policy";
    public const string CocreatorId = "qol.disable-paint-cocreator-policy";
    public const string GenerativeFillId = "qol.disable-paint-generative-fill-policy";
    /// <summary>
    /// Every Paint variant writes under this one key with the same desired value, so only the value
    /// name tells them apart.
    /// </summary>
    public const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Policies\Paint";
    public const int DesiredDword = 1;
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-windowsai";

    public const string QualificationPendingReason =
        "Paint AI policy requires target-Windows qualification of applicability, policy consumption and owned restore. No value will be changed.";

    /// <summary>
    /// A new record is built on each call. An enum value outside the three named members, such as
    /// one cast from an integer, throws ArgumentOutOfRangeException instead of returning a default.
    /// </summary>
    public static PaintAiPolicyDefinition Get(PaintAiPolicy policy) => policy switch
    {
        PaintAiPolicy.ImageCreator => new(ImageCreatorId, "Disable Paint Image Creator policy",
            "DisableImageCreator", "disableimagecreator"),
        PaintAiPolicy.Cocreator => new(CocreatorId, "Disable Paint Cocreator policy",
            "DisableCocreator", "disablecocreator"),
        PaintAiPolicy.GenerativeFill => new(GenerativeFillId, "Disable Paint Generative Fill policy",
            "DisableGenerativeFill", "disablegenerativefill"),
        _ => throw new ArgumentOutOfRangeException(nameof(policy))
    };

    public static WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateSupport(bool isWindows,
        string? edition, int build, int? servicingRevision)
    {
        // The non-Windows case returns before the shared evaluator runs, so edition and build are
        // never inspected there.
        if (!isWindows)
            return new WindowsPrivacyFeaturePolicyCompatibilityResult(false,
                "Paint AI device policy requires a supported Windows system.");
        // Build 22,621 is the floor handed to the shared evaluator; the branch test below narrows
        // this further by servicing revision.
        var compatibility = WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
            edition, build, 22_621, "Paint AI device policy");
        if (!compatibility.IsSupported) return compatibility;
        // A missing or negative revision fails here, because the revision comparisons below need a
        // real number.
        if (servicingRevision is null or < 0)
            return new WindowsPrivacyFeaturePolicyCompatibilityResult(false,
                "The Windows servicing revision was not acquired; policy scope is unknown.");
        // && binds tighter than ||, so each build pairs with its own revision floor. Build 22,631
        // with revision 4,870 passes, but with 4,869 it fails. Build 22,624 fails at any revision
        // because it is neither listed nor above 26,100. Build 26,200 passes at any revision.
        var reviewedBranch = build == 22_621 && servicingRevision >= 4_870 ||
            build == 22_631 && servicingRevision >= 4_870 ||
            build == 26_100 && servicingRevision >= 3_360 ||
            build > 26_100;
        return reviewedBranch
            ? new WindowsPrivacyFeaturePolicyCompatibilityResult(true,
                "The documented Windows edition/servicing baseline is in scope; app presence and effective policy behavior are unverified.")
            : new WindowsPrivacyFeaturePolicyCompatibilityResult(false,
                "This Windows build/servicing branch is outside the reviewed Paint AI policy baseline.");
    }
}

public static class PreviewBuildExitPolicyDefinition
{
    public const string Id = "qol.stop-preview-builds-after-public-release";

    public const string KeyPath = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
    public const string ValueName = "ManagePreviewBuildsPolicyValue";
    public const int DesiredDword = 1;
    public const int ProductMinimumBuild = 19_041;
    public const string EvidenceUrl = "https://learn.microsoft.com/windows/client-management/mdm/policy-csp-update#managepreviewbuilds";
    public const string QualificationPendingReason =
        "Preview-build exit policy requires fresh edition/build, policy-consumer/management and native owned restore qualification before activation. No value will be changed.";

    public static WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateCandidateScope(
        bool isWindowsClient, string? edition, int build, bool? policyConsumerSupported,
        bool? managementConflict)
    {
        // Only a client check happens before the shared evaluator; non-client systems never reach
        // the build floor.
        if (!isWindowsClient) return new(false, "A supported Windows client must be established. No value will be changed.");
        var compatibility = WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
            edition, build, ProductMinimumBuild, "Preview-build exit policy");
        if (!compatibility.IsSupported) return compatibility;
        // Both flags must be definitely known. Consumer true with conflict null, or consumer null
        // with conflict false, falls to the unsupported branch.
        return policyConsumerSupported == true && managementConflict == false
            ? new(true, "Selected configuration candidate only; native context, freshness, ownership and qualification remain required.")
            : new(false, "The selected policy consumer and management authority are unknown or conflicting. No value will be changed.");
    }
}

public sealed record QosNetworkControlStoredMappingsRequest(uint ConformingDscp,
    uint NonConformingDscp, uint Layer2Priority)
{
    public void Validate()
    {
        // DSCP is a 6-bit field and layer-2 priority is 3-bit, so the inclusive maxima are 63 and
        // 7. Values of 64 or 8 throw. Because the fields are uint, no negative value can reach
        // this check.
        if (ConformingDscp > 63 || NonConformingDscp > 63 || Layer2Priority > 7)
            throw new InvalidDataException("The explicit Network Control QoS mappings are outside the documented domains.");
    }
}

/// <summary>
/// The request is bundled with a revision string and two explicit acceptance flags; no check of
/// those flags is shown here.
/// </summary>
public sealed record QosNetworkControlStoredMappingsRequestConfirmation(
    QosNetworkControlStoredMappingsRequest Request, string Revision,
    bool StoredConfigurationOnlyAccepted,
    bool ActivationAndEffectsUnverifiedAccepted);

public static class QualityUpdateDriverPolicyDefinition
{
    public const string Id = "qol.exclude-quality-update-drivers";

    public const string KeyPath = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
    public const string ValueName = "ExcludeWUDriversInQualityUpdate";
    public const int DesiredDword = 1;
    public const int DocumentedPolicyMinimumBuild = 14_393;
    public const int MinimumBuild = 19_041;

    public const string EvidenceUrl =
        "https://learn.microsoft.com/en-us/windows/client-management/mdm/policy-csp-update#excludewudriversinqualityupdate";

    public const string QualificationPendingReason =
        "Quality-update driver exclusion requires target-Windows, Registry-context and policy-authority qualification before activation. No value will be changed.";

    /// <summary>
    /// A null authority flag counts as unconfirmed, the same as false.
    /// </summary>
    public static WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateSupport(string? edition,
        int build, bool? groupPolicyAuthorityConfirmed)
    {
        // The documented (Microsoft-floor) check runs before the caller's authority flag is
        // considered.
        var compatibility = WindowsPrivacyFeaturePolicyCompatibility.Evaluate(
            edition, build, MinimumBuild, "quality-update driver exclusion",
            null, productBuildFloor: false);
        if (!compatibility.IsSupported) return compatibility;
        // The success text states that it grants no mutation authority, so callers still need
        // separate qualification before writing.
        return groupPolicyAuthorityConfirmed == true
            ? new WindowsPrivacyFeaturePolicyCompatibilityResult(true,
                "Documented edition/build scope and policy authority are confirmed by the caller; effective driver delivery and native recovery remain unverified. This result is not mutation authority.")
            : new WindowsPrivacyFeaturePolicyCompatibilityResult(false,
                "Windows Update policy authority is unconfirmed or overridden. No Registry value will be changed.");
    }
}
