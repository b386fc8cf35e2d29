/*
 * Pairs two timed readings of the disk-subgroup AHCI link power setting (scheme, AC and DC values,
 * account context before and after) and reports whether they agree; the fixed members state that
 * nothing was written or tied to hardware.
 */
using Molds.Core.Power;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Power;

internal sealed record AhciConfigurationPoint(
    DateTimeOffset StartedUtc, DateTimeOffset EndedUtc, string Status,
    Guid? SchemeGuid, Guid? ActiveSchemeAfter, uint? AcValue, uint? DcValue,
    uint? AcStatus, uint? DcStatus,
    RegistryAccountContextObservation AccountBefore,
    RegistryAccountContextObservation AccountAfter, string? ErrorType,
    int? HResult, int? NativeErrorCode);

internal sealed record AhciConfigurationObservation(AhciConfigurationPoint First, AhciConfigurationPoint Last)
{
    /// <summary>
    /// Both points must be "Complete" before comparing; then only scheme GUID, AC value, DC value
    /// and AccountBefore decide stability, so two null AC values count as equal, and differences in
    /// ActiveSchemeAfter, the statuses or AccountAfter leave the result stable.
    /// </summary>
    public string Status => First.Status != "Complete" || Last.Status != "Complete"
        ? "Incomplete"
        : First.SchemeGuid == Last.SchemeGuid && First.AcValue == Last.AcValue && First.DcValue == Last.DcValue && First.AccountBefore == Last.AccountBefore
            ? "ObservedStableAtTwoPoints" : "ChangedBetweenPoints";
    public Guid SubgroupGuid => AhciLinkPowerPolicyDefinition.DiskSubgroup;
    public Guid SettingGuid => AhciLinkPowerPolicyDefinition.Setting;
    /// <summary>
    /// Fixed answers: two separate reads are not atomic, and no configuration write call was made.
    /// </summary>
    public bool Atomic => false;
    public bool NativeBindingQualified => false;
    public string? ResourceIdentitySha256 => null;
    public string HardwareEligibility => "NotObserved";
    public int ConfigurationWriteCalls => 0;
    public string Scope => "Selected power API AC/DC configuration and account observations only. No hardware/driver/backing identity or effective link state acquired;not an original for mutation or native admission.";
}
