/*
 * Declares the fixed catalogue of per-application suites, each grouping a set of tweak ids under
 * one key, title, description and presence id. All holds ten suites in display order, and
 * MemberIds flattens them into a single list covering every id that any suite contains. Most
 * member ids are string literals, while the updater-task ids come from
 * ApplicationUpdaterTaskDefinitions.
 */
using Molds.Core.Domain;

namespace Molds.Application.Presentation;

/// <summary>
/// Key identifies the suite, PresenceId is a separate id that equals Key only for Steam, and
/// MemberIds lists the tweak ids the suite groups, in the order written in All.
/// </summary>
public sealed record AppSuiteDefinition(
    string Key,
    string Title,
    string Description,
    string PresenceId,
    IReadOnlyList<string> MemberIds);

public static class AppSuiteDefinitions
{
    /// <summary>
    /// Used twice in the Steam entry, as both its Key and its PresenceId, whereas every other suite
    /// has an apps.optimize- prefixed presence id.
    /// </summary>
    public const string SteamPresence = "steam";

    /// <summary>
    /// Ids may repeat across suites: Streamlabs reuses apps.obs.above-normal-priority from the OBS
    /// suite, so a member id alone does not name a single suite.
    /// </summary>
    public static IReadOnlyList<AppSuiteDefinition> All { get; } =
    [
        new(SteamPresence, "Optimize Steam", "Keeps Steam from opening at sign-in and moves its web helper to the power-saving GPU.", SteamPresence, ["apps.steam.disable-startup", "apps.steam.webhelper-power-saving-gpu"]),
        new("discord", "Optimize Discord", "Keeps Discord from opening and updating at sign-in; it starts when you open it.", "apps.optimize-discord", ["apps.discord.disable-startup"]),
        new("obs", "Optimize OBS Studio", "Runs OBS on your game's GPU at Above normal priority, so capture keeps up.", "apps.optimize-obs", ["apps.obs.high-performance-gpu", "apps.obs.above-normal-priority"]),
        new("streamlabs", "Optimize Streamlabs", "Runs Streamlabs capture on your game's GPU at Above normal priority.", "apps.optimize-streamlabs", ["apps.streamlabs.high-performance-gpu", "apps.obs.above-normal-priority"]),
        new("spotify", "Optimize Spotify", "Keeps Spotify from opening at sign-in and draws it on the power-saving GPU.", "apps.optimize-spotify", ["apps.spotify.disable-startup", "apps.spotify.power-saving-gpu"]),
        new("brave", "Optimize Brave", "Turns off background mode, preconnects, reporting, Rewards, Wallet, VPN, Leo AI and News.", "apps.optimize-brave", ["apps.brave.disable-background-mode-policy", "apps.brave.disable-network-prediction-policy", "apps.brave.disable-p3a-policy", "apps.brave.disable-stats-ping-policy", "apps.brave.disable-web-discovery-policy", "apps.brave.disable-rewards-policy", "apps.brave.disable-wallet-policy", "apps.brave.disable-vpn-policy", "apps.brave.disable-ai-chat-policy", "apps.brave.disable-news-policy", ApplicationUpdaterTaskDefinitions.Brave.Id]),
        new("chrome", "Optimize Google Chrome", "Turns off background mode, preconnects, shopping features and Google's updaters.", "apps.optimize-chrome", ["apps.chrome.disable-background-mode-policy", "apps.chrome.disable-network-prediction-policy", "apps.chrome.disable-shopping-list-policy", "apps.chrome.disable-media-recommendations-policy", "apps.chrome.disable-current-update-service-startup", "apps.chrome.disable-current-update-internal-service-startup", "apps.chrome.disable-legacy-update-service-startup", "apps.chrome.disable-legacy-update-machine-service-startup", ApplicationUpdaterTaskDefinitions.Chrome.Id]),
        new("edge", "Optimize Microsoft Edge", "Keeps sleeping tabs on and turns off Startup Boost, background mode, sidebar and updaters.", "apps.optimize-edge", ["apps.edge.disable-startup-boost-policy", "apps.edge.disable-background-mode-policy", "apps.edge.enable-sleeping-tabs-policy", "apps.edge.disable-network-prediction-policy", "apps.edge.disable-diagnostic-data-policy", "apps.edge.disable-personalization-reporting-policy", "apps.edge.disable-sidebar-policy", "apps.edge.disable-shopping-assistant-policy", "apps.edge.disable-recommendations-policy", "apps.edge.disable-spotlight-recommendations-policy", "apps.edge.disable-user-feedback-policy", ApplicationUpdaterTaskDefinitions.Edge.Id]),
        new("firefox", "Optimize Firefox", "Turns off DNS prefetching, telemetry, studies and Firefox's background updaters.", "apps.optimize-firefox", ["apps.firefox.disable-telemetry-policy", "apps.firefox.disable-network-prediction-policy", "apps.firefox.disable-studies-policy", "apps.firefox.disable-feedback-commands-policy", "apps.firefox.disable-default-browser-agent-policy", "apps.firefox.disable-background-app-update-policy", ApplicationUpdaterTaskDefinitions.Firefox.Id, "apps.firefox.disable-maintenance-service-startup"]),
        new("adobe", "Optimize Adobe", "Stops Acrobat's updater and Adobe's scheduled update and sign-in tasks.", "apps.optimize-adobe", ["apps.adobe.disable-acrobat-update-service-startup", "apps.adobe.disable-update-service-startup", ApplicationUpdaterTaskDefinitions.Adobe.Id])
    ];

    /// <summary>
    /// Static initializers run in textual order, so this must stay below All; moved above it, All
    /// would still be null here and type initialization would fail. Distinct keeps the first
    /// occurrence and the original order and ignores letter case, so the shared OBS priority id
    /// appears once, at its OBS position.
    /// </summary>
    public static IReadOnlyList<string> MemberIds { get; } =
    [
        .. All.SelectMany(suite => suite.MemberIds)
            .Distinct(StringComparer.OrdinalIgnoreCase)
    ];
}
