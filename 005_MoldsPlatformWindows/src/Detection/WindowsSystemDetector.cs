/*
 * Builds a `SystemProfile` for Windows 10 build 19041 or later in two stages. `DetectFast` fills
 * the profile synchronously from registry reads, kernel32 calls and .NET network and runtime APIs,
 * and marks the storage, SMART/system, firmware and peripheral probe statuses as Deferred.
 * `DetectDetailedAsync` takes that fast profile, runs the storage and SMART/system PowerShell
 * probes concurrently, and merges their results into it: storage first, then SMART/system.
 * `DetectStorageDetailsAsync` re-runs only the storage probe, adds a write-cache observation for
 * each disk, and merges both into a given profile. `DetectAsync` is simply the fast stage followed
 * by the detailed stage.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Interop;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Detection;

[SupportedOSPlatform("windows10.0.19041")]
public sealed partial class WindowsSystemDetector : ISystemDetector
{
    private const string CurrentVersionPath =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private const string CpuPath =
        @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
    private const string BiosRegistryPath =
        @"HARDWARE\DESCRIPTION\System\BIOS";
    private const string VideoPath =
        @"SYSTEM\CurrentControlSet\Control\Video";
    private const string NetworkClassPath =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
    /// <summary>
    /// The four network-component values below are distinct powers of two (bits 2, 3, 10 and 18),
    /// so each can be tested or combined independently in one bitmask.
    /// </summary>
    private const int NetworkComponentPhysical = 4;
    private const int NetworkComponentHidden = 8;
    private const int NetworkComponentFilter = 1024;
    private const int NetworkComponentLightweightFilter = 262144;
    /// <summary>
    /// Outputs compact JSON with `disks` and `volumes` arrays. A `Get-PhysicalDisk` row is attached
    /// to a `Get-Disk` row only when the pairing is unambiguous, and unattached disks report
    /// mediaType `Unknown`. An identity is "format:UniqueId", built only for an integral
    /// UniqueIdFormat of 0, 1, 2, 3 or 8 and a non-blank UniqueId with no NUL character. A pair
    /// matches only when that identity occurs once among disks and once among physical disks, the
    /// disk number is unique, both bus types are 1–13 or 17 and equal, and both sizes are integral,
    /// positive and equal.
    /// </summary>
    private const string StorageProbeScript = "$ErrorActionPreference = 'Stop'\r\n" +
        "$ProgressPreference = 'SilentlyContinue'\r\n" +
        "$WarningPreference = 'SilentlyContinue'\r\n" +
        "[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false)\r\n" +
        "\r\n" +
        "function Get-MoldsStorageIdentity($row) {\r\n" +
        "    $format = $row.UniqueIdFormat\r\n" +
        "    $integral = ($format -is [byte]) -or ($format -is [uint16]) -or ($format -is [int16]) -or\r\n" +
        "        ($format -is [uint32]) -or ($format -is [int32]) -or ($format -is [uint64]) -or ($format -is [int64])\r\n" +
        "    if (-not $integral -or $format -notin @(0,1,2,3,8) -or\r\n" +
        "        $row.UniqueId -isnot [string] -or [string]::IsNullOrWhiteSpace($row.UniqueId) -or\r\n" +
        "        $row.UniqueId.Contains([char]0)) { return $null }\r\n" +
        "    return $format.ToString([Globalization.CultureInfo]::InvariantCulture) + ':' + $row.UniqueId\r\n" +
        "}\r\n" +
        "function Test-MoldsStorageBus($bus) {\r\n" +
        "    return (($bus -is [byte]) -or ($bus -is [uint16]) -or ($bus -is [int16]) -or\r\n" +
        "        ($bus -is [uint32]) -or ($bus -is [int32]) -or ($bus -is [uint64]) -or\r\n" +
        "        ($bus -is [int64]) -or ($bus -is [enum])) -and (($bus -ge 1 -and $bus -le 13) -or $bus -eq 17)\r\n" +
        "}\r\n" +
        "$physicalRows = @(Get-PhysicalDisk)\r\n" +
        "$diskRows = @(Get-Disk)\r\n" +
        "$physicalByIdentity = [Collections.Generic.Dictionary[string,object]]::new([StringComparer]::Ordinal)\r\n" +
        "$diskIdentityCounts = [Collections.Generic.Dictionary[string,int]]::new([StringComparer]::Ordinal)\r\n" +
        "$diskNumberCounts = @{}\r\n" +
        "foreach ($row in $physicalRows) {\r\n" +
        "    $identity = Get-MoldsStorageIdentity $row\r\n" +
        "    if ($null -ne $identity) {\r\n" +
        "        if ($physicalByIdentity.ContainsKey($identity)) { $physicalByIdentity[$identity].Count++ }\r\n" +
        "        else { $physicalByIdentity[$identity] = [pscustomobject]@{ Row=$row; Count=1 } }\r\n" +
        "    }\r\n" +
        "}\r\n" +
        "foreach ($row in $diskRows) {\r\n" +
        "    $identity = Get-MoldsStorageIdentity $row\r\n" +
        "    if ($null -ne $identity) {\r\n" +
        "        if ($diskIdentityCounts.ContainsKey($identity)) { $diskIdentityCounts[$identity]++ }\r\n" +
        "        else { $diskIdentityCounts[$identity] = 1 }\r\n" +
        "    }\r\n" +
        "    $number = $row.Number\r\n" +
        "    if (($number -is [byte] -or $number -is [uint16] -or $number -is [int16] -or\r\n" +
        "        $number -is [uint32] -or $number -is [int32] -or $number -is [uint64] -or $number -is [int64]) -and\r\n" +
        "        $number -ge 0 -and $number -le [uint32]::MaxValue) {\r\n" +
        "        $numberKey = $number.ToString([Globalization.CultureInfo]::InvariantCulture)\r\n" +
        "        if ($diskNumberCounts.ContainsKey($numberKey)) { $diskNumberCounts[$numberKey]++ }\r\n" +
        "        else { $diskNumberCounts[$numberKey] = 1 }\r\n" +
        "    }\r\n" +
        "}\r\n" +
        "$disks = @($diskRows | ForEach-Object {\r\n" +
        "    $physical = $null\r\n" +
        "    $identity = Get-MoldsStorageIdentity $_\r\n" +
        "    $number = $_.Number\r\n" +
        "    $numberKey = if ($null -ne $number) { $number.ToString() } else { '' }\r\n" +
        "    if ($null -ne $identity -and $diskIdentityCounts[$identity] -eq 1 -and\r\n" +
        "        $diskNumberCounts[$numberKey] -eq 1 -and $physicalByIdentity.ContainsKey($identity)) {\r\n" +
        "        $candidate = $physicalByIdentity[$identity]\r\n" +
        "        $size = $_.Size\r\n" +
        "        $sizeIntegral = ($size -is [byte]) -or ($size -is [uint16]) -or ($size -is [int16]) -or\r\n" +
        "            ($size -is [uint32]) -or ($size -is [int32]) -or ($size -is [uint64]) -or ($size -is [int64])\r\n" +
        "        $physicalSize = $candidate.Row.Size\r\n" +
        "        $physicalSizeIntegral = ($physicalSize -is [byte]) -or ($physicalSize -is [uint16]) -or\r\n" +
        "            ($physicalSize -is [int16]) -or ($physicalSize -is [uint32]) -or ($physicalSize -is [int32]) -or\r\n" +
        "            ($physicalSize -is [uint64]) -or ($physicalSize -is [int64])\r\n" +
        "        if ($candidate.Count -eq 1 -and (Test-MoldsStorageBus $_.BusType) -and\r\n" +
        "            (Test-MoldsStorageBus $candidate.Row.BusType) -and $_.BusType -eq $candidate.Row.BusType -and\r\n" +
        "            $sizeIntegral -and $physicalSizeIntegral -and $size -gt 0 -and $size -eq $physicalSize) {\r\n" +
        "            $physical = $candidate.Row\r\n" +
        "        }\r\n" +
        "    }\r\n" +
        "    $manufacturer = [string]$_.Manufacturer\r\n" +
        "    $model = [string]$_.Model\r\n" +
        "    $mediaType = 'Unknown'\r\n" +
        "    if ($null -ne $physical) {\r\n" +
        "        if ([string]::IsNullOrWhiteSpace($manufacturer)) { $manufacturer = [string]$physical.Manufacturer }\r\n" +
        "        if ([string]::IsNullOrWhiteSpace($model)) { $model = [string]$physical.Model }\r\n" +
        "        $mediaType = [string]$physical.MediaType\r\n" +
        "    }\r\n" +
        "    [pscustomobject]@{\r\n" +
        "        number = [uint32]$_.Number\r\n" +
        "        friendlyName = ([string]$_.FriendlyName).Trim()\r\n" +
        "        manufacturer = if ([string]::IsNullOrWhiteSpace($manufacturer)) { $null } else { $manufacturer.Trim() }\r\n" +
        "        model = if ([string]::IsNullOrWhiteSpace($model)) { $null } else { $model.Trim() }\r\n" +
        "        busType = [string]$_.BusType\r\n" +
        "        mediaType = $mediaType\r\n" +
        "        physicalDiskMatched = [bool]($null -ne $physical)\r\n" +
        "        partitionStyle = [string]$_.PartitionStyle\r\n" +
        "        healthStatus = [string]$_.HealthStatus\r\n" +
        "        operationalStatus = [string]($_.OperationalStatus -join ',')\r\n" +
        "        sizeBytes = [uint64]$_.Size\r\n" +
        "        isBoot = [bool]$_.IsBoot\r\n" +
        "        isSystem = [bool]$_.IsSystem\r\n" +
        "        isReadOnly = [bool]$_.IsReadOnly\r\n" +
        "        isOffline = [bool]$_.IsOffline\r\n" +
        "    }\r\n" +
        "})\r\n" +
        "\r\n" +
        "$systemLetter = $env:SystemDrive.TrimEnd(':')\r\n" +
        "$volumes = @(Get-Partition | Where-Object {\r\n" +
        "    $candidateLetter = [string]$_.DriveLetter\r\n" +
        "    (-not [string]::IsNullOrWhiteSpace($candidateLetter)) -and ($candidateLetter[0] -ne [char]0)\r\n" +
        "} | ForEach-Object {\r\n" +
        "    $partition = $_\r\n" +
        "    $volume = $partition | Get-Volume -ErrorAction SilentlyContinue\r\n" +
        "    if ($null -ne $volume) {\r\n" +
        "        $letter = [string]$partition.DriveLetter\r\n" +
        "        [pscustomobject]@{\r\n" +
        "            driveLetter = $letter\r\n" +
        "            fileSystem = [string]$volume.FileSystem\r\n" +
        "            healthStatus = [string]$volume.HealthStatus\r\n" +
        "            operationalStatus = [string]($volume.OperationalStatus -join ',')\r\n" +
        "            sizeBytes = [uint64]$volume.Size\r\n" +
        "            sizeRemainingBytes = [uint64]$volume.SizeRemaining\r\n" +
        "            diskNumber = [uint32]$partition.DiskNumber\r\n" +
        "            partitionNumber = [uint32]$partition.PartitionNumber\r\n" +
        "            isSystemVolume = [bool]($letter -eq $systemLetter)\r\n" +
        "        }\r\n" +
        "    }\r\n" +
        "})\r\n" +
        "\r\n" +
        "[pscustomobject]@{\r\n" +
        "    disks = $disks\r\n" +
        "    volumes = $volumes\r\n" +
        "} | ConvertTo-Json -Depth 4 -Compress";
    /// <summary>
    /// Outputs one compact JSON object (depth 5) with computer identity, processor topology,
    /// firmware, memory modules, video controllers and BitLocker status. Core and logical-processor
    /// counts are summed across all `Win32_Processor` rows, and clock speed is their maximum; for
    /// example, two sockets of 8 cores give 16. Manufacturer and cache sizes come from the first
    /// processor only. A failed video query yields an empty list, a null raw count and
    /// `DetectionError`, without failing the script. A failed BitLocker query for the system drive
    /// yields null. Text fields are trimmed, and blanks become null.
    /// </summary>
    private const string SmartSystemProbeScript = "$ErrorActionPreference = 'Stop'\r\n" +
        "$ProgressPreference = 'SilentlyContinue'\r\n" +
        "$WarningPreference = 'SilentlyContinue'\r\n" +
        "[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false)\r\n" +
        "\r\n" +
        "function Convert-ToCleanText([object]$value) {\r\n" +
        "    if ($null -eq $value) { return $null }\r\n" +
        "    $text = ([string]$value).Trim()\r\n" +
        "    if ([string]::IsNullOrWhiteSpace($text)) { return $null }\r\n" +
        "    return $text\r\n" +
        "}\r\n" +
        "\r\n" +
        "$computer = Get-CimInstance -ClassName Win32_ComputerSystem | Select-Object -First 1\r\n" +
        "$enclosure = Get-CimInstance -ClassName Win32_SystemEnclosure | Select-Object -First 1\r\n" +
        "$baseBoard = Get-CimInstance -ClassName Win32_BaseBoard | Select-Object -First 1\r\n" +
        "$bios = Get-CimInstance -ClassName Win32_BIOS | Select-Object -First 1\r\n" +
        "$processors = @(Get-CimInstance -ClassName Win32_Processor)\r\n" +
        "$processor = $processors | Select-Object -First 1\r\n" +
        "$physicalCoreCount = ($processors | Measure-Object -Property NumberOfCores -Sum).Sum\r\n" +
        "$logicalProcessorCount = ($processors | Measure-Object -Property NumberOfLogicalProcessors -Sum).Sum\r\n" +
        "$maximumClockMegahertz = ($processors | Measure-Object -Property MaxClockSpeed -Maximum).Maximum\r\n" +
        "$modules = @(Get-CimInstance -ClassName Win32_PhysicalMemory | ForEach-Object {\r\n" +
        "    [pscustomobject]@{\r\n" +
        "        deviceLocator = (Convert-ToCleanText $_.DeviceLocator)\r\n" +
        "        manufacturer = (Convert-ToCleanText $_.Manufacturer)\r\n" +
        "        partNumber = (Convert-ToCleanText $_.PartNumber)\r\n" +
        "        capacityBytes = [uint64]$_.Capacity\r\n" +
        "        configuredSpeedMegatransfers = if ($null -eq $_.ConfiguredClockSpeed) { $null } else { [uint32]$_.ConfiguredClockSpeed }\r\n" +
        "        ratedSpeedMegatransfers = if ($null -eq $_.Speed) { $null } else { [uint32]$_.Speed }\r\n" +
        "        smbiosMemoryType = if ($null -eq $_.SMBIOSMemoryType) { $null } else { [uint32]$_.SMBIOSMemoryType }\r\n" +
        "        formFactor = if ($null -eq $_.FormFactor) { $null } else { [uint32]$_.FormFactor }\r\n" +
        "    }\r\n" +
        "})\r\n" +
        "\r\n" +
        "$videoControllers = @()\r\n" +
        "$videoControllerEnumerationStatus = 'DetectionError'\r\n" +
        "$videoControllerRawCount = $null\r\n" +
        "try {\r\n" +
        "    $rawVideoControllers = @(\r\n" +
        "        Get-CimInstance `\r\n" +
        "            -ClassName Win32_VideoController `\r\n" +
        "            -ErrorAction Stop\r\n" +
        "    )\r\n" +
        "    $videoControllerRawCount = $rawVideoControllers.Count\r\n" +
        "    $videoControllers = @($rawVideoControllers | ForEach-Object {\r\n" +
        "        $driverDate = $null\r\n" +
        "        if ($null -ne $_.DriverDate) {\r\n" +
        "            $driverDate = ([datetime]$_.DriverDate).ToUniversalTime().ToString('yyyy-MM-dd')\r\n" +
        "        }\r\n" +
        "\r\n" +
        "        [pscustomobject]@{\r\n" +
        "            pnpDeviceId = (Convert-ToCleanText $_.PNPDeviceID)\r\n" +
        "            name = (Convert-ToCleanText $_.Name)\r\n" +
        "            vendor = (Convert-ToCleanText $_.AdapterCompatibility)\r\n" +
        "            driverVersion = (Convert-ToCleanText $_.DriverVersion)\r\n" +
        "            driverDate = $driverDate\r\n" +
        "            infFilename = (Convert-ToCleanText $_.InfFilename)\r\n" +
        "            videoProcessor = (Convert-ToCleanText $_.VideoProcessor)\r\n" +
        "            installedDisplayDrivers = (Convert-ToCleanText $_.InstalledDisplayDrivers)\r\n" +
        "            status = (Convert-ToCleanText $_.Status)\r\n" +
        "            adapterMemoryBytes = if ($null -eq $_.AdapterRAM) { $null } else { [uint64]$_.AdapterRAM }\r\n" +
        "        }\r\n" +
        "    })\r\n" +
        "    $videoControllerEnumerationStatus = 'Complete'\r\n" +
        "} catch {\r\n" +
        "    $videoControllers = @()\r\n" +
        "    $videoControllerRawCount = $null\r\n" +
        "    $videoControllerEnumerationStatus = 'DetectionError'\r\n" +
        "}\r\n" +
        "\r\n" +
        "$bitLockerProtectionStatus = $null\r\n" +
        "try {\r\n" +
        "    $systemVolume = Get-CimInstance `\r\n" +
        "        -Namespace 'root/CIMV2/Security/MicrosoftVolumeEncryption' `\r\n" +
        "        -ClassName Win32_EncryptableVolume `\r\n" +
        "        -Filter (\"DriveLetter='\" + $env:SystemDrive + \"'\") `\r\n" +
        "        -ErrorAction Stop | Select-Object -First 1\r\n" +
        "    if ($null -ne $systemVolume -and $null -ne $systemVolume.ProtectionStatus) {\r\n" +
        "        $bitLockerProtectionStatus = [uint32]$systemVolume.ProtectionStatus\r\n" +
        "    }\r\n" +
        "} catch {\r\n" +
        "    $bitLockerProtectionStatus = $null\r\n" +
        "}\r\n" +
        "\r\n" +
        "$releaseDate = $null\r\n" +
        "if ($null -ne $bios -and $null -ne $bios.ReleaseDate) {\r\n" +
        "    try { $releaseDate = ([datetime]$bios.ReleaseDate).ToUniversalTime().ToString('o') } catch { $releaseDate = $null }\r\n" +
        "}\r\n" +
        "\r\n" +
        "[pscustomobject]@{\r\n" +
        "    computerIdentity = [pscustomobject]@{\r\n" +
        "        manufacturer = (Convert-ToCleanText $computer.Manufacturer)\r\n" +
        "        model = (Convert-ToCleanText $computer.Model)\r\n" +
        "        systemFamily = (Convert-ToCleanText $computer.SystemFamily)\r\n" +
        "        chassisTypes = @($enclosure.ChassisTypes | ForEach-Object { [int]$_ })\r\n" +
        "        partOfDomain = [bool]$computer.PartOfDomain\r\n" +
        "    }\r\n" +
        "    processorTopology = [pscustomobject]@{\r\n" +
        "        manufacturer = (Convert-ToCleanText $processor.Manufacturer)\r\n" +
        "        physicalCoreCount = if ($null -eq $physicalCoreCount) { $null } else { [int]$physicalCoreCount }\r\n" +
        "        logicalProcessorCount = if ($null -eq $logicalProcessorCount) { $null } else { [int]$logicalProcessorCount }\r\n" +
        "        maximumClockMegahertz = if ($null -eq $maximumClockMegahertz) { $null } else { [uint32]$maximumClockMegahertz }\r\n" +
        "        l2CacheKilobytes = if ($null -eq $processor.L2CacheSize) { $null } else { [uint32]$processor.L2CacheSize }\r\n" +
        "        l3CacheKilobytes = if ($null -eq $processor.L3CacheSize) { $null } else { [uint32]$processor.L3CacheSize }\r\n" +
        "    }\r\n" +
        "    firmware = [pscustomobject]@{\r\n" +
        "        motherboardManufacturer = (Convert-ToCleanText $baseBoard.Manufacturer)\r\n" +
        "        motherboardProduct = (Convert-ToCleanText $baseBoard.Product)\r\n" +
        "        motherboardVersion = (Convert-ToCleanText $baseBoard.Version)\r\n" +
        "        biosManufacturer = (Convert-ToCleanText $bios.Manufacturer)\r\n" +
        "        biosVersion = (Convert-ToCleanText $bios.SMBIOSBIOSVersion)\r\n" +
        "        biosReleaseDate = $releaseDate\r\n" +
        "    }\r\n" +
        "    memoryModules = $modules\r\n" +
        "    videoControllerEnumerationStatus = $videoControllerEnumerationStatus\r\n" +
        "    videoControllerRawCount = $videoControllerRawCount\r\n" +
        "    videoControllers = $videoControllers\r\n" +
        "    bitLockerProtectionStatus = $bitLockerProtectionStatus\r\n" +
        "} | ConvertTo-Json -Depth 5 -Compress";
    /// <summary>
    /// Repeats the firmware section of the SMART/system script as a flat JSON object, so
    /// motherboard and BIOS details can be read without the heavier queries. The BIOS release date
    /// is converted to UTC in round-trip ("o") format, or null if it is missing or fails to
    /// convert.
    /// </summary>
    private const string FirmwareProbeScript = "$ErrorActionPreference = 'Stop'\r\n" +
        "$ProgressPreference = 'SilentlyContinue'\r\n" +
        "$WarningPreference = 'SilentlyContinue'\r\n" +
        "[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false)\r\n" +
        "\r\n" +
        "function Convert-ToCleanText([object]$value) {\r\n" +
        "    if ($null -eq $value) { return $null }\r\n" +
        "    $text = ([string]$value).Trim()\r\n" +
        "    if ([string]::IsNullOrWhiteSpace($text)) { return $null }\r\n" +
        "    return $text\r\n" +
        "}\r\n" +
        "\r\n" +
        "$baseBoard = Get-CimInstance -ClassName Win32_BaseBoard | Select-Object -First 1\r\n" +
        "$bios = Get-CimInstance -ClassName Win32_BIOS | Select-Object -First 1\r\n" +
        "$releaseDate = $null\r\n" +
        "if ($null -ne $bios -and $null -ne $bios.ReleaseDate) {\r\n" +
        "    try { $releaseDate = ([datetime]$bios.ReleaseDate).ToUniversalTime().ToString('o') } catch { $releaseDate = $null }\r\n" +
        "}\r\n" +
        "\r\n" +
        "[pscustomobject]@{\r\n" +
        "    motherboardManufacturer = (Convert-ToCleanText $baseBoard.Manufacturer)\r\n" +
        "    motherboardProduct = (Convert-ToCleanText $baseBoard.Product)\r\n" +
        "    motherboardVersion = (Convert-ToCleanText $baseBoard.Version)\r\n" +
        "    biosManufacturer = (Convert-ToCleanText $bios.Manufacturer)\r\n" +
        "    biosVersion = (Convert-ToCleanText $bios.SMBIOSBIOSVersion)\r\n" +
        "    biosReleaseDate = $releaseDate\r\n" +
        "} | ConvertTo-Json -Compress";
    private const string CimV2Namespace = @"root\cimv2";
    private const string StorageNamespace = @"root\Microsoft\Windows\Storage";
    private const string VolumeEncryptionNamespace =
        @"root\CIMV2\Security\MicrosoftVolumeEncryption";
    private const int MaximumNetworkClassRows = 1024;
    /// <summary>
    /// Internal so that other types in this assembly can read or write the same capability key; the
    /// fast stage sets it to Deferred.
    /// </summary>
    internal const string PeripheralProbeStatusKey = "PeripheralProbeStatus";

    /// <summary>
    /// Returns a nonzero Win32 BOOL on success; per the Win32 contract, the structure's length
    /// field must be set before the call.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern unsafe int GlobalMemoryStatusEx(
        MemoryStatusEx* buffer);

    /// <summary>
    /// Returns a nonzero Win32 BOOL on success and fills the structure with the AC line and battery
    /// state.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern unsafe int GetSystemPowerStatus(
        SystemPowerStatus* status);

    /// <summary>
    /// Takes a raw `nint` buffer and an in/out length, so callers can first ask for the required
    /// size and then allocate and call again.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true)]
    internal static extern unsafe int GetLogicalProcessorInformationEx(
        int relationshipType,
        nint buffer,
        uint* returnedLength);

    /// <summary>
    /// Writes the firmware type as an integer through the pointer and returns a nonzero Win32 BOOL
    /// on success.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true)]
    internal static extern unsafe int GetFirmwareType(int* firmwareType);

    /// <summary>
    /// Runs the synchronous fast stage on the calling thread before any awaiting, so registry and
    /// kernel32 work is never offloaded here; only the detailed stage runs asynchronously.
    /// </summary>
    public async ValueTask<SystemProfile> DetectAsync(
        CancellationToken cancellationToken = default)
    {
        var fast = DetectFast(cancellationToken);
        return await DetectDetailedAsync(fast, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Cancellation is checked only once, before any work, so a token cancelled during detection
    /// does not interrupt this method.
    /// </summary>
    public SystemProfile DetectFast(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
        {
            throw new PlatformNotSupportedException(
                "Windows 10 version 2004 or later is required.");
        }

        var operatingSystem = DetectOperatingSystem();
        // Power evidence is read first because `HasBattery` feeds the computer identity, and the
        // same evidence is written into the capabilities further down.
        var powerEvidence = DetectSystemPowerEvidence();
        var powerSource = SystemPowerEvidenceContract
            .CreateLegacyPowerSourceProfile(powerEvidence);
        var computerIdentity = CreateComputerIdentity(
            ReadRegistryComputerIdentity(),
            powerEvidence.HasBattery);
        // No SMART/system data exists yet, so the topology is built from null; the detailed stage
        // supplies the CIM-derived values.
        var processorTopology = CreateProcessorTopology(null);
        var graphicsEnumeration = DetectGraphicsAdapterInventory();
        var capabilities = DetectCapabilities(operatingSystem);
        // The fast stage runs none of the PowerShell probes, so each probe status is recorded as
        // Deferred rather than left absent.
        capabilities[PeripheralProbeStatusKey] =
            PeripheralCapabilityStatus.Values.Deferred;
        capabilities["StorageProbeStatus"] = "Deferred";
        capabilities["SmartSystemProbeStatus"] = "Deferred";
        capabilities["FirmwareProbeStatus"] = "Deferred";
        // Chassis and account type are copied into the capabilities as well, so they are available
        // under plain string keys next to the other probe results.
        capabilities["ChassisType"] = computerIdentity.ChassisType;
        capabilities["AccountType"] = computerIdentity.AccountType;
        SystemPowerEvidenceContract.WriteCapabilities(capabilities, powerEvidence);
        // BitLocker status comes only from the CIM query in the SMART/system script, which has not
        // run yet, so it starts as Unknown.
        capabilities["BitLockerProtectionStatus"] = "Unknown";
        capabilities["SafeModeActive"] = DetectSafeMode()
            .ToString(CultureInfo.InvariantCulture);
        capabilities["NetworkAvailable"] = NetworkInterface
            .GetIsNetworkAvailable()
            .ToString(CultureInfo.InvariantCulture);
        // Network-adapter evidence is written as Supplemental here; the adapter list itself is
        // filled separately by `DetectNetworkAdapters` below.
        WindowsNetworkAdapterCapabilityEvidenceAuthority.WriteCapabilities(
            capabilities,
            WindowsNetworkAdapterCapabilityEvidenceAuthority.Supplemental);
        capabilities["GraphicsAdapterEnumerationStatus"] = GraphicsAdapterEnumerationStatusContract
            .Serialize(graphicsEnumeration.Status);

        return new SystemProfile
        {
            OperatingSystem = operatingSystem.Name,
            OperatingSystemVersion = operatingSystem.Version,
            Architecture = RuntimeInformation.OSArchitecture.ToString(),
            IsElevated = DetectElevation(),
            CpuName = ReadRegistryString(CpuPath, "ProcessorNameString")?.Trim()
                ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")
                ?? "Unknown",
            LogicalProcessorCount = Environment.ProcessorCount,
            PhysicalMemoryBytes = DetectPhysicalMemory(),
            GraphicsAdapters = graphicsEnumeration.Adapters,
            NetworkAdapters = DetectNetworkAdapters(),
            ComputerIdentity = computerIdentity,
            ProcessorTopology = processorTopology,
            PowerSource = powerSource,
            Capabilities = capabilities
        };
    }

    public async ValueTask<SystemProfile> DetectDetailedAsync(
        SystemProfile fastProfile,
        CancellationToken cancellationToken = default)
    {
        // Argument and cancellation checks run before either probe starts, so a null profile never
        // launches PowerShell work.
        ArgumentNullException.ThrowIfNull(fastProfile);
        cancellationToken.ThrowIfCancellationRequested();

        // Storage and SMART/System probes are independent, so their
        // PowerShell/CIM wall-clocks overlap. Continuations below intentionally
        // use ConfigureAwait(false) so the shared detector never captures the
        // caller's UI synchronization context after probe work.
        var storageTask = DetectStorageAsync(cancellationToken).AsTask();
        var smartSystemTask = DetectSmartSystemAsync(cancellationToken).AsTask();
        // `WhenAll` propagates a probe failure only after both tasks finish, so neither probe is
        // left running unobserved; the awaits that follow return results that are already
        // complete.
        await Task.WhenAll(storageTask, smartSystemTask).ConfigureAwait(false);
        var storage = await storageTask.ConfigureAwait(false);
        var smartSystem = await smartSystemTask.ConfigureAwait(false);
        // Storage is merged before SMART/system, so the SMART/system merge sees and builds on the
        // storage-updated profile.
        var storageMerged = ApplyStorageInventory(fastProfile, storage);
        return ApplySmartSystemInventory(storageMerged, smartSystem);
    }

    /// <summary>
    /// Re-runs only the storage probe, not the SMART/system probe, then adds write-cache
    /// observations, so SMART/system data in `sourceProfile` passes through untouched.
    /// </summary>
    public async ValueTask<SystemProfile> DetectStorageDetailsAsync(
        SystemProfile sourceProfile,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourceProfile);
        cancellationToken.ThrowIfCancellationRequested();

        var storage = await DetectStorageAsync(cancellationToken)
            .ConfigureAwait(false);
        IReadOnlyList<StorageDiskProfile> observedDisks;
        // The write-cache probe runs on the thread pool with an injected UTC clock, so its
        // synchronous per-disk reads do not block the awaiting caller.
        observedDisks = await Task.Run(
            () => ObserveStorageWriteCaches(
                storage.Disks,
                WindowsStorageWriteCacheProbe.ReadObservation,
                () => DateTimeOffset.UtcNow,
                cancellationToken),
            cancellationToken).ConfigureAwait(false);
        // The storage result is copied with its disks replaced by the observed ones, so the
        // inventory merge and the write-cache status merge use the same disk list.
        var merged = ApplyStorageInventory(
            sourceProfile,
            storage with { Disks = observedDisks });
        return ApplyStorageWriteCacheStatus(merged, observedDisks);
    }
}
