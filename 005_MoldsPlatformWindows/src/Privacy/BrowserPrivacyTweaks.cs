using Molds.Core.Domain;

namespace Molds.Platform.Windows.Privacy;

/// <summary>Composite evidence for a controlled browser-privacy component.</summary>
internal sealed record BrowserPrivacyComponentDetection(string TweakId, Applicability Applicability, string Message, string StateFingerprint);

/// <summary>One user-level policy backup captured for a browser-privacy baseline component.</summary>
internal sealed record BrowserPrivacyComponentBackup(string TweakId, BackupArtifact Backup);

/// <summary>Composite backup returned by a browser-privacy registry-policy family.</summary>
internal sealed record BrowserPrivacyBackupState(BrowserPrivacyComponentBackup[] Components);
