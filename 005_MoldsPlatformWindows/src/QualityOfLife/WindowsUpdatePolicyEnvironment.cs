using System.Globalization;
using System.Security;
using Microsoft.Win32;

namespace Molds.Platform.Windows.QualityOfLife;

/// <summary>
/// Read-only observations of the Windows Update policy environment that decide whether an update
/// policy preference applies: the Windows edition and build, the configured update service and
/// Automatic Updates, and whether device management (MDM) already sets the same policy. Every read
/// uses the 64-bit Registry view; a fact that cannot be read is null, never a guess.
/// </summary>
internal static class WindowsUpdatePolicyEnvironment
{
    private const string CurrentVersionPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private const string WindowsUpdatePath = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
    private const string AutomaticUpdatesPath = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";
    private const string ManagedUpdatePath = @"SOFTWARE\Microsoft\PolicyManager\current\device\Update";

    /// <summary>EditionID and CurrentBuildNumber, each null when not acquired as its exact kind.</summary>
    internal static (string? Edition, int? Build) ReadEditionAndBuild()
    {
        var edition = Read(CurrentVersionPath, "EditionID") is (true, RegistryValueKind.String, string text) && !string.IsNullOrWhiteSpace(text)
            ? text
            : null;
        int? build = Read(CurrentVersionPath, "CurrentBuildNumber") is (true, RegistryValueKind.String, string number) &&
            int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed > 0
                ? parsed
                : null;
        return (edition, build);
    }

    /// <summary>
    /// True when device management delivers <paramref name="valueName"/> of the Update policy area,
    /// which takes precedence over a local policy value; false when it does not.
    /// </summary>
    internal static bool? IsManagedByDeviceManagement(string valueName) =>
        Read(ManagedUpdatePath, valueName) is { } value ? value.Present : null;

    /// <summary>The intranet update service is in use: UseWUServer is DWORD 1 and WUServer names a server.</summary>
    internal static bool? IsIntranetUpdateServiceEnabled()
    {
        if (Read(AutomaticUpdatesPath, "UseWUServer") is not { } use)
            return null;
        if (use is not (true, RegistryValueKind.DWord, 1))
            return use.Present && use.Kind != RegistryValueKind.DWord ? null : false;
        return Read(WindowsUpdatePath, "WUServer") switch
        {
            null => null,
            (true, RegistryValueKind.String, string server) => !string.IsNullOrWhiteSpace(server),
            _ => false,
        };
    }

    /// <summary>Automatic Updates are enabled unless NoAutoUpdate is DWORD 1.</summary>
    internal static bool? IsAutomaticUpdatesEnabled() =>
        Read(AutomaticUpdatesPath, "NoAutoUpdate") switch
        {
            null => null,
            (false, _, _) => true,
            (true, RegistryValueKind.DWord, 0) => true,
            (true, RegistryValueKind.DWord, 1) => false,
            _ => null,
        };

    /// <summary>
    /// One value of an HKLM key: absent (also when its key is absent) or present with its kind and
    /// data; null when the key could not be read.
    /// </summary>
    private static (bool Present, RegistryValueKind Kind, object? Data)? Read(string path, string name)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(path, writable: false);
            if (key is null || !key.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase))
                return (false, RegistryValueKind.None, null);
            return (true, key.GetValueKind(name), key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            return null;
        }
    }
}
