/*
 * Builds a throwaway privacy profile whose two tweaks write a DWORD and a string value under
 * per-run HKCU keys below a fixed test parent, then checks and removes those keys. Create derives
 * both key paths from the run GUID and returns the profile, the catalog of matching tweaks and the
 * paths together. TargetExists and TryRemoveTargets only touch paths below the app-owned prefix.
 * Removal deletes each run key tree and then tries to delete the shared parent once it is empty.
 * The cleanup methods catch every exception and report it as false.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Profiles;
using Molds.Platform.Windows.Registry;
using Molds.Platform.Windows.Tweaks;

namespace Molds.Platform.Windows.Privacy;

/// <summary>
/// Application-owned privacy profile resolution and exact restore proof.
/// </summary>
public sealed record WindowsPrivacyProfileCanaryDefinition
{
    public required TweakProfileDefinition Profile { get; init; }

    public required IReadOnlyList<ITweak> Catalog { get; init; }

    /// <summary>
    /// Holds the same two key paths used by the catalog targets, so callers can check and remove
    /// exactly what the tweaks wrote.
    /// </summary>
    public required IReadOnlyList<string> RegistryPaths { get; init; }
}

public static class WindowsPrivacyProfileCanary
{
    public const string ProfileId = "dev.privacy-profile-canary";
    public const string DwordTweakId = "dev.privacy-profile-canary.dword";
    public const string StringTweakId = "dev.privacy-profile-canary.string";
    public const string ParentPath = @"Software\MoldsTweaksSuite\IntegrationTest\PrivacyProfileCanary";

    public static WindowsPrivacyProfileCanaryDefinition Create(Guid runId)
    {
        // An empty GUID would give every run the same paths, so it is rejected.
        if (runId == Guid.Empty) throw new ArgumentException("The privacy canary run ID cannot be empty.", nameof(runId));

        // The "N" format gives 32 hex digits without hyphens, so the path ends in
        // "PrivacyProfileCanary\<32 hex digits>-dword".
        var dwordPath = $@"{ParentPath}\{runId:N}-dword";
        var stringPath = $@"{ParentPath}\{runId:N}-string";

        // Each tweak has one target: the DWORD tweak writes 0 to AdvertisingIdEnabled and the
        // string tweak writes "Deny" to CapabilityConsent, each under its own run key.
        IReadOnlyList<ITweak> catalog =
        [
            new CurrentUserRegistryPreferenceTweak(
                CreateMetadata(
                    DwordTweakId,
                    "Privacy profile DWORD canary",
                    "Temporarily writes one app-owned DWORD preference through the same exact-state adapter used by current-user privacy preferences."),
                [new CurrentUserRegistryPreferenceTarget(dwordPath, "AdvertisingIdEnabled", 0)],
                "The app-owned DWORD privacy canary already matches its target state.",
                "The app-owned DWORD privacy canary is ready for a temporary apply/restore cycle.",
                "The app-owned DWORD privacy canary was applied."),
            new CurrentUserRegistryStringPreferenceTweak(
                CreateMetadata(
                    StringTweakId,
                    "Privacy profile string canary",
                    "Temporarily writes one app-owned string preference through the same exact-state adapter used by app-capability consent values."),
                [new CurrentUserRegistryStringPreferenceTarget(stringPath, "CapabilityConsent", "Deny")],
                "The app-owned string privacy canary already matches its target state.",
                "The app-owned string privacy canary is ready for a temporary apply/restore cycle.",
                "The app-owned string privacy canary was applied.")
        ];

        return new()
        {
            Profile = new TweakProfileDefinition
            {
                Id = ProfileId,
                Name = "Privacy Profile Windows Canary",
                Description = "Exercises profile resolution, exact backup, DWORD and string apply, verification, persisted recovery data, and explicit restore using only two unique app-owned HKCU paths.",
                RequiresAdvancedConsent = true,
                TweakIds = [DwordTweakId, StringTweakId]
            },
            Catalog = catalog,
            RegistryPaths = [dwordPath, stringPath]
        };
    }

    public static bool TargetExists(string registryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(registryPath);
        // A path outside the prefix throws instead of returning false.
        EnsureAppOwnedPath(registryPath);
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryPath, writable: false);
        return key is not null;
    }

    public static bool TryRemoveTargets(IEnumerable<string> registryPaths)
    {
        ArgumentNullException.ThrowIfNull(registryPaths);
        try
        {
            // Registry key names ignore case, so duplicates are removed case-insensitively to
            // avoid deleting the same key twice.
            var paths = registryPaths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            foreach (var path in paths)
            {
                // A blank or outside path throws partway through; earlier paths may already be
                // deleted, and the catch then returns false.
                ArgumentException.ThrowIfNullOrWhiteSpace(path);
                EnsureAppOwnedPath(path);
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
            }

            // Each path is reopened to confirm deletion instead of trusting DeleteSubKeyTree.
            var removed = paths.All(path => !TargetExists(path));
            // The parent is tried only when every run key is gone, and its result does not change
            // the return value.
            if (removed) TryRemoveEmptyParent();
            return removed;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes the parent only when it exists with no values and no subkeys, so keys left by
    /// another run keep it in place.
    /// </summary>
    public static bool TryRemoveEmptyParent()
    {
        try
        {
            var empty = false;
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ParentPath, writable: false))
                empty = key is not null && key.ValueCount == 0 && key.SubKeyCount == 0;

            if (!empty) return false;
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(ParentPath, throwOnMissingSubKey: false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Both canary tweaks share this metadata and differ only in ID, name and description.
    /// </summary>
    private static TweakMetadata CreateMetadata(string id, string name, string description) =>
        new()
        {
            Id = id,
            Name = name,
            Description = description,
            Classification = TweakClassification.SafeAndDocumented,
            Decision = ProductDecision.Core,
            Reversibility = Reversibility.Simple,
            RequiresRestart = false,
            Evidence =
            [
                "Internal Windows integration canary; the target is a unique app-owned HKCU path.",
                "The production DWORD and string exact-state adapters are exercised without touching a real Windows privacy setting."
            ]
        };

    private static void EnsureAppOwnedPath(string registryPath)
    {
        // The prefix ends in a backslash, so ParentPath itself and siblings such as
        // "PrivacyProfileCanaryX" fail, while "...\PrivacyProfileCanary\abc-dword" passes in any
        // letter case.
        if (!registryPath.StartsWith(
                @"Software\MoldsTweaksSuite\IntegrationTest\PrivacyProfileCanary\",
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The privacy canary target must remain below the app-owned integration path.");
    }
}
