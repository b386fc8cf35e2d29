/*
 * Audits gaming-related Windows preferences without changing them. It detects the system profile,
 * runs each gaming preference tweak's detection against one fresh execution context, and turns
 * each result into an audit item. It then runs the post-tweak auditor to read the scheduler state,
 * and reports HAGS and fullscreen-optimization values only as benchmark-gated observations.
 * Detection failures of known I/O, permission or Win32 types become Blocked items instead of
 * aborting the audit, and any Blocked item marks the report as partial.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Detection;
using Molds.Platform.Windows.Gaming;

namespace Molds.Platform.Windows.Diagnostics;

/// <summary>Read-only scheduler/gaming audit with benchmark-gated reporting for fullscreen and HAGS.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsGamingExperienceAuditor
{
    public async ValueTask<GamingExperienceAuditReport> AuditAsync(
        CancellationToken cancellationToken = default)
    {
        // Checks cancellation before system detection starts, so a cancelled token does no
        // probing.
        cancellationToken.ThrowIfCancellationRequested();

        SystemProfile profile = await new WindowsSystemDetector().DetectAsync(cancellationToken);
        // Each audit builds its own context with a new id, the current UTC time, the detected
        // profile and an empty ordinal-keyed dictionary, and every tweak in the loop shares that
        // context.
        TweakExecutionContext context = new(
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            profile,
            new Dictionary<string, string>(StringComparer.Ordinal));

        IReadOnlyList<ITweak> tweaks = WindowsGamingPreferenceTweaks.CreateAll();
        // Items are added in the order CreateAll returns the tweaks, and the list is sized up
        // front to that count.
        List<GamingExperienceAuditItem> items = new(tweaks.Count);
        foreach (ITweak tweak in tweaks)
        {
            TweakDetection detection;
            // Only the five listed exception types are caught. Any other exception, including
            // OperationCanceledException, leaves the method and no report is returned.
            try
            {
                detection = await tweak.DetectAsync(context, cancellationToken);
            }
            catch (Exception exception)
                when (exception is System.IO.IOException
                    or InvalidOperationException
                    or UnauthorizedAccessException
                    or System.Security.SecurityException
                    or System.ComponentModel.Win32Exception)
            {
                // The message keeps only the exception type name, for example "Detection failed
                // (UnauthorizedAccessException).", so the tweak still appears as an item with
                // Blocked applicability.
                detection = TweakDetection.Blocked(
                    $"Detection failed ({exception.GetType().Name}).");
            }

            // Identity, decision, classification and restart flag come from the tweak's metadata,
            // while applicability, assessment and fingerprint come from this run's detection.
            items.Add(new GamingExperienceAuditItem
            {
                Id = tweak.Metadata.Id,
                Name = tweak.Metadata.Name,
                Decision = tweak.Metadata.Decision,
                Classification = tweak.Metadata.Classification,
                Applicability = detection.Applicability,
                Assessment = detection.Message,
                StateFingerprint = detection.StateFingerprint,
                RequiresRestart = tweak.Metadata.RequiresRestart,
            });
        }

        // The post-tweak audit runs only after every tweak detection has completed, and only its
        // scheduler and gaming profile is used here.
        PostTweakAuditReport postTweak = await new WindowsPostTweakAuditor().AuditAsync(cancellationToken);
        SchedulerAndGamingProfile scheduler = postTweak.SchedulerAndGaming;
        IReadOnlyList<GamingBenchmarkObservation> benchmarkGatedObservations =
        [
            new GamingBenchmarkObservation
            {
                // A null mode yields "Unavailable or OS-managed", and a value such as 2 is shown
                // as "HwSchMode=2". Neither observation affects the report status.
                Id = "gaming.observe-hags",
                Name = "Hardware-accelerated GPU scheduling",
                DetectedState = scheduler.HardwareAcceleratedGpuSchedulingMode is { } value
                    ? $"HwSchMode={value}"
                    : "Unavailable or OS-managed",
                Decision = "BenchmarkOnly",
                Assessment = "Do not force HAGS in a normal profile. GPU, driver, frame-generation support, thermals, and the tested game can change the result.",
            },
            new GamingBenchmarkObservation
            {
                Id = "gaming.observe-fullscreen-optimizations",
                Name = "Fullscreen optimization behavior",
                DetectedState = scheduler.FullscreenOptimizationBehavior is { } value2
                    ? $"GameDVR_FSEBehaviorMode={value2}"
                    : "Unavailable or OS-managed",
                Decision = "ObserveOnly",
                Assessment = "Do not apply one global fullscreen-optimization override. Keep application-specific exceptions separate from the normal gaming profile.",
            },
        ];

        // The status is "Partial" only when some item's applicability is Blocked (detection could
        // not decide it); otherwise it is "Succeeded".
        return new GamingExperienceAuditReport
        {
            Status = items.Any(item => item.Applicability == Applicability.Blocked)
                ? "Partial"
                : "Succeeded",
            Items = items,
            BenchmarkGatedObservations = benchmarkGatedObservations,
            WindowsConfigurationChangesMade = false,
        };
    }
}
