using System.Diagnostics;
using System.Globalization;
using System.Management;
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
/// Read-only inventory of Windows privacy infrastructure: ETW AutoLogger sessions by category,
/// the verbose WMI tracing channels, permanent WMI event consumers, known compatibility-data
/// binaries and tasks, and the NDU driver start. The report ends with the ASSESSMENT line the
/// presentation parses; nothing is changed.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsPrivacyInfrastructureAuditTweak : ITweak
{
    public const string Id = "privacy.infrastructure-audit";
    private const string AutologgerRoot = @"SYSTEM\CurrentControlSet\Control\WMI\Autologger";
    private const string ChannelRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WINEVT\Channels\";
    private static readonly string[] VerboseWmiChannels = ["Microsoft-Windows-WMI-Activity/Trace", "Microsoft-Windows-WMI-Activity/Debug"];
    private static readonly string[] DataCollectionBinaries = ["CompatTelRunner.exe", "DeviceCensus.exe"];
    private static readonly string[] DataCollectionTasks =
    [
        @"\Microsoft\Windows\Application Experience\Microsoft Compatibility Appraiser",
        @"\Microsoft\Windows\Application Experience\ProgramDataUpdater",
        @"\Microsoft\Windows\Device Information\Device",
        @"\Microsoft\Windows\Customer Experience Improvement Program\Consolidator",
        @"\Microsoft\Windows\Customer Experience Improvement Program\UsbCeip",
    ];
    private static readonly string[] SelectiveReviewMarkers = ["Telemetry", "Diagtrack", "Sqm", "Ceip", "Census"];

    public TweakMetadata Metadata { get; } = new()
    {
        Id = Id,
        Name = "Privacy infrastructure audit",
        Description = PrivacyInfrastructureAuditPresentation.Overview + " " + PrivacyInfrastructureAuditPresentation.Scope,
        Classification = TweakClassification.Privacy,
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.ReadOnly,
        RequiresRestart = false,
        Evidence =
        [
            "AutoLogger sessions are read from HKLM\\" + AutologgerRoot + " one key at a time; the reads are not atomic.",
            "Permanent WMI consumers are enumerated from root\\subscription in the deep audit only; WMI, ETW, tasks and files are never changed."
        ],
    };

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        var stages = new Dictionary<string, long>(StringComparer.Ordinal);
        var total = Stopwatch.StartNew();
        var stage = Stopwatch.StartNew();
        long Lap()
        {
            var elapsed = stage.ElapsedMilliseconds;
            stage.Restart();
            return elapsed;
        }

        var lines = new List<string> { PrivacyInfrastructureAuditPresentation.Overview, string.Empty, "AUTOLOGGER SESSIONS" };
        var autologgers = ReadAutologgers(lines);
        stages["PrivacyAutologgerInventory"] = Lap();
        cancellationToken.ThrowIfCancellationRequested();
        var (channels, channelUnknown) = ReadVerboseChannels();
        stages["PrivacyVerboseWmiChannels"] = Lap();
        // The fast page audit defers the permanent consumer inventory; only the deep mode reads it.
        var deep = context.Properties.TryGetValue("molds.privacy-infrastructure-audit-mode", out var mode) &&
            string.Equals(mode, "deep", StringComparison.OrdinalIgnoreCase);
        var (wmiStatus, consumers, executable) = deep ? ReadPermanentConsumers() : ("Deferred", null, null);
        stages["PrivacyPermanentWmiConsumers"] = Lap();
        var binaries = DataCollectionBinaries.Count(name => File.Exists(Path.Combine(Environment.SystemDirectory, name)));
        stages["PrivacyDataCollectionBinaries"] = Lap();
        var (tasks, taskUnknown) = ReadTasks(cancellationToken);
        stages["PrivacyDataCollectionTasks"] = Lap();
        var ndu = ReadNduStart();
        stages["PrivacyNduStart"] = Lap();
        stages["PrivacyAuditTotal"] = total.ElapsedMilliseconds;
        lock (StagesSync)
        {
            _lastPerformanceStages = stages;
        }

        lines.Add(string.Empty);
        lines.Add($"WMI · {channels} enabled verbose channel(s) · {channelUnknown} unavailable · permanent consumers {(consumers?.ToString(CultureInfo.InvariantCulture) ?? wmiStatus)}");
        lines.Add($"DATA COLLECTION · {binaries} host binaries · {tasks} present task(s) · {taskUnknown} unavailable · NDU Start={ndu}");
        lines.Add(
            "ASSESSMENT · " + string.Join(" · ",
                $"autologgers={autologgers.Total}",
                $"enabledAutologgers={autologgers.Enabled}",
                $"existingMoldsAutologgers={autologgers.ExistingMolds}",
                $"selectiveReviewAutologgers={autologgers.SelectiveReview}",
                $"protectedOrGuardedAutologgers={autologgers.ProtectedOrGuarded}",
                $"diagnosticAutologgers={autologgers.Diagnostic}",
                $"unknownAutologgers={autologgers.Unknown}",
                $"autologgerAcquisitionUnknown={autologgers.AcquisitionUnknown}",
                $"autologgerInventoryStatus={autologgers.Status}",
                $"verboseWmiChannels={channels}",
                $"verboseWmiChannelUnknown={channelUnknown}",
                $"permanentWmiStatus={wmiStatus}",
                $"permanentConsumers={consumers?.ToString(CultureInfo.InvariantCulture) ?? "unknown"}",
                $"executablePermanentConsumers={executable?.ToString(CultureInfo.InvariantCulture) ?? "unknown"}",
                $"dataCollectionBinaries={binaries}",
                $"dataCollectionTasks={tasks}",
                $"dataCollectionTaskUnknown={taskUnknown}",
                $"nduStart={ndu}"));
        lines.Add("No system change was made. This audit offers no Apply, backup, or Restore operation.");
        var evidence = string.Join(Environment.NewLine, lines);
        return ValueTask.FromResult(TweakDetection.Applicable(evidence, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(evidence)))));
    }

    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) => throw ReadOnly();
    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) => throw ReadOnly();
    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken) => throw ReadOnly();
    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken) => throw ReadOnly();

    /// <summary>
    /// The read times of the last completed audit in this process, per stage, in milliseconds;
    /// empty until an audit has run. The caller gets a copy.
    /// </summary>
    public static IReadOnlyDictionary<string, long> GetLastPerformanceStages()
    {
        lock (StagesSync)
        {
            return new Dictionary<string, long>(_lastPerformanceStages, StringComparer.Ordinal);
        }
    }

    private static readonly object StagesSync = new();
    private static Dictionary<string, long> _lastPerformanceStages = new(StringComparer.Ordinal);

    private static InvalidOperationException ReadOnly() =>
        new("The privacy infrastructure audit is read-only and has no Apply, backup or Restore.");

    /// <summary>
    /// Sessions named in the compatibility-telemetry catalog keep its category (MOLDS-managed,
    /// protected or update-guarded, diagnostic); uncataloged names with a telemetry marker are
    /// selective-review candidates and the rest are unknown.
    /// </summary>
    private static AutologgerCounts ReadAutologgers(List<string> lines)
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        RegistryKey? sessions;
        try
        {
            sessions = root.OpenSubKey(AutologgerRoot, writable: false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException)
        {
            lines.Add($"• AutoLogger root unavailable ({error.GetType().Name})");
            return new AutologgerCounts(0, 0, 0, 0, 0, 0, 0, 0, "Unavailable");
        }

        using (sessions)
        {
            if (sessions is null)
            {
                lines.Add("• AutoLogger root absent");
                return new AutologgerCounts(0, 0, 0, 0, 0, 0, 0, 0, "Absent");
            }

            var catalog = CompatibilityTelemetrySurfaceCatalog.All
                .Where(surface => surface.Kind == CompatibilityTelemetrySurfaceKind.Autologger)
                .ToDictionary(surface => surface.Path[(surface.Path.LastIndexOf('\\') + 1)..], surface => surface.Disposition, StringComparer.OrdinalIgnoreCase);
            int enabled = 0, managed = 0, review = 0, guarded = 0, diagnostic = 0, unknown = 0, unavailable = 0;
            var names = sessions.GetSubKeyNames();
            foreach (var name in names.Order(StringComparer.OrdinalIgnoreCase))
            {
                int? start;
                try
                {
                    using var session = sessions.OpenSubKey(name, writable: false);
                    start = session?.GetValue("Start") as int?;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException)
                {
                    unavailable++;
                    lines.Add($"• {name}: unavailable ({error.GetType().Name})");
                    continue;
                }

                enabled += start == 1 ? 1 : 0;
                var category = catalog.TryGetValue(name, out var disposition)
                    ? disposition switch
                    {
                        CompatibilityTelemetrySurfaceDisposition.ExistingMoldsAction or CompatibilityTelemetrySurfaceDisposition.LockdownCandidate => "managed",
                        CompatibilityTelemetrySurfaceDisposition.ProtectedRejected or CompatibilityTelemetrySurfaceDisposition.UpdateReadinessGuard => "protected",
                        _ => "diagnostic",
                    }
                    : SelectiveReviewMarkers.Any(marker => name.Contains(marker, StringComparison.OrdinalIgnoreCase)) ? "review" : "unknown";
                _ = category switch
                {
                    "managed" => managed++,
                    "protected" => guarded++,
                    "diagnostic" => diagnostic++,
                    "review" => review++,
                    _ => unknown++,
                };
                lines.Add($"• {name}: Start={start?.ToString(CultureInfo.InvariantCulture) ?? "unset"} · {category}");
            }

            var read = names.Length - unavailable;
            return new AutologgerCounts(read, enabled, managed, review, guarded, diagnostic, unknown, unavailable,
                unavailable == 0 ? "Complete" : "Partial");
        }
    }

    private static (int Enabled, int Unknown) ReadVerboseChannels()
    {
        int enabled = 0, unknown = 0;
        foreach (var channel in VerboseWmiChannels)
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = root.OpenSubKey(ChannelRoot + channel, writable: false);
                enabled += key?.GetValue("Enabled") is 1 ? 1 : 0;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException)
            {
                unknown++;
            }
        }

        return (enabled, unknown);
    }

    /// <summary>Command-line and script consumers are the ones that can execute code.</summary>
    private static (string Status, int? Consumers, int? Executable) ReadPermanentConsumers()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\subscription", "SELECT * FROM __EventConsumer");
            using var results = searcher.Get();
            int total = 0, executable = 0;
            foreach (var consumer in results)
            {
                using (consumer)
                {
                    total++;
                    var className = consumer["__CLASS"] as string;
                    executable += className is "CommandLineEventConsumer" or "ActiveScriptEventConsumer" ? 1 : 0;
                }
            }

            return ("Complete", total, executable);
        }
        catch (Exception error) when (error is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            return ("Unavailable", null, null);
        }
    }

    private static (int Present, int Unknown) ReadTasks(CancellationToken token)
    {
        int present = 0, unknown = 0;
        try
        {
            using var scheduler = WindowsTaskSchedulerSession.Open();
            foreach (var path in DataCollectionTasks)
            {
                try
                {
                    present += scheduler.Read(path, token).Exists ? 1 : 0;
                }
                catch (Exception error) when (error is InvalidOperationException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
                {
                    unknown++;
                }
            }
        }
        catch (Exception error) when (error is InvalidOperationException or System.Runtime.InteropServices.COMException or PlatformNotSupportedException)
        {
            return (present, DataCollectionTasks.Length);
        }

        return (present, unknown);
    }

    private static string ReadNduStart()
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Ndu", writable: false);
            return key is null ? "absent" : key.GetValue("Start") is int start ? start.ToString(CultureInfo.InvariantCulture) : "unknown";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException)
        {
            return "unknown";
        }
    }

    private sealed record AutologgerCounts(
        int Total,
        int Enabled,
        int ExistingMolds,
        int SelectiveReview,
        int ProtectedOrGuarded,
        int Diagnostic,
        int Unknown,
        int AcquisitionUnknown,
        string Status);
}
