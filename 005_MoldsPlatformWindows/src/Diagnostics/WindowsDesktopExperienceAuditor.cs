/*
 * Builds a read-only desktop report in three steps. It detects the system profile and wraps it in
 * a fresh execution context. It then runs detection, one tweak at a time, for each catalog tweak
 * whose id has one of four prefixes, and turns each result into an item. Finally it adds startup
 * entries from a separate optimization audit.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Catalog;
using Molds.Platform.Windows.Detection;
using System.Runtime.Versioning;

namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
/// Windows 10 desktop-experience audit. Read-only:
/// reuses the *existing* catalog tweaks' `DetectAsync` — it does NOT duplicate
/// detection logic — for the desktop-relevant subset (input/terminal, a11y,
/// UI colors/personalization, background apps), and folds in the startup
/// inventory for the Startup/Personalization section.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsDesktopExperienceAuditor
{
    public async ValueTask<DesktopExperienceAuditReport> AuditAsync(CancellationToken cancellationToken = default)
    {
        // Checked once up front; later the same token is handed to every awaited call.
        cancellationToken.ThrowIfCancellationRequested();

        var detector = new WindowsSystemDetector();
        SystemProfile systemProfile = await detector.DetectAsync(cancellationToken).ConfigureAwait(false);
        // A new Guid and UTC timestamp are made for each audit call, with an empty parameter
        // dictionary that compares keys ordinally.
        var context = new TweakExecutionContext(
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            systemProfile,
            new Dictionary<string, string>(StringComparer.Ordinal));

        // The prefix match is ordinal and case-sensitive, so "input.repeat" is included but
        // "Input.repeat" is not.
        ITweak[] desktopTweaks = new WindowsTweakCatalog().CreateAll()
            .Where(tweak => tweak.Metadata.Id.StartsWith("input.", StringComparison.Ordinal)
                || tweak.Metadata.Id.StartsWith("accessibility.", StringComparison.Ordinal)
                || tweak.Metadata.Id.StartsWith("ui.", StringComparison.Ordinal)
                || tweak.Metadata.Id.StartsWith("background.", StringComparison.Ordinal))
            .ToArray();

        var items = new List<DesktopExperienceItem>(desktopTweaks.Length);
        foreach (ITweak tweak in desktopTweaks)
        {
            TweakDetection detection;
            try
            {
                detection = await tweak.DetectAsync(context, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException
                or UnauthorizedAccessException or System.Security.SecurityException
                or System.ComponentModel.Win32Exception)
            {
                detection = TweakDetection.Blocked($"Detection failed ({ex.GetType().Name}).");
            }

            items.Add(new DesktopExperienceItem
            {
                Id = tweak.Metadata.Id,
                Name = tweak.Metadata.Name,
                Decision = tweak.Metadata.Decision,
                Classification = tweak.Metadata.Classification,
                Applicability = detection.Applicability,
                Assessment = detection.Message,
                StateFingerprint = detection.StateFingerprint,
                RequiresRestart = tweak.Metadata.RequiresRestart
            });
        }

        // Runs only after every tweak has been detected; it is not wrapped in a catch, so its
        // exceptions propagate.
        OptimizationAuditReport startupAudit = await new WindowsOptimizationAuditor().AuditAsync(cancellationToken).ConfigureAwait(false);
        // Only NotApplicable (unavailable) items make the status Partial; Blocked items from failed
        // detection still leave it Succeeded.
        bool anyUnavailable = items.Any(item => item.Applicability == Applicability.NotApplicable);

        return new DesktopExperienceAuditReport
        {
            Status = anyUnavailable ? "Partial" : "Succeeded",
            Items = items,
            StartupEntries = startupAudit.StartupEntries,
            WindowsConfigurationChangesMade = false
        };
    }
}
