/*
 * Immutable records that carry per-tweak detection results and per-tweak backup artifacts, with
 * the backup state grouping the component backups.
 */
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Privacy;

internal sealed record MaximumAppPrivacyComponentDetection(string TweakId, Applicability Applicability, string Message, string StateFingerprint);

internal sealed record MaximumAppPrivacyComponentBackup(string TweakId, BackupArtifact Backup);

/// <summary>
/// Record equality compares the Components array by reference, not element by element.
/// </summary>
internal sealed record MaximumAppPrivacyBackupState(MaximumAppPrivacyComponentBackup[] Components);
