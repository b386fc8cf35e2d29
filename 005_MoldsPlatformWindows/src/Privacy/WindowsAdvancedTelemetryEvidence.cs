using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Platform.Windows.Privacy;

/// <summary>
/// Defines a component inside the Advanced bundle using the exact contract/tweak instance that governs it.
/// </summary>
internal sealed record AdvancedTelemetryComponentDefinition(
    ITweak Tweak,
    string DisplayName,
    int SurfaceCount);

/// <summary>
/// The exact independent observation of one Advanced telemetry component.
/// </summary>
internal sealed record AdvancedTelemetryComponentDetection(
    string TweakId,
    Applicability Applicability,
    string? Message,
    string? StateFingerprint);

/// <summary>
/// A captured original component value, keyed to the governing tweak.
/// </summary>
internal sealed record AdvancedTelemetryComponentBackup(
    string TweakId,
    BackupArtifact Backup);

/// <summary>
/// Composite persisted restore state.
/// </summary>
internal sealed record AdvancedTelemetryBackupState(
    AdvancedTelemetryComponentBackup[] Components);
