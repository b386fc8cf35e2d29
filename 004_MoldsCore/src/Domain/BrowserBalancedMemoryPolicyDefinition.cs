/*
 * Describes, for each browser, two registry policy values: one that enables memory saving and one
 * that sets its mode. Each definition also carries display text, two evidence links and an
 * optional major-version floor. For(policy) builds the Balanced preset, and For(policy, preset)
 * returns either that or the result of Maximum. Maximum copies the Balanced record with a
 * with-expression and overrides only the id, preset, mode DWORD, name and warning. The key path,
 * enable value and evidence links are therefore shared by both presets, so editing a Balanced
 * entry also changes its Maximum counterpart.
 */
namespace Molds.Core.Domain;

/// <summary>Balanced Chromium/Edge memory-saving policy request.</summary>
public sealed record BrowserBalancedMemoryPolicyDefinition(
    string Id,
    string BrowserName,
    string KeyPath,
    string EnableValueName,
    int EnableDword,
    string ModeValueName,
    int ModeDword,
    string Name,
    string Warning,
    string EnableEvidenceUrl,
    string ModeEvidenceUrl,
    int? SupportedMajorFloor)
{
    /// <summary>
    /// There are six ids, a balanced and a maximum one per browser. Maximum selects from the last
    /// three.
    /// </summary>
    public const string ChromeId = "apps.chrome.balanced-memory-saver-policy";
    public const string EdgeId = "apps.edge.balanced-efficiency-policy";
    public const string BraveId = "apps.brave.balanced-memory-saver-policy";
    public const string ChromeMaximumId = "apps.chrome.maximum-memory-saver-policy";
    public const string BraveMaximumId = "apps.brave.maximum-memory-saver-policy";
    public const string EdgeMaximumId = "apps.edge.maximum-efficiency-policy";

    /// <summary>
    /// The retained official Brave.admx source manifest and the observation that checked its
    /// policy entries, the same ones the separate Brave preference policies cite.
    /// </summary>
    public const string BraveAdmxSourceManifestArtifactId = "brave9595";
    /// <summary>
    /// The enable and mode observation ids hold the same value, so both policy entries resolve to
    /// one observation.
    /// </summary>
    public const string BraveAdmxEnableObservationId = "brave9596";
    public const string BraveAdmxModeObservationId = "brave9596";
    /// <summary>
    /// Preset is an init property outside the positional parameters. The constructors in
    /// For(policy) therefore leave it at the enum's default value, and only Maximum sets it
    /// explicitly.
    /// </summary>
    public BrowserMemoryPreset Preset { get; init; }

    /// <summary>
    /// A preset other than these two throws ArgumentOutOfRangeException naming preset. An
    /// unrecognised policy throws from the inner For call, naming policy.
    /// </summary>
    public static BrowserBalancedMemoryPolicyDefinition For(
        BrowserBalancedMemoryPolicy policy,
        BrowserMemoryPreset preset) => preset switch
        {
            BrowserMemoryPreset.Balanced => For(policy),
            BrowserMemoryPreset.Maximum => Maximum(policy),
            _ => throw new ArgumentOutOfRangeException(nameof(preset)),
        };

    private static BrowserBalancedMemoryPolicyDefinition Maximum(
        BrowserBalancedMemoryPolicy policy)
    {
        // The balanced definition is built first, so an unrecognised policy already throws inside
        // this call before the Id switch runs.
        var balanced = For(policy);
        return balanced with
        {
            Id = policy switch
            {
                BrowserBalancedMemoryPolicy.Chrome => ChromeMaximumId,
                BrowserBalancedMemoryPolicy.Brave => BraveMaximumId,
                BrowserBalancedMemoryPolicy.Edge => EdgeMaximumId,
                _ => throw new ArgumentOutOfRangeException(nameof(policy)),
            },
            Preset = BrowserMemoryPreset.Maximum,
            ModeDword = policy == BrowserBalancedMemoryPolicy.Edge ? 5 : 2,
            Name = policy == BrowserBalancedMemoryPolicy.Edge
                ? "Request Edge Maximum efficiency (policy only)"
                : $"Request {balanced.BrowserName} Maximum Memory Saver (policy only)",
            Warning = policy == BrowserBalancedMemoryPolicy.Edge
                ? "Maximum energy saving can change background work, tab lifetime and responsiveness. Reloads and network activity can increase; savings and performance effects are not verified."
                : "More frequent inactive-tab discards can require reloads, increase network traffic and interrupt background website work. Responsiveness can change; memory savings and performance effects are not verified.",
        };
    }

    /// <summary>
    /// The positional order is: id, browser name, key path, enable value name and DWORD, mode value
    /// name and DWORD, display name, warning, enable link, mode link, version floor. Chrome and
    /// Brave use identical value names under different key paths. Brave's floor is null, and both
    /// of its evidence links point at the same archive.
    /// </summary>
    public static BrowserBalancedMemoryPolicyDefinition For(BrowserBalancedMemoryPolicy policy) => policy switch
    {
        BrowserBalancedMemoryPolicy.Chrome => new(
            ChromeId,
            "Chrome",
            "SOFTWARE\\Policies\\Google\\Chrome",
            "HighEfficiencyModeEnabled",
            1,
            "MemorySaverModeSavings",
            1,
            "Request Chrome Balanced Memory Saver (policy only)",
            "Inactive tabs can be discarded and reload when revisited. Background website work and responsiveness can change; memory savings and performance effects are not verified.",
            "https://raw.githubusercontent.com/chromium/chromium/main/components/policy/resources/templates/policy_definitions/Miscellaneous/HighEfficiencyModeEnabled.yaml",
            "https://raw.githubusercontent.com/chromium/chromium/main/components/policy/resources/templates/policy_definitions/Miscellaneous/MemorySaverModeSavings.yaml",
            126),
        BrowserBalancedMemoryPolicy.Edge => new(
            EdgeId,
            "Edge",
            "SOFTWARE\\Policies\\Microsoft\\Edge",
            "EfficiencyModeEnabled",
            1,
            "EfficiencyMode",
            4,
            "Request Edge Balanced efficiency (policy only)",
            "Energy saving can change background work, tab behavior and responsiveness. Effects depend on power settings, site exceptions and workload; savings and performance effects are not verified.",
            "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-policies/efficiencymodeenabled",
            "https://learn.microsoft.com/en-us/deployedge/microsoft-edge-policies/efficiencymode",
            106),
        BrowserBalancedMemoryPolicy.Brave => new(
            BraveId,
            "Brave",
            "SOFTWARE\\Policies\\BraveSoftware\\Brave",
            "HighEfficiencyModeEnabled",
            1,
            "MemorySaverModeSavings",
            1,
            "Request Brave Balanced Memory Saver (policy only)",
            "Inactive tabs can be discarded and reload when revisited, increasing network traffic. Background website work and responsiveness can change; memory savings and performance effects are not verified.",
            "https://brave-browser-downloads.s3.brave.com/latest/policy_templates.zip",
            "https://brave-browser-downloads.s3.brave.com/latest/policy_templates.zip",
            null),
        _ => throw new ArgumentOutOfRangeException(nameof(policy)),
    };
}
