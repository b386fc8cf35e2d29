/*
 * Reads, writes and restores the current user's automatic game mode DWORD under the Game Bar
 * registry key. Capture records whether the key existed plus a snapshot of the value. Configure
 * writes 1 or 0. Restore puts a captured snapshot back and removes the key if it had not existed
 * and is now empty. Matches takes a fresh capture and compares it with an earlier one, so a caller
 * can capture, configure, restore and then verify.
 */
using Microsoft.Win32;
using Molds.Platform.Windows.Registry;
using System.Runtime.Versioning;

namespace Molds.Platform.Windows.Gaming;

public sealed record GameModeRegistryState(
    bool KeyExisted,
    RegistryValueSnapshot AutoGameModeEnabled)
{
    /// <summary>
    /// True only when the value exists, is a DWORD and holds 1 for enabled or 0 for disabled; a
    /// missing value, another kind or a null DWord gives false.
    /// </summary>
    public bool IsConfigured(bool enabled) =>
        IsDWord(AutoGameModeEnabled, enabled ? 1 : 0);

    private static bool IsDWord(RegistryValueSnapshot value, int expected) =>
        value is { Existed: true, Kind: RegistryValueKind.DWord, Value.DWordValue: { } actual }
            && actual == expected;
}

[SupportedOSPlatform("windows10.0.19041")]
internal static class GameModeStore
{
    internal const string KeyPath = @"Software\Microsoft\GameBar";
    internal const string EnabledValueName = "AutoGameModeEnabled";

    public static GameModeRegistryState Capture()
    {
        using RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath, false);
        // A missing key yields an all-absent snapshot rather than null, so later comparisons still
        // have values to compare.
        if (key is null)
        {
            return new GameModeRegistryState(false,
                new RegistryValueSnapshot(false, null, null));
        }
        return new GameModeRegistryState(true,
            ExactRegistryValueStore.Capture(key, EnabledValueName));
    }

    public static void Configure(bool enabled)
    {
        using RegistryKey key =
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath, true) ??
                throw new InvalidOperationException("The current-user Game Bar key could not be opened.");
        key.SetValue(EnabledValueName, enabled ? 1 : 0, RegistryValueKind.DWord);
        // Flush commits the written value to the registry before the key is disposed.
        key.Flush();
    }

    public static void Restore(GameModeRegistryState snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        using (RegistryKey key =
                   Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath, true) ??
                       throw new InvalidOperationException("The current-user Game Bar key could not be opened."))
        {
            ExactRegistryValueStore.Restore(key, EnabledValueName, snapshot.AutoGameModeEnabled);
            key.Flush();
        }
        // Runs after the write handle is disposed. The key is deleted only when the snapshot saw
        // no key and the key now has no values and no subkeys, which undoes the creation done
        // above; a key that has gained other content is kept.
        if (!snapshot.KeyExisted && IsKeyEmpty())
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKey(KeyPath, false);
        }
    }

    public static bool Matches(GameModeRegistryState expected)
    {
        ArgumentNullException.ThrowIfNull(expected);
        GameModeRegistryState actual = Capture();
        // Record equality is tried first; the fallback compares the existence flag and then the
        // value member by member.
        return actual == expected ||
            actual.KeyExisted == expected.KeyExisted &&
            ValuesMatch(actual.AutoGameModeEnabled, expected.AutoGameModeEnabled);
    }

    private static bool ValuesMatch(
        RegistryValueSnapshot actual,
        RegistryValueSnapshot expected)
    {
        if (actual.Existed != expected.Existed || actual.Kind != expected.Kind)
            return false;
        RegistryCapturedValue? actualValue = actual.Value;
        RegistryCapturedValue? expectedValue = expected.Value;
        if (ReferenceEquals(actualValue, expectedValue))
            return true;
        if (actualValue is null || expectedValue is null)
            return false;
        // Strings are compared ordinally and multi-string arrays element by element, so two
        // separately captured arrays with equal contents match; both being null also counts as a
        // match.
        return string.Equals(actualValue.StringValue, expectedValue.StringValue, StringComparison.Ordinal) &&
            actualValue.DWordValue == expectedValue.DWordValue &&
            actualValue.QWordValue == expectedValue.QWordValue &&
            string.Equals(actualValue.BinaryBase64, expectedValue.BinaryBase64, StringComparison.Ordinal) &&
            ((actualValue.MultiStringValue is null && expectedValue.MultiStringValue is null) ||
             (actualValue.MultiStringValue is not null && expectedValue.MultiStringValue is not null &&
              actualValue.MultiStringValue.AsSpan().SequenceEqual(expectedValue.MultiStringValue, StringComparer.Ordinal)));
    }

    private static bool IsKeyEmpty()
    {
        using RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath, false);
        return key is not null && key.ValueCount == 0 && key.SubKeyCount == 0;
    }
}
