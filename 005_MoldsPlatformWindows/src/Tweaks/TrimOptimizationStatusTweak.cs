/*
 * Reports TRIM and scheduled drive optimization by reading the DisableDeleteNotification registry
 * value and the Enabled flag of the ScheduledDefrag task, without starting a process. DetectAsync
 * calls the observation delegate, which defaults to ObserveNative, and passes the result to
 * Classify. Classify builds the summary and details text and decides between Blocked,
 * AlreadyCompliant and Applicable. ObserveNative records whether each source could be read, and
 * ReadEnabled parses the task XML. CaptureBackupAsync throws, and apply, verify and rollback
 * return Blocked results.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Xml;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Interop;

namespace Molds.Platform.Windows.Tweaks;

/// <summary>
/// Read-only status of Windows TRIM (delete notifications) and scheduled drive
/// optimization. Both states are observed natively — the
/// <c>DisableDeleteNotification</c> value under HKLM plus the
/// <c>\Microsoft\Windows\Defrag\ScheduledDefrag</c> "Enabled" flag — so neither
/// <c>fsutil.exe</c> nor <c>defrag.exe</c> is started. Nothing is changed by this tweak.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class TrimOptimizationStatusTweak : ITweak
{
    /// <summary>
    /// Same identifier string as the Metadata Id below and as the id of
    /// TrimDeleteNotificationAuditTweak.
    /// </summary>
    internal const string Id = "storage.trim-delete-notification";
    internal const string TaskPath = @"\Microsoft\Windows\Defrag\ScheduledDefrag";
    private const string FileSystemKey = @"SYSTEM\CurrentControlSet\Control\FileSystem";

    private readonly Func<Observation> _observe;

    public TweakMetadata Metadata { get; } = new()
    {
        Id = "storage.trim-delete-notification",
        Name = "TRIM and drive optimization status",
        Description = "Shows whether Windows sends TRIM (delete notifications) to SSDs and whether scheduled drive optimization is enabled. Nothing is changed.",
        Classification = TweakClassification.SafeAndDocumented,
        Decision = ProductDecision.Informational,
        Reversibility = Reversibility.ReadOnly,
        RequiresRestart = false,
        Evidence = [
            "https://learn.microsoft.com/windows-server/administration/windows-commands/fsutil-behavior",
            "Microsoft: delete notification (trim or unmap) tells the storage device which clusters were freed; for NTFS it is enabled unless an administrator disables it (disabledeletenotify 1).",
            "HKLM\\SYSTEM\\CurrentControlSet\\Control\\FileSystem\\DisableDeleteNotification and the Enabled flag of the \\Microsoft\\Windows\\Defrag\\ScheduledDefrag task are read; no fsutil process is started."
        ]
    };

    /// <summary>
    /// When no delegate is given, the native registry and Task Scheduler reads are used; passing a
    /// delegate lets callers classify a fixed Observation.
    /// </summary>
    internal TrimOptimizationStatusTweak(Func<Observation>? observe = null)
    {
        _observe = observe ?? ObserveNative;
    }

    internal static TweakDetection Classify(Observation observed)
    {
        // An unreadable registry value blocks the result whatever the task state.
        if (!observed.TrimValueReadable)
        {
            return TweakDetection.Blocked(
                "The NTFS delete-notification setting could not be read.");
        }

        // The last arm also covers -1, which ObserveNative stores when the value is present but is
        // not a DWORD.
        var trim = observed.DisableDeleteNotification switch
        {
            null => "TRIM is on (DisableDeleteNotification not set; Windows default)",
            0 => "TRIM is on (DisableDeleteNotification 0)",
            1 => "TRIM is off (DisableDeleteNotification 1); freed space is not reported to the SSD",
            var other => $"DisableDeleteNotification has an unrecognized value ({other})"
        };

        // Readability is checked first, so a task that could not be read is not reported as "not
        // registered", even though TaskEnabled is null in both cases.
        var optimization = !observed.TaskReadable
            ? "scheduled optimization could not be read"
            : observed.TaskEnabled switch
            {
                true => "scheduled drive optimization (ScheduledDefrag) is enabled",
                false => "scheduled drive optimization (ScheduledDefrag) is disabled, so SSDs are not retrimmed on schedule",
                null => "the scheduled optimization task is not registered"
            };

        var summary = $"{trim}; {optimization}. Read only; nothing is changed.";
        // For example, an absent registry value and an enabled task give "trim=absent;task=True",
        // because bool.ToString returns "True".
        var details = $"trim={observed.DisableDeleteNotification?.ToString(CultureInfo.InvariantCulture) ?? "absent"};task={observed.TaskEnabled?.ToString() ?? "absent"}";

        // Compliant only when TRIM is on and the task is explicitly enabled; an unreadable,
        // missing or disabled task, or an unrecognized registry value, gives Applicable.
        var healthy = observed.DisableDeleteNotification is null or 0
            && observed.TaskEnabled == true;
        return healthy
            ? TweakDetection.AlreadyCompliant(summary, details)
            : TweakDetection.Applicable(summary, details);
    }

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The token is checked only once before the synchronous observation; the task read itself
        // runs with CancellationToken.None.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(Classify(_observe()));
    }

    /// <summary>
    /// Reads DisableDeleteNotification with an ordinary read-only registry open and the
    /// ScheduledDefrag Enabled flag through the Task Scheduler session.
    /// Inaccessible surfaces keep a distinct unreadable state.
    /// </summary>
    private static Observation ObserveNative()
    {
        int? disableDeleteNotification = null;
        var trimReadable = true;
        try
        {
            // The 64-bit registry view is opened explicitly, whatever the bitness of the process.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(FileSystemKey, writable: false);
            // A missing key or value leaves the result null, which Classify treats as the Windows
            // default (TRIM on).
            var raw = key?.GetValue("DisableDeleteNotification");
            if (raw is not null)
            {
                // A value of another kind, such as a string "1", becomes -1 so that Classify
                // reports it as unrecognized rather than reading it as a number.
                disableDeleteNotification = key!.GetValueKind("DisableDeleteNotification") == RegistryValueKind.DWord && raw is int value
                    ? value
                    : -1;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // Only I/O, access and security failures are treated as unreadable; any other
            // exception propagates out of DetectAsync.
            trimReadable = false;
        }

        bool? taskEnabled = null;
        var taskReadable = true;
        try
        {
            using var tasks = WindowsTaskSchedulerSession.Open();
            var state = tasks.Read(TaskPath, CancellationToken.None);
            // An unregistered task gives null; ReadEnabled throws for empty XML, which the catch
            // below turns into an unreadable state.
            taskEnabled = state.Exists ? ReadEnabled(state.Xml) : null;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException
            or PlatformNotSupportedException or UnauthorizedAccessException
            or XmlException or InvalidDataException)
        {
            // TaskEnabled stays null here, and TaskReadable tells Classify that the null means
            // unreadable.
            taskReadable = false;
        }

        return new Observation(disableDeleteNotification, trimReadable, taskEnabled, taskReadable);
    }

    /// <summary>
    /// Task state lives under the task's Settings/Enabled element; anything that is not
    /// explicitly false counts as enabled.
    /// </summary>
    internal static bool ReadEnabled(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            throw new InvalidDataException("The scheduled task definition is empty.");
        }

        // Prohibiting DTDs and clearing both resolvers stops the document from pulling in external
        // content; a DTD raises XmlException, which ObserveNative treats as an unreadable task.
        var document = new XmlDocument { XmlResolver = null };
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };
        using (var reader = XmlReader.Create(new StringReader(xml), settings))
        {
            document.Load(reader);
        }

        var namespaces = new XmlNamespaceManager(document.NameTable);
        // Elements outside the task schema namespace do not match the query, so the Enabled
        // element is not found and the task counts as enabled.
        namespaces.AddNamespace("t", "http://schemas.microsoft.com/windows/2004/02/mit/task");
        var enabled = document.SelectSingleNode("/t:Task/t:Settings/t:Enabled", namespaces);
        // For example, "  FALSE " after trimming disables the task, while "0" or a missing element
        // counts as enabled.
        return enabled is null || !string.Equals(enabled.InnerText.Trim(), "false", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike the other three operations, which return Blocked results, backup capture throws.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
        => throw new NotSupportedException("The TRIM status card is read only.");

    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
        => ValueTask.FromResult(OperationResult.Blocked("The TRIM status card is read only; nothing was changed."));

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
        => ValueTask.FromResult(OperationResult.Blocked("The TRIM status card is read only."));

    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
        => ValueTask.FromResult(OperationResult.Blocked("The TRIM status card is read only; there is nothing to restore."));

    /// <param name="DisableDeleteNotification">Null when the value is absent (Windows default).</param>
    /// <param name="TrimValueReadable">False when the registry value could not be read at all.</param>
    /// <param name="TaskEnabled">Null when the task is not registered.</param>
    internal sealed record Observation(int? DisableDeleteNotification, bool TrimValueReadable, bool? TaskEnabled, bool TaskReadable);
}
