/*
 * Runs a read-only audit of the Windows host and gathers the results into one report. AuditAsync
 * first tests whether the process token is in the Administrators role, then runs bcdedit for the
 * current boot entry and counts the setting lines it can parse, then reads a fixed list of HKLM
 * values from the 64-bit view. Each probe yields one diagnostic, and expected failures are caught
 * and recorded as a state rather than thrown. The report is Partial when any required probe ended
 * access-denied, unparsed, failed or unavailable; a missing registry value does not count.
 */
using Microsoft.Win32;
using Molds.Platform.Windows.Processes;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
/// Read-only probe engine for process elevation, the current boot-loader entry, and Registry settings.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed partial class WindowsProbeDiagnosticsAuditor
{
    /// <summary>
    /// Used only for the bcdedit call, and the only instance state, which is why
    /// CaptureBcdProbeAsync is not static.
    /// </summary>
    private readonly WindowsCommandRunner _commands = new();
    private const string GraphicsDriversPath = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";
    private const string MultimediaSystemProfilePath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    private const string MouseClassParametersPath = @"SYSTEM\CurrentControlSet\Services\mouclass\Parameters";
    private const string KeyboardClassParametersPath = @"SYSTEM\CurrentControlSet\Services\kbdclass\Parameters";
    private const string ControlPath = @"SYSTEM\CurrentControlSet\Control";
    /// <summary>
    /// Probed in this order; the last flag is Required, so the svchost split threshold is the one
    /// entry whose failure never makes the report Partial.
    /// </summary>
    private static readonly RegistryProbeTarget[] RegistryTargets =
    [
        new("registry.gpu.tdr-level", GraphicsDriversPath, "TdrLevel", true),
        new("registry.gpu.tdr-delay", GraphicsDriversPath, "TdrDelay", true),
        new("registry.gpu.tdr-ddi-delay", GraphicsDriversPath, "TdrDdiDelay", true),
        new("registry.scheduler.system-responsiveness", MultimediaSystemProfilePath, "SystemResponsiveness", true),
        new("registry.input.mouse-queue", MouseClassParametersPath, "MouseDataQueueSize", true),
        new("registry.input.keyboard-queue", KeyboardClassParametersPath, "KeyboardDataQueueSize", true),
        new("registry.services.svchost-split-threshold", ControlPath, "SvcHostSplitThresholdInKB", false)
    ];

    public async ValueTask<WindowsProbeDiagnosticsReport> AuditAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once here; afterwards the token reaches only the bcdedit run,
        // and the registry reads cannot be cancelled.
        cancellationToken.ThrowIfCancellationRequested();

        // Computed once and reused: it becomes the first probe, chooses between AccessDenied and
        // ParseFailed on a bcdedit failure, and is copied into the report.
        var isElevated = IsProcessElevated();
        // Fixed order of elevation, then BCD, then the seven registry targets, nine entries when
        // nothing throws.
        var probes = new List<WindowsProbeDiagnostic>
        {
            new()
            {
                // Always Succeeded, even for a standard user, so this probe never makes the report
                // Partial.
                Id = "environment.elevation",
                Source = "Current Windows process token",
                State = WindowsProbeState.Succeeded,
                Required = true,
                DetectedValue = isElevated ? "Administrator" : "StandardUser",
                Detail = isElevated
                    ? "The current process is elevated."
                    : "Read-only probes can run, but BCD and HKLM mutations require an Administrator PowerShell session."
            },
            await CaptureBcdProbeAsync(isElevated, cancellationToken)
        };
        probes.AddRange(CaptureRegistryProbes());

        // Only required probes in one of these four states count; NotPresent does not, so a host
        // with none of the registry values set still reports Succeeded if bcdedit parses.
        var requiredFailure = probes.Any(probe => probe.Required
            && probe.State is WindowsProbeState.AccessDenied or WindowsProbeState.ParseFailed or WindowsProbeState.CommandFailed or WindowsProbeState.Unavailable);
        return new WindowsProbeDiagnosticsReport
        {
            Status = requiredFailure ? "Partial" : "Succeeded",
            IsElevated = isElevated,
            Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
            Is64BitProcess = Environment.Is64BitProcess,
            Probes = probes,
            WindowsConfigurationChangesMade = false
        };
    }

    private async ValueTask<WindowsProbeDiagnostic> CaptureBcdProbeAsync(
        bool isElevated,
        CancellationToken cancellationToken)
    {
        // A full path under the system directory keeps the executable from being resolved through
        // the search path.
        var command = Path.Combine(Environment.SystemDirectory, "bcdedit.exe");
        try
        {
            // {current} selects the boot entry the running system was loaded from.
            var result = await _commands.RunAsync(command, ["/enum", "{current}"], cancellationToken);
            // A non-zero exit maps to AccessDenied when not elevated and ParseFailed when
            // elevated, with stderr condensed into Detail.
            if (result.ExitCode != 0)
            {
                return new WindowsProbeDiagnostic
                {
                    Id = "command.bcd.current",
                    Source = command,
                    State = isElevated ? WindowsProbeState.ParseFailed : WindowsProbeState.AccessDenied,
                    Required = true,
                    ExitCode = result.ExitCode,
                    Detail = SummarizeError(result.StandardError)
                };
            }

            // Non-empty stdout lines that match the name-then-value pattern become element=value
            // pairs, e.g. 'timeout    30' gives 'timeout=30'; lines not starting with a letter,
            // such as dashed separators, are dropped.
            var parsed = result.StandardOutput
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(line => BcdSettingRegex().Match(line))
                .Where(match => match.Success)
                .Select(match => $"{match.Groups["element"].Value}={match.Groups["value"].Value.Trim()}")
                .ToArray();
            // Exit code zero with nothing parsed still fails, and since the probe is required the
            // report becomes Partial.
            if (parsed.Length == 0)
            {
                return new WindowsProbeDiagnostic
                {
                    Id = "command.bcd.current",
                    Source = command,
                    State = WindowsProbeState.ParseFailed,
                    Required = true,
                    ExitCode = result.ExitCode,
                    Detail = "BCDEdit succeeded but no setting lines could be parsed."
                };
            }

            // Only the count reaches DetectedValue, e.g. ParsedSettings=12; the pairs themselves
            // are discarded.
            return new WindowsProbeDiagnostic
            {
                Id = "command.bcd.current",
                Source = command,
                State = WindowsProbeState.Succeeded,
                Required = true,
                ExitCode = result.ExitCode,
                DetectedValue = $"ParsedSettings={parsed.Length}",
                Detail = "The current boot-loader entry was read and parsed."
            };
        }
        catch (Exception exception)
            when (exception is Win32Exception or IOException or InvalidOperationException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Source falls back to a fixed label because the failure may precede any output;
            // security exceptions map to AccessDenied, the other filtered types to CommandFailed,
            // and anything else, including cancellation, propagates to the caller.
            return new WindowsProbeDiagnostic
            {
                Id = "command.bcd.current",
                Source = "BCDEdit current-entry probe",
                State = exception is UnauthorizedAccessException or System.Security.SecurityException
                    ? WindowsProbeState.AccessDenied
                    : WindowsProbeState.CommandFailed,
                Required = true,
                Detail = exception.GetType().Name
            };
        }
    }

    /// <summary>
    /// Reads every registry target from the 64-bit HKLM view, one diagnostic per target in
    /// declaration order.
    /// </summary>
    private static IReadOnlyList<WindowsProbeDiagnostic> CaptureRegistryProbes()
    {
        // The explicit 64-bit view keeps a 32-bit process from being redirected; ToArray forces
        // every read before the base key is disposed.
        using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        return RegistryTargets.Select(target => CaptureRegistryProbe(localMachine, target)).ToArray();
    }

    private static WindowsProbeDiagnostic CaptureRegistryProbe(
        RegistryKey localMachine,
        RegistryProbeTarget target)
    {
        // e.g. HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers\TdrLevel.
        var source = $@"HKLM\{target.Path}\{target.ValueName}";
        try
        {
            using var key = localMachine.OpenSubKey(target.Path, writable: false);
            // Checking existence first separates an absent key or value (NotPresent) from data
            // that cannot be formatted (ParseFailed); names compare case-insensitively as the
            // registry does.
            if (key is null || !key.GetValueNames().Contains(target.ValueName, StringComparer.OrdinalIgnoreCase))
            {
                return new WindowsProbeDiagnostic
                {
                    Id = target.Id,
                    Source = source,
                    State = WindowsProbeState.NotPresent,
                    Required = target.Required,
                    Detail = key is null ? "The Registry key is absent." : "The Registry value is absent."
                };
            }

            // The kind is read first so FormatRegistryValue can reject data whose runtime type
            // disagrees with it.
            var kind = key.GetValueKind(target.ValueName);
            // ExpandString data is returned as stored, so %SystemRoot% stays literal.
            var value = key.GetValue(target.ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            var formatted = FormatRegistryValue(kind, value);
            if (formatted is null)
            {
                return new WindowsProbeDiagnostic
                {
                    Id = target.Id,
                    Source = source,
                    State = WindowsProbeState.ParseFailed,
                    Required = target.Required,
                    Detail = $"Kind={kind}; value material is missing or incompatible with the acquired Registry kind."
                };
            }

            return new WindowsProbeDiagnostic
            {
                Id = target.Id,
                Source = source,
                State = WindowsProbeState.Present,
                Required = target.Required,
                DetectedValue = formatted,
                Detail = $"Kind={kind}"
            };
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException)
        {
            // Access errors become AccessDenied, IOException and InvalidOperationException become
            // Unavailable; either state counts as a failure for a required target.
            return new WindowsProbeDiagnostic
            {
                Id = target.Id,
                Source = source,
                State = exception is UnauthorizedAccessException or System.Security.SecurityException
                    ? WindowsProbeState.AccessDenied
                    : WindowsProbeState.Unavailable,
                Required = target.Required,
                Detail = exception.GetType().Name
            };
        }
    }

    /// <summary>
    /// Tests the current process token for the built-in Administrators role, disposing the identity
    /// after the check.
    /// </summary>
    private static bool IsProcessElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Text is produced only when the runtime type matches the kind. DWORD and QWORD are reread as
    /// unsigned, so stored 0xFFFFFFFF gives 4294967295 rather than -1; multi-strings join with ' |
    /// '; Binary and None become uppercase hex, e.g. bytes 01 AB give 01AB, and an empty array
    /// gives an empty string, still Present. Every other combination returns null.
    /// </summary>
    private static string? FormatRegistryValue(RegistryValueKind kind, object? value)
    {
        return kind switch
        {
            RegistryValueKind.DWord when value is int integer => unchecked((uint)integer).ToString(CultureInfo.InvariantCulture),
            RegistryValueKind.QWord when value is long integer => unchecked((ulong)integer).ToString(CultureInfo.InvariantCulture),
            RegistryValueKind.String or RegistryValueKind.ExpandString when value is string text => text,
            RegistryValueKind.MultiString when value is string[] values && values.All(item => item is not null)
                => string.Join(" | ", values),
            RegistryValueKind.Binary or RegistryValueKind.None when value is byte[] bytes => Convert.ToHexString(bytes),
            _ => null
        };
    }

    /// <summary>
    /// Optional leading space, a letter-led alphanumeric name, whitespace, then a value starting
    /// with a non-space, ignoring case; e.g. 'displayorder   {bootmgr}' gives element displayorder
    /// and value {bootmgr}. The greedy value group keeps trailing spaces, hence the Trim in the
    /// caller.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<element>[a-z][a-z0-9]*)\s+(?<value>\S.*)\s*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex BcdSettingRegex();

    /// <summary>
    /// Trims each stderr line, joins them with single spaces and truncates to 240 characters, e.g.
    /// 'Access denied.\r\n' becomes 'Access denied.'; empty or whitespace-only text gets a fixed
    /// message.
    /// </summary>
    private static string SummarizeError(string error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return "The command returned a non-zero exit code without diagnostic text.";
        }

        var compact = string.Join(" ", error
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim()));
        return compact.Length <= 240 ? compact : compact[..240];
    }

    /// <summary>
    /// Id becomes the diagnostic Id, Path is relative to HKLM, and Required feeds the Partial
    /// decision.
    /// </summary>
    private sealed record RegistryProbeTarget(string Id, string Path, string ValueName, bool Required);
}
