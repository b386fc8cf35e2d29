/*
 * Carries out recipe Registry I/O on the live Registry, keyed by a context string that
 * AcquireContext builds and OpenRoot checks again on every call. Machine-hive targets open the
 * 64-bit view and need only the machine name to match. Current-user targets need the whole
 * context, including the interactive SID, unchanged and open that SID's hive under HKEY_USERS.
 * Values pass through ExactRegistryValueStore, and keys are deleted only when they have no subkeys
 * and no values.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Registry;

[SupportedOSPlatform("windows10.0.19041")]
internal sealed class NativeExactRegistryRecipeIo : IExactRegistryRecipeIo
{
    internal static NativeExactRegistryRecipeIo Instance { get; } = new();

    /// <summary>
    /// The context is "machine=…|view=…|sid=…" when the current user is included, otherwise only
    /// the machine name and Registry64.
    /// </summary>
    public string AcquireContext(bool includesCurrentUser) => includesCurrentUser
        ? CurrentUserRegistryPreferenceContext.AcquireNative() switch
        {
            var context => $"machine={context.Machine}|view={context.View}|sid={context.InteractiveSid}"
        } : "machine=" + Environment.MachineName + "|view=Registry64";

    public (bool EndpointExisted, RegistryValueSnapshot Value) Read(string context, RecipeRegistryValue target)
    {
        using var root = OpenRoot(context, target.Hive, false);
        using var key = root.OpenSubKey(target.KeyPath, false);
        // A missing key gives false with an absent snapshot; an existing key gives true, even if
        // the value itself is absent.
        return key is null
            ? (false, new(false, null, null))
            : (true, ExactRegistryValueStore.Capture(key, target.ValueName));
    }

    public void Write(string context, RecipeRegistryValue target, RegistryValueSnapshot value)
    {
        using var root = OpenRoot(context, target.Hive, true);
        // Deleting from a missing key is a no-op and creates nothing, while a present value
        // creates any missing key path first.
        if (!value.Existed)
        {
            using var key = root.OpenSubKey(target.KeyPath, true);
            if (key is null) return;
            key.DeleteValue(target.ValueName, false);
            return;
        }
        using var writable = root.CreateSubKey(target.KeyPath, true)
            ?? throw new IOException($"The Registry key {target.HiveLabel}\\{target.KeyPath} could not be opened for writing.");
        ExactRegistryValueStore.Restore(writable, target.ValueName, value);
    }

    public void RemoveKeyIfEmpty(string context, RecipeRegistryValue target)
    {
        // Keys with no backslash, or one only at position 0, are never deleted. Example: "A\B\C"
        // checks child "C" under parent "A\B".
        var separator = target.KeyPath.LastIndexOf('\\');
        if (separator <= 0) return;
        using var root = OpenRoot(context, target.Hive, true);
        using var parent = root.OpenSubKey(target.KeyPath[..separator], true);
        using var key = parent?.OpenSubKey(target.KeyPath[(separator + 1)..], false);
        if (parent is null || key is null || key.SubKeyCount != 0 || key.ValueCount != 0) return;
        parent.DeleteSubKey(target.KeyPath[(separator + 1)..], false);
    }

    public string? ReadMissingAncestor(string context, RecipeRegistryValue target)
    {
        using var root = OpenRoot(context, target.Hive, false);
        var parts = target.KeyPath.Split('\\');
        // Checks each proper prefix from the shortest: for "A\B\C", "A" then "A\B", returning the
        // first missing one. The full path itself is not checked.
        for (var i = 1; i < parts.Length; i++)
        {
            var keyPath = string.Join('\\', parts, 0, i);
            using var key = root.OpenSubKey(keyPath, false);
            if (key is null) return keyPath;
        }

        return null;
    }

    public bool RemoveEmptyAncestor(string context, RecipeRegistryValue target, string keyPath)
    {
        var separator = keyPath.LastIndexOf('\\');
        // Only non-top-level strict ancestors of the target's key path may be removed.
        if (separator <= 0 || !target.KeyPath.StartsWith(keyPath + "\\", StringComparison.OrdinalIgnoreCase)) return false;
        using var root = OpenRoot(context, target.Hive, true);
        using var parent = root.OpenSubKey(keyPath[..separator], true);
        using var key = parent?.OpenSubKey(keyPath[(separator + 1)..], false);
        if (parent is null || key is null || key.SubKeyCount != 0 || key.ValueCount != 0) return false;
        parent.DeleteSubKey(keyPath[(separator + 1)..], false);
        return true;
    }

    private RegistryKey OpenRoot(string context, RecipeRegistryHive hive, bool writable)
    {
        if (hive == RecipeRegistryHive.LocalMachine)
        {
            if (!context.StartsWith("machine=" + Environment.MachineName + "|", StringComparison.Ordinal))
                throw new InvalidOperationException("The Registry context belongs to another machine.");
            return RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64);
        }
        // For user hives the context is re-acquired and must match exactly. The SID is the text
        // after the last "|sid=", and the view is 32-bit only when "|view=Registry32|" appears.
        if (!string.Equals(AcquireContext(true), context, StringComparison.Ordinal))
            throw new InvalidOperationException("The signed-in account, machine or Registry view changed.");
        var sid = context[(context.LastIndexOf("|sid=", StringComparison.Ordinal) + 5)..];
        var view = context.Contains("|view=Registry32|", StringComparison.Ordinal) ? RegistryView.Registry32 : RegistryView.Registry64;
        using var users = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.Users, view);
        return users.OpenSubKey(sid, writable) ?? throw new InvalidDataException("The signed-in account hive is not loaded.");
    }
}
