/*
 * Reads three parts of the machine, all without writing: service keys under the Services root,
 * three boolean options on the running BCD boot entry, and the MMCSS task keys. DetectAsync takes
 * an Observation from the injected observer, or from ObserveNative by default, and Classify turns
 * it into finding strings and one summary. ObserveNative reads each part in its own try block, so
 * a failure in one part only clears that part's readable flag and the other parts are still
 * reported. The backup, apply, verify and rollback members change nothing.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Tweaks;

/// <summary>
/// Read-only scan for residue other tuning tools leave behind: service keys for services that are not
/// installed, BCD timer options on the running boot entry, and MMCSS tasks that are not Windows tasks.
/// Nothing is changed.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class TweakerResidueScanTweak : ITweak
{
    internal const string Id = "diagnostics.tweaker-residue-scan";

    private const string ServicesRoot = @"SYSTEM\CurrentControlSet\Services";
    private const string MmcssTasks = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks";

    /// <summary>
    /// The MMCSS tasks Windows registers: Audio, Capture, DisplayPostProcessing, Distribution, Games,
    /// Playback, Pro Audio and Window Manager.
    /// </summary>
    internal static readonly IReadOnlySet<string> WindowsMmcssTasks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Audio", "Capture", "DisplayPostProcessing", "Distribution", "Games", "Playback", "Pro Audio", "Window Manager"
    };

    /// <summary>Lists at most this many names per group. The count is always exact.</summary>
    private const int MaximumShown = 12;

    /// <summary>
    /// Produces the snapshot that DetectAsync classifies; the constructor lets another source stand
    /// in for the native registry and WMI reads.
    /// </summary>
    private readonly Func<Observation> _observe;

    public TweakMetadata Metadata { get; } = new()
    {
        Id = Id,
        Name = "Leftovers from other tuning tools",
        Description = "Lists service keys for services that are not installed, BCD timer settings forced on the running boot entry and MMCSS tasks that Windows does not create. Nothing is changed.",
        Classification = TweakClassification.SafeAndDocumented,
        Decision = ProductDecision.Diagnostic,
        Reversibility = Reversibility.ReadOnly,
        RequiresRestart = false,
        Evidence = new[]
        {
            "A service key without Type and ImagePath that the service control manager reports as not existing (ERROR_SERVICE_DOES_NOT_EXIST, 1060) is a leftover; tools that write Start=4 for absent services create these keys.",
            "useplatformclock, useplatformtick and disabledynamictick are bcdedit debugging options; Windows installs the boot entry without them (Microsoft bcdedit /set).",
            "Windows registers the MMCSS tasks Audio, Capture, DisplayPostProcessing, Distribution, Games, Playback, Pro Audio and Window Manager; Microsoft documents BackgroundPriority as 1-8.",
        },
    };

    internal TweakerResidueScanTweak(Func<Observation>? observe = null)
    {
        // A null argument selects the native reader.
        _observe = observe ?? ObserveNative;
    }

    /// <summary>
    /// Each list comes with a flag that is false when its part could not be read, so an empty list
    /// still separates "nothing found" from "not read".
    /// </summary>
    internal sealed record Observation(
        IReadOnlyList<string> OrphanServices, bool ServicesReadable,
        IReadOnlyList<BcdElement> BcdElements, bool BcdReadable,
        IReadOnlyList<MmcssTask> MmcssTasks, bool MmcssReadable);

    internal sealed record ServiceKey(string Name, bool HasStart, bool HasType, bool HasImagePath);

    /// <summary>
    /// OwnValue is null when the element is not present on the boot entry itself.
    /// </summary>
    internal sealed record BcdElement(string Name, bool? OwnValue);

    internal sealed record MmcssTask(string Name, int? BackgroundPriority);

    /// <summary>
    /// Builds the findings in a fixed order: orphan services, then BCD options, then non-Windows
    /// MMCSS tasks.
    /// </summary>
    internal static (IReadOnlyList<string> Findings, string Summary) Classify(Observation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);

        var findings = new List<string>();
        if (observation.OrphanServices.Count > 0)
        {
            // For example, 15 orphans show the first 12 names sorted by SelectOrphans, then ",
            // ...", while the count still reads 15.
            findings.Add($"{observation.OrphanServices.Count} service key(s) for services that are not installed (" +
                         string.Join(", ", observation.OrphanServices.Take(MaximumShown)) +
                         (observation.OrphanServices.Count > MaximumShown ? ", ..." : "") + ")");
        }
        // Only elements whose own value is true are reported; false or absent elements add no
        // finding.
        foreach (var element in observation.BcdElements.Where(element => element.OwnValue is true))
        {
            findings.Add($"BCD {element.Name} is set to {(element.OwnValue.GetValueOrDefault() ? "Yes" : "No")} on the running boot entry");
        }
        foreach (var task in observation.MmcssTasks.Where(task => !WindowsMmcssTasks.Contains(task.Name)))
        {
            // The priority note appears only when the value is read as an integer outside 1-8, so
            // a task with priority 0 gets it and a task with a null priority gets none.
            findings.Add($"MMCSS task \"{task.Name}\" is not a Windows task" +
                         (task.BackgroundPriority is { } value && (value < 1 || value > 8) ? $" (BackgroundPriority {value}, outside the documented 1-8)" : string.Empty));
        }

        // Item1 is the readable flag and Item2 is the label; for example, if only BCD failed,
        // skipped becomes " Not read: boot entry.".
        string[] unread = new[]
        {
            (observation.ServicesReadable, "services"),
            (observation.BcdReadable, "boot entry"),
            (observation.MmcssReadable, "MMCSS"),
        }.Where(part => !part.Item1).Select(part => part.Item2).ToArray();
        var skipped = unread.Length == 0 ? string.Empty : " Not read: " + string.Join(", ", unread) + ".";

        // Unread parts are appended in both branches, so a clean result still states which parts
        // were skipped.
        var summary = findings.Count == 0
            ? "No leftovers from other tuning tools were found. Read only; nothing is changed." + skipped
            : $"Found {findings.Count} leftover(s): {string.Join("; ", findings)}. Read only; nothing is changed." + skipped;
        return (findings, summary);
    }

    public ValueTask<TweakDetection> DetectAsync(TweakExecutionContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Observation observation;
        try
        {
            // Only exceptions that IsFailure accepts become a blocked detection; any other
            // exception propagates to the caller.
            observation = _observe();
        }
        catch (Exception error) when (IsFailure(error))
        {
            return ValueTask.FromResult(TweakDetection.Blocked($"The scan could not read this PC ({error.GetType().Name})."));
        }

        (var findings, var summary) = Classify(observation);
        // The findings joined with "|" become the detection's detail; "clean" takes that place
        // when there are none.
        return ValueTask.FromResult(findings.Count == 0
            ? TweakDetection.AlreadyCompliant(summary, "clean")
            : TweakDetection.Applicable(summary, string.Join("|", findings)));
    }

    /// <summary>
    /// No backup exists for a read-only scan, so this call throws.
    /// </summary>
    public ValueTask<BackupArtifact> CaptureBackupAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
        => throw new InvalidOperationException("The residue scan is read only.");

    public ValueTask<OperationResult> ApplyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
        => ValueTask.FromResult(OperationResult.Blocked("The residue scan is read only; nothing was changed."));

    public ValueTask<OperationResult> VerifyAsync(TweakExecutionContext context, TweakDetection detection, CancellationToken cancellationToken)
        => ValueTask.FromResult(OperationResult.Ok("Nothing to verify; the scan is read only."));

    public ValueTask<OperationResult> RollbackAsync(TweakExecutionContext context, BackupArtifact backup, CancellationToken cancellationToken)
        => ValueTask.FromResult(OperationResult.Ok("Nothing to restore; the scan is read only."));

    /// <summary>
    /// A service key is an orphan when it declares Start but neither Type nor ImagePath and the service
    /// control manager reports the service as absent. Keys that declare either are never reported.
    /// </summary>
    internal static IReadOnlyList<string> SelectOrphans(IEnumerable<ServiceKey> keys, Func<string, bool> scmAbsent)
    {
        var orphans = new List<string>();
        // scmAbsent runs only for keys that declare Start without Type or ImagePath, and only
        // those names get the service-manager check; with no keys the result is an empty list.
        orphans.AddRange(keys
            .Where(key => key.HasStart && !key.HasType && !key.HasImagePath)
            .Select(key => key.Name)
            .Where(scmAbsent)
            .Order(StringComparer.OrdinalIgnoreCase));
        return orphans.AsReadOnly();
    }

    private static Observation ObserveNative()
    {
        IReadOnlyList<string> orphans = Array.Empty<string>();
        bool servicesReadable = true;
        try
        {
            // A missing Services root throws InvalidDataException, which IsFailure accepts, so it
            // ends up as servicesReadable = false.
            using var services = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ServicesRoot, writable: false)
                ?? throw new InvalidDataException("The Services root is unavailable.");
            var keys = new List<ServiceKey>();
            foreach (var name in services.GetSubKeyNames())
            {
                // OpenSubKey can return null for a subkey, for example when it was deleted after
                // enumeration; that key is skipped.
                using var key = services.OpenSubKey(name, writable: false);
                if (key is null)
                {
                    continue;
                }
                // Value names are compared case-insensitively, so "imagepath" counts as ImagePath.
                var valueNames = key.GetValueNames().ToHashSet(StringComparer.OrdinalIgnoreCase);
                keys.Add(new ServiceKey(name, valueNames.Contains("Start"), valueNames.Contains("Type"), valueNames.Contains("ImagePath")));
            }
            // Each candidate's key is read again through the guarded backend, and it counts only
            // if the key still exists, still has no Type, and the service manager reports the
            // service as absent.
            orphans = SelectOrphans(keys, name => Molds.Platform.Windows.Recipes.RegistryResidueGuardedServiceBackend.ReadNativeRegistration($@"SYSTEM\CurrentControlSet\Services\{name}") is { KeyExisted: true, TypeExisted: false, ScmAbsent: true });
        }
        catch (Exception error) when (IsFailure(error))
        {
            servicesReadable = false;
        }

        var bcdElements = new List<BcdElement>();
        var bcdReadable = true;
        try
        {
            var reader = new Molds.Platform.Windows.Recovery.WmiBcdBooleanElementPort();
            var entry = reader.ResolveCurrentEntry();
            // Each option name is paired with the element identifier that is passed to Read.
            foreach ((var name, var element) in new[]
                     {
                         ("useplatformclock", 0x260000A2u),
                         ("useplatformtick", 0x260000A4u),
                         ("disabledynamictick", 0x260000A5u),
                     })
            {
                var observation = reader.Read(entry, element);
                // Storing null when the element is not on the entry itself keeps an absent option
                // out of the findings.
                bcdElements.Add(new BcdElement(name, observation.OwnPresent ? observation.OwnValue : null));
            }
        }
        catch (Exception error) when (IsFailure(error))
        {
            bcdReadable = false;
        }

        var mmcssTasks = new List<MmcssTask>();
        var mmcssReadable = true;
        try
        {
            // The 64-bit view is requested explicitly, so the 64-bit MMCSS keys are read even from
            // a 32-bit process.
            using var multimedia = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(MmcssTasks, writable: false);
            // A missing Tasks key gives an empty list and leaves the part marked readable.
            if (multimedia is not null)
            {
                foreach (var name in multimedia.GetSubKeyNames())
                {
                    using var task = multimedia.OpenSubKey(name, writable: false);
                    var priority = task?.GetValue("BackgroundPriority");
                    // A missing task key, a missing value, or a value that is not a DWORD integer
                    // all give a null priority.
                    mmcssTasks.Add(new MmcssTask(name, priority is int value ? value : null));
                }
            }
        }
        catch (Exception error) when (IsFailure(error))
        {
            mmcssReadable = false;
        }

        return new Observation(orphans, servicesReadable, bcdElements, bcdReadable, mmcssTasks, mmcssReadable);
    }

    /// <summary>
    /// Lists the exception types treated as a read failure; any other type is not caught by the
    /// filters that use this.
    /// </summary>
    private static bool IsFailure(Exception error) => error is IOException or UnauthorizedAccessException or SecurityException
        or InvalidDataException or InvalidOperationException or ArgumentException or Win32Exception or COMException
        or System.Management.ManagementException;
}
