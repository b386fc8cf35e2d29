/*
 * Describes one registry tweak for a device driver as an immutable record, and derives everything
 * vendor-specific from its Vendor: the driver service name, the hardware identifier, display
 * wording, the device class registry root, and user-facing restart and selection texts. Each
 * derived property is a switch on Vendor whose fallback arm yields the Intel graphics values, so
 * any vendor not named in a switch gets those values for that property. ClassRoot is built from
 * ClassGuid, DefaultWords from VendorName, and SelectionEvidence from VendorName and VendorId, so
 * editing one of these changes the text built from it.
 */
using System.Collections.Generic;

namespace Molds.Core.Gpu;

/// <summary>
/// Record equality compares the two list members by reference, so two definitions holding equal but
/// separate lists are not equal. ForwardApply defaults to true and CanonicalOwner to None when
/// omitted.
/// </summary>
public sealed record GpuDriverRegistryDefinition(
    string Id,
    string Name,
    string Description,
    GpuDriverVendor Vendor,
    IReadOnlyList<GpuDriverRegistryValue> Values,
    GpuDriverDefault DriverDefault,
    IReadOnlyList<string> Evidence,
    bool ForwardApply = true,
    GpuDriverCanonicalOwner CanonicalOwner = GpuDriverCanonicalOwner.None)
{
    /// <summary>
    /// These init-only members sit outside the positional parameters, so they are set with an
    /// object initializer and default to false, "General" and an empty list.
    /// </summary>
    public bool Experimental { get; init; }
    public string Section { get; init; } = "General";
    public IReadOnlyList<string> GpuLabPolicyIds { get; init; } = [];

    /// <summary>
    /// True only for Absent and InfValue, so every other DriverDefault counts as having no
    /// documented default.
    /// </summary>
    public bool HasDocumentedDefault => DriverDefault is GpuDriverDefault.Absent or GpuDriverDefault.InfValue;
    public string ServiceName => Vendor switch
    {
        GpuDriverVendor.Nvidia => "nvlddmkm",
        GpuDriverVendor.Amd => "amdkmdag",
        GpuDriverVendor.UsbHostController => "USBXHCI",
        GpuDriverVendor.AudioDevice => "portcls",
        GpuDriverVendor.UsbDevice => "usbhub3",
        GpuDriverVendor.StorageDevice => "storport",
        _ => "igfxn"
    };

    /// <summary>
    /// Only the GPU vendors return a hex PCI vendor id, which the fallback arm of SelectionEvidence
    /// inserts after "PCI\VEN_". The other vendors return a class code or an enumerator word
    /// instead.
    /// </summary>
    public string VendorId => Vendor switch
    {
        GpuDriverVendor.Nvidia => "10DE",
        GpuDriverVendor.Amd => "1002",
        GpuDriverVendor.UsbHostController => "CC_0C0330",
        GpuDriverVendor.AudioDevice => "MEDIA",
        GpuDriverVendor.UsbDevice => "USB",
        GpuDriverVendor.StorageDevice => "DISK",
        _ => "8086"
    };

    public string VendorName => Vendor switch
    {
        GpuDriverVendor.Nvidia => "NVIDIA",
        GpuDriverVendor.Amd => "AMD",
        GpuDriverVendor.UsbHostController => "USB xHCI",
        GpuDriverVendor.AudioDevice => "Audio",
        GpuDriverVendor.UsbDevice => "USB",
        GpuDriverVendor.StorageDevice => "storage",
        _ => "Intel"
    };

    /// <summary>
    /// Intel, NVIDIA and AMD have no arm of their own and reach "graphics adapter" through the
    /// fallback.
    /// </summary>
    public string DeviceNoun => Vendor switch
    {
        GpuDriverVendor.UsbHostController => "host controller",
        GpuDriverVendor.AudioDevice => "device with port-class power settings",
        GpuDriverVendor.UsbDevice => "device with this driver setting",
        GpuDriverVendor.StorageDevice => "disk managed by StorPort",
        _ => "graphics adapter"
    };

    /// <summary>
    /// Names the three graphics vendors explicitly instead of using a fallback, so every other
    /// vendor value gives false.
    /// </summary>
    public bool IsGpu => Vendor is GpuDriverVendor.Intel or GpuDriverVendor.Nvidia or GpuDriverVendor.Amd;

    /// <summary>Wording for the kind of setting, chosen by the device class.</summary>
    public string SettingWords => Vendor switch
    {
        GpuDriverVendor.AudioDevice => "audio driver power",
        GpuDriverVendor.UsbDevice => "USB device power",
        GpuDriverVendor.StorageDevice => "storage power",
        GpuDriverVendor.UsbHostController => "USB host controller",
        _ => "GPU driver"
    };

    /// <summary>
    /// Only the USB host controller and storage vendors say "Windows default". Any other vendor
    /// prefixes its VendorName, so NVIDIA gives "NVIDIA driver default" and UsbDevice gives "USB
    /// driver default".
    /// </summary>
    public string DefaultWords => Vendor is GpuDriverVendor.UsbHostController or GpuDriverVendor.StorageDevice
        ? "Windows default"
        : VendorName + " driver default";

    /// <summary>
    /// UsbDevice has no arm here, so it shares the fallback GUID with the graphics vendors.
    /// </summary>
    public string ClassGuid => Vendor switch
    {
        GpuDriverVendor.UsbHostController => "{36fc9e60-c465-11cf-8056-444553540000}",
        GpuDriverVendor.AudioDevice => "{4d36e96c-e325-11ce-bfc1-08002be10318}",
        GpuDriverVendor.StorageDevice => "{4d36e967-e325-11ce-bfc1-08002be10318}",
        _ => "{4d36e968-e325-11ce-bfc1-08002be10318}"
    };

    /// <summary>
    /// Gives a path relative to a hive, with no hive name and no leading backslash. For AudioDevice
    /// it yields "SYSTEM\CurrentControlSet\Control\Class\{4d36e96c-e325-11ce-bfc1-08002be10318}".
    /// </summary>
    public string ClassRoot => "SYSTEM\\CurrentControlSet\\Control\\Class\\" + ClassGuid;

    /// <summary>
    /// UsbHostController has no arm, so it shows the display-driver restart text.
    /// </summary>
    public string RestartText => Vendor switch
    {
        GpuDriverVendor.AudioDevice => "The audio driver reads this value when the device starts, so restart Windows (or disable and re-enable the audio device) before it takes effect.",
        GpuDriverVendor.UsbDevice => "The USB and HID drivers read this value when the device starts, so restart Windows (or reconnect the device) before it takes effect.",
        GpuDriverVendor.StorageDevice => "StorPort reads this value when the disk starts, so restart Windows before it takes effect.",
        _ => "The display driver reads these values when it loads, so a Windows restart is needed before they take effect."
    };

    /// <summary>
    /// The fallback text fills in VendorName and VendorId. For NVIDIA it reads "...names NVIDIA
    /// (PCI\VEN_10DE)...".
    /// </summary>
    public string SelectionEvidence => Vendor switch
    {
        GpuDriverVendor.UsbHostController => "Only USB-class devices whose MatchingDeviceId is PCI\\CC_0C0330 (xHCI host controllers) and that are bound to a PCI device instance are selected; only the device's Interrupt Management keys are written.",
        GpuDriverVendor.StorageDevice => "Only disk-class instances ({4d36e967-e325-11ce-bfc1-08002be10318}) under the SCSI enumerator (the LUNs StorPort creates for NVMe, SATA and UASP disks) that are bound to the disk class and already have a Device Parameters key are selected; the StorPort sub key is created only where it is absent (and removed again by Restore when MOLDS created it), and each disk keeps its own exact saved original.",
        GpuDriverVendor.UsbDevice => "Only USB device instances (Enum\\USB) whose Device Parameters key already holds the value, added there by the device's USB or HID driver INF, are changed; no key or value is created and each instance keeps its own exact saved original.",
        GpuDriverVendor.AudioDevice => "Only sound-class devices ({4d36e96c-e325-11ce-bfc1-08002be10318}\\NNNN) that are bound to a device instance and whose driver key already holds the PowerSettings sub key are selected; no key is created and only IdlePowerState is written, with a separate exact original per device.",
        _ => "Only adapters whose display-class MatchingDeviceId names " + VendorName + " (PCI\\VEN_" + VendorId + ") and that are bound to a PCI device instance are selected; existing driver keys are never created, except the MSI properties key under the device's Interrupt Management key."
    };
}
