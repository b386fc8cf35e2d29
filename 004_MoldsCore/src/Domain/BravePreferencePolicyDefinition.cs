/*
 * Maps each BravePreferencePolicy member to a fixed record holding the registry value name, the
 * DWORD to write under KeyPath, a display name, a warning, an evidence link and a ProductDecision
 * tier. For builds a definition on demand through a switch, and All calls For once per member when
 * the type initializes, keeping the nine results in a read-only list. Other code can match on the
 * stable Id string constants without going through the enum.
 */
namespace Molds.Core.Domain;

/// <summary>Versioned catalogue of supported Brave policy preferences.</summary>
public sealed record BravePreferencePolicyDefinition(
    string Id,
    string ValueName,
    int DesiredDword,
    string Name,
    string Warning,
    string EvidenceUrl,
    ProductDecision Decision)
{
    /// <summary>
    /// Each For branch uses exactly one of these Id constants, so renaming one changes the identity
    /// string that every consumer compares against.
    /// </summary>
    public const string DisableBackgroundModeId = "apps.brave.disable-background-mode-policy";
    public const string EnableIntensiveWakeUpThrottlingId = "apps.brave.enable-intensive-wake-up-throttling-policy";
    public const string DisableNewsId = "apps.brave.disable-news-policy";
    public const string DisableAiChatId = "apps.brave.disable-ai-chat-policy";
    public const string DisableTalkId = "apps.brave.disable-talk-policy";
    public const string DisableRewardsId = "apps.brave.disable-rewards-policy";
    public const string DisableWalletId = "apps.brave.disable-wallet-policy";
    public const string DisableVpnId = "apps.brave.disable-vpn-policy";
    public const string DisableTorId = "apps.brave.disable-tor-policy";
    /// <summary>
    /// The path names no hive, so the hive is chosen by the caller. All nine definitions share this
    /// one key because the record has no key-path field of its own.
    /// </summary>
    public const string KeyPath = "SOFTWARE\\Policies\\BraveSoftware\\Brave";
    /// <summary>
    /// Every definition cites this single template archive as its evidence.
    /// </summary>
    public const string TemplateEvidenceUrl = "https://brave-browser-downloads.s3.brave.com/latest/policy_templates.zip";

    /// <summary>
    /// DesiredDword depends on what the value name means. Names that switch a feature on
    /// (BackgroundModeEnabled, BraveAIChatEnabled) get 0 to turn the feature off, and "...Disabled"
    /// names get 1. IntensiveWakeUpThrottlingEnabled gets 1 because it requests throttling rather
    /// than removing a feature. Four entries are ProductDecision.Core and five are Advanced. An
    /// integer cast to the enum that matches no arm reaches the discard arm and throws
    /// ArgumentOutOfRangeException naming policy.
    /// </summary>
    public static BravePreferencePolicyDefinition For(BravePreferencePolicy policy) => policy switch
    {
        BravePreferencePolicy.BackgroundMode => new(DisableBackgroundModeId, "BackgroundModeEnabled", 0, "Disable Brave background mode (policy only)", "Browser background work after Brave closes may become unavailable. Background CPU activity can change, but MOLDS does not measure or verify that effect.", TemplateEvidenceUrl, ProductDecision.Core),
        BravePreferencePolicy.IntensiveWakeUpThrottling => new(EnableIntensiveWakeUpThrottlingId, "IntensiveWakeUpThrottlingEnabled", 1, "Request Brave background timer throttling (policy only)", "Background website timers and site work can be delayed. Existing renderer processes may not consume the change until Brave is reopened; no CPU or latency improvement is verified.", TemplateEvidenceUrl, ProductDecision.Advanced),
        BravePreferencePolicy.News => new(DisableNewsId, "BraveNewsDisabled", 1, "Disable Brave News (policy only)", "Brave News and its browser interface can become unavailable. Existing feature data and account state are not captured or restored by this preference.", TemplateEvidenceUrl, ProductDecision.Core),
        BravePreferencePolicy.AiChat => new(DisableAiChatId, "BraveAIChatEnabled", 0, "Disable Brave AI Chat (policy only)", "AI Chat can become unavailable. Account and conversation content are not captured or restored by this preference.", TemplateEvidenceUrl, ProductDecision.Core),
        BravePreferencePolicy.Talk => new(DisableTalkId, "BraveTalkDisabled", 1, "Disable Brave Talk (policy only)", "Brave Talk and its browser interface can become unavailable. Windows microphone and camera permissions are separate; active calls and session recovery are not verified.", TemplateEvidenceUrl, ProductDecision.Core),
        BravePreferencePolicy.Rewards => new(DisableRewardsId, "BraveRewardsDisabled", 1, "Disable Brave Rewards (policy only)", "Rewards feature access can become unavailable. Account and rewards-balance state are not captured or restored by this preference.", TemplateEvidenceUrl, ProductDecision.Advanced),
        BravePreferencePolicy.Wallet => new(DisableWalletId, "BraveWalletDisabled", 1, "Disable Brave Wallet (policy only)", "Wallet feature access can become unavailable. Keys, assets and wallet data are not captured or restored by this preference.", TemplateEvidenceUrl, ProductDecision.Advanced),
        BravePreferencePolicy.Vpn => new(DisableVpnId, "BraveVPNDisabled", 1, "Disable Brave VPN (policy only)", "Brave VPN feature access can become unavailable. Active tunnels and their continuity are not verified; other Windows VPN settings remain separate.", TemplateEvidenceUrl, ProductDecision.Advanced),
        BravePreferencePolicy.Tor => new(DisableTorId, "TorDisabled", 1, "Disable Brave Tor connectivity (policy only)", "Tor private-window connectivity can become unavailable, affecting confidentiality and censorship-resistance workflows. No privacy or security benefit is claimed.", TemplateEvidenceUrl, ProductDecision.Advanced),
        _ => throw new ArgumentOutOfRangeException(nameof(policy)),
    };

    /// <summary>
    /// Because records compare by value, each entry here equals a later For result for the same
    /// member. The order of All is fixed by this array. Array.AsReadOnly keeps callers from
    /// replacing elements through the list. A member handled in For but left out of this array can
    /// still be reached through For, yet it never appears in All.
    /// </summary>
    public static IReadOnlyList<BravePreferencePolicyDefinition> All { get; } = Array.AsReadOnly(new[]
    {
        For(BravePreferencePolicy.BackgroundMode),
        For(BravePreferencePolicy.IntensiveWakeUpThrottling),
        For(BravePreferencePolicy.News),
        For(BravePreferencePolicy.AiChat),
        For(BravePreferencePolicy.Talk),
        For(BravePreferencePolicy.Rewards),
        For(BravePreferencePolicy.Wallet),
        For(BravePreferencePolicy.Vpn),
        For(BravePreferencePolicy.Tor),
    });
}
