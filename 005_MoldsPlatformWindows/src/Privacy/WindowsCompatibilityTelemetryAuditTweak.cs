using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Privacy;
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Privacy;

/// <summary>
/// Read-only inventory of every cataloged compatibility-telemetry surface: each Registry value,
/// service start, scheduled task, environment variable and binary is read and listed with its
/// disposition. Nothing is changed and no Apply, backup or Restore exists.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsCompatibilityTelemetryAuditTweak : ITweak
{
    public const string Id = "privacy.compatibility-telemetry-audit";

    public TweakMetadata Metadata { get; } = new()
    {
        Id = Id,
        Name = "Compatibility telemetry audit",
        Description = CompatibilityTelemetryAuditPresentation.Overview + " " + CompatibilityTelemetryAuditPresentation.Scope,
        Classification = TweakClassification.Privacy,
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.ReadOnly,
        RequiresRestart = false,
        Evidence =
        [
            CompatibilityTelemetryAuditPresentation.Recommendation,
            "Registry values, service start types, scheduled tasks, the machine environment and the runner binary are read only; running state is not queried."
        ],
    };

    /// <summary>
    /// The result is always Applicable; the evidence text carries the inventory. Read failures of
    /// the listed kinds become "unavailable" lines instead of failing detection.
    /// </summary>
    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        List<string> lines =
        [
            CompatibilityTelemetryAuditPresentation.Overview,
            string.Join(" · ",
                CompatibilityTelemetryAuditPresentation.SurfaceCountLabel,
                CompatibilityTelemetryAuditPresentation.ExistingActionCountLabel,
                CompatibilityTelemetryAuditPresentation.LockdownCandidateCountLabel,
                CompatibilityTelemetryAuditPresentation.SeparateReviewCountLabel,
                CompatibilityTelemetryAuditPresentation.UpdateSensitiveCountLabel,
                CompatibilityTelemetryAuditPresentation.ProtectedCountLabel),
            string.Empty,
        ];
        // Surfaces are reported in catalog order. Cancellation is checked before each surface and
        // is not caught by the filter below, so it ends detection.
        foreach (var surface in CompatibilityTelemetrySurfaceCatalog.All)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string state;
            try
            {
                state = Observe(surface, cancellationToken);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException
                or InvalidOperationException or InvalidDataException or System.ComponentModel.Win32Exception
                or System.Runtime.InteropServices.COMException)
            {
                // One unreadable surface is reported and the inventory continues.
                state = $"unavailable ({error.GetType().Name})";
            }

            // Each line has the form "• name: observed state · disposition".
            lines.Add($"• {surface.DisplayName}: {state} · {surface.Disposition}");
        }

        lines.Add(string.Empty);
        lines.Add(CompatibilityTelemetryAuditPresentation.Recommendation);
        lines.Add("No system change was made. This audit offers no Apply, backup, or Restore operation.");
        var evidence = string.Join(Environment.NewLine, lines);
        // The fingerprint is the SHA-256 of the whole UTF-8 evidence text as 64 uppercase hex
        // characters. Any change in any line, including a disposition or a label, changes it.
        return ValueTask.FromResult(TweakDetection.Applicable(evidence, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(evidence)))));
    }

    /// <summary>
    /// These members throw when called, not when the result is awaited, because the throw runs
    /// before any ValueTask exists.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) => throw ReadOnly();
    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) => throw ReadOnly();
    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) => throw ReadOnly();
    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken) => throw ReadOnly();

    private static InvalidOperationException ReadOnly() =>
        new("The compatibility telemetry audit is read-only and has no Apply, backup or Restore.");

    /// <summary>
    /// Machine environment variables are read as Registry values under the HKLM environment key. An
    /// unlisted kind yields a text line instead of throwing.
    /// </summary>
    private static string Observe(CompatibilityTelemetrySurfaceDefinition surface, CancellationToken token) => surface.Kind switch
    {
        CompatibilityTelemetrySurfaceKind.RegistryValue or CompatibilityTelemetrySurfaceKind.PolicyValue or CompatibilityTelemetrySurfaceKind.Autologger
            => ObserveRegistry(surface.Path, surface.ValueName),
        CompatibilityTelemetrySurfaceKind.Service => ObserveService(surface.Path),
        CompatibilityTelemetrySurfaceKind.ScheduledTask => ObserveTask(surface.Path, token),
        CompatibilityTelemetrySurfaceKind.MachineEnvironmentVariable
            => ObserveRegistry(@"HKLM\" + WindowsPowerShellTelemetryTweak.MachineEnvironmentPath, surface.ValueName),
        CompatibilityTelemetrySurfaceKind.ProcessBinary => ObserveBinary(surface.Path),
        _ => "not read by this audit",
    };

    private static string ObserveRegistry(string path, string? valueName)
    {
        // Strips a leading "HKLM\" (five characters), so "HKLM\SOFTWARE\X" opens "SOFTWARE\X". Any
        // other prefix is kept and read as part of a subkey path under HKLM.
        var keyPath = path.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase) ? path[5..] : path;
        // The 64-bit view is read even from a 32-bit process, so redirected keys are not reported
        // instead.
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(keyPath, writable: false);
        if (key is null)
        {
            return "key absent";
        }

        if (valueName is null)
        {
            return "key present";
        }

        // The name is checked first so an absent value is reported as "value absent" rather than
        // failing in GetValueKind. The check ignores case.
        if (!key.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase))
        {
            return "value absent";
        }

        var kind = key.GetValueKind(valueName);
        var value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // Only DWORD numbers are shown; other data is withheld.
        return kind == RegistryValueKind.DWord && value is int number
            ? "DWORD " + number.ToString(CultureInfo.InvariantCulture)
            : kind + " (value withheld)";
    }

    /// <summary>
    /// The raw Start number is shown without naming the start type. A missing or non-integer Start
    /// gives "startup unavailable".
    /// </summary>
    private static string ObserveService(string serviceName)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName, writable: false);
        return key is null
            ? "service not installed"
            : key.GetValue("Start") is int start
                ? "startup " + start.ToString(CultureInfo.InvariantCulture)
                : "startup unavailable";
    }

    /// <summary>
    /// A scheduler session is opened and disposed for each task surface.
    /// </summary>
    private static string ObserveTask(string taskPath, CancellationToken token)
    {
        using var scheduler = WindowsTaskSchedulerSession.Open();
        var task = scheduler.Read(taskPath, token);
        if (!task.Exists)
        {
            return "task absent";
        }

        // Missing XML or an Enabled value that is not a bool both give "task present; Enabled
        // unavailable".
        var enabled = task.Xml is null ? null : CompatibilityTelemetryTaskDefinition.Read(task.Xml).Enabled as bool?;
        return enabled switch
        {
            true => "task enabled",
            false => "task disabled",
            _ => "task present; Enabled unavailable",
        };
    }

    /// <summary>
    /// Environment references in the path are expanded before the check. A path that cannot be
    /// checked is reported as absent, because File.Exists returns false instead of throwing.
    /// </summary>
    private static string ObserveBinary(string path)
    {
        var expanded = Environment.ExpandEnvironmentVariables(path);
        if (!File.Exists(expanded))
        {
            return "binary absent";
        }

        // An empty or whitespace file version is left out of the line.
        var version = FileVersionInfo.GetVersionInfo(expanded).FileVersion;
        return string.IsNullOrWhiteSpace(version) ? "binary present" : "binary present · version " + version;
    }
}
