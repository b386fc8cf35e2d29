/*
 * Records what the system reported about battery presence, external power and charge level, and
 * turns the evidence enums into nullable booleans: any value other than the two definite ones maps
 * to null. A projection pairs a snapshot with its own booleans and diagnostics, and reports
 * Ambiguous whenever its diagnostics flag a legacy conflict.
 */
namespace Molds.Core.Domain;

public sealed record SystemPowerEvidenceSnapshot(SystemPowerEvidenceStatus Status, BatteryPresenceEvidence BatteryPresence, ExternalPowerEvidence ExternalPower, BatteryChargePercentEvidenceStatus BatteryPercentStatus, int? BatteryPercent, SystemPowerEvidenceDiagnostic Diagnostics)
{
    public bool? HasBattery => BatteryPresence switch
    {
        BatteryPresenceEvidence.Present => true,
        BatteryPresenceEvidence.Absent => false,
        _ => null,
    };

    public bool? IsOnExternalPower => ExternalPower switch
    {
        ExternalPowerEvidence.Connected => true,
        ExternalPowerEvidence.Disconnected => false,
        _ => null,
    };

    /// <summary>
    /// Needs Complete status and both facts known, and refuses one pair only: for example, Absent
    /// with Connected passes, while Absent with Disconnected fails.
    /// </summary>
    public bool CanPopulateLegacyPowerSourceProfile => Status == SystemPowerEvidenceStatus.Complete
        && HasBattery.HasValue
        && IsOnExternalPower.HasValue
        && (BatteryPresence != BatteryPresenceEvidence.Absent || ExternalPower != ExternalPowerEvidence.Disconnected);
}

public sealed record SystemPowerEvidenceProjection(SystemPowerEvidenceSnapshot Snapshot, bool? HasBattery, bool? IsOnExternalPower, SystemPowerEvidenceDiagnostic Diagnostics)
{
    /// <summary>
    /// Reads the flag from the projection's own Diagnostics, not from Snapshot.Diagnostics.
    /// </summary>
    public bool HasLegacyConflict => Diagnostics.HasFlag(SystemPowerEvidenceDiagnostic.LegacyPowerConflict);

    /// <summary>
    /// A legacy conflict overrides the snapshot status, so even a Complete snapshot is reported
    /// as Ambiguous.
    /// </summary>
    public SystemPowerEvidenceStatus EffectiveStatus => HasLegacyConflict
        ? SystemPowerEvidenceStatus.Ambiguous
        : Snapshot.Status;
}
