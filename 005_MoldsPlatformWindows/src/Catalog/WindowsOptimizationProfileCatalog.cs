/*
 * Defines a fixed set of Windows optimization profiles, each a named bundle of tweak ids with a
 * consent flag, and returns the whole set or one profile by id. Each call to the listing method
 * rebuilds the array. It also runs the complete-privacy and competitive-gaming entries through
 * their guards before returning. A lookup by id therefore repeats the same construction and guard
 * step.
 */
using Molds.Core.Profiles;

namespace Molds.Platform.Windows.Catalog;

public sealed class WindowsOptimizationProfileCatalog
{
    public IReadOnlyList<TweakProfileDefinition> CreateAll()
    {
        // Tweak ids are stored as plain strings. Competitive-desktop reuses all the
        // visual-performance and quiet-background ids plus two input ids, so one tweak id can sit
        // in several profiles.
        var profiles = new[]
        {
            new TweakProfileDefinition
            {
                // Only this profile sets RequiresAdvancedConsent to false; every other entry sets
                // it to true.
                Id = "visual-performance",
                Name = "Visual Performance",
                Description = "Reduces selected Windows animations and transparency while preserving normal application and notification behavior.",
                RequiresAdvancedConsent = false,
                TweakIds = ["ui.reduce-windows-animations", "ui.disable-transparency-effects"]
            },
            new TweakProfileDefinition
            {
                Id = "quiet-background",
                Name = "Quiet Background",
                Description = "Disables automatic Storage Sense, selected Windows content suggestions, toast notifications, and supported Store-app background activity.",
                RequiresAdvancedConsent = true,
                TweakIds = ["background.disable-automatic-storage-sense", "background.disable-content-suggestions", "background.disable-toast-notifications", "background.restrict-store-background-activity"]
            },
            new TweakProfileDefinition
            {
                Id = "privacy-recommended",
                Name = "Recommended Privacy",
                Description = "Disables the advertising ID, tailored experiences, online speech recognition, inking and typing personalization, and app diagnostic-information access without changing camera or microphone access.",
                RequiresAdvancedConsent = true,
                TweakIds = ["privacy.disable-advertising-id", "privacy.disable-tailored-experiences", "privacy.disable-online-speech", "privacy.disable-inking-typing-personalization", "privacy.deny-app-diagnostics"]
            },
            new TweakProfileDefinition
            {
                Id = "privacy-maximum",
                Name = "Complete Privacy",
                Description = "Coordinates the audited Maximum App Privacy, Advanced Telemetry, Windows ads and suggestions, and installed-browser privacy actions while preserving camera, microphone, files, screen capture, updates, security logging, and the separately controlled Remote Assistance feature.",
                RequiresAdvancedConsent = true,
                TweakIds = ["privacy.maximum-app-privacy", "privacy.disable-advanced-telemetry", "privacy.disable-windows-ads-suggestions", "privacy.browser-privacy"]
            },
            new TweakProfileDefinition
            {
                Id = "competitive-gaming",
                Name = "Competitive Gaming",
                Description = "Keeps Windows Game Mode enabled, prevents controller-triggered Game Bar opening, and sets selected Windows game-capture preferences to off. HAGS and fullscreen/windowed optimization overrides are deliberately excluded for separate measurement.",
                RequiresAdvancedConsent = true,
                TweakIds = ["gaming.enable-game-mode", "gaming.disable-controller-gamebar-launch", "gaming.disable-game-capture"]
            },
            new TweakProfileDefinition
            {
                Id = "competitive-desktop",
                Name = "Competitive Desktop",
                Description = "Combines input interruption prevention, reduced visual effects, and the quiet-background preferences for a performance-focused Windows session.",
                RequiresAdvancedConsent = true,
                TweakIds = ["input.windows-mouse-acceleration", "input.suppress-accessibility-shortcuts", "ui.reduce-windows-animations", "ui.disable-transparency-effects", "background.disable-automatic-storage-sense", "background.disable-content-suggestions", "background.disable-toast-notifications", "background.restrict-store-background-activity"]
            }
        };
        // Single throws if this id is missing or appears twice ignoring case. Renaming or
        // duplicating this profile id would therefore break every listing and lookup call.
        PrivacyProfileGuard.ValidateMaximumProfile(profiles.Single(profile => profile.Id.Equals("privacy-maximum", StringComparison.OrdinalIgnoreCase)));
        // Both guards run before the array is returned, so a caller receives profiles only after
        // both guard calls complete.
        GamingProfileGuard.ValidateCompetitiveProfile(profiles.Single(profile => profile.Id.Equals("competitive-gaming", StringComparison.OrdinalIgnoreCase)));
        return profiles;
    }

    public TweakProfileDefinition? Find(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        // Returns null for an unknown id. "Privacy-Maximum" matches "privacy-maximum" because the
        // comparison is ordinal and ignores case.
        return CreateAll().FirstOrDefault(profile => string.Equals(profile.Id, id, StringComparison.OrdinalIgnoreCase));
    }
}
