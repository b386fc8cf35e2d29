using System.Text.Json;
using Molds.Core.Contracts;
using Molds.Core.Domain;
using Molds.Core.Privacy;

namespace Molds.Platform.Windows.Privacy;

/// <summary>
/// The minimal current-user privacy default: the twelve app-capability denials and the seven
/// current-user preferences as one grouped transaction. Camera, microphone, files, screen capture
/// and radios are not among its components.
/// </summary>
internal sealed class WindowsMaximumAppPrivacyTweak : PrivacyComponentGroupTweak
{
    public const string Id = "privacy.maximum-app-privacy";

    public WindowsMaximumAppPrivacyTweak()
        : this(WindowsPrivacyPreferenceTweaks.CreateMaximumAppPrivacyComponents())
    {
    }

    internal WindowsMaximumAppPrivacyTweak(IReadOnlyList<ITweak> components)
        : base(
            new TweakMetadata
            {
                Id = Id,
                Name = "Maximum app privacy",
                Description = MaximumAppPrivacyPresentation.Description,
                Classification = TweakClassification.Privacy,
                Decision = ProductDecision.Core,
                Reversibility = Reversibility.Simple,
                RequiresRestart = false,
                Evidence = [.. MaximumAppPrivacyPresentation.SafetyPoints],
            },
            components)
    {
    }

    private protected override string BackupScope => "MaximumAppPrivacyGroupedTransaction";

    /// <summary>
    /// A missing state fingerprint is recorded as an empty string, so the detection record never
    /// holds a null fingerprint.
    /// </summary>
    private protected override object DetectionRecord(string tweakId, TweakDetection detection) =>
        new MaximumAppPrivacyComponentDetection(tweakId, detection.Applicability, detection.Message, detection.StateFingerprint ?? string.Empty);

    /// <summary>
    /// Each component backup stays paired with its tweak id, in the order of the list passed in.
    /// </summary>
    private protected override string SerializeBackups(IReadOnlyList<(string TweakId, BackupArtifact Backup)> backups) =>
        JsonSerializer.Serialize(new MaximumAppPrivacyBackupState(
            [.. backups.Select(item => new MaximumAppPrivacyComponentBackup(item.TweakId, item.Backup))]));

    /// <summary>
    /// A null payload or a null Components list throws instead of restoring part of the group. An
    /// empty Components array passes and yields an empty list.
    /// </summary>
    private protected override IReadOnlyList<(string TweakId, BackupArtifact Backup)> DeserializeBackups(string payloadJson) =>
        (JsonSerializer.Deserialize<MaximumAppPrivacyBackupState>(payloadJson)?.Components
            ?? throw new InvalidDataException("The Maximum App Privacy backup is incomplete."))
        .Select(item => (item.TweakId, item.Backup)).ToArray();
}
