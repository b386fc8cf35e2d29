using System.Security.Principal;
using Molds.Core.Power;
using Molds.Platform.Windows.Processes;
using Molds.Platform.Windows.Security;

namespace Molds.Platform.Windows.Recipes;

/// <summary>
/// RestoreSetting takes the original snapshot together with the value name it belongs to.
/// </summary>
internal interface IHibernationReservationPort
{
    string ReadContext();
    HibernationReservationState Read();
    ValueTask<WindowsCommandResult> ReserveAsync(bool enable, CancellationToken token);
    void RestoreSetting(string valueName, Molds.Platform.Windows.Registry.RegistryValueSnapshot original);
    (long Available, ulong Total) ReadCapacity();
}

/// <summary>
/// The three Power values that describe the hiberfile reservation, each captured exactly, or as
/// absent. Enabled decodes the switch: false for DWORD 0, true for DWORD 1, null for anything else.
/// </summary>
internal sealed record HibernationReservationState(
    Molds.Platform.Windows.Registry.RegistryValueSnapshot HibernateEnabled,
    Molds.Platform.Windows.Registry.RegistryValueSnapshot HiberFileType,
    Molds.Platform.Windows.Registry.RegistryValueSnapshot HiberFileSizePercent)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public bool? Enabled => HibernateEnabled is { Existed: true, Kind: Microsoft.Win32.RegistryValueKind.DWord, Value.DWordValue: { } value }
        ? value switch { 0 => false, 1 => true, _ => null }
        : null;
}
