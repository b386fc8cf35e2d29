/*
 * Classifies an external app-privacy policy value and its two per-app exception lists into a
 * disposition with a message. Evaluate only takes Registry facts the caller has already read and
 * does no Registry access itself. The caller then consults IsDesiredByExternalControl and
 * BlocksCurrentUserWrite on the result.
 */
namespace Molds.Core.Privacy;

/// <summary>
/// The two computed properties never both hold. ForceDeny is desired but not blocking,
/// UserControlled is neither, and ForceAllow and Unsupported block.
/// </summary>
public sealed record AppPrivacyExternalPolicyAssessment(
    AppPrivacyExternalPolicyDisposition Disposition,
    string Message)
{
    // ForceDeny supports the requested current-user state. Other configured states block a
    // transaction before backup, either because Windows or external policy takes precedence.
    public bool IsDesiredByExternalControl => Disposition == AppPrivacyExternalPolicyDisposition.ForceDeny;

    public bool BlocksCurrentUserWrite => Disposition is
        AppPrivacyExternalPolicyDisposition.ForceAllow or
        AppPrivacyExternalPolicyDisposition.Unsupported;
}

public static class AppPrivacyPolicyCompatibility
{
    // MOLDS does not parse or edit the opaque per-app exception strings in either list. Their
    // exact external Registry representation is captured by ownership-gated revert/repair.
    public static AppPrivacyExternalPolicyAssessment Evaluate(
        string policyName,
        bool valueExists,
        bool isDword,
        int? value,
        bool forceAllowListExists = false,
        bool forceAllowListRepresentationSupported = true,
        bool userControlListExists = false,
        bool userControlListRepresentationSupported = true)
    {
        // Every message is built by prefixing the policy name, so a null, empty or whitespace name
        // throws before any classification.
        ArgumentException.ThrowIfNullOrWhiteSpace(policyName);

        // Representation checks take precedence over everything else, so an unreadable list yields
        // Unsupported even when the main value is a clean DWORD 2.
        if (!forceAllowListRepresentationSupported)
        {
            return new AppPrivacyExternalPolicyAssessment(
                AppPrivacyExternalPolicyDisposition.Unsupported,
                policyName + "_ForceAllowTheseApps exists with an unsupported Registry representation.");
        }
        if (!userControlListRepresentationSupported)
        {
            return new AppPrivacyExternalPolicyAssessment(
                AppPrivacyExternalPolicyDisposition.Unsupported,
                policyName + "_UserInControlOfTheseApps exists with an unsupported Registry representation.");
        }

        // A present force-allow list outranks the main value, so value 2 with such a list still
        // returns ForceAllow and blocks the write.
        if (forceAllowListExists)
        {
            return new AppPrivacyExternalPolicyAssessment(
                AppPrivacyExternalPolicyDisposition.ForceAllow,
                policyName + " contains a per-app force-allow override that a current-user preference cannot override.");
        }

        // An absent value is user-controlled whatever isDword or value say, because those are
        // checked only afterwards.
        if (!valueExists)
        {
            return new AppPrivacyExternalPolicyAssessment(
                AppPrivacyExternalPolicyDisposition.UserControlled,
                userControlListExists
                    ? policyName + " is not configured and contains per-app user-control entries; the current-user preference remains authoritative for those apps."
                    : policyName + " is not configured; the current user remains in control.");
        }

        // Both conditions must hold to reach the switch, so isDword true with a null value is
        // still Unsupported.
        if (!isDword || value is null)
        {
            return new AppPrivacyExternalPolicyAssessment(
                AppPrivacyExternalPolicyDisposition.Unsupported,
                policyName + " exists with an unsupported Registry representation.");
        }

        // 0 gives UserControlled and 1 gives ForceAllow. 2 gives ForceDeny unless a user-control
        // list exists, in which case it drops to UserControlled so the preference is still
        // checked. Any other number, such as 5, is Unsupported and is quoted in the message.
        return value.Value switch
        {
            0 => new AppPrivacyExternalPolicyAssessment(AppPrivacyExternalPolicyDisposition.UserControlled, policyName + " leaves the current user in control."),
            1 => new AppPrivacyExternalPolicyAssessment(AppPrivacyExternalPolicyDisposition.ForceAllow, policyName + " forces app access to be allowed and cannot be overridden by a current-user preference."),
            2 when userControlListExists => new AppPrivacyExternalPolicyAssessment(AppPrivacyExternalPolicyDisposition.UserControlled, policyName + " force-denies by default but contains per-app user-control overrides; the current-user preference must still be checked and, when needed, applied."),
            2 => new AppPrivacyExternalPolicyAssessment(AppPrivacyExternalPolicyDisposition.ForceDeny, policyName + " already forces app access to be denied without a weaker per-app override."),
            _ => new AppPrivacyExternalPolicyAssessment(AppPrivacyExternalPolicyDisposition.Unsupported, $"{policyName} contains unsupported DWORD value {value.Value}.")
        };
    }
}

// A bundle is a first-class transaction intent. Its tasks share one backup, preview, and DPAPI
// restore manifest so a user cannot restore half of one selected privacy action.
public sealed record CatalogTask(string SelectionId, string DisplayName, string TaskPath);

/// <summary>
/// The record itself enforces neither non-empty Tasks nor distinct SelectionIds.
/// </summary>
public sealed record CatalogTaskBundle(
    string Id,
    string Name,
    string Description,
    string WarningTitle,
    string Warning,
    string ScopeLabel,
    IReadOnlyList<CatalogTask> Tasks,
    IReadOnlyList<string> Evidence);
