/*
 * Reads device and driver information from the 64-bit view of the local machine registry and
 * exposes it through IGpuDriverRegistryPort, along with generic key and value access. ReadAdapters
 * either lists USB or SCSI device instances directly, or walks a device class key and joins its
 * numbered driver entries with the device instances bound to them. SelectAdapters does the
 * filtering for that join and is separate from the registry reads, so it can run on supplied
 * entries. Each listing is ordered by ordinal string comparison and throws once it passes its
 * fixed bound. Every public method opens and disposes its own base key, so calls share no registry
 * state.
 */
using Microsoft.Win32;
using Molds.Core.Gpu;
using Molds.Platform.Windows.Registry;
using System.Runtime.Versioning;

namespace Molds.Platform.Windows.Gpu;

[SupportedOSPlatform("windows10.0.19041")]
internal sealed class NativeGpuDriverRegistryPort : IGpuDriverRegistryPort
{
    /// <summary>
    /// Adding the 33rd adapter throws, so a successful SelectAdapters returns at most 32 entries;
    /// the other two maximums work the same way.
    /// </summary>
    private const int MaximumAdapters = 32;
    private const int MaximumUsbDevices = 128;
    private const int MaximumStorageDevices = 32;
    /// <summary>
    /// Shared stateless instance; the class keeps no fields beyond constants.
    /// </summary>
    internal static readonly NativeGpuDriverRegistryPort Instance = new();
    /// <summary>
    /// One numbered subkey of a device class key, holding the raw string values read from it; any
    /// value may be null when it is missing or not a string.
    /// </summary>
    internal sealed record DisplayClassEntry(string ClassIndex, string? MatchingDeviceId, string? Description, string? DriverVersion);
    /// <summary>
    /// Describes where reads come from: the machine name and the fixed 64-bit registry view used by
    /// every method.
    /// </summary>
    public string ReadContext()
        => $"machine={Environment.MachineName}|view=Registry64";
    public IReadOnlyList<GpuDriverAdapter> ReadAdapters(GpuDriverVendor vendor)
    {
        using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // USB and storage requests bypass the class-key join entirely and return early.
        if (vendor == GpuDriverVendor.UsbDevice)
        {
            return UsbDevices(root);
        }

        if (vendor == GpuDriverVendor.StorageDevice)
        {
            return StorageDevices(root);
        }

        // Any vendor other than these two flags, and other than the USB and storage cases above,
        // uses the third class GUID; the same choice picks the class key path below.
        bool cameras = vendor == GpuDriverVendor.UsbHostController;
        bool audio = vendor == GpuDriverVendor.AudioDevice;
        string classGuid = cameras
            ? "{36fc9e60-c465-11cf-8056-444553540000}"
            : audio ? "{4d36e96c-e325-11ce-bfc1-08002be10318}" : "{4d36e968-e325-11ce-bfc1-08002be10318}";
        // Audio bindings are searched under every enumerator, three levels deep; all other classes
        // only search PCI devices.
        Dictionary<string, string> bound = audio ? BoundInstancesOfAnyEnumerator(root, classGuid) : BoundInstances(root, classGuid);
        using RegistryKey? displayClass = root.OpenSubKey(
            cameras
                ? "SYSTEM\\CurrentControlSet\\Control\\Class\\{36fc9e60-c465-11cf-8056-444553540000}"
                : audio ? "SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e96c-e325-11ce-bfc1-08002be10318}"
                    : "SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}")
            ?? throw new InvalidDataException("The device class key is unavailable.");
        List<DisplayClassEntry> entries = [];
        // Only four-digit subkey names such as "0000" or "0012" are driver entries; other subkeys
        // of the class key are ignored.
        foreach (string name in displayClass.GetSubKeyNames().Where(name => name.Length == 4 && name.All(char.IsAsciiDigit)))
        {
            using RegistryKey adapter = displayClass.OpenSubKey(name)
                ?? throw new InvalidDataException($"Display adapter {name} could not be opened.");
            // Audio entries without a PowerSettings subkey are dropped before selection.
            if (audio)
            {
                using RegistryKey? powerSettings = adapter.OpenSubKey("PowerSettings");
                if (powerSettings is null)
                {
                    continue;
                }
            }
            entries.Add(new DisplayClassEntry(
                name,
                adapter.GetValue("MatchingDeviceId") as string,
                adapter.GetValue("DriverDesc") as string,
                adapter.GetValue("DriverVersion") as string));
        }
        // Entries are gathered unfiltered; vendor matching and binding are left to SelectAdapters.
        return SelectAdapters(vendor, entries, bound);
    }
    /// <summary>
    /// Keeps entries whose hardware id fits the vendor and that have a bound device instance, in
    /// ascending class-index order. Audio accepts every id; UsbHostController needs the id to equal
    /// the pattern ignoring case; any other vendor needs the pattern anywhere in the id, so
    /// "PCI\VEN_10DE&amp;DEV_..." matches Nvidia.
    /// </summary>
    internal static IReadOnlyList<GpuDriverAdapter> SelectAdapters(
        GpuDriverVendor vendor,
        IEnumerable<DisplayClassEntry> entries,
        IReadOnlyDictionary<string, string> bound)
    {
        string pattern = vendor switch
        {
            GpuDriverVendor.Nvidia => "VEN_10DE",
            GpuDriverVendor.Amd => "VEN_1002",
            GpuDriverVendor.UsbHostController => "PCI\\CC_0C0330",
            GpuDriverVendor.AudioDevice => string.Empty,
            _ => "VEN_8086"
        };
        List<GpuDriverAdapter> adapters = [];
        // Ordinal ordering makes "0002" come before "0010", so the output order does not depend on
        // registry enumeration order.
        foreach (DisplayClassEntry entry in entries.OrderBy(entry => entry.ClassIndex, StringComparer.Ordinal))
        {
            // A missing MatchingDeviceId becomes empty, which only the audio case can accept.
            string hardwareId = entry.MatchingDeviceId ?? string.Empty;
            if (vendor != GpuDriverVendor.AudioDevice
                && (vendor == GpuDriverVendor.UsbHostController
                    ? !hardwareId.Equals(pattern, StringComparison.OrdinalIgnoreCase)
                    : !hardwareId.Contains(pattern, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            // Entries with no device instance pointing at them are skipped rather than reported.
            if (!bound.TryGetValue(entry.ClassIndex, out string? instance))
            {
                continue;
            }
            adapters.Add(new GpuDriverAdapter(
                entry.ClassIndex,
                instance,
                entry.Description ?? (vendor == GpuDriverVendor.AudioDevice
                    ? $"Audio device {entry.ClassIndex}"
                    : $"Display adapter {entry.ClassIndex}"),
                hardwareId,
                entry.DriverVersion ?? string.Empty));
            if (adapters.Count > MaximumAdapters)
            {
                throw new InvalidDataException("The display adapter selection exceeds its bound.");
            }
        }
        return adapters;
    }
    /// <summary>
    /// Maps class index to "PCI\device\instance" for every PCI instance whose Driver value starts
    /// with the class GUID and a backslash. For example, a Driver of "{guid}\0001" yields key
    /// "0001". A missing PCI key gives an empty map, so nothing is selected.
    /// </summary>
    private static Dictionary<string, string> BoundInstances(RegistryKey root, string classGuid)
    {
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        using RegistryKey? definitions = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\PCI");
        if (definitions is null)
        {
            return result;
        }
        foreach (string definition in definitions.GetSubKeyNames())
        {
            using RegistryKey? instances = definitions.OpenSubKey(definition);
            if (instances is null)
            {
                continue;
            }
            foreach (string instanceName in instances.GetSubKeyNames())
            {
                using RegistryKey? instance = instances.OpenSubKey(instanceName);
                string? driver = instance?.GetValue("Driver") as string;
                if (driver is null)
                {
                    continue;
                }
                string prefix = $"{classGuid}\\";
                if (!driver.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string index = driver[prefix.Length..];
                // Two instances naming the same driver entry make the join ambiguous, so this
                // throws instead of picking one.
                if (!result.TryAdd(index, $"PCI\\{definition}\\{instanceName}"))
                {
                    throw new InvalidDataException($"Device {index} is bound to more than one device instance.");
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Lists every USB instance that has a Device Parameters subkey, identified as
    /// "USB\vendor\instance". Both the id and instance fields get that identity, and the hardware
    /// id is the vendor-level key name. No driver or class check is made here.
    /// </summary>
    private static IReadOnlyList<GpuDriverAdapter> UsbDevices(RegistryKey root)
    {
        List<GpuDriverAdapter> devices = [];
        using RegistryKey? usb = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
        if (usb is null)
        {
            return devices;
        }
        // Ordinal ordering at both levels makes the output and the point where the bound is hit
        // repeatable.
        foreach (string vendor in usb.GetSubKeyNames().Order(StringComparer.Ordinal))
        {
            using RegistryKey? product = usb.OpenSubKey(vendor);
            if (product is null)
            {
                continue;
            }
            foreach (string instanceName in product.GetSubKeyNames().Order(StringComparer.Ordinal))
            {
                using RegistryKey? instance = product.OpenSubKey(instanceName);
                if (instance is null)
                {
                    continue;
                }
                using RegistryKey? parameters = instance.OpenSubKey("Device Parameters");
                if (parameters is null)
                {
                    continue;
                }
                string identity = $"USB\\{vendor}\\{instanceName}";
                // Falls back to the vendor-level key name when no usable name is found.
                string description = UsbDescription(instance) ?? vendor;
                devices.Add(new GpuDriverAdapter(identity, identity, description, vendor, string.Empty));
                if (devices.Count > MaximumUsbDevices)
                {
                    throw new InvalidDataException("The USB device selection exceeds its bound.");
                }
            }
        }
        return devices;
    }
    /// <summary>
    /// Lists SCSI instances whose Driver value lies under the storage class GUID and that have
    /// Device Parameters. Each gets the driver entry index as its id and "SCSI\vendor\instance" as
    /// its instance.
    /// </summary>
    private static IReadOnlyList<GpuDriverAdapter> StorageDevices(RegistryKey root)
    {
        List<GpuDriverAdapter> devices = [];
        using RegistryKey? scsi = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\SCSI");
        if (scsi is null)
        {
            return devices;
        }
        const string storageClass = "{4d36e967-e325-11ce-bfc1-08002be10318}\\";
        foreach (string vendor in scsi.GetSubKeyNames().Order(StringComparer.Ordinal))
        {
            using RegistryKey? product = scsi.OpenSubKey(vendor);
            if (product is null)
            {
                continue;
            }
            foreach (string instanceName in product.GetSubKeyNames().Order(StringComparer.Ordinal))
            {
                using RegistryKey? instance = product.OpenSubKey(instanceName);
                string? driver = instance?.GetValue("Driver") as string;
                if (driver is null || !driver.StartsWith(storageClass, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                using RegistryKey? parameters = instance!.OpenSubKey("Device Parameters");
                if (parameters is null)
                {
                    continue;
                }
                string identity = $"SCSI\\{vendor}\\{instanceName}";
                devices.Add(new GpuDriverAdapter(
                    driver[storageClass.Length..],
                    identity,
                    UsbDescription(instance!) ?? vendor,
                    vendor,
                    string.Empty));
                if (devices.Count > MaximumStorageDevices)
                {
                    throw new InvalidDataException("The storage device selection exceeds its bound.");
                }
            }
        }
        return devices;
    }
    /// <summary>
    /// Prefers FriendlyName over DeviceDesc and keeps only the text after the last semicolon, so
    /// "a;b;Disk" gives "Disk". Blank text returns null; text ending in a semicolon returns an
    /// empty string.
    /// </summary>
    private static string? UsbDescription(RegistryKey instance)
    {
        string? text = instance.GetValue("FriendlyName") as string ?? instance.GetValue("DeviceDesc") as string;
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        int separator = text.LastIndexOf(';');
        return separator < 0 ? text : text[(separator + 1)..];
    }
    /// <summary>
    /// Like BoundInstances, but walks enumerator, device and instance levels under Enum, and stores
    /// "enumerator\device\instance" without a fixed prefix.
    /// </summary>
    private static Dictionary<string, string> BoundInstancesOfAnyEnumerator(RegistryKey root, string classGuid)
    {
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        using RegistryKey? enumerator = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum");
        if (enumerator is null)
        {
            return result;
        }
        string prefix = $"{classGuid}\\";
        foreach (string definition in enumerator.GetSubKeyNames())
        {
            using RegistryKey? definitionKey = enumerator.OpenSubKey(definition);
            if (definitionKey is null)
            {
                continue;
            }
            foreach (string instanceName in definitionKey.GetSubKeyNames())
            {
                using RegistryKey? instanceKey = definitionKey.OpenSubKey(instanceName);
                if (instanceKey is null)
                {
                    continue;
                }
                foreach (string child in instanceKey.GetSubKeyNames())
                {
                    using RegistryKey? instance = instanceKey.OpenSubKey(child);
                    string? driver = instance?.GetValue("Driver") as string;
                    if (driver is null || !driver.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string index = driver[prefix.Length..];
                    if (!result.TryAdd(index, $"{definition}\\{instanceName}\\{child}"))
                    {
                        throw new InvalidDataException($"Device {index} is bound to more than one device instance.");
                    }
                }
            }
        }
        return result;
    }
    /// <summary>
    /// True only when the key can be opened for reading; a key that exists but is not readable
    /// raises instead of returning false.
    /// </summary>
    public bool KeyExists(string keyPath)
    {
        using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? key = root.OpenSubKey(keyPath);
        return key is not null;
    }
    /// <summary>
    /// A missing key yields a snapshot with its first flag false and both other fields null; an
    /// existing key is read through ExactRegistryValueStore.
    /// </summary>
    public RegistryValueSnapshot Read(string keyPath, string valueName)
    {
        using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? key = root.OpenSubKey(keyPath);
        if (key is null)
        {
            return new RegistryValueSnapshot(false, null, null);
        }
        return ExactRegistryValueStore.CaptureRoundTripChecked(key, valueName);
    }
    /// <summary>
    /// With createKey the key path is created if needed; otherwise a missing key throws, so an
    /// existing key is never silently recreated.
    /// </summary>
    public void Write(string keyPath, string valueName, RegistryValueSnapshot value, bool createKey)
    {
        using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey key = (createKey ? root.CreateSubKey(keyPath, true) : root.OpenSubKey(keyPath, true))
            ?? throw new InvalidDataException("The selected GPU driver key no longer exists.");
        ExactRegistryValueStore.Restore(key, valueName, value);
    }
    public void DeleteKeyIfEmpty(string keyPath)
    {
        using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // The handle is closed before deleting, and the key is left alone if it is missing or
        // still has values or subkeys.
        using (RegistryKey? key = root.OpenSubKey(keyPath))
        {
            if (key is null || key.ValueCount != 0 || key.SubKeyCount != 0)
            {
                return;
            }
        }
        // Passing false means no exception if the key has vanished since the check.
        root.DeleteSubKey(keyPath, false);
    }
}
