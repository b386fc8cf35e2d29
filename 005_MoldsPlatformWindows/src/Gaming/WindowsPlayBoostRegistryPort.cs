/*
 * Implements the play-boost registry port over the real Windows Registry, taking key paths that
 * start with HKLM\ or HKCU\ and value kinds named by the strings "DWord" and "String". Every
 * operation goes through Split to pick the hive, then opens that hive's 64-bit view. Read turns a
 * DWORD into unsigned decimal text, and Write parses that text back, so a value read can be
 * written back unchanged. Write accepts only those two kinds.
 */
using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Globalization;
using System.IO;

namespace Molds.Platform.Windows.Gaming;

/// <summary>
/// Adapts the platform-neutral registry element data model to Windows Registry
/// while keeping arbitrary hive/key/value creation out of MOLDS policy.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsPlayBoostRegistryPort : IPlayBoostRegistryPort
{
    public bool KeyExists(string keyPath)
    {
        // A null key means the key is missing, so the method answers false without throwing.
        using var key = Open(keyPath, writable: false);
        return key is not null;
    }

    public void CreateKey(string keyPath)
    {
        var (hive, subkey) = Split(keyPath);
        // CreateSubKey opens an existing key or creates it, including missing parent keys. A null
        // result becomes an IOException.
        using var basis = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var key = basis.CreateSubKey(subkey, writable: true)
            ?? throw new IOException("The Registry key " + keyPath + " could not be created.");
    }

    public void DeleteKeyIfEmpty(string keyPath)
    {
        var (hive, subkey) = Split(keyPath);
        // The emptiness check runs in its own scope, so its handle is closed before the delete. A
        // missing key, or one with values or subkeys, is left alone.
        using (var existing = Open(keyPath, writable: false))
        {
            if (existing is null || existing.ValueCount > 0 || existing.SubKeyCount > 0)
            {
                return;
            }
        }

        using var basis = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        // A key removed between the check and this call is not treated as an error.
        basis.DeleteSubKey(subkey, throwOnMissingSubKey: false);
    }

    public (bool Exists, string? Kind, string? Data) Read(string keyPath, string valueName)
    {
        using var key = Open(keyPath, writable: false);
        // Value names are matched case-insensitively, as the registry does. A missing key or value
        // yields (false, null, null).
        if (key is null
            || !key.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase))
        {
            return (false, null, null);
        }

        var kind = key.GetValueKind(valueName);
        // Keeps %VAR% text exactly as stored instead of expanding it.
        var value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        return kind switch
        {
            RegistryValueKind.String when value is string text => (true, "String", text),
            RegistryValueKind.DWord when value is int number => (
                true,
                "DWord",
                ((uint)number).ToString(CultureInfo.InvariantCulture)),
            _ => (true, kind.ToString(), Convert.ToString(value, CultureInfo.InvariantCulture))
        };
    }

    public void Write(string keyPath, string valueName, string kind, string data)
    {
        // The key must already exist; call CreateKey first.
        using var key = Open(keyPath, writable: true)
            ?? throw new IOException("The Registry key " + keyPath + " is missing.");

        switch (kind)
        {
            case "DWord":
                // NumberStyles.None allows only digits, with no sign or spaces. The unchecked cast
                // turns "4294967295" back into the int -1, the inverse of Read, and a larger
                // number throws.
                key.SetValue(valueName, unchecked((int)uint.Parse(
                    data,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture)), RegistryValueKind.DWord);
                break;

            case "String":
                key.SetValue(valueName, data, RegistryValueKind.String);
                break;

            default:
                throw new InvalidOperationException(
                    "MOLDS does not write Registry values of kind " + kind + " here.");
        }
    }

    public void Delete(string keyPath, string valueName)
    {
        // A missing key or value is a no-op.
        using var key = Open(keyPath, writable: true);
        if (key is not null)
        {
            key.DeleteValue(valueName, throwOnMissingValue: false);
        }
    }

    private static RegistryKey? Open(string keyPath, bool writable)
    {
        var (hive, subkey) = Split(keyPath);
        // The base key is disposed here, but the returned subkey has its own handle, and the
        // caller must dispose it.
        using var basis = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        return basis.OpenSubKey(subkey, writable);
    }

    private static (RegistryHive Hive, string Subkey) Split(string keyPath)
    {
        // Strips the five-character prefix, so "HKCU\Software\X" becomes CurrentUser with
        // "Software\X". Other prefixes such as HKEY_LOCAL_MACHINE are rejected.
        if (keyPath.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase))
        {
            return (RegistryHive.LocalMachine, keyPath[5..]);
        }

        if (keyPath.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase))
        {
            return (RegistryHive.CurrentUser, keyPath[5..]);
        }

        throw new ArgumentException(
            "Play boost Registry paths start with HKLM\\ or HKCU\\.",
            nameof(keyPath));
    }
}
