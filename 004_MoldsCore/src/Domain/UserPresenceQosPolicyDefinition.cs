/*
 * Defines one power-throttling registry value candidate, its desired DWORD and the text reported
 * while activation is withheld. EvaluateCandidateScope checks four tri-state facts in a fixed
 * order and returns the first failure message, or an accepted result that still says further
 * qualification is needed.
 */
using Molds.Core.Privacy;

namespace Molds.Core.Domain;

/// <summary>One conservative user-presence power-throttling DWORD candidate.</summary>
public static class UserPresenceQosPolicyDefinition
{
    public const string Id = "power.disable-user-presence-qos";
    public const string KeyPath = @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling";
    public const string ValueName = "DisableUserPresenceQos";
    public const int DesiredDword = 1;
    public const string EvidenceUrl = "https://learn.microsoft.com/en-us/windows/win32/procthread/quality-of-service";
    public const string QualificationPendingReason = "Foreground inactivity QoS configuration requires fresh native machine/view/resolved-key context, consumer and unattended battery-test eligibility, management authority and owned exact restore qualification before activation. No value will be changed.";

    /// <summary>
    /// The checks run in order and each returns at once, so the message only ever names the
    /// earliest unmet requirement.
    /// </summary>
    public static WindowsPrivacyFeaturePolicyCompatibilityResult EvaluateCandidateScope(
        bool? isWindowsClient,
        bool? featureConsumerSupported,
        bool? unattendedBatteryBenchmark,
        bool? managementConflict)
    {
        // Null counts as not established: the first three checks pass only on true, so both null
        // and false reject.
        if (isWindowsClient != true)
            return new(false, "A supported Windows client must be established. No value will be changed.");
        if (featureConsumerSupported != true)
            return new(false, "The foreground inactivity QoS consumer must be established; a Registry value alone does not prove support. No value will be changed.");
        if (unattendedBatteryBenchmark != true)
            return new(false, "This selected configuration requires an unattended battery-test scenario. No value will be changed.");
        // This check is inverted: only a known false, meaning no conflict, passes, while null or
        // true rejects.
        if (managementConflict != false)
            return new(false, "Management authority is unknown or conflicting. No value will be changed.");
        return new(
            true,
            "Selected configuration candidate only; native context, freshness, ownership and qualification remain required. Effective scheduling and a performance benefit are not established.");
    }
}
