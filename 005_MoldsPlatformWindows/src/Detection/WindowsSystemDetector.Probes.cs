using System.ComponentModel;
using System.Globalization;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Domain;
using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Processes;

namespace Molds.Platform.Windows.Detection;

/// <summary>
/// The probes of the detector: Registry, kernel32 and NetworkInterface reads for the fast pass,
/// the PowerShell/CIM storage, SMART/system and firmware probes for the detailed pass, and the
/// merges that lay their results onto a profile.
/// </summary>
public sealed partial class WindowsSystemDetector
{
    private const string Succeeded = "Succeeded";
    private const string Failed = "Failed";
    private const string ProbeBackend = "PowerShell";
    private const int RelationProcessorCore = 0;
    private static readonly JsonSerializerOptions ProbeJson = new(JsonSerializerDefaults.Web);
    private readonly WindowsCommandRunner _commands = new();

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte AcLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public uint BatteryLifeTime;
        public uint BatteryFullLifeTime;
    }

    private sealed record OperatingSystemIdentity(string Name, Version Version);

    private sealed record RegistryComputerIdentity(string? Manufacturer, string? Model, string? SystemFamily);

    private sealed partial record SmartSystemProbeData
    {
        public SmartComputerIdentityData? ComputerIdentity { get; init; }
        public SmartProcessorTopologyData? ProcessorTopology { get; init; }
        public SmartFirmwareData? Firmware { get; init; }
        public IReadOnlyList<SmartMemoryModuleData>? MemoryModules { get; init; }
        public string? VideoControllerEnumerationStatus { get; init; }
        public int? VideoControllerRawCount { get; init; }
        public IReadOnlyList<WindowsGraphicsAdapterData>? VideoControllers { get; init; }
        public uint? BitLockerProtectionStatus { get; init; }
    }

    /// <summary>
    /// Reads the mice and keyboards Windows lists and merges them into the profile; the peripheral
    /// status slot becomes Succeeded or Failed.
    /// </summary>
    public SystemProfile DetectPeripheralDetails(SystemProfile sourceProfile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourceProfile);
        cancellationToken.ThrowIfCancellationRequested();
        IReadOnlyList<InputDeviceProfile>? devices;
        try
        {
            devices = ManagementThreadTokenGuard.Run(() =>
            {
                var found = new List<InputDeviceProfile>();
                found.AddRange(ReadInputDevices("Win32_PointingDevice", "Mouse", cancellationToken));
                found.AddRange(ReadInputDevices("Win32_Keyboard", "Keyboard", cancellationToken));
                return (IReadOnlyList<InputDeviceProfile>)found;
            });
        }
        catch (Exception exception) when (exception is ManagementException or COMException or UnauthorizedAccessException)
        {
            devices = null;
        }

        var capabilities = CopyCapabilities(sourceProfile);
        capabilities[PeripheralProbeStatusKey] = devices is null ? Failed : Succeeded;
        return sourceProfile with
        {
            InputDevices = devices ?? sourceProfile.InputDevices,
            Capabilities = capabilities,
        };
    }

    private static IEnumerable<InputDeviceProfile> ReadInputDevices(string wmiClass, string kind, CancellationToken cancellationToken)
    {
        using var searcher = new ManagementObjectSearcher(CimV2Namespace, $"SELECT Name, PNPDeviceID FROM {wmiClass}");
        using var results = searcher.Get();
        var devices = new List<InputDeviceProfile>();
        foreach (ManagementBaseObject item in results)
        {
            using (item)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = Clean(item["Name"] as string) ?? kind;
                devices.Add(new InputDeviceProfile(kind, name, InputConnection(item["PNPDeviceID"] as string)));
            }
        }
        return devices;
    }

    /// <summary>The bus a device enumerates on, from the first segment of its PnP device id.</summary>
    private static string InputConnection(string? pnpDeviceId)
    {
        var bus = pnpDeviceId?.Split('\\', 2)[0].ToUpperInvariant();
        return bus switch
        {
            "HID" or "USB" => "USB",
            "BTHENUM" or "BTHLE" or "BTHLEDEVICE" => "Bluetooth",
            "ACPI" => "Built-in",
            null or "" => "Unknown",
            _ => "Other",
        };
    }

    private static OperatingSystemIdentity DetectOperatingSystem()
    {
        var os = Environment.OSVersion.Version;
        var revision = ReadRegistryDword(CurrentVersionPath, "UBR");
        var version = new Version(os.Major, os.Minor, os.Build, revision is >= 0 ? revision.Value : 0);
        var product = ReadRegistryString(CurrentVersionPath, "ProductName")?.Trim();
        if (string.IsNullOrEmpty(product))
        {
            product = "Windows";
        }
        // Windows 11 keeps "Windows 10" in ProductName; build 22000 is the first Windows 11 build.
        if (os.Build >= 22000 && product.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase))
        {
            product = "Windows 11" + product["Windows 10".Length..];
        }
        return new OperatingSystemIdentity(product, version);
    }

    private static unsafe SystemPowerEvidenceSnapshot DetectSystemPowerEvidence()
    {
        SystemPowerStatus status;
        var outcome = GetSystemPowerStatus(&status) != 0
            ? WindowsSystemPowerProbeOutcome.Succeeded
            : WindowsSystemPowerProbeOutcome.DetectionError;
        if (outcome == WindowsSystemPowerProbeOutcome.DetectionError)
        {
            return new SystemPowerEvidenceSnapshot(
                SystemPowerEvidenceStatus.DetectionError,
                BatteryPresenceEvidence.Unknown,
                ExternalPowerEvidence.Unknown,
                BatteryChargePercentEvidenceStatus.Unknown,
                null,
                SystemPowerEvidenceDiagnostic.None);
        }

        var external = status.AcLineStatus switch
        {
            0 => ExternalPowerEvidence.Disconnected,
            1 => ExternalPowerEvidence.Connected,
            _ => ExternalPowerEvidence.Unknown,
        };
        // 128 is "no system battery"; 255 is "unknown status".
        var battery = status.BatteryFlag == 255
            ? BatteryPresenceEvidence.Unknown
            : (status.BatteryFlag & 128) != 0 ? BatteryPresenceEvidence.Absent : BatteryPresenceEvidence.Present;
        var percentStatus = battery switch
        {
            BatteryPresenceEvidence.Absent => BatteryChargePercentEvidenceStatus.NotApplicable,
            BatteryPresenceEvidence.Unknown => BatteryChargePercentEvidenceStatus.Unknown,
            _ => status.BatteryLifePercent <= 100
                ? BatteryChargePercentEvidenceStatus.Known
                : status.BatteryLifePercent == 255 ? BatteryChargePercentEvidenceStatus.Unknown : BatteryChargePercentEvidenceStatus.Invalid,
        };
        var known = (battery != BatteryPresenceEvidence.Unknown ? 1 : 0) + (external != ExternalPowerEvidence.Unknown ? 1 : 0);
        var evidenceStatus = known switch
        {
            2 when battery == BatteryPresenceEvidence.Absent && external == ExternalPowerEvidence.Disconnected => SystemPowerEvidenceStatus.Ambiguous,
            2 => SystemPowerEvidenceStatus.Complete,
            1 => SystemPowerEvidenceStatus.Partial,
            _ => SystemPowerEvidenceStatus.Unknown,
        };
        return new SystemPowerEvidenceSnapshot(
            evidenceStatus,
            battery,
            external,
            percentStatus,
            percentStatus == BatteryChargePercentEvidenceStatus.Known ? status.BatteryLifePercent : null,
            SystemPowerEvidenceDiagnostic.None);
    }

    private static RegistryComputerIdentity ReadRegistryComputerIdentity() =>
        new(
            ReadRegistryString(BiosRegistryPath, "SystemManufacturer"),
            ReadRegistryString(BiosRegistryPath, "SystemProductName"),
            ReadRegistryString(BiosRegistryPath, "SystemFamily"));

    /// <summary>
    /// The fast identity: battery presence is the only portability evidence before the SMBIOS
    /// chassis types arrive with the SMART/system probe.
    /// </summary>
    private static ComputerIdentityProfile CreateComputerIdentity(RegistryComputerIdentity identity, bool? hasBattery) =>
        new(Clean(identity.Manufacturer), Clean(identity.Model), "Unknown", hasBattery, DetectAccountType())
        {
            SystemFamily = Clean(identity.SystemFamily),
        };

    /// <summary>
    /// A non-identifying class of the signed-in account: domain, work or school (Entra ID),
    /// Microsoft account, or local.
    /// </summary>
    private static string DetectAccountType()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var name = identity.Name;
            var separator = name.IndexOf('\\');
            var domain = separator > 0 ? name[..separator] : string.Empty;
            if (domain.Equals("AzureAD", StringComparison.OrdinalIgnoreCase))
            {
                return "Work or school";
            }
            if (domain.Length > 0 && !domain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return "Domain";
            }
            using var stored = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\IdentityCRL\StoredIdentities", writable: false);
            return stored is { SubKeyCount: > 0 } ? "Microsoft account" : "Local";
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
        {
            return "Unknown";
        }
    }

    /// <summary>
    /// CIM counts win when present; otherwise the topology comes from the processor core table,
    /// Environment and the Registry.
    /// </summary>
    private static ProcessorTopologyProfile CreateProcessorTopology(SmartProcessorTopologyData? smart)
    {
        var classes = ReadProcessorCoreClasses();
        var clock = ReadRegistryDword(CpuPath, "~MHz");
        return new ProcessorTopologyProfile(
            Clean(smart?.Manufacturer) ?? Clean(ReadRegistryString(CpuPath, "VendorIdentifier")),
            smart?.PhysicalCoreCount is > 0 ? smart.PhysicalCoreCount : classes?.TotalCores,
            smart?.LogicalProcessorCount is > 0 ? smart.LogicalProcessorCount.Value : Environment.ProcessorCount,
            smart?.MaximumClockMegahertz ?? (clock is > 0 ? (uint)clock.Value : null))
        {
            PerformanceCoreCount = classes?.PerformanceCores,
            EfficiencyCoreCount = classes?.EfficiencyCores,
            CoreClassesRead = classes is not null,
            L2CacheKilobytes = smart?.L2CacheKilobytes,
            L3CacheKilobytes = smart?.L3CacheKilobytes,
        };
    }

    /// <summary>
    /// Counts the processor cores and, on a hybrid processor (more than one efficiency class),
    /// the cores of the highest class as performance cores and the rest as efficiency cores.
    /// </summary>
    private static unsafe ProcessorCoreClasses? ReadProcessorCoreClasses()
    {
        uint length = 0;
        // The first call only asks for the buffer length: it fails and reports the length needed.
        if (GetLogicalProcessorInformationEx(RelationProcessorCore, 0, &length) != 0 || length == 0)
        {
            return null;
        }
        var buffer = Marshal.AllocHGlobal((int)length);
        try
        {
            if (GetLogicalProcessorInformationEx(RelationProcessorCore, buffer, &length) == 0)
            {
                return null;
            }
            var classes = new List<byte>();
            for (uint offset = 0; offset + 10 <= length;)
            {
                // SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX: Relationship (4), Size (4), then
                // PROCESSOR_RELATIONSHIP: Flags (1), EfficiencyClass (1).
                var relationship = Marshal.ReadInt32(buffer, (int)offset);
                var size = (uint)Marshal.ReadInt32(buffer, (int)offset + 4);
                if (size == 0)
                {
                    return null;
                }
                if (relationship == RelationProcessorCore)
                {
                    classes.Add(Marshal.ReadByte(buffer, (int)offset + 9));
                }
                offset += size;
            }
            if (classes.Count == 0)
            {
                return null;
            }
            var highest = classes.Max();
            return classes.Distinct().Count() > 1
                ? new ProcessorCoreClasses(classes.Count, classes.Count(value => value == highest), classes.Count(value => value != highest))
                : new ProcessorCoreClasses(classes.Count, null, null);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// The fast graphics pass over the display driver rows under the Video key. It is advisory
    /// only; the SMART/system probe supplies the complete inventory.
    /// </summary>
    private static GraphicsAdapterInventory DetectGraphicsAdapterInventory()
    {
        try
        {
            using var root = LocalMachine();
            using var video = root.OpenSubKey(VideoPath, writable: false);
            if (video is null)
            {
                return WindowsGraphicsAdapterEnumeration.AdjudicateFast(WindowsGraphicsAdapterProbeOutcome.Missing, null, null, false);
            }

            var adapters = new List<HardwareDevice>();
            var partial = false;
            foreach (var adapterGuid in video.GetSubKeyNames())
            {
                try
                {
                    using var driver = video.OpenSubKey(adapterGuid + @"\0000", writable: false);
                    // A Video entry without its 0000 driver row names no adapter.
                    if (driver is null)
                    {
                        continue;
                    }
                    var memory = driver.GetValue("HardwareInformation.qwMemorySize") is long bytes && bytes > 0 ? (ulong)bytes : (ulong?)null;
                    adapters.Add(new HardwareDevice(
                        adapterGuid + @"\0000",
                        (driver.GetValue("DriverDesc") as string)?.Trim() ?? string.Empty,
                        Clean(driver.GetValue("ProviderName") as string),
                        Clean(driver.GetValue("DriverVersion") as string))
                    {
                        HardwareId = Clean(driver.GetValue("MatchingDeviceId") as string)?.ToUpperInvariant(),
                        DriverDate = Clean(driver.GetValue("DriverDate") as string),
                        DriverInf = Clean(driver.GetValue("InfPath") as string),
                        DriverSection = Clean(driver.GetValue("InfSection") as string),
                        AdapterMemoryBytes = memory,
                    });
                }
                catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
                {
                    partial = true;
                }
            }

            return WindowsGraphicsAdapterEnumeration.AdjudicateFast(WindowsGraphicsAdapterProbeOutcome.Enumerated, adapters.Count, adapters, partial);
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
        {
            return WindowsGraphicsAdapterEnumeration.AdjudicateFast(WindowsGraphicsAdapterProbeOutcome.DetectionError, null, null, false);
        }
    }

    /// <summary>
    /// The Windows build facts and the configured (not verified) Secure Boot, memory integrity,
    /// GPU scheduling and pending-restart signals.
    /// </summary>
    private static Dictionary<string, string> DetectCapabilities(OperatingSystemIdentity operatingSystem)
    {
        var capabilities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["WindowsBuild"] = operatingSystem.Version.Build.ToString(CultureInfo.InvariantCulture),
            ["WindowsRevision"] = Math.Max(operatingSystem.Version.Revision, 0).ToString(CultureInfo.InvariantCulture),
            ["DisplayVersion"] = Clean(ReadRegistryString(CurrentVersionPath, "DisplayVersion")) ?? "Unknown",
            ["EditionId"] = Clean(ReadRegistryString(CurrentVersionPath, "EditionID")) ?? "Unknown",
            ["FirmwareBootMode"] = ReadBootMode() ?? "Unknown",
        };
        if (ReadRegistryDword(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled") is { } secureBoot)
        {
            capabilities["SecureBootConfigured"] = (secureBoot == 1).ToString(CultureInfo.InvariantCulture);
        }
        capabilities["HvciConfigured"] = (ReadRegistryDword(
            @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled") == 1)
            .ToString(CultureInfo.InvariantCulture);
        if (ReadRegistryDword(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode") is { } hags)
        {
            capabilities["HagsRegistryMode"] = hags.ToString(CultureInfo.InvariantCulture);
        }
        capabilities["PendingReboot"] = DetectPendingReboot().ToString(CultureInfo.InvariantCulture);
        return capabilities;
    }

    /// <summary>Component servicing, Windows Update or a queued file rename waits for a restart.</summary>
    private static bool DetectPendingReboot()
    {
        using var root = LocalMachine();
        using var servicing = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending", writable: false);
        using var update = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired", writable: false);
        using var sessionManager = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager", writable: false);
        return servicing is not null || update is not null ||
            sessionManager?.GetValue("PendingFileRenameOperations") is string[] { Length: > 0 };
    }

    private static unsafe string? ReadBootMode()
    {
        int firmwareType;
        if (GetFirmwareType(&firmwareType) == 0)
        {
            return null;
        }
        return firmwareType switch
        {
            1 => "Legacy BIOS",
            2 => "UEFI",
            _ => null,
        };
    }

    /// <summary>Windows starts in safe mode when SM_CLEANBOOT is nonzero.</summary>
    private static bool DetectSafeMode() => GetSystemMetrics(SmCleanBoot) != 0;

    private const int SmCleanBoot = 67;

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern int GetSystemMetrics(int index);

    private static bool DetectElevation()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static unsafe ulong DetectPhysicalMemory()
    {
        var status = new MemoryStatusEx { Length = (uint)sizeof(MemoryStatusEx) };
        return GlobalMemoryStatusEx(&status) != 0 ? status.TotalPhysical : 0;
    }

    /// <summary>
    /// Network interfaces other than loopback and tunnels, each joined to its network class row by
    /// interface GUID; a row that is missing, ambiguous or without readable characteristics leaves
    /// the physical flag unknown.
    /// </summary>
    private static IReadOnlyList<NetworkAdapterProfile> DetectNetworkAdapters()
    {
        var registry = ReadNetworkRegistry();
        var adapters = new List<NetworkAdapterProfile>();
        foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (networkInterface.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            {
                continue;
            }
            registry.Rows.TryGetValue(networkInterface.Id, out var row);
            bool? isPhysical = row is { CharacteristicsKnown: true, IsAmbiguous: false } ? row.IsPhysical : null;
            long speed;
            try
            {
                speed = Math.Max(networkInterface.Speed, 0);
            }
            catch (NetworkInformationException)
            {
                speed = 0;
            }
            adapters.Add(new NetworkAdapterProfile(
                networkInterface.Id,
                Clean(networkInterface.Description) ?? networkInterface.Name,
                Clean(row?.Vendor) ?? "Unknown",
                Clean(row?.DriverVersion) ?? "Unknown",
                networkInterface.NetworkInterfaceType.ToString(),
                networkInterface.OperationalStatus.ToString(),
                speed,
                isPhysical,
                isPhysical == true && row is { IsHidden: false, IsFilter: false } &&
                    networkInterface.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211
                        or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT));
        }
        return adapters;
    }

    internal static NetworkRegistryReadResult ReadNetworkRegistry()
    {
        var source = new List<NetworkRegistrySourceRow>();
        string? incomplete = null;
        var processed = 0;
        try
        {
            using var root = LocalMachine();
            using var networkClass = root.OpenSubKey(NetworkClassPath, writable: false);
            if (networkClass is null)
            {
                return new NetworkRegistryReadResult(new Dictionary<string, NetworkRegistryData>(), false, "NetworkClassMissing", 0, MaximumNetworkClassRows);
            }
            foreach (var name in networkClass.GetSubKeyNames().Where(static name => name.Length == 4 && name.All(char.IsAsciiDigit)))
            {
                if (processed == MaximumNetworkClassRows)
                {
                    incomplete = "MaximumRowsReached";
                    break;
                }
                processed++;
                using var row = networkClass.OpenSubKey(name, writable: false);
                if (row?.GetValue("NetCfgInstanceId") is not string interfaceId)
                {
                    continue;
                }
                RegistryValueKind? kind = row.GetValueNames().Contains("Characteristics", StringComparer.OrdinalIgnoreCase)
                    ? row.GetValueKind("Characteristics")
                    : null;
                source.Add(new NetworkRegistrySourceRow(
                    interfaceId,
                    (row.GetValue("DriverDesc") as string) ?? string.Empty,
                    (row.GetValue("ProviderName") as string) ?? string.Empty,
                    (row.GetValue("DriverVersion") as string) ?? string.Empty,
                    row.GetValue("Characteristics")!,
                    kind));
            }
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
        {
            incomplete = "NetworkClassUnreadable";
        }
        return new NetworkRegistryReadResult(ClassifyNetworkRows(source), incomplete is null, incomplete!, processed, MaximumNetworkClassRows);
    }

    /// <summary>
    /// Characteristics bits decide physical, hidden and filter; two rows naming one interface make
    /// it ambiguous.
    /// </summary>
    internal static IReadOnlyDictionary<string, NetworkRegistryData> ClassifyNetworkRows(IEnumerable<NetworkRegistrySourceRow> rows)
    {
        var result = new Dictionary<string, NetworkRegistryData>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            var known = row.CharacteristicsKind == RegistryValueKind.DWord && row.Characteristics is int;
            var flags = known ? (int)row.Characteristics : 0;
            var data = new NetworkRegistryData(
                row.Name,
                row.Vendor,
                row.DriverVersion,
                (flags & NetworkComponentPhysical) != 0,
                (flags & NetworkComponentHidden) != 0,
                (flags & (NetworkComponentFilter | NetworkComponentLightweightFilter)) != 0,
                CharacteristicsKnown: known);
            result[row.InterfaceId] = result.ContainsKey(row.InterfaceId) ? data with { IsAmbiguous = true } : data;
        }
        return result;
    }

    private async ValueTask<StorageInventory> DetectStorageAsync(CancellationToken cancellationToken)
    {
        var data = await RunProbeAsync<StorageProbeData>(StorageProbeScript, cancellationToken).ConfigureAwait(false);
        if (data?.Disks is null || data.Volumes is null)
        {
            return new StorageInventory([], [], Failed) { Backend = ProbeBackend };
        }
        var disks = data.Disks.Where(static disk => disk is not null).Select(static disk => disk with
        {
            FriendlyName = disk.FriendlyName ?? string.Empty,
            Manufacturer = disk.Manufacturer ?? string.Empty,
            Model = disk.Model ?? string.Empty,
            BusType = disk.BusType ?? "Unknown",
            MediaType = disk.MediaType ?? "Unknown",
            PartitionStyle = disk.PartitionStyle ?? "Unknown",
            HealthStatus = disk.HealthStatus ?? "Unknown",
            OperationalStatus = disk.OperationalStatus ?? "Unknown",
        }).ToArray();
        var volumes = data.Volumes.Where(static volume => volume is not null).Select(static volume => volume with
        {
            DriveLetter = volume.DriveLetter ?? string.Empty,
            FileSystem = volume.FileSystem ?? string.Empty,
            HealthStatus = volume.HealthStatus ?? "Unknown",
            OperationalStatus = volume.OperationalStatus ?? "Unknown",
        }).ToArray();
        return new StorageInventory(disks, volumes, Succeeded) { Backend = ProbeBackend };
    }

    /// <summary>
    /// Runs the SMART/system probe. When it fails, the smaller firmware probe still tries to supply
    /// the baseboard and BIOS.
    /// </summary>
    private async ValueTask<SmartSystemInventory> DetectSmartSystemAsync(CancellationToken cancellationToken)
    {
        var data = await RunProbeAsync<SmartSystemProbeData>(SmartSystemProbeScript, cancellationToken).ConfigureAwait(false);
        if (data is null)
        {
            var firmware = await DetectFirmwareAsync(cancellationToken).ConfigureAwait(false);
            return SmartSystemInventory.Unavailable(
                    Failed,
                    WindowsGraphicsAdapterEnumeration.AdjudicateDetailed(null, null, null)) with
                {
                    Firmware = firmware.Firmware,
                    Backend = ProbeBackend,
                };
        }

        return new SmartSystemInventory(
            data.ComputerIdentity,
            data.ProcessorTopology,
            ToFirmware(data.Firmware),
            (data.MemoryModules ?? []).Where(static module => module is not null).Select(ToMemoryModule).ToArray(),
            WindowsGraphicsAdapterEnumeration.AdjudicateDetailed(
                data.VideoControllerEnumerationStatus,
                data.VideoControllerRawCount,
                data.VideoControllers),
            data.BitLockerProtectionStatus,
            Succeeded)
        {
            Backend = ProbeBackend,
        };
    }

    private async ValueTask<FirmwareInventory> DetectFirmwareAsync(CancellationToken cancellationToken)
    {
        var data = await RunProbeAsync<SmartFirmwareData>(FirmwareProbeScript, cancellationToken).ConfigureAwait(false);
        return ToFirmware(data) is { } firmware
            ? new FirmwareInventory(firmware, Succeeded) { Backend = ProbeBackend }
            : FirmwareInventory.Unavailable(Failed) with { Backend = ProbeBackend };
    }

    /// <summary>
    /// Runs one probe script in Windows PowerShell and reads its JSON; a failed run, stderr output
    /// or unreadable JSON gives null. Cancellation propagates.
    /// </summary>
    private async ValueTask<T?> RunProbeAsync<T>(string script, CancellationToken cancellationToken)
        where T : class
    {
        WindowsCommandResult result;
        try
        {
            result = await _commands.RunAsync(
                Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
                ["-NoLogo", "-NoProfile", "-NonInteractive", "-Command", script],
                cancellationToken).ConfigureAwait(false);
        }
        catch (Win32Exception)
        {
            return null;
        }
        if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<T>(result.StandardOutput.Trim(), ProbeJson);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static FirmwareProfile? ToFirmware(SmartFirmwareData? data)
    {
        if (data is null)
        {
            return null;
        }
        DateTimeOffset? released = DateTimeOffset.TryParse(data.BiosReleaseDate, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date)
            ? date
            : null;
        var firmware = new FirmwareProfile(
            Clean(data.MotherboardManufacturer),
            Clean(data.MotherboardProduct),
            Clean(data.MotherboardVersion),
            Clean(data.BiosManufacturer),
            Clean(data.BiosVersion),
            released)
        {
            BootMode = ReadBootMode(),
        };
        return firmware is { MotherboardManufacturer: null, MotherboardProduct: null, BiosManufacturer: null, BiosVersion: null }
            ? null
            : firmware;
    }

    private static MemoryModuleProfile ToMemoryModule(SmartMemoryModuleData module) =>
        new(
            Clean(module.DeviceLocator) ?? "Unknown",
            Clean(module.Manufacturer) ?? "Unknown",
            Clean(module.PartNumber) ?? "Unknown",
            module.CapacityBytes,
            module.ConfiguredSpeedMegatransfers is > 0 ? module.ConfiguredSpeedMegatransfers : null,
            module.RatedSpeedMegatransfers is > 0 ? module.RatedSpeedMegatransfers : null)
        {
            // SMBIOS type 17 memory type and form factor codes.
            MemoryType = module.SmbiosMemoryType switch
            {
                20 => "DDR",
                21 => "DDR2",
                24 => "DDR3",
                26 => "DDR4",
                27 => "LPDDR",
                28 => "LPDDR2",
                29 => "LPDDR3",
                30 => "LPDDR4",
                34 => "DDR5",
                35 => "LPDDR5",
                _ => null,
            },
            FormFactor = module.FormFactor switch
            {
                8 => "DIMM",
                12 => "SODIMM",
                13 => "SRIMM",
                _ => null,
            },
        };

    private static SystemProfile ApplyStorageInventory(SystemProfile profile, StorageInventory storage)
    {
        var capabilities = CopyCapabilities(profile);
        capabilities["StorageProbeStatus"] = storage.Status;
        return storage.Status == Succeeded
            ? profile with { StorageDisks = storage.Disks, StorageVolumes = storage.Volumes, Capabilities = capabilities }
            : profile with { Capabilities = capabilities };
    }

    /// <summary>
    /// Lays the SMART/system result over the profile: identity, chassis, processor, firmware,
    /// memory modules, BitLocker and the reconciled graphics adapters. A failed probe keeps what
    /// the profile already had.
    /// </summary>
    private static SystemProfile ApplySmartSystemInventory(SystemProfile profile, SmartSystemInventory smart)
    {
        var capabilities = CopyCapabilities(profile);
        capabilities["SmartSystemProbeStatus"] = smart.Status;
        capabilities["FirmwareProbeStatus"] = smart.Firmware is not null ? Succeeded : Failed;
        var reconciliation = WindowsGraphicsAdapterEnumeration.Reconcile(profile.GraphicsAdapters, smart.GraphicsAdapters);
        capabilities[GraphicsAdapterEnumerationStatusContract.CapabilityKey] = GraphicsAdapterEnumerationStatusContract.Serialize(reconciliation.Status);
        if (smart.Status != Succeeded)
        {
            return profile with
            {
                Firmware = smart.Firmware ?? profile.Firmware,
                GraphicsAdapters = reconciliation.Adapters,
                Capabilities = capabilities,
            };
        }

        capabilities["BitLockerProtectionStatus"] = smart.BitLockerProtectionStatus switch
        {
            1 => "Protected",
            0 => "Unprotected",
            _ => "Unknown",
        };
        var identity = profile.ComputerIdentity;
        if (smart.ComputerIdentity is { } smartIdentity)
        {
            var chassis = ChassisName(smartIdentity.ChassisTypes);
            identity = new ComputerIdentityProfile(
                Clean(smartIdentity.Manufacturer) ?? identity?.Manufacturer,
                Clean(smartIdentity.Model) ?? identity?.Model,
                chassis.Name ?? identity?.ChassisType ?? "Unknown",
                chassis.Portable ?? identity?.IsPortable,
                identity?.AccountType)
            {
                SystemFamily = Clean(smartIdentity.SystemFamily) ?? identity?.SystemFamily,
            };
            capabilities["ChassisType"] = identity.ChassisType ?? "Unknown";
        }

        return profile with
        {
            ComputerIdentity = identity,
            ProcessorTopology = smart.ProcessorTopology is null ? profile.ProcessorTopology : CreateProcessorTopology(smart.ProcessorTopology),
            Firmware = smart.Firmware ?? profile.Firmware,
            MemoryModules = smart.MemoryModules.Count > 0 ? smart.MemoryModules : profile.MemoryModules,
            GraphicsAdapters = reconciliation.Adapters,
            Capabilities = capabilities,
        };
    }

    /// <summary>
    /// The first SMBIOS chassis type Windows reports, named, with whether it is a portable form.
    /// </summary>
    private static (string? Name, bool? Portable) ChassisName(IReadOnlyList<int>? chassisTypes)
    {
        foreach (var type in chassisTypes ?? [])
        {
            (string? Name, bool? Portable) chassis = type switch
            {
                3 => ("Desktop", false),
                4 => ("Low Profile Desktop", false),
                5 => ("Pizza Box", false),
                6 => ("Mini Tower", false),
                7 => ("Tower", false),
                8 => ("Portable", true),
                9 => ("Laptop", true),
                10 => ("Notebook", true),
                11 => ("Hand Held", true),
                13 => ("All in One", false),
                14 => ("Sub Notebook", true),
                15 => ("Space-Saving", false),
                16 => ("Lunch Box", false),
                17 => ("Main Server Chassis", false),
                23 => ("Rack Mount Chassis", false),
                24 => ("Sealed-Case PC", false),
                30 => ("Tablet", true),
                31 => ("Convertible", true),
                32 => ("Detachable", true),
                35 => ("Mini PC", false),
                36 => ("Stick PC", false),
                _ => (null, null),
            };
            if (chassis.Name is not null)
            {
                return chassis;
            }
        }
        return (null, null);
    }

    /// <summary>Reads each disk's write cache with its own identity and timestamps, in order.</summary>
    private static IReadOnlyList<StorageDiskProfile> ObserveStorageWriteCaches(
        IReadOnlyList<StorageDiskProfile> disks,
        Func<StorageDiskReadIdentity, Func<DateTimeOffset>, StorageWriteCacheObservation> read,
        Func<DateTimeOffset> clock,
        CancellationToken cancellationToken)
    {
        var observed = new List<StorageDiskProfile>(disks.Count);
        foreach (var disk in disks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var identity = new StorageDiskReadIdentity(disk.Number, @"\\.\PhysicalDrive" + disk.Number.ToString(CultureInfo.InvariantCulture));
            observed.Add(disk with { ReadIdentity = identity, WriteCacheObservation = read(identity, clock) });
        }
        return observed;
    }

    /// <summary>
    /// Succeeded when every disk's descriptor was acquired on the disk it names, Partial when some
    /// were, and Failed when none were.
    /// </summary>
    private static SystemProfile ApplyStorageWriteCacheStatus(SystemProfile profile, IReadOnlyList<StorageDiskProfile> disks)
    {
        var acquired = disks.Count(static disk => disk.WriteCacheObservation is { DescriptorAcquired: true } observation &&
            observation.Status is StorageWriteCacheReadStatus.Acquired or StorageWriteCacheReadStatus.AcquiredWithUnknownFields);
        var capabilities = CopyCapabilities(profile);
        capabilities["StorageWriteCacheStatus"] = acquired == disks.Count ? Succeeded : acquired > 0 ? "Partial" : Failed;
        return profile with { Capabilities = capabilities };
    }

    private static Dictionary<string, string> CopyCapabilities(SystemProfile profile) =>
        new(profile.Capabilities, StringComparer.OrdinalIgnoreCase);

    private static RegistryKey LocalMachine() =>
        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    private static string? ReadRegistryString(string path, string name)
    {
        try
        {
            using var root = LocalMachine();
            using var key = root.OpenSubKey(path, writable: false);
            return key?.GetValue(name) as string;
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private static int? ReadRegistryDword(string path, string name)
    {
        try
        {
            using var root = LocalMachine();
            using var key = root.OpenSubKey(path, writable: false);
            return key?.GetValue(name) is int value ? value : null;
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
