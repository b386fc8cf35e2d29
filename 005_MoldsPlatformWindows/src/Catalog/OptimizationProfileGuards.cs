using Molds.Core.Profiles;

namespace Molds.Platform.Windows.Catalog;

/// <summary>
/// Holds the Complete Privacy profile to its promise: it asks for advanced consent, names each
/// action once, and leaves camera, microphone, files, screen capture, updates, security logging
/// and the separately controlled Remote Assistance feature alone.
/// </summary>
internal static class PrivacyProfileGuard
{
    /// <summary>Remote Assistance has its own card and never rides along with a profile.</summary>
    private static readonly string[] ExcludedIds = ["privacy.disable-remote-assistance"];

    /// <summary>Surfaces the profile preserves; an id naming one of them is refused.</summary>
    private static readonly string[] PreservedSurfaces =
        ["camera", "webcam", "microphone", "file", "screen-capture", "graphics-capture", "update", "security", "event-log", "remote-assistance"];

    /// <summary>Throws InvalidOperationException when the profile breaks one of the rules above.</summary>
    public static void ValidateMaximumProfile(TweakProfileDefinition profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ProfileGuard.RequireConsentAndDistinctIds(profile);
        foreach (var id in profile.TweakIds)
        {
            if (ExcludedIds.Contains(id, StringComparer.OrdinalIgnoreCase) ||
                PreservedSurfaces.Any(surface => id.Contains(surface, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException($"The '{profile.Id}' profile must not include '{id}'.");
            }
        }
    }
}

/// <summary>
/// Holds the Competitive Gaming profile to its promise: it keeps Game Mode enabled and leaves HAGS
/// and the fullscreen and windowed optimization overrides out, since those are measured apart.
/// </summary>
internal static class GamingProfileGuard
{
    private const string GameModeId = "gaming.enable-game-mode";

    private static readonly string[] SeparatelyMeasuredIds =
    [
        "gaming.hags",
        "gaming.game-mode",
        "gaming.fullscreen-optimization-behavior",
        "gaming.enable-windowed-game-optimizations",
    ];

    /// <summary>Throws InvalidOperationException when the profile breaks one of the rules above.</summary>
    public static void ValidateCompetitiveProfile(TweakProfileDefinition profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ProfileGuard.RequireConsentAndDistinctIds(profile);
        if (!profile.TweakIds.Contains(GameModeId, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException($"The '{profile.Id}' profile must keep '{GameModeId}'.");
        if (profile.TweakIds.FirstOrDefault(id => SeparatelyMeasuredIds.Contains(id, StringComparer.OrdinalIgnoreCase)) is { } excluded)
            throw new InvalidOperationException($"The '{profile.Id}' profile must not include '{excluded}'.");
    }
}

internal static class ProfileGuard
{
    /// <summary>Ids are matched without regard to case, as the catalog matches them.</summary>
    internal static void RequireConsentAndDistinctIds(TweakProfileDefinition profile)
    {
        if (!profile.RequiresAdvancedConsent)
            throw new InvalidOperationException($"The '{profile.Id}' profile must ask for advanced consent.");
        if (profile.TweakIds.Count == 0 ||
            profile.TweakIds.Distinct(StringComparer.OrdinalIgnoreCase).Count() != profile.TweakIds.Count)
            throw new InvalidOperationException($"The '{profile.Id}' profile must name each tweak exactly once.");
    }
}
