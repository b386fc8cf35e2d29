/*
 * Builds lists of registry key paths under HKEY_LOCAL_MACHINE for tweaks to act on.
 * Device-parameter keys are found by walking the USB, PCI, SCSI and STORAGE enum trees recursively
 * and filtering by path suffix. NetBT interface keys are the direct children of one key. NVIDIA
 * display keys come from the GPU resolver. Network adapter keys are kept when their driver
 * description or provider mentions Intel. Every path is relative to LocalMachine, and a missing
 * root key yields an empty list instead of an exception.
 */
using Microsoft.Win32;
using Molds.Platform.Windows.Gpu;

namespace Molds.Platform.Windows.Recipes;

internal static class MoldsDynamicRegistrySelectors
{
    private const string NetworkClass =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// The walk returns every descendant, so the filter keeps only keys whose last segment is
    /// Device Parameters.
    /// </summary>
    public static IReadOnlyList<string> UsbDeviceParameterKeys() =>
        EnumerateKeysBelow(@"SYSTEM\CurrentControlSet\Enum\USB")
            .Where(path => path.EndsWith("\\Device Parameters", StringComparison.OrdinalIgnoreCase))
            .ToArray();

    /// <summary>
    /// The three enum roots are walked separately and concatenated. Only StorPort keys sitting
    /// directly below a Device Parameters key survive the filter.
    /// </summary>
    public static IReadOnlyList<string> StorPortDeviceParameterKeys() =>
        new[] { "PCI", "SCSI", "STORAGE" }
            .SelectMany(root => EnumerateKeysBelow(@"SYSTEM\CurrentControlSet\Enum\" + root))
            .Where(path => path.EndsWith("\\Device Parameters\\StorPort", StringComparison.OrdinalIgnoreCase))
            .ToArray();

    public static IReadOnlyList<string> NetBtInterfaceKeys()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\NetBT\Parameters\Interfaces");
        // Lists immediate subkeys only. If the Interfaces key is absent, the null-conditional
        // chain falls through to an empty array.
        return key?.GetSubKeyNames()
            .Select(name => @"SYSTEM\CurrentControlSet\Services\NetBT\Parameters\Interfaces\" + name)
            .ToArray()
            ?? [];
    }

    public static IReadOnlyList<string> NvidiaDisplayClassKeys()
    {
        NvidiaDisplayAdapterTargetResolution resolution =
            WindowsNvidiaDisplayAdapterResolver.ResolveTargets();
        // A non-authoritative resolution returns no keys at all, even if Targets holds entries, so
        // nothing partial is handed back.
        if (!resolution.IsAuthoritative)
            return Array.Empty<string>();

        return resolution.Targets
            .Select(target => target.KeyPath)
            .ToArray();
    }

    public static IReadOnlyList<string> AuditedIntelNetworkClassKeys()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(NetworkClass);
        if (key is null)
            return Array.Empty<string>();

        var result = new List<string>();
        // Only four-character all-digit names such as "0007" are treated as adapter instances.
        // Other subkey names are skipped.
        foreach (var name in key.GetSubKeyNames().Where(name => name.Length == 4 && name.All(char.IsDigit)))
        {
            var path = NetworkClass + "\\" + name;
            // If the adapter key cannot be opened, both values fall back to empty strings and the
            // Intel check fails.
            using var adapter = key.OpenSubKey(name);
            var description = adapter?.GetValue("DriverDesc") as string ?? string.Empty;
            var provider = adapter?.GetValue("ProviderName") as string ?? string.Empty;
            if (description.Contains("Intel", StringComparison.OrdinalIgnoreCase) ||
                provider.Contains("Intel", StringComparison.OrdinalIgnoreCase))
            {
                result.Add(path);
            }
        }

        return result;
    }

    private static IReadOnlyList<string> EnumerateKeysBelow(string rootPath)
    {
        var result = new List<string>();
        using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rootPath);
        if (root is null)
            return result;

        Walk(root, rootPath, result);
        return result;
    }

    /// <summary>
    /// Depth-first pre-order: each child path is added before its subtree is walked. Access or I/O
    /// errors while opening or walking a child skip the rest of that subtree, but paths already
    /// added stay in the output.
    /// </summary>
    private static void Walk(RegistryKey key, string path, List<string> output)
    {
        foreach (var name in key.GetSubKeyNames())
        {
            var childPath = path + "\\" + name;
            output.Add(childPath);
            try
            {
                using var child = key.OpenSubKey(name);
                if (child is not null)
                    Walk(child, childPath, output);
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (System.Security.SecurityException)
            {
            }
            catch (IOException)
            {
            }
        }
    }
}
