using System.Runtime.Versioning;
using Microsoft.Win32;
using Molds.Core.Bios.Nvram;

namespace Molds.Platform.Windows.Bios;

/// <summary>
/// The firmware, mainboard and processor this machine reports, as read from the SMBIOS values
/// Windows keeps under HARDWARE\DESCRIPTION. Missing values are empty strings, never null.
/// </summary>
public sealed record FirmwareIdentity(
    string BoardManufacturer,
    string BoardProduct,
    string BiosVendor,
    string BiosVersion,
    string BiosReleaseDate,
    string ProcessorName,
    NvramProcessorVendor ProcessorVendor);

/// <summary>
/// Reads <see cref="FirmwareIdentity"/> and words UEFI variable states for the firmware page.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsFirmwareIdentityReader
{
    private const string BiosKeyPath = @"HARDWARE\DESCRIPTION\System\BIOS";
    private const string ProcessorKeyPath = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";

    /// <summary>
    /// Reads the SMBIOS board and BIOS strings and the first processor's name and CPUID vendor.
    /// Registry faults (IOException, UnauthorizedAccessException, SecurityException) reach the
    /// caller; a missing key or value reads as empty.
    /// </summary>
    public static FirmwareIdentity Read()
    {
        using var bios = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(BiosKeyPath, writable: false);
        using var processor = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ProcessorKeyPath, writable: false);
        return new FirmwareIdentity(
            Text(bios, "BaseBoardManufacturer"),
            Text(bios, "BaseBoardProduct"),
            Text(bios, "BIOSVendor"),
            Text(bios, "BIOSVersion"),
            Text(bios, "BIOSReleaseDate"),
            Text(processor, "ProcessorNameString"),
            NvramTweakCatalog.ClassifyVendor(Text(processor, "VendorIdentifier")));
    }

    /// <summary>Short wording of a UEFI variable state for the firmware page.</summary>
    public static string Describe(UefiVariableStatus status) => status switch
    {
        UefiVariableStatus.Present => "readable",
        UefiVariableStatus.Absent => "not present",
        UefiVariableStatus.AccessDenied => "access denied",
        UefiVariableStatus.NotUefi => "not a UEFI boot",
        _ => "unknown",
    };

    /// <summary>SMBIOS strings are often padded with spaces, so they are trimmed.</summary>
    internal static string Text(RegistryKey? key, string name)
        => key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string value
            ? value.Trim()
            : string.Empty;
}

/// <summary>One UEFI setup variable as the firmware page lists it.</summary>
public sealed record UefiVariableObservation(
    string Name,
    string VendorGuid,
    UefiVariableStatus Status,
    int Length);
