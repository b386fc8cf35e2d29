/*
 * Captures, disables, restores and checks the current user's EnableTransparency value under the
 * Personalize key. Capture records whether the key and the value existed, Disable writes DWORD 0,
 * and Restore puts the captured value back and removes the key if it was absent at capture and is
 * now empty. Matches compares the live registry with a snapshot. Each method opens its own key
 * handle, so the only shared state is the snapshot record; Capture must run before Disable for
 * Restore to have a baseline.
 */
using Microsoft.Win32;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Presentation;

internal sealed record TransparencyEffectsState(
    bool KeyExisted,
    RegistryValueSnapshot EnableTransparency)
{
    /// <summary>
    /// True only for an existing DWORD equal to 0; a missing value, a string "0" or a QWORD 0 all
    /// count as not disabled.
    /// </summary>
    public bool IsDisabled =>
        EnableTransparency is { Existed: true, Kind: RegistryValueKind.DWord, Value.DWordValue: 0 };
}

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal static class TransparencyEffectsStore
{
    internal const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    internal const string ValueName = "EnableTransparency";

    public static TransparencyEffectsState Capture()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath, writable: false);
        // A missing key yields a value snapshot marked as not existing, so Restore and Matches
        // treat key and value as both absent.
        return key is null
            ? new TransparencyEffectsState(false, new RegistryValueSnapshot(false, null, null))
            : new TransparencyEffectsState(true, ExactRegistryValueStore.Capture(key, ValueName));
    }

    public static void Disable()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath, writable: true)
            ?? throw new InvalidOperationException("The current-user Windows personalization key could not be opened.");
        key.SetValue(ValueName, 0, RegistryValueKind.DWord);
        // Flush is called before the handle is disposed so the write is pushed to the hive before
        // returning.
        key.Flush();
    }

    public static void Restore(TransparencyEffectsState snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // CreateSubKey recreates the key when it was absent at capture; the check after this block
        // undoes that.
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath, writable: true)
                   ?? throw new InvalidOperationException("The current-user Windows personalization key could not be opened."))
        {
            ExactRegistryValueStore.Restore(key, ValueName, snapshot.EnableTransparency);
            key.Flush();
        }

        // The key is deleted only if capture saw no key and nothing else was written into it
        // meanwhile; any value or subkey keeps it.
        if (!snapshot.KeyExisted && IsKeyEmpty())
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(KeyPath, throwOnMissingSubKey: false);
    }

    public static bool Matches(TransparencyEffectsState expected)
    {
        ArgumentNullException.ThrowIfNull(expected);

        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath, writable: false);
        // With no key, only a snapshot lacking both key and value matches; an existing key never
        // matches a snapshot that recorded no key.
        return key is null
            ? !expected.KeyExisted && !expected.EnableTransparency.Existed
            : expected.KeyExisted && ExactRegistryValueStore.Matches(key, ValueName, expected.EnableTransparency);
    }

    private static bool IsKeyEmpty()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath, writable: false);
        // A missing key returns false, so Restore skips deletion.
        return key is not null && key.ValueCount == 0 && key.SubKeyCount == 0;
    }
}
