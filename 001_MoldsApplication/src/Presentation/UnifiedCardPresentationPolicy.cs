/*
 * Maps tweak cards to the titles, descriptions, detail status text, icon glyphs and action
 * surfaces shown in the card UI. The title and description lookups key on the lowercased card Id:
 * a fixed override list comes first, then a rule for Ids starting with "startup.disable.", then
 * the card's own text. TweakCardSearchIndex scores queries against these outputs, so changing the
 * wording here also changes search results. The detail helpers turn Blocked and NotSupported
 * states, external configuration and CurrentState text into labels and recommendations. The
 * action-surface logic combines card state with HasConnectedDesktopAction, which accepts the fixed
 * EEE Id or any Id that GeneralSafeActionPolicy allows.
 */
using Molds.Contracts.Presentation;
using Molds.Core.Execution;

namespace Molds.Application.Presentation;

/// <summary>
/// Presentation-only standardization for the card experience. It
/// replaces implementation-shaped startup copy with consistent verb-first
/// text, maps resolver-only states to calm user-facing words, and separates
/// cards with a connected desktop action from proposal-only cards.
/// </summary>
public static class UnifiedCardPresentationPolicy
{
    /// <summary>
    /// The only Id treated as connected without asking GeneralSafeActionPolicy; it is compared
    /// ignoring case in HasConnectedDesktopAction.
    /// </summary>
    public const string ConnectedEeeCardId = "experiment.network-eee.eee-disabled";

    /// <summary>
    /// Returns the title to display, from an override list keyed on the card Id. Ids with no
    /// override and no startup prefix return contract.Title unchanged.
    /// </summary>
    public static string GetDisplayTitle(TweakCardContract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);

        // The Id is lowercased once with ToLowerInvariant, so the all-lowercase constant patterns
        // match any casing. The arms are tried in order: constant Ids first, then the startup
        // prefix guard, then the default. Example: Id "startup.disable.x" with Title "Disable
        // startup entry: X" becomes "Disable startup: X". A title without that phrase comes back
        // as it is, because Replace then changes nothing.
        return contract.Id.ToLowerInvariant() switch
        {
            "background.disable-automatic-storage-sense" =>
                "Disable automatic Storage Sense",
            "background.disable-toast-notifications" =>
                "Disable notifications",
            "background.disable-content-suggestions" =>
                "Disable Windows suggestions",
            "ui.disable-transparency-effects" =>
                "Disable transparency effects",
            "ui.reduce-windows-animations" =>
                "Reduce animations",
            "background.restrict-store-background-activity" =>
                "Restrict background apps",
            "gaming.disable-game-capture" =>
                "Disable game capture",
            "gaming.enable-game-mode" =>
                "Enable Game Mode",
            "gaming.enable-windowed-game-optimizations" =>
                "Enable optimizations for windowed games",
            "gaming.disable-controller-gamebar-launch" =>
                "Disable controller Game Bar shortcut",
            "input.windows-mouse-acceleration" =>
                "Disable mouse acceleration",
            "input.suppress-accessibility-shortcuts" =>
                "Prevent accessibility pop-ups",
            "privacy.maximum-app-privacy" =>
                "Maximum App Privacy",
            "privacy.disable-windows-ads-suggestions" =>
                "Disable Windows ads and suggestions",
            "privacy.browser-privacy" =>
                "Harden browser privacy",
            "privacy.disable-device-location" =>
                "Disable device location",
            "privacy.disable-find-my-device-policy" =>
                "Disable Find My Device policy",
            "privacy.disable-cross-device-experiences" =>
                "Disable cross-device experiences",
            "privacy.deny-app-account-info" =>
                "Deny account info consent preference",
            "privacy.deny-app-calendar" =>
                "Deny calendar consent preference",
            "privacy.deny-app-call-history" =>
                "Deny call-history consent preference",
            "privacy.deny-app-contacts" =>
                "Deny contacts consent preference",
            "privacy.deny-app-diagnostics" =>
                "Deny app-diagnostics consent preference",
            "privacy.deny-app-email" =>
                "Deny email consent preference",
            "privacy.deny-app-location" =>
                "Deny location consent preference",
            "privacy.deny-app-messaging" =>
                "Deny messaging consent preference",
            "privacy.deny-app-phone-calls" =>
                "Deny phone-call consent preference",
            "privacy.deny-app-radio-control" =>
                "Deny radio-control consent preference",
            "privacy.deny-app-tasks" =>
                "Deny task-data consent preference",
            "privacy.deny-app-voice-activation" =>
                "Deny voice-activation consent preference",
            "privacy.disable-inking-typing-personalization" =>
                "Disable typing personalization",
            "privacy.disable-online-speech" =>
                "Disable online speech recognition",
            "privacy.disable-tailored-experiences" =>
                "Disable tailored experiences",
            "privacy.disable-advertising-id" =>
                "Disable advertising ID",
            "privacy.disable-activity-feed" =>
                "Disable Activity Feed",
            "privacy.disable-timeline-sync" =>
                "Disable Timeline tracking",
            "privacy.disable-windows-ceip" =>
                "Disable Windows CEIP",
            "privacy.restrict-diagnostic-data" =>
                "Restrict diagnostic data",
            "privacy.disable-windows-error-reporting" =>
                "Disable Windows Error Reporting",
            "privacy.disable-feedback-hub" =>
                "Disable Feedback Hub",
            "privacy.disable-windows-consumer-features" =>
                "Disable Windows consumer features",
            "privacy.disable-remote-assistance" =>
                "Disable Remote Assistance",
            "privacy.disable-compatibility-telemetry" =>
                "Disable Compatibility Telemetry",
            "privacy.disable-advanced-telemetry" =>
                "Disable Advanced Telemetry",
            "privacy.compatibility-telemetry-audit" =>
                "Compatibility Telemetry surface audit",
            "privacy.advanced-diagnostics-audit" =>
                "Advanced Diagnostics audit",
            "privacy.infrastructure-audit" =>
                "Privacy infrastructure audit",
            _ when contract.Id.StartsWith(
                "startup.disable.",
                StringComparison.OrdinalIgnoreCase) =>
                contract.Title.Replace(
                    "Disable startup entry: ",
                    "Disable startup: ",
                    StringComparison.OrdinalIgnoreCase),
            _ => contract.Title,
        };
    }

    /// <summary>
    /// Covers only part of the Ids that have title overrides. For example,
    /// "privacy.deny-app-calendar" has a display title but falls through to ShortDescription here.
    /// Every startup card gets the same shared sentence, whatever application it refers to.
    /// </summary>
    public static string GetDisplayDescription(TweakCardContract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);
        // Same lowercase-and-match scheme as GetDisplayTitle, so the two methods should be kept
        // consistent when Ids are added.
        return contract.Id.ToLowerInvariant() switch
        {
            "background.disable-automatic-storage-sense" =>
                "Sets the current-user automatic cleanup preference to off; Windows and management policy determine the effective behavior.",
            "background.disable-toast-notifications" =>
                "Sets the toast preference to off for focused use. Important alerts may be missed; effective delivery is not verified.",
            "background.disable-content-suggestions" =>
                "Sets selected current-user Windows suggestion preferences to off; visible suggestions are not verified.",
            "ui.disable-transparency-effects" =>
                "Turns off optional transparency effects in the Windows interface.",
            "ui.reduce-windows-animations" =>
                "Reduces interface animations for a faster-feeling desktop.",
            "background.restrict-store-background-activity" =>
                "Sets the background-app default policy to Force Deny. Per-app overrides still apply; actual app activity is not verified.",
            "gaming.disable-game-capture" =>
                "Turns off selected Windows game-capture preferences. Game Bar remains installed; the recording effect depends on the Windows build.",
            "gaming.enable-game-mode" =>
                "Turns on the Windows preference designed for active games.",
            "gaming.enable-windowed-game-optimizations" =>
                "Sets the global windowed-game optimization preference to on for compatible games. Per-game settings still apply.",
            "gaming.disable-controller-gamebar-launch" =>
                "Prevents a controller button from opening Xbox Game Bar.",
            "input.windows-mouse-acceleration" =>
                "Turns off Enhance pointer precision: the live Windows mouse parameters and three stored pointer preferences are set to 0. Raw-input games may already ignore it; Restore returns the saved originals.",
            "input.suppress-accessibility-shortcuts" =>
                "Prevents accidental Sticky Keys, Filter Keys, and Toggle Keys pop-ups.",
            "privacy.maximum-app-privacy" =>
                "Coordinates twenty-one app-permission and personalization privacy controls while preserving camera, microphone, files, screen capture, Bluetooth, and Wi-Fi.",
            "privacy.disable-windows-ads-suggestions" =>
                "Configures selected Windows suggestion preferences to off. Visible content is not verified; no apps or content are removed.",
            "privacy.browser-privacy" =>
                "Applies audited privacy policies only to supported installed Microsoft Edge, Brave, and Google Chrome browsers.",
            "privacy.disable-device-location" =>
                "Configures the Windows Turn off location policy; effective location access is not verified.",
            "privacy.disable-find-my-device-policy" =>
                "Blocks the Find My Device policy. Lost-device lookup and digitizer last-use location may become unavailable; effective behavior is not verified.",
            "privacy.disable-cross-device-experiences" =>
                "Configures three cross-device policies to off; restart is required and linked phones may need reconnection after restore.",
            "privacy.deny-app-email" =>
                "Configures the current-user email consent preference to Deny. Effective app access is not verified; email contents, accounts and earlier sharing are outside this restore.",
            "privacy.deny-app-tasks" =>
                "Configures the current-user task-data consent preference to Deny. Effective app access is not verified; this does not disable Task Scheduler.",
            "privacy.deny-app-voice-activation" =>
                "Configures the current-user voice-activation consent preference to Deny. Effective activation is not verified; microphone permission and online speech are separate.",
            "privacy.disable-advertising-id" =>
                "Sets the current-user Advertising ID preference to off.",
            "privacy.disable-tailored-experiences" =>
                "Sets the current-user tailored-experiences preference to off.",
            "privacy.disable-activity-feed" =>
                "Sets the device Activity Feed policy to off; effective activity behavior is not verified.",
            "privacy.disable-timeline-sync" =>
                "Sets the device User Activity publishing and upload policies to off; effective behavior is not verified.",
            "privacy.disable-windows-ceip" =>
                "Sets the Windows CEIP opt-out preference; effective participation is not verified.",
            "privacy.restrict-diagnostic-data" =>
                "Limits Windows diagnostic data to the documented Required level.",
            "privacy.disable-windows-error-reporting" =>
                "Stops Windows Error Reporting from collecting or sending new problem reports.",
            "privacy.disable-feedback-hub" =>
                "Requests suppression of automatic Windows feedback notifications; manual Feedback Hub use remains available.",
            "privacy.disable-windows-consumer-features" =>
                "Stops supported Windows promotional consumer experiences and automatic app suggestions.",
            "privacy.disable-remote-assistance" =>
                "Configures solicited and offered Windows Remote Assistance policies to off; effective session state is not verified.",
            "privacy.disable-compatibility-telemetry" =>
                "Stops recurring Windows compatibility telemetry and CEIP collection while preserving update-readiness checks.",
            "privacy.disable-advanced-telemetry" =>
                "Reduces optional Windows and PowerShell telemetry while preserving updates, security logging, and protected diagnostics.",
            "privacy.compatibility-telemetry-audit" =>
                "Checks Windows telemetry components without changing anything.",
            "privacy.advanced-diagnostics-audit" =>
                "Checks troubleshooting, disk-health, maintenance, and ETW diagnostics without changing anything.",
            "privacy.infrastructure-audit" =>
                "Inventories AutoLoggers, WMI tracing, data-collection launch points, and NDU without changing anything.",
            _ when contract.Id.StartsWith(
                "startup.disable.",
                StringComparison.OrdinalIgnoreCase) =>
                "Prevents this detected current-user application from launching automatically at sign-in without terminating it or deleting its files.",
            _ => contract.ShortDescription,
        };
    }

    public static string GetDetailsRecommendedState(
        TweakCardContract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);
        // External configuration is checked first and takes precedence over State, whatever the
        // card's state is.
        if (contract.HasExternalConfiguration)
        {
            return "Leave the unsupported external value unchanged unless you intentionally remove it outside MOLDS.";
        }

        // NotSupported is split by looking for words in CurrentState. "Windows build" is tested
        // before "Windows edition", so text containing both gets the build message. A null or
        // unmatched CurrentState falls through to the external-control message. States other than
        // Blocked and NotSupported show RecommendedState, or a generic prompt when it is null.
        return contract.State switch
        {
            TweakCardState.Blocked
                => "Review the blocking condition",
            TweakCardState.NotSupported when
                (contract.CurrentState ?? string.Empty).Contains(
                    "Windows build",
                    StringComparison.OrdinalIgnoreCase)
                => "No action available on this Windows build",
            TweakCardState.NotSupported when
                (contract.CurrentState ?? string.Empty).Contains(
                    "Windows edition",
                    StringComparison.OrdinalIgnoreCase)
                => "No action available on this Windows edition",
            TweakCardState.NotSupported
                => "No action available while the detected external control is active",
            _ => contract.RecommendedState ?? "Review the detected state",
        };
    }

    /// <summary>
    /// True for every state except Blocked and NotSupported. For those two states the details view
    /// uses GetUnavailableDetailsStatusLabel instead.
    /// </summary>
    public static bool ShowsStandardDetailsStatus(TweakCardContract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);
        return contract.State != TweakCardState.Blocked &&
               contract.State != TweakCardState.NotSupported;
    }

    /// <summary>
    /// Uses the same precedence as GetDetailsRecommendedState: external configuration first, then
    /// "Windows build", then "Windows edition" in CurrentState.
    /// </summary>
    public static string GetUnavailableDetailsStatusLabel(
        TweakCardContract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);
        if (contract.HasExternalConfiguration)
        {
            return "Unsupported policy value present";
        }

        // A null CurrentState becomes empty so the Contains checks below can run without a null
        // check.
        var currentState = contract.CurrentState ?? string.Empty;
        if (currentState.Contains(
                "Windows build",
                StringComparison.OrdinalIgnoreCase))
        {
            return "Unsupported on this Windows build";
        }
        // This method never reads State. A Blocked card whose CurrentState mentions a Windows
        // build therefore gets the build label, and any other unmatched card gets "Blocked by
        // external control".
        return currentState.Contains(
            "Windows edition",
            StringComparison.OrdinalIgnoreCase)
                ? "Unsupported on this Windows edition"
                : "Blocked by external control";
    }

    /// <summary>
    /// Returns a one-character glyph string. The checks run in order: one exact Id, then the
    /// "apps.optimize-" prefix, then the Id table, then the category table, then a default glyph.
    /// </summary>
    public static string GetIconGlyph(TweakCardContract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);
        // This comparison is ordinal and case-sensitive, unlike the title lookups, which lowercase
        // the Id first.
        if (string.Equals(
                contract.Id,
                "gaming.enable-windowed-game-optimizations",
                StringComparison.Ordinal))
        {
            return "\uE7F4";
        }
        // Every Id with this prefix, in any casing, gets the same glyph, whatever its category.
        if (contract.Id.StartsWith(
                "apps.optimize-",
                StringComparison.OrdinalIgnoreCase))
        {
            return "\uE713";
        }

        // The Id table is a case-sensitive constant match, so an Id that differs only in letter
        // case falls through to the category table. Several Ids share a glyph.
        return contract.Id switch
        {
            "qol.show-file-extensions" => "\uE8A5",
            "qol.show-hidden-files" => "\uE890",
            "qol.open-explorer-to-this-pc" => "\uE8B7",
            "qol.show-explorer-full-path" => "\uE71B",
            "qol.hide-widgets-button" => "\uE8A7",
            "qol.hide-task-view-button" => "\uE7C4",
            "qol.hide-taskbar-search" => "\uE721",
            "qol.left-align-taskbar" => "\uE8E4",
            "qol.disable-start-recommendations" => "\uE8D2",
            "qol.hide-start-recommended-section-policy" => "\uE8D2",
            "qol.hide-recently-added-apps-policy" => "\uE8D2",
            "qol.exclude-remote-jump-list-items" => "\uE8D2",
            "qol.enable-taskbar-end-task" => "\uE711",
            "qol.disable-snap-layouts-hover" => "\uE8A9",
            "qol.full-wallpaper-quality" => "\uE91B",
            "qol.enable-long-paths" => "\uE8B7",
            "qol.add-control-panel-shortcut" => "\uE713",
            "qol.classic-alt-tab" => "\uE7C4",
            "qol.classic-context-menu" => "\uE8A7",
            "qol.hide-taskbar-chat" => "\uE8BD",
            "qol.enable-numlock-startup" => "\uE765",
            "qol.show-only-windows-alt-tab" => "\uE7C4",
            "qol.hide-recent-files-jump-lists" => "\uE81C",
            "qol.disable-taskbar-app-flashing" => "\uE7E7",
            "qol.disable-taskbar-app-badges" => "\uE7F5",
            "qol.show-battery-percentage" => "\uE850",
            "qol.disable-snap-bar" => "\uE8A9",
            "qol.disable-snap-groups" => "\uE8A9",
            "qol.show-file-transfer-details" => "\uE8A5",
            _ => contract.Category switch
            {
                UiCategory.Network => "\uE7FC",
                UiCategory.Gpu => "\uE7F4",
                UiCategory.Cpu => "\uE950",
                UiCategory.Memory => "\uE968",
                UiCategory.InputAndUsb => "\uE765",
                UiCategory.VisualQuality => "\uE72E",
                UiCategory.Windows => "\uE74D",
                UiCategory.Mitigations or UiCategory.Security => "\uEA18",
                UiCategory.BackgroundActivity => "\uE713",
                UiCategory.Nvidia => "\uE7F4",
                UiCategory.Bios => "\uE950",
                UiCategory.Apps => "\uE8A7",
                UiCategory.UsefulPrograms => "\uE790",
                UiCategory.Privacy => "\uE9D2",
                _ => "\uE713",
            },
        };
    }

    /// <summary>
    /// True for the fixed EEE card or any Id that GeneralSafeActionPolicy.IsAllowed accepts.
    /// GetActionSurface and GetReadOnlyActionLabel both depend on this result.
    /// </summary>
    public static bool HasConnectedDesktopAction(
        TweakCardContract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);
        return string.Equals(
                   contract.Id,
                   ConnectedEeeCardId,
                   StringComparison.OrdinalIgnoreCase) ||
               GeneralSafeActionPolicy.IsAllowed(contract.Id);
    }

    /// <summary>
    /// Chooses which action area a card shows, based on its state and whether it has a connected
    /// action.
    /// </summary>
    public static UnifiedCardActionSurface GetActionSurface(
        TweakCardContract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);
        // Completed states are checked before connection, so a connected card that was applied
        // shows Optimized rather than an action button.
        if (contract.State is TweakCardState.Applied or
            TweakCardState.AlreadyOptimized or
            TweakCardState.Restored)
        {
            return UnifiedCardActionSurface.Optimized;
        }
        // A card needs both a connected action and an actionable state. Example: the EEE card in
        // Recommended gets ConnectedAction; the same card in Blocked, or a non-connected card in
        // Available, gets ReadOnly.
        if (HasConnectedDesktopAction(contract) && contract.State is
                TweakCardState.Available or
                TweakCardState.Recommended or
                TweakCardState.Optional)
        {
            return UnifiedCardActionSurface.ConnectedAction;
        }
        // Covers every remaining case, including Blocked and NotSupported cards and all cards
        // without a connected action.
        return UnifiedCardActionSurface.ReadOnly;
    }

    public static string GetReadOnlyActionLabel(
        TweakCardContract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);
        // The three audit Ids are matched ignoring case and get "Audit only" before connection is
        // considered.
        if (contract.Id.Equals(
                "privacy.compatibility-telemetry-audit",
                StringComparison.OrdinalIgnoreCase) ||
            contract.Id.Equals(
                "privacy.advanced-diagnostics-audit",
                StringComparison.OrdinalIgnoreCase) ||
            contract.Id.Equals(
                "privacy.infrastructure-audit",
                StringComparison.OrdinalIgnoreCase))
        {
            return "Audit only";
        }
        // Connected cards keep their own StateLabel; all other cards read "Preview only".
        return HasConnectedDesktopAction(contract)
            ? contract.StateLabel
            : "Preview only";
    }

    public static bool IsConnectedGeneralSafeAction(
        TweakCardContract contract)
    {
        ArgumentNullException.ThrowIfNull(contract);
        // Narrower than HasConnectedDesktopAction: it asks only GeneralSafeActionPolicy, so the
        // fixed EEE card counts here only if the policy itself allows its Id.
        return GeneralSafeActionPolicy.IsAllowed(contract.Id);
    }
}
