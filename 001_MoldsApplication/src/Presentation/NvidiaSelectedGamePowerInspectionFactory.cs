/*
 * Turns an NVIDIA preferred-power observation for the selected game into a read-only presentation
 * contract. Create sends a null, unselected or incomplete observation to the Unknown helper, which
 * returns a contract holding only a status label and evidence. Only an observation that passes
 * every consistency check gets the observed value, origin and scope labels. Nothing here writes to
 * the driver: the contract only describes a stored value and where it came from.
 */
using System.Globalization;
using Molds.Application.Gpu;
using Molds.Contracts.Presentation;
using Molds.Core.Gpu;

namespace Molds.Application.Presentation;

public sealed class NvidiaSelectedGamePowerInspectionFactory
{
    /// <summary>
    /// The checks run in a fixed order: null, then SelectionRequired, then the full consistency
    /// check. A selection-required observation would also fail the later check, but the order gives
    /// it its own message.
    /// </summary>
    public NvidiaSelectedGamePowerInspectionContract Create(NvidiaSelectedGamePowerObservation observation)
    {
        if (observation is null)
        {
            return Unknown("Not inspected", "Inspect the game selected in Game Optimization. No setting will be changed.");
        }

        if (observation.Status == NvidiaSelectedGamePowerReadStatus.SelectionRequired)
        {
            return Unknown("Select a game", "Select an executable in Game Optimization before inspecting this setting.");
        }

        // Any one failed check makes the whole observation unavailable: a status other than
        // Observed, an empty capture id, unset or reversed timestamps, a missing setting or one
        // with another setting id, an application count outside one to the maximum, or any failure
        // code. For example, a null or zero count fails the pattern.
        if (observation.Status is not NvidiaSelectedGamePowerReadStatus.Observed
            || observation.CaptureId == Guid.Empty
            || observation.StartedAtUtc == default
            || observation.CompletedAtUtc == default
            || observation.StartedAtUtc > observation.CompletedAtUtc
            || observation.PreferredPower is not { SettingId: NvidiaSelectedGamePowerObservation.PreferredPowerSettingId }
            || observation.ApplicationCount is not (> 0 and <= NvidiaSelectedGamePowerObservation.MaximumProfileApplications)
            || observation.FailureCode is not null)
        {
            return Unknown("Observation unavailable", "No complete correlated observation is available. An unavailable read is not a driver default.");
        }

        // The check above rejected a null count, so Value cannot throw here.
        var applicationCount = observation.ApplicationCount.Value;
        var setting = observation.PreferredPower;
        // The value is shown as eight uppercase hex digits, so 1 becomes 0x00000001. For a
        // CurrentProfile origin, only a HasCurrentProfileUserValue of true means a local override;
        // false or null reads as predefined. Unrecognized origins show RawLocation in hex. A count
        // of one still does not claim exclusive ownership.
        var contract = new NvidiaSelectedGamePowerInspectionContract
        {
            IsObserved = true,
            StatusLabel = "Observed configuration",
            ValueLabel = "0x" + setting.CurrentValue.ToString("X8", CultureInfo.InvariantCulture),
            OriginLabel = setting.Origin switch
            {
                NvidiaDwordValueOrigin.CurrentProfile => setting.HasCurrentProfileUserValue == true ? "Local profile override" : "Current profile predefined value",
                NvidiaDwordValueOrigin.GlobalProfile => "Inherited from global profile",
                NvidiaDwordValueOrigin.BaseProfile => "Inherited from base profile",
                NvidiaDwordValueOrigin.DefaultProfile => "Inherited from driver default profile",
                _ => "Unknown origin (0x" + setting.RawLocation.ToString("X8", CultureInfo.InvariantCulture) + ")"
            },
            ProfileScopeLabel = applicationCount == 1
                ? "1 application entry observed; exclusive profile ownership is not established."
                : applicationCount.ToString(CultureInfo.InvariantCulture) + " application entries observed; the profile may affect other application matches.",
            Evidence =
            [
                "The selected executable and driver profile were correlated during one bounded read.",
                "This is a stored DWORD, not observed runtime P0, a performance result or a recommendation.",
                "Read only. No profile value was changed, backed up or acquired for MOLDS Restore. Inherited and local values have different recovery requirements."
            ]
        };
        return contract;
    }

    /// <summary>
    /// Leaves IsObserved at its default and sets only the status and evidence, with the explanation
    /// first and the read-only notice second.
    /// </summary>
    private static NvidiaSelectedGamePowerInspectionContract Unknown(string status, string explanation) => new()
    {
        StatusLabel = status,
        Evidence = [explanation, "Read only. No driver setting is changed and no Apply or Restore authority is acquired."]
    };
}
