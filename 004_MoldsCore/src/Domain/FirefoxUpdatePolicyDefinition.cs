/*
 * Describes one Firefox update-related registry policy as an immutable record, holding the stored
 * identifier, the value name under KeyPath, the DWORD to write, a display name, a warning, an
 * evidence link and the product tier. For() is the only way shown to build one. It maps each of
 * the three FirefoxUpdatePolicy members to its fixed values and throws ArgumentOutOfRangeException
 * for any other value, including an undefined integer cast to the enum.
 */
namespace Molds.Core.Domain;

/// <summary>
/// Values taken verbatim from Mozilla's Firefox enterprise policy reference.
/// </summary>
public sealed record FirefoxUpdatePolicyDefinition(
    string Id,
    string ValueName,
    int DesiredDword,
    string Name,
    string Warning,
    string EvidenceUrl,
    ProductDecision Decision)
{
    /// <summary>
    /// Ids are public constants so callers can match stored identifiers without building a
    /// definition, and For() reuses them so the two cannot diverge.
    /// </summary>
    public const string DisableBackgroundAppUpdateId = "apps.firefox.disable-background-app-update-policy";
    public const string ManualAppUpdateOnlyId = "apps.firefox.manual-app-update-only-policy";
    public const string DisableAppUpdateId = "apps.firefox.disable-app-update-policy";
    /// <summary>
    /// The path has no hive, so the caller chooses where it is rooted.
    /// </summary>
    public const string KeyPath = @"SOFTWARE\Policies\Mozilla\Firefox";

    public static FirefoxUpdatePolicyDefinition For(FirefoxUpdatePolicy policy)
    {
        // Each call builds a new record. Records compare by value, so two results for the same
        // policy are equal but are different references. Most DWORDs here are 1, which switches a
        // restriction on; BackgroundAppUpdate wants 0, which switches a feature off.
        return policy switch
        {
            FirefoxUpdatePolicy.BackgroundAppUpdate => new FirefoxUpdatePolicyDefinition(
                DisableBackgroundAppUpdateId,
                "BackgroundAppUpdate",
                0,
                "Disable Firefox background updates (policy only)",
                "Background updates while Firefox is closed may stop. DisableAppUpdate or a disabled AppAutoUpdate policy can supersede this preference; interactive and external update routes are separate.",
                "https://firefox-admin-docs.mozilla.org/reference/policies/backgroundappupdate/",
                ProductDecision.Core),
            FirefoxUpdatePolicy.ManualAppUpdateOnly => new FirefoxUpdatePolicyDefinition(
                ManualAppUpdateOnlyId,
                "ManualAppUpdateOnly",
                1,
                "Request manual Firefox updates (policy only)",
                "Automatic update checks and prompts may stop. The Firefox update interface can still check for updates on request; arrange an intentional update workflow.",
                "https://firefox-admin-docs.mozilla.org/reference/policies/manualappupdateonly/",
                ProductDecision.Advanced),
            FirefoxUpdatePolicy.DisableAppUpdate => new FirefoxUpdatePolicyDefinition(
                DisableAppUpdateId,
                "DisableAppUpdate",
                1,
                "Disable Firefox self-updates (policy only)",
                "Firefox self-updates, including security fixes through that updater, may stop. Arrange manual or managed deployment; external installers and deployment mechanisms are outside this preference.",
                "https://firefox-admin-docs.mozilla.org/reference/policies/disableappupdate/",
                ProductDecision.Advanced),
            _ => throw new ArgumentOutOfRangeException(nameof(policy))
        };
    }
}
