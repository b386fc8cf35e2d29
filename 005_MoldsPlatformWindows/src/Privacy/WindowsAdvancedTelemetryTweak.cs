using System.Runtime.Versioning;
using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Privacy;

namespace Molds.Platform.Windows.Privacy;

/// <summary>
/// The advanced telemetry option: the eleven telemetry protection groups (the reviewed privacy
/// modules, the compatibility-telemetry lockdown, the PowerShell opt-out and the two diagnostic
/// data policies) as one grouped transaction. Unsupported groups are left unchanged.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsAdvancedTelemetryTweak : PrivacyComponentGroupTweak
{
    /// <summary>
    /// The group's own identifier. Component identifiers stay separate inside the backup.
    /// </summary>
    public const string Id = "privacy.disable-advanced-telemetry";

    /// <summary>
    /// Eleven components, matching the count in the class summary. Adding or removing one also
    /// needs the summary changed.
    /// </summary>
    public WindowsAdvancedTelemetryTweak()
        : this(
        [
            WindowsPrivacyPreferenceTweaks.CreateAdvancedTelemetryTailoredExperiences(),
            WindowsPrivacyPreferenceTweaks.CreateAdvancedTelemetryActivityFeed(),
            WindowsPrivacyPreferenceTweaks.CreateAdvancedTelemetryTimelineSynchronization(),
            WindowsPrivacyPreferenceTweaks.CreateAdvancedTelemetryWindowsCeip(),
            WindowsPrivacyPreferenceTweaks.CreateAdvancedTelemetryDiagnosticData(),
            WindowsPrivacyPreferenceTweaks.CreateAdvancedTelemetryWindowsErrorReporting(),
            WindowsPrivacyPreferenceTweaks.CreateAdvancedTelemetryFeedbackRequests(),
            new WindowsCompatibilityTelemetryLockdownTweak(),
            new WindowsPowerShellTelemetryTweak(),
            WindowsPrivacyPreferenceTweaks.CreateAdvancedTelemetryDeviceNameExclusion(),
            WindowsPrivacyPreferenceTweaks.CreateLimitAdvancedDiagnosticCollection(),
        ])
    {
    }

    /// <summary>
    /// The restart requirement is stated three times: in Classification, in Reversibility and in
    /// RequiresRestart. Keep all three consistent.
    /// </summary>
    internal WindowsAdvancedTelemetryTweak(IReadOnlyList<ITweak> components)
        : base(
            new TweakMetadata
            {
                Id = Id,
                Name = "Disable advanced telemetry",
                Description = AdvancedTelemetryPresentation.Description,
                Classification = TweakClassification.Privacy | TweakClassification.RestartRequired,
                Decision = ProductDecision.Advanced,
                Reversibility = Reversibility.SnapshotAndRestart,
                RequiresRestart = true,
                Evidence = [.. AdvancedTelemetryPresentation.SafetyPoints],
            },
            components)
    {
    }

    /// <summary>
    /// This name labels the grouped backup. It differs from the other grouped privacy scopes.
    /// </summary>
    private protected override string BackupScope => "AdvancedTelemetryGroupedTransaction";

    /// <summary>Ends with a sentence break so the pending summary can be read back from the message.</summary>
    private protected override string FormatPending(IReadOnlyList<ITweak> pending) =>
        AdvancedTelemetryPresentation.FormatPendingGroups(
            pending.Select(component => (component.Metadata.Name, component.Metadata.Description))) + ".";

    /// <summary>
    /// The fingerprint is passed on as is, so it can be null here, unlike in the ads and browser
    /// groups.
    /// </summary>
    private protected override object DetectionRecord(string tweakId, TweakDetection detection) =>
        new AdvancedTelemetryComponentDetection(tweakId, detection.Applicability, detection.Message, detection.StateFingerprint);

    private protected override string SerializeBackups(IReadOnlyList<(string TweakId, BackupArtifact Backup)> backups) =>
        JsonSerializer.Serialize(new AdvancedTelemetryBackupState(
            [.. backups.Select(item => new AdvancedTelemetryComponentBackup(item.TweakId, item.Backup))]));

    /// <summary>
    /// A JSON null document or a missing component list fails as incomplete rather than yielding an
    /// empty restore set.
    /// </summary>
    private protected override IReadOnlyList<(string TweakId, BackupArtifact Backup)> DeserializeBackups(string payloadJson) =>
        (JsonSerializer.Deserialize<AdvancedTelemetryBackupState>(payloadJson)?.Components
            ?? throw new InvalidDataException("The advanced telemetry backup is incomplete."))
        .Select(item => (item.TweakId, item.Backup)).ToArray();
}
