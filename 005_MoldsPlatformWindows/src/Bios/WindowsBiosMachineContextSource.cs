using System.Runtime.Versioning;
using Microsoft.Win32;
using Molds.Application.Bios;
using Molds.Core.Bios;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Bios;

/// <summary>
/// The machine context firmware plans are bound to, built from the shell's detected system profile
/// and the SMBIOS strings Windows keeps. BootId is the Windows boot counter, so it changes with
/// every restart.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsBiosMachineContextSource : IBiosMachineContextSource
{
    private const string BootIdKeyPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters";
    private readonly Func<CancellationToken, Task<SystemProfile>> _profile;

    public WindowsBiosMachineContextSource(Func<CancellationToken, Task<SystemProfile>> profile)
    {
        _profile = profile ?? throw new ArgumentNullException(nameof(profile));
    }

    public async Task<BiosMachineContext> ReadAsync(CancellationToken cancellationToken)
    {
        // The profile is awaited first. The registry read below is synchronous, and its registry
        // faults are not caught here, so they reach the caller.
        var profile = await _profile(cancellationToken).ConfigureAwait(false);
        var identity = WindowsFirmwareIdentityReader.Read();
        var firmware = profile.Firmware;
        // Registry SMBIOS strings win over the profile's firmware fields. The release date is the
        // exception: the profile's parsed value comes first, and the registry string is parsed
        // only when that value is null.
        return new BiosMachineContext
        {
            BoardManufacturer = Text(identity.BoardManufacturer) ?? firmware?.MotherboardManufacturer,
            BoardProduct = Text(identity.BoardProduct) ?? firmware?.MotherboardProduct,
            BiosVendor = Text(identity.BiosVendor) ?? firmware?.BiosManufacturer,
            BiosVersion = Text(identity.BiosVersion) ?? firmware?.BiosVersion,
            BiosReleaseDate = firmware?.BiosReleaseDate ?? ReleaseDate(identity.BiosReleaseDate),
            BootMode = firmware?.BootMode,
            CpuVendor = CpuVendor(profile.ProcessorTopology?.Manufacturer ?? profile.CpuName),
            CpuName = Text(profile.CpuName) ?? Text(identity.ProcessorName),
            FormFactor = FormFactor(profile),
            WindowsBuild = profile.OperatingSystemVersion.ToString(),
            Source = "Windows SMBIOS and system detection",
            IsSimulated = false,
            BootId = BootId(),
            OnExternalPower = profile.PowerSource?.IsOnExternalPower,
        };
    }

    /// <summary>
    /// Blank strings become null so the ?? chains fall through to the next source. For example, a
    /// registry value of "  " yields the profile's value.
    /// </summary>
    private static string? Text(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Parsed with the invariant culture and read as UTC when it carries no offset. An empty or
    /// unparsable string gives null.
    /// </summary>
    private static DateTimeOffset? ReleaseDate(string value) =>
        DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var date) ? date : null;

    /// <summary>
    /// Intel is tested before AMD, so text naming both counts as Intel. "Ryzen" alone also counts
    /// as AMD. The topology manufacturer is preferred over the CPU name.
    /// </summary>
    private static BiosCpuVendor CpuVendor(string? text) =>
        string.IsNullOrWhiteSpace(text) ? BiosCpuVendor.Unknown
        : text.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? BiosCpuVendor.Intel
        : text.Contains("AMD", StringComparison.OrdinalIgnoreCase) || text.Contains("Ryzen", StringComparison.OrdinalIgnoreCase) ? BiosCpuVendor.Amd
        : BiosCpuVendor.Other;

    /// <summary>
    /// An explicit portable flag decides. Without one, only a reported battery gives Laptop; no
    /// battery information gives Unknown, never Desktop.
    /// </summary>
    private static BiosFormFactor FormFactor(SystemProfile profile) =>
        profile.ComputerIdentity?.IsPortable switch
        {
            true => BiosFormFactor.Laptop,
            false => BiosFormFactor.Desktop,
            null => profile.PowerSource?.HasBattery == true ? BiosFormFactor.Laptop : BiosFormFactor.Unknown,
        };

    /// <summary>The Windows boot counter; without it, the boot time measured once by this process stands in.</summary>
    private static string BootId()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(BootIdKeyPath, writable: false);
            // Only a DWORD value counts. A missing key, a missing value or another value type
            // falls through to the fallback.
            if (key?.GetValue("BootId") is int counter)
            {
                return "boot-" + counter.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
        }

        // The fallback is now minus uptime, in Unix seconds. For example, now = 1,000,000 s and
        // TickCount64 = 3,600,000 ms gives "boot-at-996400". Access and I/O faults land here too.
        return FallbackBootId;
    }

    /// <summary>Fixed once per process, so repeated reads in one boot never disagree.</summary>
    private static readonly string FallbackBootId = "boot-at-" +
        (DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64)).ToUnixTimeSeconds()
        .ToString(System.Globalization.CultureInfo.InvariantCulture);
}
