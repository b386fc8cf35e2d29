/*
 * Takes a read-only snapshot of boot, GPU timeout, scheduler, security and policy settings and
 * reports each area with its own probe status. AuditAsync reads most areas from the 64-bit
 * registry view. Boot configuration comes from bcdedit, and Device Guard, TPM and system-drive
 * encryption data come from a PowerShell script; both processes run in parallel through the shared
 * command runner. Each capture turns exceptions of its listed kinds into an "Unavailable:",
 * "Partial" or "ReadError" status, so one failed area does not abort the audit. The helpers that
 * parse and classify are internal static and take values or delegates, which private overloads
 * bind to live readers. The separate public CaptureShellVisibility reads shell flags through
 * shell32 and does not feed the audit report.
 */
using Microsoft.Win32;
using Molds.Core.Devices;
using Molds.Core.Recovery;
using Molds.Platform.Windows.Processes;
using Molds.Platform.Windows.Registry;
using System.Collections.Frozen;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Molds.Platform.Windows.Diagnostics;

[SupportedOSPlatform("windows10.0.19041")]
public sealed partial class WindowsPostTweakAuditor
{
    /// <summary>
    /// Maps each boot element the parser keeps to a category label, with case-insensitive lookup.
    /// The keys also drive malformed-line detection in ParseBootConfiguration, and the categories
    /// set the primary sort order of the reported settings.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TrackedBcdElements =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["useplatformclock"] = "TimerOverride",
            ["useplatformtick"] = "TimerOverride",
            ["disabledynamictick"] = "TimerOverride",
            ["tscsyncpolicy"] = "TimerOverride",
            ["x2apicpolicy"] = "InterruptPolicy",
            ["configaccesspolicy"] = "InterruptPolicy",
            ["numproc"] = "ProcessorLimit",
            ["groupsize"] = "ProcessorTopology",
            ["groupaware"] = "ProcessorTopology",
            ["maxgroup"] = "ProcessorTopology",
            ["onecpu"] = "ProcessorLimit",
            ["truncatememory"] = "MemoryLimit",
            ["removememory"] = "MemoryLimit",
            ["nolowmem"] = "MemoryPolicy",
            ["firstmegabytepolicy"] = "MemoryPolicy",
            ["hypervisorlaunchtype"] = "VirtualizationOrSecurity",
            ["vsmlaunchtype"] = "VirtualizationOrSecurity",
            ["isolatedcontext"] = "VirtualizationOrSecurity",
            ["testsigning"] = "CodeIntegrity",
            ["nointegritychecks"] = "CodeIntegrity",
            ["disableelamdrivers"] = "CodeIntegrity",
            ["nx"] = "ExploitMitigation",
            ["pae"] = "MemoryOrSecurity"
        };

    /// <summary>
    /// Opened under HKLM by both the TDR capture and the scheduler capture, which reads HwSchMode
    /// from it.
    /// </summary>
    private const string GraphicsDriversPath =
        @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";

    /// <summary>
    /// A missing key here is not an error: every UAC field is simply null and the status stays
    /// Succeeded.
    /// </summary>
    private const string UacPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

    /// <summary>
    /// Machine policy key holding EnableSmartScreen and ShellSmartScreenLevel.
    /// </summary>
    private const string SmartScreenPolicyPath =
        @"SOFTWARE\Policies\Microsoft\Windows\System";

    /// <summary>
    /// Machine Explorer key; only its SmartScreenEnabled string is read.
    /// </summary>
    private const string ExplorerPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer";

    /// <summary>
    /// Opened under HKEY_CURRENT_USER, not HKLM, and read for EnableWebContentEvaluation.
    /// </summary>
    private const string AppHostPath =
        @"Software\Microsoft\Windows\CurrentVersion\AppHost";

    /// <summary>
    /// Source of both FeatureSettingsOverride and FeatureSettingsOverrideMask for the kernel
    /// mitigation capture.
    /// </summary>
    private const string MemoryManagementPath =
        @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";

    /// <summary>
    /// Shared by the kernel mitigation capture, which reads DisableExceptionChainValidation, and
    /// the scheduler capture, which reads GlobalTimerResolutionRequests.
    /// </summary>
    private const string KernelPath =
        @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";

    /// <summary>
    /// Read only for Win32PrioritySeparation.
    /// </summary>
    private const string PriorityControlPath =
        @"SYSTEM\CurrentControlSet\Control\PriorityControl";

    /// <summary>
    /// Holds SystemResponsiveness and NetworkThrottlingIndex. Whether this key exists is also
    /// passed to ClassifySystemResponsivenessRead.
    /// </summary>
    private const string MultimediaSystemProfilePath =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

    /// <summary>
    /// Subkey whose values are named in MmcssGamesTaskValueNames.
    /// </summary>
    private const string MmcssGamesTaskPath =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";

    /// <summary>
    /// Opened under HKEY_CURRENT_USER for AutoGameModeEnabled.
    /// </summary>
    private const string GameBarPath =
        @"Software\Microsoft\GameBar";

    /// <summary>
    /// Opened under HKEY_CURRENT_USER for GameDVR_FSEBehaviorMode.
    /// </summary>
    private const string GameConfigStorePath =
        @"System\GameConfigStore";

    /// <summary>
    /// Enabled and Locked are read here as booleans, which only DWORD 0 or 1 produce.
    /// </summary>
    private const string HvciPath =
        @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity";

    private const string VulnerableDriverBlocklistPath =
        @"SYSTEM\CurrentControlSet\Control\CI\Config";

    /// <summary>
    /// Machine policy key read for EnableVirtualizationBasedSecurity as a 0 or 1 boolean.
    /// </summary>
    private const string DeviceGuardPolicyPath =
        @"SOFTWARE\Policies\Microsoft\Windows\DeviceGuard";

    /// <summary>
    /// DeviceEnumerationPolicy is reported as a raw unsigned number with no interpretation.
    /// </summary>
    private const string DmaProtectionPolicyPath =
        @"SOFTWARE\Policies\Microsoft\Windows\Kernel DMAProtection";

    // No protection recovery key, identifier, owner, BEK, or backup path is output.
    private const string ExtendedProbeScript = """
$ProgressPreference = 'SilentlyContinue'
$WarningPreference = 'SilentlyContinue'
[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false)

$deviceGuard = [ordered]@{
    probeStatus = 'Unavailable'
    virtualizationBasedSecurityStatus = $null
    availableSecurityProperties = @()
    requiredSecurityProperties = @()
    securityServicesConfigured = @()
    securityServicesRunning = @()
    codeIntegrityPolicyEnforcementStatus = $null
    usermodeCodeIntegrityPolicyEnforcementStatus = $null
}
try {
    $states = @(Get-CimInstance -Namespace 'root\Microsoft\Windows\DeviceGuard' -ClassName 'Win32_DeviceGuard' -ErrorAction Stop)
    if ($states.Count -eq 1) {
        $state = $states[0]
        $vbsProperties = @($state.CimInstanceProperties | Where-Object { $_.Name -ceq 'VirtualizationBasedSecurityStatus' })
        if ($vbsProperties.Count -ne 1 -or $vbsProperties[0].Value -isnot [uint32] -or $vbsProperties[0].Value -gt 2) {
            throw 'Incomplete VBS material'
        }
        $deviceGuard.virtualizationBasedSecurityStatus = $vbsProperties[0].Value
        $deviceGuard.availableSecurityProperties = @($state.AvailableSecurityProperties | ForEach-Object { [uint32]$_ })
        $deviceGuard.requiredSecurityProperties = @($state.RequiredSecurityProperties | ForEach-Object { [uint32]$_ })
        $deviceGuard.securityServicesConfigured = @($state.SecurityServicesConfigured | ForEach-Object { [uint32]$_ })
        $deviceGuard.securityServicesRunning = @($state.SecurityServicesRunning | ForEach-Object { [uint32]$_ })
        $deviceGuard.codeIntegrityPolicyEnforcementStatus = [uint32]$state.CodeIntegrityPolicyEnforcementStatus
        $deviceGuard.usermodeCodeIntegrityPolicyEnforcementStatus = [uint32]$state.UsermodeCodeIntegrityPolicyEnforcementStatus
        $deviceGuard.probeStatus = 'Succeeded'
    }
    elseif ($states.Count -eq 0) {
        $deviceGuard.probeStatus = 'NotPresent'
    }
    else {
        $deviceGuard.probeStatus = 'AmbiguousVbsInstances'
    }
}
catch {
    $deviceGuard.probeStatus = 'Unavailable:' + $_.Exception.GetType().Name
}

$tpm = [ordered]@{
    probeStatus = 'Unavailable'
    present = $null
    ready = $null
    enabled = $null
    activated = $null
    autoProvisioning = $null
}
try {
    $state = Get-Tpm -ErrorAction Stop
    if ($null -ne $state) {
        $tpm.present = [bool]$state.TpmPresent
        $tpm.ready = [bool]$state.TpmReady
        $tpm.enabled = [bool]$state.TpmEnabled
        $tpm.activated = [bool]$state.TpmActivated
        $tpm.autoProvisioning = [string]$state.AutoProvisioning
        $tpm.probeStatus = 'Succeeded'
    }
    else {
        $tpm.probeStatus = 'NotPresent'
    }
}
catch {
    $tpm.probeStatus = 'Unavailable:' + $_.Exception.GetType().Name
}

$encryption = [ordered]@{
    probeStatus = 'Unavailable'
    mountPoint = $env:SystemDrive
    protectionStatus = $null
    volumeStatus = $null
    encryptionMethod = $null
    lockStatus = $null
    keyProtectorTypes = @()
}
try {
    $volume = Get-BitLockerVolume -MountPoint $env:SystemDrive -ErrorAction Stop
    if ($null -ne $volume) {
        $encryption.protectionStatus = [string]$volume.ProtectionStatus
        $encryption.volumeStatus = [string]$volume.VolumeStatus
        $encryption.encryptionMethod = [string]$volume.EncryptionMethod
        $encryption.lockStatus = [string]$volume.LockStatus
        $encryption.keyProtectorTypes = @($volume.KeyProtector |
            ForEach-Object { [string]$_.KeyProtectorType } |
            Where-Object { -not [string]::IsNullOrWhiteSpace($_) } |
            Sort-Object -Unique)
        $encryption.probeStatus = 'Succeeded'
    }
    else {
        $encryption.probeStatus = 'NotPresent'
    }
}
catch {
    $encryption.probeStatus = 'Unavailable:' + $_.Exception.GetType().Name
}

[pscustomobject]@{
    deviceGuard = [pscustomobject]$deviceGuard
    tpm = [pscustomobject]$tpm
    systemDriveEncryption = [pscustomobject]$encryption
} | ConvertTo-Json -Depth 6 -Compress
""";

    /// <summary>
    /// Only names present under the key are captured, in this order. InterpretTdrPolicy derives the
    /// state from TdrLevel alone; the other values are reported as raw text.
    /// </summary>
    private static readonly string[] TdrValueNames =
    [
        "TdrLevel",
        "TdrDelay",
        "TdrDdiDelay",
        "TdrDebugMode",
        "TdrLimitTime",
        "TdrLimitCount"
    ];

    /// <summary>
    /// Read from the Games task key in this order. Absent values are dropped rather than reported
    /// as null, so the result may hold fewer entries than there are names.
    /// </summary>
    private static readonly string[] MmcssGamesTaskValueNames =
    [
        "Affinity",
        "Background Only",
        "BackgroundPriority",
        "Clock Rate",
        "GPU Priority",
        "Priority",
        "Scheduling Category",
        "SFIO Priority"
    ];

    /// <summary>
    /// HKLM policy key read by ReadDeliveryOptimizationPolicy; the value name below is matched
    /// case-insensitively against the key's names.
    /// </summary>
    private const string DeliveryOptimizationPolicyPath =
        @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization";

    private const string DeliveryOptimizationModeName = "DODownloadMode";

    /// <summary>
    /// Read under both HKLM and HKCU, giving one profile per hive.
    /// </summary>
    private const string SettingsPageVisibilityPath =
        @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";

    private const string SettingsPageVisibilityName = "SettingsPageVisibility";

    /// <summary>
    /// Passed as the mask to SHGetSettings and applied again to the returned flags, so only these
    /// bits are ever reported.
    /// </summary>
    private const uint ShellVisibilityMask = 3;

    /// <summary>
    /// Machine policy key, read only through the 64-bit HKLM view.
    /// </summary>
    private const string WcmPowerPolicyPath =
        @"SOFTWARE\Policies\Microsoft\Windows\WcmSvc\GroupPolicy";

    private const string WcmPowerPolicyName = "fDisablePowerManagement";

    /// <summary>
    /// Holds the shell32 import used by ReadShellVisibilityFlags.
    /// </summary>
    private static class ShellVisibilityNative
    {
        /// <summary>
        /// The export is resolved by its exact name and loaded only from System32. The function
        /// returns nothing, so the call itself gives back no failure code.
        /// </summary>
        [DllImport(
            "shell32.dll",
            ExactSpelling = true,
            EntryPoint = "SHGetSettings")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern void SHGetSettings(
            out uint flags,
            uint mask);
    }

    /// <summary>
    /// Builds the full report. The three delegate-based policy captures run first and
    /// synchronously. The bcdedit and PowerShell probes then start as tasks, so the remaining
    /// registry captures run while those processes work. Both tasks are awaited together before
    /// their results are read.
    /// </summary>
    public async ValueTask<PostTweakAuditReport> AuditAsync(
        CancellationToken cancellationToken = default)
    {
        // A token that is already cancelled stops the audit before any registry or process access.
        cancellationToken.ThrowIfCancellationRequested();

        DeliveryOptimizationPolicyProfile deliveryOptimization =
            CaptureDeliveryOptimizationPolicy(cancellationToken);

        var settingsPageVisibility =
            CaptureSettingsPageVisibility(cancellationToken);

        var wcmPowerPolicy =
            CaptureWcmPowerPolicy(cancellationToken);

        // AsTask converts each ValueTask once, so it can go to Task.WhenAll and then be awaited
        // again below. A ValueTask itself must not be awaited twice.
        Task<BootConfigurationProfile> bcdTask =
            CaptureBootConfigurationAsync(cancellationToken).AsTask();

        Task<ExtendedProbeData> extendedTask =
            CaptureExtendedAsync(cancellationToken).AsTask();

        // These registry captures take no token, so cancellation is not checked while they run.
        GpuTimeoutDetectionProfile tdr = CaptureTdrConfiguration();
        SchedulerAndGamingProfile schedulerAndGaming =
            CaptureSchedulerAndGaming();
        UacConfigurationProfile uac = CaptureUacConfiguration();
        SmartScreenConfigurationProfile smartScreen =
            CaptureSmartScreenConfiguration();
        KernelMitigationProfile kernelMitigations =
            CaptureKernelMitigations();
        CoreIsolationRegistryProfile coreIsolation =
            CaptureCoreIsolationRegistry();
        DmaProtectionPolicyProfile dmaProtection =
            CaptureDmaProtectionPolicy();

        // Waits for both probes before either result is read. Each capture maps its expected
        // failures to a status rather than faulting.
        await Task.WhenAll(bcdTask, extendedTask);

        BootConfigurationProfile bootConfiguration = await bcdTask;
        ExtendedProbeData extended = await extendedTask;

        // Sixteen sub-statuses feed the roll-up. Any value other than the exact ordinal
        // "Succeeded", such as "Partial:EmptyOutput", "Unavailable:IOException" or "ReadError",
        // makes the report "Partial". Indexes 0 and 1 depend on the settings-page capture
        // returning its HKLM and HKCU entries in that order.
        string status = new[]
        {
            bootConfiguration.ProbeStatus,
            tdr.ProbeStatus,
            schedulerAndGaming.ProbeStatus,
            uac.ProbeStatus,
            smartScreen.ProbeStatus,
            kernelMitigations.ProbeStatus,
            coreIsolation.ProbeStatus,
            dmaProtection.ProbeStatus,
            deliveryOptimization.ProbeStatus,
            settingsPageVisibility[0].ProbeStatus,
            settingsPageVisibility[1].ProbeStatus,
            wcmPowerPolicy.ProbeStatus,
            extended.ProbeStatus,
            extended.DeviceGuard.ProbeStatus,
            extended.Tpm.ProbeStatus,
            extended.SystemDriveEncryption.ProbeStatus
        }.All(probeStatus => probeStatus.Equals(
                "Succeeded",
                StringComparison.Ordinal))
            ? "Succeeded"
            : "Partial";

        // WindowsConfigurationChangesMade is a constant false; every registry key in this class is
        // opened with writable set to false.
        return new PostTweakAuditReport
        {
            Status = status,
            BootConfiguration = bootConfiguration,
            GpuTimeoutDetection = tdr,
            SchedulerAndGaming = schedulerAndGaming,
            UserAccountControl = uac,
            SmartScreen = smartScreen,
            KernelMitigations = kernelMitigations,
            CoreIsolationRegistry = coreIsolation,
            DmaProtectionPolicy = dmaProtection,
            DeliveryOptimizationPolicy = deliveryOptimization,
            SettingsPageVisibilityPolicies =
                settingsPageVisibility,
            ConnectedStandbyRadioPolicy =
                wcmPowerPolicy,
            DeviceGuard = extended.DeviceGuard,
            Tpm = extended.Tpm,
            SystemDriveEncryption = extended.SystemDriveEncryption,
            WindowsConfigurationChangesMade = false
        };
    }

    /// <summary>
    /// Runs bcdedit /enum {current} from the system directory by full path and parses its output.
    /// Process-start, I/O and access errors become "Unavailable:&lt;ExceptionType&gt;" with no
    /// settings.
    /// </summary>
    private async ValueTask<BootConfigurationProfile> CaptureBootConfigurationAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            string executable = Path.Combine(
                Environment.SystemDirectory,
                "bcdedit.exe");

            return ParseBootConfiguration(
                await _commands.RunAsync(
                    executable,
                    ["/enum", "{current}"],
                    cancellationToken));
        }
        catch (Exception exception)
            when (exception is Win32Exception
                or IOException
                or InvalidOperationException
                or UnauthorizedAccessException
                or SecurityException)
        {
            return new BootConfigurationProfile(
                $"Unavailable:{exception.GetType().Name}",
                []);
        }
    }

    /// <summary>
    /// Turns captured bcdedit text into tracked settings under strict rules. One identifier line
    /// equal to {current} must come before any tracked element. Device and path must each appear
    /// exactly once, and no tracked name may repeat. Any breach returns "Partial:&lt;reason&gt;"
    /// with no settings rather than a best guess.
    /// </summary>
    internal static BootConfigurationProfile ParseBootConfiguration(
        WindowsCommandResult result)
    {
        // Every partial outcome discards all settings collected so far.
        BootConfigurationProfile Partial(string reason) => new(
            $"Partial:{reason}",
            []);

        // A nonzero exit code is checked before the output; for example, exit 1 gives
        // "CommandFailed:1".
        if (result.ExitCode != 0)
        {
            return new BootConfigurationProfile(
                $"CommandFailed:{result.ExitCode}",
                []);
        }

        if (string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            return Partial("EmptyOutput");
        }

        // Any non-blank standard error makes the result partial, even with exit code 0 and
        // complete-looking output.
        if (!string.IsNullOrWhiteSpace(result.StandardError))
        {
            return Partial("CommandDiagnostics");
        }

        // A single NUL character anywhere rejects the whole output.
        if (result.StandardOutput.Contains('\0'))
        {
            return Partial("InvalidText");
        }

        // Holds tracked elements plus device and path, case-insensitively, so any repeat can be
        // detected.
        var seenElements = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var settings = new List<BootConfigurationSetting>();
        bool objectSeen = false;

        // Splitting on both CR and LF leaves an empty entry between the halves of each CRLF. Empty
        // entries fail the regex, trim to nothing, match no name and are skipped.
        foreach (string rawLine in
            result.StandardOutput.Split(['\r', '\n']))
        {
            Match match = BcdSettingRegex().Match(rawLine);

            if (!match.Success)
            {
                // A non-matching line is an error only when it starts with a tracked name,
                // identifier, device or path, followed by the end of the line or a
                // non-alphanumeric character. For example, "numproc" alone or "numproc=4" gives
                // MalformedField, while "nxfoo" or a row of dashes is skipped.
                string trimmed = rawLine.Trim();

                bool resemblesTrackedMaterial = TrackedBcdElements.Keys
                    .Concat(["identifier", "device", "path"])
                    .Any(name => trimmed.StartsWith(name, StringComparison.OrdinalIgnoreCase)
                        && (trimmed.Length == name.Length
                            || !char.IsAsciiLetterOrDigit(trimmed[name.Length])));

                if (resemblesTrackedMaterial)
                {
                    return Partial("MalformedField");
                }

                continue;
            }

            string element = match.Groups["element"].Value;
            // The value is trimmed, so trailing spaces that the greedy value group captured do not
            // reach the stored setting.
            string value = match.Groups["value"].Value.Trim();

            if (element.Equals(
                "identifier",
                StringComparison.OrdinalIgnoreCase))
            {
                // Only one object block is accepted. A second identifier line, or one naming
                // anything other than {current}, aborts the parse with ObjectContext.
                if (objectSeen ||
                    !value.Equals(
                        "{current}",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return Partial("ObjectContext");
                }

                objectSeen = true;
                continue;
            }

            bool trackedElement =
                TrackedBcdElements.TryGetValue(
                    element,
                    out string? category);

            bool contextSelector =
                element.Equals(
                    "device",
                    StringComparison.OrdinalIgnoreCase)
                || element.Equals(
                    "path",
                    StringComparison.OrdinalIgnoreCase);

            // Other elements are ignored wherever they appear. A header such as "Windows Boot
            // Loader" matches the regex as element "Windows" and is skipped here.
            if (!trackedElement && !contextSelector)
            {
                continue;
            }

            // A tracked element, device or path seen before the identifier line, or seen a second
            // time, is ambiguous. For example, two numproc lines return "Partial:AmbiguousField".
            if (!objectSeen || !seenElements.Add(element))
            {
                return Partial("AmbiguousField");
            }

            // Device and path only establish the object context; they are never reported as
            // settings.
            if (trackedElement)
            {
                // Element names are lower-cased with the invariant culture, so the stored name
                // does not depend on the case bcdedit printed.
                settings.Add(
                    new BootConfigurationSetting(
                        element.ToLowerInvariant(),
                        value,
                        category!));
            }
        }

        // An object missing device or path is incomplete, even when every tracked line parsed.
        if (!objectSeen ||
            !seenElements.Contains("device") ||
            !seenElements.Contains("path"))
        {
            return Partial("IncompleteObjectContext");
        }

        // Sorted by category, then element, with ordinal comparison. For example, testsigning
        // under CodeIntegrity comes before numproc under ProcessorLimit, whatever their order in
        // the output.
        return new BootConfigurationProfile(
            "Succeeded",
            settings
                .OrderBy(setting => setting.Category, StringComparer.Ordinal)
                .ThenBy(setting => setting.Element, StringComparer.Ordinal)
                .ToArray());
    }

    /// <summary>
    /// The element must start with a letter followed only by letters or digits. It must be followed
    /// by at least one whitespace character and a value that begins with a non-space, so a bare
    /// name with no value never matches. Matching ignores case.
    /// </summary>
    [GeneratedRegex(
        @"^\s*(?<element>[a-z][a-z0-9]*)\s+(?<value>\S.*)\s*$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex BcdSettingRegex();

    /// <summary>
    /// Runs the embedded PowerShell script without profile or prompts and deserializes its single
    /// JSON line into Device Guard, TPM and encryption profiles. A nonzero exit, a null result, or
    /// an exception of the listed kinds, including malformed JSON, gives the same failure status to
    /// all three sub-profiles.
    /// </summary>
    private async ValueTask<ExtendedProbeData> CaptureExtendedAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            // Windows PowerShell is started by full path under the system directory.
            string shell = Path.Combine(
                Environment.SystemDirectory,
                "WindowsPowerShell",
                "v1.0",
                "powershell.exe");

            // The script text is passed whole as the -Command argument. Each section reports its
            // own cmdlet failures inside its JSON object as "Unavailable:<ExceptionType>".
            WindowsCommandResult result = await _commands.RunAsync(
                shell,
                [
                    "-NoLogo",
                    "-NoProfile",
                    "-NonInteractive",
                    "-Command",
                    ExtendedProbeScript
                ],
                cancellationToken);

            // Standard error is not examined here, unlike in the bcdedit parse.
            if (result.ExitCode != 0)
            {
                return ExtendedProbeData.Unavailable(
                    $"CommandFailed:{result.ExitCode}");
            }

            // Output first passes through NormalizeDeviceGuardVbsOutput, so a missing or
            // out-of-range VBS status never reaches the typed profile as a value. JsonOptions
            // matches the script's camelCase names without regard to case.
            ExtendedProbeData? parsed = JsonSerializer.Deserialize<ExtendedProbeData>(
                NormalizeDeviceGuardVbsOutput(result.StandardOutput),
                JsonOptions);

            // The script writes no top-level probeStatus, so a parsed result is stamped Succeeded
            // here. Section failures stay visible in each sub-profile's own status.
            return parsed is null
                ? ExtendedProbeData.Unavailable("UnrecognizedOutput")
                : parsed with
                {
                    ProbeStatus = "Succeeded"
                };
        }
        catch (Exception exception)
            when (exception is Win32Exception
                or IOException
                or InvalidOperationException
                or JsonException
                or UnauthorizedAccessException
                or SecurityException)
        {
            return ExtendedProbeData.Unavailable(
                $"Unavailable:{exception.GetType().Name}");
        }
    }

    /// <summary>
    /// Checks the deviceGuard section's VBS status before typed deserialization. The text comes
    /// back unchanged when the root holds exactly one deviceGuard object with one non-blank
    /// probeStatus string and one virtualizationBasedSecurityStatus integer from 0 to 2. Otherwise
    /// the document is rewritten: that section's VBS status is forced to null and its probe status
    /// replaced, and the other sections are left as they were.
    /// </summary>
    internal static string NormalizeDeviceGuardVbsOutput(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);

        // A non-object root, such as an array, is returned untouched and left for the deserializer
        // to accept or reject.
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return json;
        }

        // Every case-insensitive match is collected, so duplicate deviceGuard keys can be
        // detected.
        JsonProperty[] rootProperties = document.RootElement
            .EnumerateObject()
            .Where(property => property.Name.Equals(
                "deviceGuard",
                StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // default(JsonElement) has ValueKind Undefined, which every later check treats as having
        // no usable section.
        JsonElement deviceGuard =
            rootProperties.Length == 1
            && rootProperties[0].Value.ValueKind == JsonValueKind.Object
                ? rootProperties[0].Value
                : default;

        JsonProperty[] properties = deviceGuard.ValueKind == JsonValueKind.Object
            ? deviceGuard.EnumerateObject().ToArray()
            : [];

        JsonProperty[] vbsStatusProperties = properties
            .Where(property => property.Name.Equals(
                "probeStatus",
                StringComparison.OrdinalIgnoreCase))
            .ToArray();
        JsonProperty[] rawStatusProperties = properties
            .Where(property => property.Name.Equals(
                "virtualizationBasedSecurityStatus",
                StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Requires exactly one probeStatus, as a non-blank string; a duplicated key fails this
        // check.
        bool probeStatusValid = vbsStatusProperties.Length == 1
            && vbsStatusProperties[0].Value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(
                vbsStatusProperties[0].Value.GetString());
        // The uint32 parse rejects fractions and negatives. For example, 2 passes, while 3, 1.5
        // and -1 fail, as does the JSON null the script writes when it read no VBS data.
        bool vbsDataValid = rootProperties.Length == 1
            && probeStatusValid
            && rawStatusProperties.Length == 1
            && rawStatusProperties[0].Value.ValueKind == JsonValueKind.Number
            && rawStatusProperties[0].Value.TryGetUInt32(out uint vbsStatus)
            && vbsStatus <= 2;

        if (vbsDataValid)
        {
            return json;
        }

        using MemoryStream stream = new();
        // The writer has its own using block, so it is disposed and its buffer flushed before the
        // stream's bytes are read below.
        using (Utf8JsonWriter writer = new(stream))
        {
            writer.WriteStartObject();

            // Other root properties are copied in their original order. Every deviceGuard entry,
            // including duplicates, is dropped, and a single one is written after them.
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                if (!property.Name.Equals(
                    "deviceGuard",
                    StringComparison.OrdinalIgnoreCase))
                {
                    property.WriteTo(writer);
                }
            }

            writer.WritePropertyName("deviceGuard");

            // When the section is missing, duplicated or not an object, an empty replacement is
            // serialized with the same options, so its property names stay camelCase.
            if (deviceGuard.ValueKind != JsonValueKind.Object)
            {
                DeviceGuardProfile replacement = new(
                    ProbeStatus: "IncompleteVbsObservation",
                    VirtualizationBasedSecurityStatus: null,
                    AvailableSecurityProperties: [],
                    RequiredSecurityProperties: [],
                    SecurityServicesConfigured: [],
                    SecurityServicesRunning: [],
                    CodeIntegrityPolicyEnforcementStatus: null,
                    UsermodeCodeIntegrityPolicyEnforcementStatus: null);

                JsonSerializer.Serialize(writer, replacement, JsonOptions);
            }
            else
            {
                writer.WriteStartObject();
                // A valid status other than Succeeded, such as "NotPresent", is kept. A
                // "Succeeded" whose VBS value failed, or an invalid status, becomes
                // IncompleteVbsObservation. For example, probeStatus "Succeeded" with VBS status 5
                // is rewritten with IncompleteVbsObservation and a null VBS value.
                writer.WriteString(
                    "probeStatus",
                    probeStatusValid
                        && vbsStatusProperties[0].Value.GetString() != "Succeeded"
                        ? vbsStatusProperties[0].Value.GetString()!
                        : "IncompleteVbsObservation");
                writer.WriteNull("virtualizationBasedSecurityStatus");

                // The remaining properties, such as the security-property arrays, are copied
                // unchanged, including any duplicates among them.
                foreach (JsonProperty property in properties)
                {
                    if (!property.Name.Equals(
                        "probeStatus",
                        StringComparison.OrdinalIgnoreCase)
                        && !property.Name.Equals(
                            "virtualizationBasedSecurityStatus",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        property.WriteTo(writer);
                    }
                }

                writer.WriteEndObject();
            }

            writer.WriteEndObject();
        }

        // Utf8JsonWriter emits no byte-order mark, so decoding the buffer yields plain JSON text.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Reads the graphics timeout values from the 64-bit HKLM view. A missing GraphicsDrivers key
    /// counts as a successful read of an unconfigured system: WindowsDefault with no values.
    /// </summary>
    private static GpuTimeoutDetectionProfile CaptureTdrConfiguration()
    {
        try
        {
            using RegistryKey hklm = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                RegistryView.Registry64);

            using RegistryKey? key = hklm.OpenSubKey(
                GraphicsDriversPath,
                writable: false);

            if (key is null)
            {
                return new GpuTimeoutDetectionProfile(
                    "Succeeded",
                    "WindowsDefault",
                    []);
            }

            // Absent values are dropped; present ones are formatted with their registry kind for
            // InterpretTdrPolicy.
            RegistryValueProfile[] values = TdrValueNames
                .Select(name => ReadRegistryValue(key, name))
                .Where(value => value is not null)
                .Cast<RegistryValueProfile>()
                .ToArray();

            string state = InterpretTdrPolicy(values);

            return new GpuTimeoutDetectionProfile(
                "Succeeded",
                state,
                values);
        }
        catch (Exception exception)
            when (exception is IOException
                or UnauthorizedAccessException
                or SecurityException)
        {
            return new GpuTimeoutDetectionProfile(
                $"Unavailable:{exception.GetType().Name}",
                "Unknown",
                []);
        }
    }

    /// <summary>
    /// Convenience overload that discards whether a TdrLevel entry was seen.
    /// </summary>
    internal static string InterpretTdrPolicy(
        IReadOnlyList<RegistryValueProfile> values)
    {
        return InterpretTdrPolicy(values, out _);
    }

    /// <summary>
    /// Derives the TDR state from the TdrLevel entry alone. A null or blank-named entry anywhere,
    /// even one that is not TdrLevel, makes the result Unknown, and no TdrLevel gives
    /// WindowsDefault. For example, value "3" of kind "DWord" maps to ExplicitlyEnabled, while kind
    /// "Inconsistent:DWord", value "+3" or value "4" gives Unknown.
    /// </summary>
    internal static string InterpretTdrPolicy(
        IReadOnlyList<RegistryValueProfile> values,
        out bool hasCapturedLevel)
    {
        hasCapturedLevel = false;

        if (values is null)
            return "Unknown";

        RegistryValueProfile? tdrLevel = null;

        foreach (RegistryValueProfile value in values)
        {
            if (value is null || string.IsNullOrWhiteSpace(value.Name))
            {
                return "Unknown";
            }

            if (!string.Equals(
                value.Name,
                "TdrLevel",
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Set before the duplicate check, so the caller sees true even when duplicates make
            // the result Unknown.
            hasCapturedLevel = true;

            if (tdrLevel is not null)
            {
                // A CurrentControlSet registry key is case-insensitive and permits only one
                // value per logical name. Multiple TdrLevel snapshots therefore indicate a
                // malformed observation and must never be resolved by array order.
                return "Unknown";
            }

            tdrLevel = value;
        }

        if (tdrLevel is null)
        {
            return "WindowsDefault";
        }

        // NumberStyles.None accepts digits only, with no sign or whitespace. The stored text is
        // already the unsigned decimal from FormatAcquiredRegistryValue; for example, a raw -1
        // arrives as "4294967295" and falls to Unknown.
        if (tdrLevel.Kind != "DWord" ||
            !uint.TryParse(
                tdrLevel.Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out uint rawLevel))
        {
            return "Unknown";
        }

        return rawLevel switch
        {
            0 => "ExplicitlyDisabled",
            1 => "BugcheckOnTimeout",
            2 => "UnimplementedVgaRecovery",
            3 => "ExplicitlyEnabled",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Reads the UAC policy values. ConsentPromptBehaviorAdmin is kept as a number, while the other
    /// three become booleans only for DWORD 0 or 1.
    /// </summary>
    private static UacConfigurationProfile CaptureUacConfiguration()
    {
        try
        {
            using RegistryKey? key = OpenLocalMachineKey(UacPath);

            return new UacConfigurationProfile(
                "Succeeded",
                ReadBoolean(key, "EnableLUA"),
                ReadUInt32(
                    key,
                    "ConsentPromptBehaviorAdmin"),
                ReadBoolean(
                    key,
                    "PromptOnSecureDesktop"),
                ReadBoolean(
                    key,
                    "FilterAdministratorToken"));
        }
        catch (Exception exception)
            when (exception is IOException
                or UnauthorizedAccessException
                or SecurityException)
        {
            return new UacConfigurationProfile(
                $"Unavailable:{exception.GetType().Name}",
                null,
                null,
                null,
                null);
        }
    }

    /// <summary>
    /// Gathers scheduler, multimedia, timer, GPU scheduling and game values from seven keys across
    /// HKLM and HKCU; a missing key only nulls its own fields. Raw profiles are stored next to the
    /// interpreted numbers, so a null interpretation can be told apart from an absent value.
    /// </summary>
    private static SchedulerAndGamingProfile CaptureSchedulerAndGaming()
    {
        try
        {
            using RegistryKey? processorKey =
                OpenLocalMachineKey(PriorityControlPath);

            using RegistryKey? multimediaKey =
                OpenLocalMachineKey(MultimediaSystemProfilePath);

            using RegistryKey? gamesTask =
                OpenLocalMachineKey(MmcssGamesTaskPath);

            using RegistryKey? kernelKey =
                OpenLocalMachineKey(KernelPath);

            using RegistryKey? graphicsKey =
                OpenLocalMachineKey(GraphicsDriversPath);

            using RegistryKey userHklm = RegistryKey.OpenBaseKey(
                RegistryHive.CurrentUser,
                RegistryView.Registry64);

            using RegistryKey? gameBarKey =
                userHklm.OpenSubKey(
                    GameBarPath,
                    writable: false);

            using RegistryKey? gameConfigKey =
                userHklm.OpenSubKey(
                    GameConfigStorePath,
                    writable: false);

            // A missing Games key gives an empty list rather than a failure.
            RegistryValueProfile[] gamesTaskValues =
                gamesTask is null
                    ? []
                    : MmcssGamesTaskValueNames
                        .Select(name => ReadRegistryValue(gamesTask, name))
                        .Where(value => value is not null)
                        .Cast<RegistryValueProfile>()
                        .ToArray();

            // The raw profile is kept in Win32PrioritySeparationValue. The number is used only
            // when that profile is a DWORD under the expected name.
            RegistryValueProfile? win32Separation =
                processorKey is null
                    ? null
                    : ReadRegistryValue(
                        processorKey,
                        "Win32PrioritySeparation");

            RegistryValueProfile? systemResponsivenessValue =
                multimediaKey is null
                    ? null
                    : ReadRegistryValue(
                        multimediaKey,
                        "SystemResponsiveness");

            RegistryValueProfile? networkThrottlingIndex =
                multimediaKey is null
                    ? null
                    : ReadRegistryValue(
                        multimediaKey,
                        "NetworkThrottlingIndex");

            uint? systemResponsiveness =
                InterpretSystemResponsiveness(systemResponsivenessValue);

            // GlobalTimerResolutionRequests, HwSchMode and GameDVR_FSEBehaviorMode go through
            // ReadUInt32, which also accepts QWORDs within uint range. AutoGameModeEnabled is a
            // boolean only for 0 or 1.
            return new SchedulerAndGamingProfile(
                "Succeeded",
                InterpretWin32PrioritySeparation(win32Separation),
                systemResponsiveness,
                InterpretNetworkThrottlingIndex(networkThrottlingIndex),
                ReadUInt32(
                    kernelKey,
                    "GlobalTimerResolutionRequests"),
                ReadUInt32(
                    graphicsKey,
                    "HwSchMode"),
                ReadBoolean(
                    gameBarKey,
                    "AutoGameModeEnabled"),
                ReadUInt32(
                    gameConfigKey,
                    "GameDVR_FSEBehaviorMode"),
                gamesTaskValues)
            {
                Win32PrioritySeparationValue = win32Separation,
                SystemResponsivenessValue = systemResponsivenessValue,
                SystemResponsivenessReadStatus =
                    ClassifySystemResponsivenessRead(
                        multimediaKey is not null,
                        systemResponsivenessValue),
                NetworkThrottlingIndexValue = networkThrottlingIndex,
                MmcssService = WindowsMmcssServiceObservation.Capture()
            };
        }
        catch (Exception exception)
            when (exception is IOException
                or UnauthorizedAccessException
                or SecurityException)
        {
            // The status carries the exception type. All seven interpreted fields are null, the
            // Games list is empty and the raw-value properties are left unset.
            return new SchedulerAndGamingProfile(
                $"Unavailable:{exception.GetType().Name}",
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                []);
        }
    }

    /// <summary>
    /// Reads two machine policy values, the Explorer SmartScreenEnabled string and the per-user
    /// AppHost value. Strings are returned unexpanded, and a non-string value where a string is
    /// expected reads as null.
    /// </summary>
    private static SmartScreenConfigurationProfile
        CaptureSmartScreenConfiguration()
    {
        try
        {
            using RegistryKey? policyKey =
                OpenLocalMachineKey(SmartScreenPolicyPath);

            using RegistryKey? explorerKey =
                OpenLocalMachineKey(ExplorerPath);

            using RegistryKey userHklm = RegistryKey.OpenBaseKey(
                RegistryHive.CurrentUser,
                RegistryView.Registry64);

            using RegistryKey? appHostKey =
                userHklm.OpenSubKey(
                    AppHostPath,
                    writable: false);

            return new SmartScreenConfigurationProfile(
                "Succeeded",
                ReadBoolean(
                    policyKey,
                    "EnableSmartScreen"),
                ReadString(
                    policyKey,
                    "ShellSmartScreenLevel"),
                ReadString(
                    explorerKey,
                    "SmartScreenEnabled"),
                ReadBoolean(
                    appHostKey,
                    "EnableWebContentEvaluation"));
        }
        catch (Exception exception)
            when (exception is IOException
                or UnauthorizedAccessException
                or SecurityException)
        {
            return new SmartScreenConfigurationProfile(
                $"Unavailable:{exception.GetType().Name}",
                null,
                null,
                null,
                null);
        }
    }

    /// <summary>
    /// Binds the overload below to live registry readers; each delegate reads one value name from
    /// its key when invoked.
    /// </summary>
    private static KernelMitigationProfile CaptureKernelMitigations()
    {
        return CaptureKernelMitigations(
            overrideReader: () => CaptureKernelRegistryValue(
                MemoryManagementPath,
                "FeatureSettingsOverride"),
            maskReader: () => CaptureKernelRegistryValue(
                MemoryManagementPath,
                "FeatureSettingsOverrideMask"),
            exceptionReader: () => CaptureKernelRegistryValue(
                KernelPath,
                "DisableExceptionChainValidation"));
    }

    /// <summary>
    /// Acquires the three kernel mitigation values through the shared input-queue acquisition
    /// helper and records each status, kind and error next to its value. The profile is first built
    /// as Partial, then checked by KernelMitigationReadComplete, so the final status follows the
    /// same rules a consumer applies to the stored fields.
    /// </summary>
    internal static KernelMitigationProfile CaptureKernelMitigations(
        Func<InputQueueRegistrySnapshot> overrideReader,
        Func<InputQueueRegistrySnapshot> maskReader,
        Func<InputQueueRegistrySnapshot> exceptionReader)
    {
        ArgumentNullException.ThrowIfNull(overrideReader);
        ArgumentNullException.ThrowIfNull(maskReader);
        ArgumentNullException.ThrowIfNull(exceptionReader);

        InputQueueAcquisition overrideAcquisition =
            WindowsBaselineIntegrityAuditor.CaptureInputQueue(
                overrideReader,
                "FeatureSettingsOverride");
        InputQueueAcquisition maskAcquisition =
            WindowsBaselineIntegrityAuditor.CaptureInputQueue(
                maskReader,
                "FeatureSettingsOverrideMask");
        InputQueueAcquisition exceptionAcquisition =
            WindowsBaselineIntegrityAuditor.CaptureInputQueue(
                exceptionReader,
                "DisableExceptionChainValidation");

        InputQueueReadStatus exceptionStatus =
            exceptionAcquisition.Status;
        string? exceptionError = exceptionAcquisition.Error;

        // A DWORD other than 0 or 1 is not accepted as a boolean. For example, 2 becomes
        // Invalid with error ExpectedBooleanDword, and the boolean field stays null.
        if (exceptionStatus == InputQueueReadStatus.Acquired &&
            exceptionAcquisition.Value is not 0 and not 1)
        {
            exceptionStatus = InputQueueReadStatus.Invalid;
            exceptionError = "ExpectedBooleanDword";
        }

        // The raw DWORD is stored even when it was reclassified as Invalid, which lets
        // ResolveKernelException detect the contradiction later.
        KernelMitigationProfile profile = new(
            "Partial",
            overrideAcquisition.Value,
            maskAcquisition.Value,
            exceptionStatus == InputQueueReadStatus.Acquired
                ? exceptionAcquisition.Value == 1
                : null)
        {
            FeatureSettingsOverrideReadStatus = overrideAcquisition.Status,
            FeatureSettingsOverrideValueKind = overrideAcquisition.Kind,
            FeatureSettingsOverrideReadError = overrideAcquisition.Error,
            FeatureSettingsOverrideMaskReadStatus = maskAcquisition.Status,
            FeatureSettingsOverrideMaskValueKind = maskAcquisition.Kind,
            FeatureSettingsOverrideMaskReadError = maskAcquisition.Error,
            DisableExceptionChainValidationReadStatus = exceptionStatus,
            DisableExceptionChainValidationValueKind = exceptionAcquisition.Kind,
            DisableExceptionChainValidationReadError = exceptionError,
            DisableExceptionChainValidationRawValue = exceptionAcquisition.Value
        };

        // For a raw 2, the stored status is Invalid, the boolean is null and the raw value is 2.
        // ResolveKernelPolicy sees Invalid carrying a value and returns Invalid, so the probe
        // stays Partial.
        return profile with
        {
            ProbeStatus = KernelMitigationReadComplete(profile)
                ? "Succeeded"
                : "Partial"
        };
    }

    /// <summary>
    /// Builds one value snapshot for the acquisition helper: key missing, value name missing
    /// (matched case-insensitively), or present with its kind and unexpanded data. No exceptions
    /// are caught here; they reach whatever invokes the delegate.
    /// </summary>
    private static InputQueueRegistrySnapshot CaptureKernelRegistryValue(
        string path,
        string name)
    {
        using RegistryKey? key = OpenLocalMachineKey(path);
        if (key is null)
        {
            return new InputQueueRegistrySnapshot(
                KeyExists: false,
                ValueNames: [],
                Kind: null,
                Value: null);
        }

        // The full list of value names travels with the snapshot in every key-present case.
        string[] valueNames = key.GetValueNames();
        if (!valueNames.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            return new InputQueueRegistrySnapshot(
                KeyExists: true,
                ValueNames: valueNames,
                Kind: null,
                Value: null);
        }

        return new InputQueueRegistrySnapshot(
            KeyExists: true,
            ValueNames: valueNames,
            Kind: key.GetValueKind(name),
            Value: key.GetValue(
                name,
                defaultValue: null,
                RegistryValueOptions.DoNotExpandEnvironmentNames));
    }

    /// <summary>
    /// Normalizes one read tuple. Only internally consistent combinations keep their status:
    /// Acquired with a DWORD value and no error, or Absent with nothing else set. Anything
    /// contradictory, such as Acquired with kind "QWord", becomes Invalid with
    /// InconsistentAcquisition.
    /// </summary>
    internal static InputQueueAcquisition ResolveKernelPolicy(
        uint? value,
        InputQueueReadStatus status,
        string? kind,
        string? error)
    {
        // Unknown (not read) is passed through without any consistency check.
        if (status == InputQueueReadStatus.Unknown)
            return new InputQueueAcquisition(status, value, kind, error);

        // Acquired is kept only with a value, kind "DWord" and no error. For example, Acquired
        // with a value but a non-null error falls through to the final Invalid.
        if (status == InputQueueReadStatus.Acquired &&
            value.HasValue &&
            kind == "DWord" &&
            error is null)
        {
            return new InputQueueAcquisition(status, value, kind, Error: null);
        }

        // Absent must carry nothing at all; an Absent with a stray kind or value becomes Invalid
        // below.
        if (status == InputQueueReadStatus.Absent &&
            value is null &&
            kind is null &&
            error is null)
        {
            return new InputQueueAcquisition(
                status,
                Value: null,
                Kind: null,
                Error: null);
        }

        // Invalid and Unavailable keep their kind and error only when they carry no value. With a
        // value, such as Invalid raw 2, they fall through and the error becomes
        // InconsistentAcquisition.
        if ((status is InputQueueReadStatus.Invalid
                    or InputQueueReadStatus.Unavailable) &&
            value is null)
        {
            return new InputQueueAcquisition(status, Value: null, kind, error);
        }

        return new InputQueueAcquisition(
            InputQueueReadStatus.Invalid,
            Value: null,
            kind,
            "InconsistentAcquisition");
    }

    /// <summary>
    /// Cross-checks the stored boolean against its raw DWORD. For example, raw 1 with
    /// DisableExceptionChainValidation true is Acquired, but raw 1 with false, or raw 2, is
    /// Invalid.
    /// </summary>
    internal static (InputQueueReadStatus Status, bool? Value)
        ResolveKernelException(KernelMitigationProfile profile)
    {
        // Unknown skips every check and returns whatever boolean was stored.
        if (profile.DisableExceptionChainValidationReadStatus
            == InputQueueReadStatus.Unknown)
        {
            return (
                InputQueueReadStatus.Unknown,
                profile.DisableExceptionChainValidation);
        }

        InputQueueAcquisition acquisition = ResolveKernelPolicy(
            profile.DisableExceptionChainValidationRawValue,
            profile.DisableExceptionChainValidationReadStatus,
            profile.DisableExceptionChainValidationValueKind,
            profile.DisableExceptionChainValidationReadError);

        // Absent is accepted only when no boolean was stored; Absent with a stored true ends as
        // Invalid.
        if (acquisition.Status == InputQueueReadStatus.Absent &&
            profile.DisableExceptionChainValidation is null)
        {
            return (InputQueueReadStatus.Absent, null);
        }

        // Both the raw range and the match with the stored boolean are checked; for example, raw 0
        // with stored false is Acquired.
        if (acquisition.Status == InputQueueReadStatus.Acquired &&
            acquisition.Value is 0 or 1 &&
            profile.DisableExceptionChainValidation ==
            (acquisition.Value == 1))
        {
            return (
                InputQueueReadStatus.Acquired,
                profile.DisableExceptionChainValidation);
        }

        // Unavailable is preserved, so a read failure stays distinct from bad data; every other
        // mismatch is Invalid with a null value.
        return (
            acquisition.Status == InputQueueReadStatus.Unavailable
                ? InputQueueReadStatus.Unavailable
                : InputQueueReadStatus.Invalid,
            null);
    }

    /// <summary>
    /// True only when all three values resolve to Acquired or Absent; Unknown, Invalid or
    /// Unavailable on any one leaves the kernel probe Partial. Absent counts as complete, so a
    /// system with none of the three values set still reports Succeeded.
    /// </summary>
    internal static bool KernelMitigationReadComplete(
        KernelMitigationProfile profile)
    {
        InputQueueAcquisition feature = ResolveKernelPolicy(
            profile.FeatureSettingsOverride,
            profile.FeatureSettingsOverrideReadStatus,
            profile.FeatureSettingsOverrideValueKind,
            profile.FeatureSettingsOverrideReadError);
        InputQueueAcquisition mask = ResolveKernelPolicy(
            profile.FeatureSettingsOverrideMask,
            profile.FeatureSettingsOverrideMaskReadStatus,
            profile.FeatureSettingsOverrideMaskValueKind,
            profile.FeatureSettingsOverrideMaskReadError);
        (InputQueueReadStatus exceptionStatus, bool? exceptionValue) =
            ResolveKernelException(profile);

        return feature.Status
                    is InputQueueReadStatus.Acquired
                        or InputQueueReadStatus.Absent &&
                mask.Status
                    is InputQueueReadStatus.Acquired
                        or InputQueueReadStatus.Absent &&
                exceptionStatus
                    is InputQueueReadStatus.Acquired
                        or InputQueueReadStatus.Absent;
    }

    /// <summary>
    /// Reads the HVCI, driver blocklist and Device Guard policy flags as booleans. A missing key
    /// nulls its fields without changing the Succeeded status.
    /// </summary>
    private static CoreIsolationRegistryProfile CaptureCoreIsolationRegistry()
    {
        try
        {
            using RegistryKey? hvciKey = OpenLocalMachineKey(HvciPath);
            using RegistryKey? blocklistKey =
                OpenLocalMachineKey(VulnerableDriverBlocklistPath);
            using RegistryKey? deviceGuardKey =
                OpenLocalMachineKey(DeviceGuardPolicyPath);

            return new CoreIsolationRegistryProfile(
                "Succeeded",
                ReadBoolean(hvciKey, "Enabled"),
                ReadBoolean(hvciKey, "Locked"),
                ReadBoolean(
                    blocklistKey,
                    "VulnerableDriverBlocklistEnable"),
                ReadBoolean(
                    deviceGuardKey,
                    "EnableVirtualizationBasedSecurity"));
        }
        catch (Exception exception)
            when (exception is IOException
                or UnauthorizedAccessException
                or SecurityException)
        {
            return new CoreIsolationRegistryProfile(
                $"Unavailable:{exception.GetType().Name}",
                null,
                null,
                null,
                null);
        }
    }

    /// <summary>
    /// Reads the DMA protection policy value. A missing key or a non-integer value gives null with
    /// a Succeeded status.
    /// </summary>
    private static DmaProtectionPolicyProfile CaptureDmaProtectionPolicy()
    {
        try
        {
            using RegistryKey? key =
                OpenLocalMachineKey(DmaProtectionPolicyPath);

            return new DmaProtectionPolicyProfile(
                "Succeeded",
                ReadUInt32(
                    key,
                    "DeviceEnumerationPolicy"));
        }
        catch (Exception exception)
            when (exception is IOException
                or UnauthorizedAccessException
                or SecurityException)
        {
            return new DmaProtectionPolicyProfile(
                $"Unavailable:{exception.GetType().Name}",
                null);
        }
    }

    /// <summary>
    /// Opens a read-only subkey of the 64-bit HKLM view, whatever the process bitness, or returns
    /// null when it does not exist. The base key is disposed here, but the returned subkey has its
    /// own handle and belongs to the caller; every caller here disposes it with using.
    /// </summary>
    private static RegistryKey? OpenLocalMachineKey(string path)
    {
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);

        return baseKey.OpenSubKey(path, writable: false);
    }

    /// <summary>
    /// Returns null for a missing value, so callers can filter absences; otherwise the value is
    /// formatted with its reported kind. Values are read unexpanded, so an ExpandString keeps its
    /// %VAR% text.
    /// </summary>
    private static RegistryValueProfile? ReadRegistryValue(
        RegistryKey key,
        string name)
    {
        object? value = key.GetValue(
            name,
            defaultValue: null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);

        if (value is null)
        {
            return null;
        }

        return FormatAcquiredRegistryValue(
            name,
            key.GetValueKind(name),
            value);
    }

    /// <summary>
    /// Builds the reported kind and text. The kind name is kept only when the .NET type agrees with
    /// it: int for DWord, long for QWord, string for String or ExpandString, string[] for
    /// MultiString, byte[] for None or Binary. Otherwise it becomes "Inconsistent:&lt;kind&gt;",
    /// which every DWORD interpreter rejects.
    /// </summary>
    internal static RegistryValueProfile FormatAcquiredRegistryValue(
        string name,
        RegistryValueKind acquiredKind,
        object value)
    {
        string kind =
            acquiredKind == RegistryValueKind.DWord && value is int ||
            acquiredKind == RegistryValueKind.QWord && value is long ||
            acquiredKind is RegistryValueKind.String or
                RegistryValueKind.ExpandString && value is string ||
            acquiredKind == RegistryValueKind.MultiString && value is string[] ||
            acquiredKind is RegistryValueKind.None or
                RegistryValueKind.Binary && value is byte[]
                ? acquiredKind.ToString()
                : "Inconsistent:" + acquiredKind;

        // Signed integers are shown as their unsigned bit pattern, so DWORD -1 becomes
        // "4294967295". Multi-strings are joined with ";", as in "a;b", and bytes 0x0A,0xFF become
        // "0AFF".
        string representation = value switch
        {
            int m => ((uint)m).ToString(CultureInfo.InvariantCulture),
            long m => ((ulong)m).ToString(CultureInfo.InvariantCulture),
            uint m => m.ToString(CultureInfo.InvariantCulture),
            ulong m => m.ToString(CultureInfo.InvariantCulture),
            string m => m,
            string[] values => string.Join(";", values),
            byte[] bytes => Convert.ToHexString(bytes),
            _ => "Unavailable representation"
        };

        return new RegistryValueProfile(name, kind, representation);
    }

    /// <summary>
    /// Returns the number only when the profile is named Win32PrioritySeparation and its kind is
    /// exactly "DWord". A profile for another name, such as SystemResponsiveness, gives null even
    /// with a valid number.
    /// </summary>
    internal static uint? InterpretWin32PrioritySeparation(
        RegistryValueProfile? acquired)
    {
        if (acquired is null ||
            acquired.Kind != "DWord" ||
            !string.Equals(
                acquired.Name,
                "Win32PrioritySeparation",
                StringComparison.OrdinalIgnoreCase) ||
            !uint.TryParse(
                acquired.Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out uint value))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Key absent with no value gives Absent. Key present with no value gives Unknown (not read).
    /// A value that is present but not a valid DWORD gives Invalid.
    /// </summary>
    internal static InputQueueReadStatus ClassifySystemResponsivenessRead(
        bool selectedKeyPresent,
        RegistryValueProfile? acquired)
    {
        // A value reported without its key is contradictory and counts as Invalid rather than
        // Absent.
        if (!selectedKeyPresent)
        {
            return acquired is null
                ? InputQueueReadStatus.Absent
                : InputQueueReadStatus.Invalid;
        }

        if (acquired is null)
            return InputQueueReadStatus.Unknown;

        // For example, kind "DWord" with value "20" is Acquired, while kind "String" or value "-5"
        // is Invalid.
        return InterpretSystemResponsiveness(acquired) is null
            ? InputQueueReadStatus.Invalid
            : InputQueueReadStatus.Acquired;
    }

    /// <summary>
    /// Same rules as InterpretWin32PrioritySeparation, bound to the SystemResponsiveness name.
    /// ClassifySystemResponsivenessRead uses its null result to mark a present value Invalid.
    /// </summary>
    internal static uint? InterpretSystemResponsiveness(
        RegistryValueProfile? acquired)
    {
        if (acquired is null ||
            acquired.Kind != "DWord" ||
            !string.Equals(
                acquired.Name,
                "SystemResponsiveness",
                StringComparison.OrdinalIgnoreCase) ||
            !uint.TryParse(
                acquired.Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out uint value))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Same rules, bound to NetworkThrottlingIndex. Text such as "4294967295", from a raw DWORD -1,
    /// parses and is returned as is.
    /// </summary>
    internal static uint? InterpretNetworkThrottlingIndex(
        RegistryValueProfile? acquired)
    {
        if (acquired is null ||
            acquired.Kind != "DWord" ||
            !string.Equals(
                acquired.Name,
                "NetworkThrottlingIndex",
                StringComparison.OrdinalIgnoreCase) ||
            !uint.TryParse(
                acquired.Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out uint value))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Accepts DWORDs as their bit pattern, so -1 gives 4294967295. QWORDs are accepted only within
    /// 0 to uint.MaxValue: 5 passes, 4294967296 does not. Strings, binary data, missing values and
    /// a null key give null.
    /// </summary>
    private static uint? ReadUInt32(RegistryKey? key, string name)
    {
        if (key is null)
        {
            return null;
        }

        object? value = key.GetValue(
            name,
            defaultValue: null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);

        return value switch
        {
            int integer => unchecked((uint)integer),
            long subset when subset is >= 0 and <= uint.MaxValue
                => (uint)subset,
            _ => null
        };
    }

    /// <summary>
    /// Maps only 0 and 1. Other numbers such as 2, and anything ReadUInt32 rejects, read as null,
    /// so null does not tell "missing" apart from "unexpected".
    /// </summary>
    private static bool? ReadBoolean(RegistryKey? key, string name)
    {
        if (ReadUInt32(key, name) is uint value)
        {
            return value switch
            {
                0 => false,
                1 => true,
                _ => null
            };
        }

        return null;
    }

    /// <summary>
    /// Returns String and ExpandString data unexpanded; the as cast turns multi-string, numeric and
    /// binary values into null.
    /// </summary>
    private static string? ReadString(RegistryKey? key, string name)
    {
        return key?.GetValue(
                name,
                defaultValue: null,
                RegistryValueOptions.DoNotExpandEnvironmentNames)
            as string;
    }

    /// <summary>
    /// Binds the overload below to the live HKLM reader.
    /// </summary>
    private static DeliveryOptimizationPolicyProfile
        CaptureDeliveryOptimizationPolicy(CancellationToken token)
    {
        return CaptureDeliveryOptimizationPolicy(
            ReadDeliveryOptimizationPolicy,
            token);
    }

    /// <summary>
    /// Classifies one Delivery Optimization policy read. A missing key or value is a Succeeded
    /// observation with nothing configured. A non-DWORD value, or a DWORD without data, is Partial.
    /// A DWORD is described by DeliveryOptimizationModeSemantics and is Succeeded only when that
    /// description is known. Caught exceptions, including the contradiction check's own
    /// InvalidDataException, become ReadError with the exception type name.
    /// </summary>
    internal static DeliveryOptimizationPolicyProfile
        CaptureDeliveryOptimizationPolicy(
            Func<DeliveryOptimizationPolicyRead> read,
            CancellationToken token = default)
    {
        // A null reader or an already-cancelled token throws before the try, so neither is
        // reported as ReadError.
        ArgumentNullException.ThrowIfNull(read);
        token.ThrowIfCancellationRequested();

        try
        {
            DeliveryOptimizationPolicyRead acquired =
                read();
            // Cancellation seen after the read throws OperationCanceledException, which the catch
            // filter does not list, so it propagates.
            token.ThrowIfCancellationRequested();

            // Rejects impossible combinations, such as a value present without its key, or a kind
            // or number given while the value is absent.
            if ((!acquired.KeyPresent && acquired.ValuePresent) ||
                (!acquired.ValuePresent &&
                    (acquired.ValueKind is not null ||
                        acquired.DwordValue is not null)))
            {
                throw new InvalidDataException(
                    "Contradictory selected policy acquisition.");
            }

            if (!acquired.KeyPresent || !acquired.ValuePresent)
            {
                return new(
                    "Succeeded",
                    acquired.KeyPresent,
                    false,
                    null,
                    null,
                    null,
                    false,
                    "No explicit device policy observed; defaults and effective " +
                        "runtime mode were not acquired.",
                    null);
            }

            if (acquired.ValueKind != "DWord" ||
                acquired.DwordValue is null)
            {
                return new(
                    "Partial",
                    true,
                    true,
                    acquired.ValueKind,
                    null,
                    null,
                    false,
                    "The selected policy is present but not an acquired DWORD; " +
                        "no numeric conversion or default is used.",
                    null);
            }

            DeliveryOptimizationModeMeaning meaning =
                DeliveryOptimizationModeSemantics.Describe(
                    acquired.DwordValue.Value);

            return new(
                meaning.IsKnown ? "Succeeded" : "Partial",
                true,
                true,
                acquired.ValueKind,
                acquired.DwordValue,
                meaning.PeerSharingRequested,
                meaning.DeprecatedOnWindows11,
                meaning.Summary,
                null);
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException
                or SecurityException
                or IOException
                or InvalidDataException
                or Win32Exception
                or ArgumentException
                or InvalidOperationException)
        {
            return new(
                "ReadError",
                null,
                null,
                null,
                null,
                null,
                false,
                "Policy acquisition failed; configured and effective modes " +
                    "remain unknown.",
                exception.GetType().Name);
        }
    }

    /// <summary>
    /// Looks for the value name case-insensitively and reads data only for DWORD kind; other kinds
    /// are reported by name with no data.
    /// </summary>
    private static DeliveryOptimizationPolicyRead ReadDeliveryOptimizationPolicy()
    {
        using RegistryKey hklm = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);
        using RegistryKey? key = hklm.OpenSubKey(
            DeliveryOptimizationPolicyPath,
            writable: false);

        if (key is null)
        {
            return new(false, false, null, null);
        }

        if (!key.GetValueNames().Contains(
            DeliveryOptimizationModeName,
            StringComparer.OrdinalIgnoreCase))
        {
            return new(true, false, null, null);
        }

        RegistryValueKind kind = key.GetValueKind(
            DeliveryOptimizationModeName);
        if (kind != RegistryValueKind.DWord)
        {
            return new(true, true, kind.ToString(), null);
        }

        object? raw = key.GetValue(
            DeliveryOptimizationModeName,
            defaultValue: null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);
        // The int DWORD is reinterpreted as its unsigned bit pattern; for example, -1 becomes
        // 4294967295.
        return new(
            true,
            true,
            kind.ToString(),
            raw is int value ? unchecked((uint)value) : null);
    }

    /// <summary>
    /// Binds the overload below to the live per-hive reader.
    /// </summary>
    private static
        IReadOnlyList<SettingsPageVisibilityPolicyProfile>
        CaptureSettingsPageVisibility(CancellationToken token)
    {
        return CaptureSettingsPageVisibility(
            ReadSettingsPageVisibility,
            token);
    }

    /// <summary>
    /// Returns exactly two profiles, HKLM first and HKCU second, which AuditAsync reads by those
    /// indexes.
    /// </summary>
    internal static
        IReadOnlyList<SettingsPageVisibilityPolicyProfile>
        CaptureSettingsPageVisibility(
            Func<RegistryHive, SettingsPageVisibilityValueRead> read,
            CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(read);
        token.ThrowIfCancellationRequested();

        return
        [
            CaptureSettingsPageVisibilityScope(
                RegistryHive.LocalMachine,
                read,
                token),
            CaptureSettingsPageVisibilityScope(
                RegistryHive.CurrentUser,
                read,
                token)
        ];
    }

    /// <summary>
    /// Reads and classifies SettingsPageVisibility for one hive. Every outcome, success included,
    /// is built by the local Failure helper, which stamps scope, view, path, name, context and the
    /// start and end times. Nothing configured is Succeeded, a non-string value is Partial, and
    /// parsed text is Succeeded only when its syntax was interpreted.
    /// </summary>
    private static SettingsPageVisibilityPolicyProfile
        CaptureSettingsPageVisibilityScope(
            RegistryHive hive,
            Func<RegistryHive, SettingsPageVisibilityValueRead> read,
            CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Taken before the read, so the profile's start and end times span it.
        DateTimeOffset started = DateTimeOffset.UtcNow;
        // Any hive other than LocalMachine is labelled HKCU.
        string scope = hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU";
        string context = hive == RegistryHive.LocalMachine
            ? "Machine policy"
            : "Current process HKCU; desktop-account equivalence was not established.";

        // Without a meaning, the interpretation fields are null and a fixed summary states that
        // nothing was inferred.
        SettingsPageVisibilityPolicyProfile Failure(
            string status,
            bool? key,
            bool? value,
            string? kind,
            SettingsPageVisibilityMeaning? meaning,
            string? error) =>
            new(
                scope,
                "Registry64",
                SettingsPageVisibilityPath,
                SettingsPageVisibilityName,
                context,
                started,
                DateTimeOffset.UtcNow,
                status,
                key,
                value,
                kind,
                meaning?.SyntaxInterpreted,
                meaning?.Mode,
                meaning?.IdentifierCount,
                meaning?.HomeIdentifierPresent,
                meaning?.LimitExceeded,
                meaning?.Summary ?? "No configured list acquired; no default, " +
                    "effective page state or recovery authority is inferred.",
                error);

        try
        {
            SettingsPageVisibilityValueRead acquired = read(hive);
            token.ThrowIfCancellationRequested();

            if ((!acquired.KeyPresent && acquired.ValuePresent) ||
                (!acquired.ValuePresent &&
                    (acquired.ValueKind is not null ||
                        acquired.PolicyText is not null)))
            {
                throw new InvalidDataException(
                    "Contradictory selected policy acquisition.");
            }

            if (!acquired.KeyPresent || !acquired.ValuePresent)
            {
                return Failure("Succeeded", acquired.KeyPresent, false,
                    null, null, null);
            }

            // Only REG_SZ text is interpreted; an ExpandString or MultiString policy is reported
            // as Partial with only its kind.
            if (acquired.ValueKind != "String" || acquired.PolicyText is null)
            {
                return Failure("Partial", true, true,
                    acquired.ValueKind, null, null);
            }

            SettingsPageVisibilityMeaning meaning =
                SettingsPageVisibilityPolicySemantics.Describe(
                    acquired.PolicyText);

            return Failure(
                meaning.SyntaxInterpreted ? "Succeeded" : "Partial",
                true,
                true,
                acquired.ValueKind,
                meaning,
                null);
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException
                or SecurityException
                or IOException
                or InvalidDataException
                or Win32Exception
                or ArgumentException
                or InvalidOperationException)
        {
            // Reaching here leaves key and value presence unknown (null), unlike the explicit
            // false of an absent read.
            return Failure(
                "ReadError",
                null,
                null,
                null,
                null,
                exception.GetType().Name);
        }
    }

    /// <summary>
    /// Opens the requested hive's 64-bit view read-only. Only REG_SZ data is read; any other kind
    /// is reported by name with no text.
    /// </summary>
    private static SettingsPageVisibilityValueRead
        ReadSettingsPageVisibility(RegistryHive hive)
    {
        using RegistryKey baseKey = RegistryKey.OpenBaseKey(
            hive,
            RegistryView.Registry64);
        using RegistryKey? key = baseKey.OpenSubKey(
            SettingsPageVisibilityPath,
            writable: false);

        if (key is null)
        {
            return new(false, false, null, null);
        }

        if (!key.GetValueNames().Contains(
            SettingsPageVisibilityName,
            StringComparer.OrdinalIgnoreCase))
        {
            return new(true, false, null, null);
        }

        RegistryValueKind kind =
            key.GetValueKind(SettingsPageVisibilityName);

        if (kind != RegistryValueKind.String)
        {
            return new(true, true, kind.ToString(), null);
        }

        return new(
            true,
            true,
            kind.ToString(),
            key.GetValue(
                SettingsPageVisibilityName,
                defaultValue: null,
                RegistryValueOptions.DoNotExpandEnvironmentNames)
            as string);
    }

    /// <summary>
    /// Public entry that reads shell flags through the native SHGetSettings call and the native
    /// registry-preference context.
    /// </summary>
    public static ShellVisibilityProfile CaptureShellVisibility(
        CancellationToken token = default)
    {
        return CaptureShellVisibilityCore(
            CurrentUserRegistryPreferenceContext.AcquireNative,
            ReadShellVisibilityFlags,
            native: true,
            token);
    }

    /// <summary>
    /// Overload with injected context and flag readers; results are labelled Synthetic, and the
    /// context transport must then be "Synthetic".
    /// </summary>
    internal static ShellVisibilityProfile CaptureShellVisibility(
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<uint, uint> readFlags,
        CancellationToken token = default)
    {
        return CaptureShellVisibilityCore(
            readContext,
            readFlags,
            native: false,
            token);
    }

    /// <summary>
    /// Places the flag read between two context reads and reports flags only when the context did
    /// not change. The first context is validated, checked against the expected transport, and
    /// fingerprinted as uppercase hex SHA-256 of its serialized UTF-8 text. The local function
    /// captures returned, contextMatches and fingerprint, so each outcome shows how far the
    /// sequence got.
    /// </summary>
    private static ShellVisibilityProfile CaptureShellVisibilityCore(
        Func<CurrentUserRegistryPreferenceContext> readContext,
        Func<uint, uint> readFlags,
        bool native,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(readContext);
        ArgumentNullException.ThrowIfNull(readFlags);
        token.ThrowIfCancellationRequested();

        DateTimeOffset started = DateTimeOffset.UtcNow;
        bool? returned = null;
        bool? contextMatches = null;
        string? fingerprint = null;

        // Used for every outcome, success included; only status, flags and error vary between
        // calls.
        ShellVisibilityProfile Failure(
            string status,
            uint? flags,
            string? error = null) =>
            new(
                started,
                DateTimeOffset.UtcNow,
                native ? "NativeShellApi" : "Synthetic",
                status,
                ShellVisibilityMask,
                flags,
                returned,
                contextMatches,
                fingerprint,
                error);

        try
        {
            CurrentUserRegistryPreferenceContext before = readContext();
            string expected = native ? "Native" : "Synthetic";
            before.Validate();
            // A transport mismatch throws InvalidDataException, which the catch below reports as
            // ReadError with the fingerprint still null.
            if (before.Transport != expected)
            {
                throw new InvalidDataException(
                    "The Shell observation transport context is incompatible.");
            }
            fingerprint = Convert.ToHexString(
                SHA256.HashData(
                    Encoding.UTF8.GetBytes(before.Serialize())));
            token.ThrowIfCancellationRequested();

            // returned goes from null to false just before the call and to true after it, so a
            // ReadError with returned false means the flag read itself threw.
            returned = false;
            uint flags = readFlags(ShellVisibilityMask);
            returned = true;
            token.ThrowIfCancellationRequested();

            CurrentUserRegistryPreferenceContext after = readContext();
            after.Validate();
            token.ThrowIfCancellationRequested();

            // Uses the context type's == operator; a change between the two reads discards the
            // flags and reports ContextChanged.
            contextMatches = before == after;
            if (!contextMatches.Value)
            {
                return Failure("ContextChanged", null);
            }

            // Bits outside the mask are cleared; for example, a reported 0xFF becomes 3.
            return Failure("Reported", flags & ShellVisibilityMask);
        }
        catch (Exception exception) when (
            exception is DllNotFoundException
                or EntryPointNotFoundException
                or BadImageFormatException
                or IOException
                or InvalidDataException
                or InvalidOperationException
                or UnauthorizedAccessException
                or SecurityException
                or Win32Exception
                or ArgumentException
                or NotSupportedException)
        {
            // Cancellation is not in the filter, so it propagates instead of becoming ReadError.
            return Failure(
                "ReadError",
                null,
                exception.GetType().Name);
        }
    }

    private static uint ReadShellVisibilityFlags(uint mask)
    {
        ShellVisibilityNative.SHGetSettings(out uint flags, mask);
        return flags;
    }

    /// <summary>
    /// Binds the overload below to the live HKLM reader.
    /// </summary>
    private static WcmPowerPolicyProfile CaptureWcmPowerPolicy(
        CancellationToken token)
    {
        return CaptureWcmPowerPolicy(
            ReadWcmPowerPolicy,
            token);
    }

    /// <summary>
    /// Classifies the WCM radio power policy value with the same presence, kind and contradiction
    /// rules as the Delivery Optimization capture, with Succeeded only when
    /// ConnectedStandbyRadioPolicySemantics knows the value.
    /// </summary>
    internal static WcmPowerPolicyProfile CaptureWcmPowerPolicy(
        Func<WcmPowerPolicyRead> read,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(read);
        token.ThrowIfCancellationRequested();
        DateTimeOffset started = DateTimeOffset.UtcNow;

        WcmPowerPolicyProfile Failure(
            string status,
            bool? key,
            bool? value,
            string? kind,
            uint? raw,
            ConnectedStandbyRadioPolicyMeaning? meaning,
            string? error = null,
            int? code = null) =>
            new(
                "HKLM",
                "Registry64",
                WcmPowerPolicyPath,
                WcmPowerPolicyName,
                started,
                DateTimeOffset.UtcNow,
                status,
                key,
                value,
                kind,
                raw,
                meaning?.RadioPowerManagementDisabledRequested,
                meaning?.Summary ??
                    "No explicit WCM policy acquired; default, effective radio " +
                    "state and recovery authority are not inferred.",
                error,
                code);

        try
        {
            WcmPowerPolicyRead acquired = read();
            token.ThrowIfCancellationRequested();

            if ((!acquired.KeyPresent && acquired.ValuePresent) ||
                (!acquired.ValuePresent &&
                    (acquired.ValueKind is not null ||
                        acquired.DwordValue is not null)))
            {
                throw new InvalidDataException(
                    "Contradictory selected WCM policy acquisition.");
            }

            if (!acquired.KeyPresent || !acquired.ValuePresent)
            {
                return Failure(
                    "Succeeded",
                    acquired.KeyPresent,
                    false,
                    null,
                    null,
                    null);
            }

            if (acquired.ValueKind != "DWord" ||
                acquired.DwordValue is null)
            {
                return Failure(
                    "Partial",
                    true,
                    true,
                    acquired.ValueKind,
                    null,
                    null);
            }

            ConnectedStandbyRadioPolicyMeaning meaning =
                ConnectedStandbyRadioPolicySemantics.Describe(
                    acquired.DwordValue.Value);

            return Failure(
                meaning.IsKnown ? "Succeeded" : "Partial",
                true,
                true,
                acquired.ValueKind,
                acquired.DwordValue,
                meaning);
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException
                or SecurityException
                or IOException
                or InvalidDataException
                or Win32Exception
                or ArgumentException
                or InvalidOperationException)
        {
            // When a caught exception coincides with a cancellation request,
            // OperationCanceledException is thrown instead of ReadError. A Win32Exception also
            // records its native error code.
            token.ThrowIfCancellationRequested();
            return Failure(
                "ReadError",
                null,
                null,
                null,
                null,
                null,
                exception.GetType().Name,
                exception is Win32Exception win32 ? win32.NativeErrorCode : null);
        }
    }

    /// <summary>
    /// Checks the key, then the value name case-insensitively, then the kind. Only DWORD data is
    /// read, reinterpreted as unsigned.
    /// </summary>
    private static WcmPowerPolicyRead ReadWcmPowerPolicy()
    {
        using RegistryKey hklm = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            RegistryView.Registry64);
        using RegistryKey? key = hklm.OpenSubKey(
            WcmPowerPolicyPath,
            writable: false);

        if (key is null)
        {
            return new(false, false, null, null);
        }

        if (!key.GetValueNames().Contains(
            WcmPowerPolicyName,
            StringComparer.OrdinalIgnoreCase))
        {
            return new(true, false, null, null);
        }

        RegistryValueKind kind = key.GetValueKind(WcmPowerPolicyName);
        if (kind != RegistryValueKind.DWord)
        {
            return new(true, true, kind.ToString(), null);
        }

        object? raw = key.GetValue(
            WcmPowerPolicyName,
            defaultValue: null,
            RegistryValueOptions.DoNotExpandEnvironmentNames);
        return new(
            true,
            true,
            kind.ToString(),
            raw is int value ? unchecked((uint)value) : null);
    }

    /// <summary>
    /// Record filled from the script's JSON through JsonOptions. ProbeStatus defaults to Succeeded
    /// because the script never writes one at the top level.
    /// </summary>
    private sealed record ExtendedProbeData
    {
        public string ProbeStatus { get; init; } = "Succeeded";

        public required DeviceGuardProfile DeviceGuard { get; init; }

        public required TpmProfile Tpm { get; init; }

        public required SystemDriveEncryptionProfile SystemDriveEncryption
        {
            get;
            init;
        }

        /// <summary>
        /// Failure form that copies one status onto the record and all three sub-profiles, with
        /// every value null or empty, so each appears as non-success in the audit roll-up.
        /// </summary>
        public static ExtendedProbeData Unavailable(string status) => new()
        {
            ProbeStatus = status,
            DeviceGuard = new DeviceGuardProfile(
                status,
                null,
                [],
                [],
                [],
                [],
                null,
                null),
            Tpm = new TpmProfile(
                status,
                null,
                null,
                null,
                null,
                null),
            SystemDriveEncryption = new SystemDriveEncryptionProfile(
                status,
                null,
                null,
                null,
                null,
                null,
                [])
        };
    }

    /// <summary>
    /// Web defaults give camelCase naming, and case-insensitive matching is also set explicitly.
    /// Used both to read script output and to write the replacement deviceGuard section.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(
        JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// The only instance field; only the bcdedit and PowerShell probes use it.
    /// </summary>
    private readonly WindowsCommandRunner _commands = new();
}
