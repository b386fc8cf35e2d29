/*
 * Builds a privacy permissions report by detecting the system profile, then running detection for
 * each privacy preference tweak except four excluded IDs. One context, with a fresh ID, the
 * current UTC time and an empty ordinal dictionary, is shared by every detection. Each result is
 * merged with its tweak's metadata into an item. Listed detection failures become Blocked items
 * rather than ending the audit, and any Blocked item marks the report Partial.
 */
using System.ComponentModel;
using System.Security;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Platform.Windows.Detection;
using Molds.Platform.Windows.Privacy;
using Microsoft.Win32;

namespace Molds.Platform.Windows.Diagnostics;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsPrivacyPermissionsAuditor
{
    public async ValueTask<PrivacyPermissionsAuditReport> AuditAsync(CancellationToken cancellationToken = default)
    {
        // The token is checked here and passed to the system detector and to every tweak
        // detection.
        cancellationToken.ThrowIfCancellationRequested();
        var detector = new WindowsSystemDetector();
        var profile = await detector.DetectAsync(cancellationToken);
        var context = new TweakExecutionContext(
            Guid.NewGuid(),
            DateTimeOffset.UtcNow,
            profile,
            new Dictionary<string, string>(StringComparer.Ordinal));

        // The IDs are matched case-insensitively, so an ID with different casing is still skipped.
        var tweaks = WindowsPrivacyPreferenceTweaks.CreateAll()
            .Where(tweak =>
                !tweak.Metadata.Id.Equals("privacy.maximum-app-privacy", StringComparison.OrdinalIgnoreCase) &&
                !tweak.Metadata.Id.Equals("privacy.disable-advanced-telemetry", StringComparison.OrdinalIgnoreCase) &&
                !tweak.Metadata.Id.Equals("privacy.disable-windows-ads-suggestions", StringComparison.OrdinalIgnoreCase) &&
                !tweak.Metadata.Id.Equals("privacy.browser-privacy", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // The capacity equals the filtered tweak count, because exactly one item is added per
        // tweak.
        var items = new List<PrivacyPermissionAuditItem>(tweaks.Length);

        foreach (var tweak in tweaks)
        {
            TweakDetection observation;
            // Only these exception types turn into a Blocked detection that names the exception
            // type. Any other exception, including cancellation, propagates and ends the whole
            // audit.
            try { observation = await tweak.DetectAsync(context, cancellationToken); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or SecurityException or Win32Exception)
            { observation = TweakDetection.Blocked($"Detection failed ({ex.GetType().Name})."); }
            items.Add(new PrivacyPermissionAuditItem
            {
                Id = tweak.Metadata.Id,
                Name = tweak.Metadata.Name,
                Decision = tweak.Metadata.Decision,
                Classification = tweak.Metadata.Classification,
                Applicability = observation.Applicability,
                Assessment = observation.Message,
                StateFingerprint = observation.StateFingerprint,
                RequiresRestart = tweak.Metadata.RequiresRestart
            });
        }

        return new PrivacyPermissionsAuditReport
        {
            Status = items.Any(item => item.Applicability == Applicability.Blocked) ? "Partial" : "Succeeded",
            Items = items,
            ProtectedCapabilities =
            [
                new PrivacyProtectedCapability { Capability = "Camera", Reason = "Preserved so the user can grant access only to selected camera applications." },
                new PrivacyProtectedCapability { Capability = "Microphone", Reason = "Preserved for voice chat, recording, meetings, and game communication." },
                new PrivacyProtectedCapability { Capability = "File system and libraries", Reason = "Excluded until the app-dependency scanner can identify which applications require document, picture, video, music, downloads, or broad-file-system access." },
                new PrivacyProtectedCapability { Capability = "Screenshots and screen capture", Reason = "Excluded because recorders, streaming tools, meetings, and support software may require it." },
                new PrivacyProtectedCapability { Capability = "Bluetooth and Wi-Fi device state", Reason = "The profile can deny apps control of radios, but it does not disable Bluetooth or Wi-Fi hardware." }
            ],
            WindowsConfigurationChangesMade = false
        };
    }
}
