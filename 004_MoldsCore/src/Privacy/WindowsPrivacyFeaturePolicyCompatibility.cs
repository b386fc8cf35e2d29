/*
 * Provides an edition-and-build gate shared by several privacy feature policies. The caller
 * supplies the feature name and the minimum build. The allow-list extends the enterprise set with
 * Pro variants, and the build is checked before the edition. Unsupported results report any
 * existing external policy state and state that it stays untouched.
 */
namespace Molds.Core.Privacy;

/// <summary>Uniform machine scope plus a fail-closed Pro-or-newer edition gate.</summary>
public sealed record WindowsPrivacyFeaturePolicyCompatibilityResult(bool IsSupported, string Message);

public static class WindowsPrivacyFeaturePolicyCompatibility
{
    private static readonly HashSet<string> SupportedEditionIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "Professional", "ProfessionalN", "ProfessionalEducation", "ProfessionalEducationN",
        "ProfessionalWorkstation", "ProfessionalWorkstationN",
        "Enterprise", "EnterpriseN", "EnterpriseS", "EnterpriseSN",
        "EnterpriseG", "EnterpriseGN", "Education", "EducationN",
        "IoTEnterprise", "IoTEnterpriseS"
    };

    /// <summary>
    /// This overload passes productBuildFloor as false, so a build failure cites the documented
    /// policy floor and not a MOLDS minimum.
    /// </summary>
    public static WindowsPrivacyFeaturePolicyCompatibilityResult Evaluate(
        string? editionId, int build, int minimumBuild, string featureLabel, string? existingPolicySummary = null)
        => Evaluate(editionId, build, minimumBuild, featureLabel, existingPolicySummary, false);

    /// <summary>
    /// Evaluates one of the feature policies MOLDS offers. <paramref name="productBuildFloor"/>
    /// marks the MOLDS support minimum for a control rather than a Microsoft enforcement floor.
    /// </summary>
    public static WindowsPrivacyFeaturePolicyCompatibilityResult Evaluate(
        string? editionId, int build, int minimumBuild, string featureLabel, string? existingPolicySummary,
        bool productBuildFloor)
    {
        // Invalid arguments throw before any evaluation: a blank feature label or a minimum build
        // of zero or less.
        ArgumentException.ThrowIfNullOrWhiteSpace(featureLabel);
        if (minimumBuild <= 0)
            throw new ArgumentOutOfRangeException(nameof(minimumBuild), minimumBuild, "The minimum Windows build must be positive.");

        // With minimumBuild 19041, build 19045 passes and build 18363 fails. The wording of the
        // failure message depends on productBuildFloor.
        if (build < minimumBuild)
            return Unsupported(productBuildFloor
                ? $"This MOLDS control requires Windows build {minimumBuild} or later."
                : $"The documented {featureLabel} policy requires Windows build {minimumBuild} or later.", existingPolicySummary);

        string? trimmedEdition = editionId?.Trim();
        // The lookup uses the trimmed edition and ignores case. A blank edition is reported as
        // "unreported".
        if (string.IsNullOrWhiteSpace(trimmedEdition) || !SupportedEditionIds.Contains(trimmedEdition))
        {
            string actualEdition = string.IsNullOrWhiteSpace(trimmedEdition) ? "unreported" : trimmedEdition;
            return Unsupported($"The documented {featureLabel} policy is available only on supported Windows Pro, Enterprise, Education, and IoT Enterprise editions. Detected Windows edition: {actualEdition}.", existingPolicySummary);
        }

        return new WindowsPrivacyFeaturePolicyCompatibilityResult(true,
            $"The documented {featureLabel} policy is supported on this Windows edition ({trimmedEdition}) and build {build}.");
    }

    /// <summary>
    /// A null or whitespace-only summary is treated as no existing state.
    /// </summary>
    private static WindowsPrivacyFeaturePolicyCompatibilityResult Unsupported(string reason, string? existingPolicySummary)
        => new(false, string.IsNullOrWhiteSpace(existingPolicySummary)
            ? reason + " No Registry value will be written."
            : reason + " Existing external policy state detected: " + existingPolicySummary + ". Microsoft does not document enforcement on this system, so MOLDS will not modify or remove it.");
}
