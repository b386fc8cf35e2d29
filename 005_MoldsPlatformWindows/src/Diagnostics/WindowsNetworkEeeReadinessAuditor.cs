/*
 * Decides whether a trial change of the *EEE adapter property could be attempted, using only a
 * captured adapter and power state. It captures the system state once and checks three things: the
 * probe succeeded, exactly one active physical adapter is present, and that adapter exposes a
 * single *EEE value of "0" or "1". It also checks the power condition, then maps both results to a
 * decision and a fixed assessment text. The report always states that no configuration change was
 * made.
 */
using Molds.Platform.Windows.Networking;

namespace Molds.Platform.Windows.Diagnostics;

/// <summary>Read-only *EEE readiness wrapper; it never opens a write-capable adapter handle.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public sealed class WindowsNetworkEeeReadinessAuditor
{
    public async ValueTask<NetworkEeeReadinessReport> AuditAsync(
        CancellationToken cancellationToken = default)
    {
        NetworkEeeSystemState state = await new NetworkEeeStore()
            .CaptureAsync(cancellationToken);
        NetworkEeePropertyState? property = state.Property;
        bool hasUniquePhysicalStandardEeeProperty = state.ProbeStatus.Equals("Succeeded", StringComparison.Ordinal)
            && state.ActivePhysicalAdapterCount == 1
            && property is not null
            && property.RegistryKeyword.Equals("*EEE", StringComparison.Ordinal)
            && property.RegistryValues.Count == 1
            && property.RegistryValues[0] is "0" or "1";
        // Systems without a battery always pass. With a battery, IsOnExternalPower must be exactly
        // true, so null counts as not satisfied.
        bool externalPowerSatisfied = !state.BatteryPresent || state.IsOnExternalPower == true;
        // A missing or ambiguous property gives "ReadOnlyReview" whatever the power state. For
        // example, a portable system on battery with a valid property gives
        // "BlockedUntilExternalPower".
        string decision = (hasUniquePhysicalStandardEeeProperty, externalPowerSatisfied) switch
        {
            (true, true) => "ReadyForSessionBoundDryRun",
            (true, false) => "BlockedUntilExternalPower",
            _ => "ReadOnlyReview",
        };
        string assessment = decision switch
        {
            "ReadyForSessionBoundDryRun" =>
                "One active physical adapter exposes the standardized *EEE 0/1 property and external power requirements are satisfied.",
            "BlockedUntilExternalPower" =>
                "The standardized *EEE property is available, but a portable-system experiment requires confirmed external AC power.",
            _ => "The active route or standardized *EEE property is not uniquely available; no experimental mutation should be attempted.",
        };
        // Status passes through the probe status unchanged. With no property, the adapter fields
        // are null and RegistryValues is an empty list.
        return new NetworkEeeReadinessReport
        {
            Status = state.ProbeStatus,
            BatteryPresent = state.BatteryPresent,
            IsOnExternalPower = state.IsOnExternalPower,
            ActivePhysicalAdapterCount = state.ActivePhysicalAdapterCount,
            AdapterName = property?.AdapterName,
            InterfaceDescription = property?.InterfaceDescription,
            RegistryKeyword = property?.RegistryKeyword,
            RegistryValues = property?.RegistryValues ?? [],
            Decision = decision,
            Assessment = assessment,
            WindowsConfigurationChangesMade = false,
        };
    }
}
