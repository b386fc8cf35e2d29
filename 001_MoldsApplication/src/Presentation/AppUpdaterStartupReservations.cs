using Molds.Core.Domain;

namespace Molds.Application.Presentation;

/// <summary>Exclusive owned durable-only sequences for app-updater service startup values.</summary>
public static class AppUpdaterStartupReservations
{
    /// <summary>Atomic exclusive owner id for Adobe.</summary>
    public const string AdobeLegacyOwnerId = "apps.optimize-adobe";
    /// <summary>Atomic exclusive owner id for Chrome.</summary>
    public const string ChromeLegacyOwnerId = "apps.optimize-chrome";
    /// <summary>Atomic exclusive owner id for Firefox.</summary>
    public const string FirefoxLegacyOwnerId = "apps.optimize-firefox";

    /// <summary>Validates a standalone reservation id and returns its canonical value.</summary>
    public static string? CanonicalStandaloneId(string? id) =>
        new[] {
            "apps.adobe.disable-update-service-startup",
            "apps.adobe.disable-acrobat-update-service-startup",
            "apps.chrome.disable-legacy-update-service-startup",
            "apps.chrome.disable-legacy-update-machine-service-startup",
            "apps.firefox.disable-maintenance-service-startup"
        }.FirstOrDefault(k => string.Equals(id, k, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether the value names a known one-shot reservation.</summary>
    public static bool IsStandalone(string? id) => CanonicalStandaloneId(id) is not null;

    /// <summary>Catalog owner required before a standalone may re-enable or queue a start.</summary>
    public static string? LegacyOwnerFor(string? id) => CanonicalStandaloneId(id) switch
    {
        "apps.adobe.disable-update-service-startup" or "apps.adobe.disable-acrobat-update-service-startup" => AdobeLegacyOwnerId,
        "apps.chrome.disable-legacy-update-service-startup" or "apps.chrome.disable-legacy-update-machine-service-startup" => ChromeLegacyOwnerId,
        "apps.firefox.disable-maintenance-service-startup" => FirefoxLegacyOwnerId,
        _ => null
    };

    /// <summary>Whether the id is one of the atomic legacy owner aggregates.</summary>
    public static bool IsLegacy(string? id) => new[] { AdobeLegacyOwnerId, ChromeLegacyOwnerId, FirefoxLegacyOwnerId }
        .Any(known => string.Equals(id, known, StringComparison.OrdinalIgnoreCase));

    /// <summary>Exposed Start values tied to the exact paths that a legacy owner action owns.</summary>
    public static IReadOnlyCollection<MutationTarget> DescribeLegacyStarts(string? id)
    {
        // Each owner covers as many service keys as LegacyOwnerFor maps standalone ids to it: two
        // for Adobe, two for Chrome and one for Firefox.
        string[] paths;
        // Only the three owner aggregate ids are accepted, case-insensitively. A standalone id
        // throws here instead of resolving through LegacyOwnerFor.
        if (string.Equals(id, AdobeLegacyOwnerId, StringComparison.OrdinalIgnoreCase))
            paths = new[] { @"SYSTEM\CurrentControlSet\Services\AdobeUpdateService", @"SYSTEM\CurrentControlSet\Services\AdobeARMservice" };
        else if (string.Equals(id, ChromeLegacyOwnerId, StringComparison.OrdinalIgnoreCase))
            paths = new[] { @"SYSTEM\CurrentControlSet\Services\gupdate", @"SYSTEM\CurrentControlSet\Services\gupdatem" };
        else if (string.Equals(id, FirefoxLegacyOwnerId, StringComparison.OrdinalIgnoreCase))
            paths = new[] { @"SYSTEM\CurrentControlSet\Services\MozillaMaintenance" };
        else
            throw new ArgumentException("Only a declared app updater startup reservation is supported.", nameof(id));

        // Yields one HKLM Start value per service key, in the order listed. The array is wrapped
        // read-only so callers cannot replace targets in the returned collection.
        return Array.AsReadOnly(paths.Select(path => MutationTarget.RegistryValue("HKLM", path, "Start")).ToArray());
    }
}
