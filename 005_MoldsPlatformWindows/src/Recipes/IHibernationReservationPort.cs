using System.Security.Principal;
using Molds.Core.Networking;
using Molds.Core.Operations;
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
