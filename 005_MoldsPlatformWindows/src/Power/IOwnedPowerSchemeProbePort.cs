/*
 * Port for an owned power scheme probe. It reads the active scheme and duplicates a source scheme
 * under a plan. It can make a scope's AC setting explicit, open a controller, read AC indices,
 * refresh the active scheme, delete with a uint status and check absence.
 */
using Molds.Core.Power;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace Molds.Platform.Windows.Power;

internal interface IOwnedPowerSchemeProbePort
{
    Guid ReadActiveScheme();
    Guid Duplicate(Guid source, OwnedPowerSchemeProbePlan plan);
    bool EnsureExplicitAc(Guid ownedScheme, SelectedPowerSettingAcScope scope);
    IContextBoundPowerSettingAcController OpenController(Guid ownedScheme, SelectedPowerSettingAcScope scope);
    uint Delete(Guid ownedScheme);
    bool IsAbsent(Guid ownedScheme);
    void RefreshActive(Guid activeScheme);
    IReadOnlyList<uint> ReadAcIndices(Guid scheme);
}
