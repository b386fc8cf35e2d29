/*
 * Checks whether the machine-wide consumer-experiences policy can be offered, first by build and
 * then by an edition allow-list. The result carries a flag and an explanatory message. On
 * unsupported systems, the message either says nothing will be written or reports an existing
 * policy value that will be left untouched.
 */
namespace Molds.Core.Privacy;

/// <summary>Compatibility result for the consumer-experiences policy safety gate.</summary>
public sealed record WindowsConsumerFeaturesPolicyCompatibilityResult(bool IsSupported, string Message);

/// <summary>
/// Fails closed for the separate machine policy whose documented enforcement platforms do
/// not include Windows Home or Professional. The ordinary native suggestion action remains
/// available on every supported Windows build.
/// </summary>
public static class WindowsConsumerFeaturesPolicyCompatibility
{
    /// <summary>
    /// Builds below this fail before the edition is examined.
    /// </summary>
    public const int MinimumSupportedBuild = 14393;

    /// <summary>
    /// Matching is case-insensitive. Professional and Home identifiers are not listed, so those
    /// editions fail.
    /// </summary>
    private static readonly HashSet<string> SupportedEditionIds = new(StringComparer.OrdinalIgnoreCase)
    {
        // Enterprise, Education and IoT Enterprise edition identifiers, including LTSC-era SKUs.
        "Enterprise", "EnterpriseN", "EnterpriseS", "EnterpriseSN",
        "EnterpriseG", "EnterpriseGN", "Education", "EducationN", "IoTEnterprise", "IoTEnterpriseS"
    };

    public static WindowsConsumerFeaturesPolicyCompatibilityResult Evaluate(
        string? editionId, int build, string? existingPolicyValue = null)
    {
        if (build < MinimumSupportedBuild)
        {
            // The build check comes first. An Enterprise system on build 10586 therefore gets the
            // build message, not an edition one.
            return new WindowsConsumerFeaturesPolicyCompatibilityResult(
                false,
                BuildUnsupportedMessage(
                    $"The documented Microsoft consumer experiences policy requires Windows build {MinimumSupportedBuild} or later.",
                    existingPolicyValue));
        }

        // The edition is trimmed before lookup, so " Enterprise " matches. A null or blank edition
        // fails and is reported as "unreported".
        string? trimmedEdition = editionId?.Trim();
        if (string.IsNullOrWhiteSpace(trimmedEdition) ||
            !SupportedEditionIds.Contains(trimmedEdition))
        {
            string actualEdition = string.IsNullOrWhiteSpace(trimmedEdition)
                ? "unreported"
                : trimmedEdition;
            // An edition failure adds the suggestions-action note after the Registry sentence that
            // the helper produces.
            return new WindowsConsumerFeaturesPolicyCompatibilityResult(
                false,
                BuildUnsupportedMessage(
                    "The documented Microsoft consumer experiences policy is available only on supported Windows Enterprise, Education, and IoT Enterprise editions. " +
                    "Detected Windows edition: " + actualEdition + ".",
                    existingPolicyValue) +
                " The separate Disable Windows suggestions action remains available for current-user suggestions.");
        }

        return new WindowsConsumerFeaturesPolicyCompatibilityResult(
            true,
            $"The documented Microsoft consumer experiences policy is supported on this Windows edition ({trimmedEdition}) and build {build}.");
    }

    /// <summary>
    /// An existing value that is null or whitespace-only counts as absent.
    /// </summary>
    private static string BuildUnsupportedMessage(string reason, string? existingPolicyValue) =>
        string.IsNullOrWhiteSpace(existingPolicyValue)
            ? reason + " No Registry value will be written."
            : reason +
              " Existing external Registry value detected: HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\CloudContent\\DisableWindowsConsumerFeatures = " +
              existingPolicyValue +
              ". Microsoft does not document enforcement on this system, so its effect is not guaranteed. MOLDS did not create this value and will not modify or remove it.";
}
