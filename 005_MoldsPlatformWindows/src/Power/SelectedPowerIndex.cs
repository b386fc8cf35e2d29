/*
 * Builds selected power-index tweaks for Windows from the shared definitions. Each tweak gets its
 * definition, a controller that hands every call to a WindowsSelectedPowerSettingAcController, and
 * the PowerIndex qualification. The default-reset path differs: the tweak carries the reset
 * definition, while its controller is built from the declared definition found for the same id.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Molds.Core.Power;
using Molds.Platform.Windows.Qualification;

namespace Molds.Platform.Windows.Power;

/// <summary>
/// Adapter with no logic of its own: each interface member is passed straight to the wrapped
/// controller, so results and exceptions come from there.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsSelectedPowerIndexController : IContextBoundSelectedPowerIndexController, IContextBoundPowerSettingAcController, IPowerSettingAcObservationSelection, IPowerSettingRangeSource
{
    private readonly WindowsSelectedPowerSettingAcController _inner;
    /// <summary>
    /// A null inner controller is rejected here, and the field is readonly, so later calls always
    /// have a target.
    /// </summary>
    public WindowsSelectedPowerIndexController(WindowsSelectedPowerSettingAcController inner)
        => _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    public (uint Min, uint Max)? ReadRange() => _inner.ReadRange();
    public void BindObservationScheme(Guid scheme) => _inner.BindObservationScheme(scheme);
    public PowerSettingAcObservation Observe() => _inner.Observe();
    public void WriteAc(uint value, PowerSettingAcObservation expected) => _inner.WriteAc(value, expected);
    public uint ActivateCurrentScheme(PowerSettingAcObservation expected) => _inner.ActivateCurrentScheme(expected);
}

[SupportedOSPlatform("windows10.0.19041")]
internal static class WindowsSelectedPowerIndexFactory
{
    internal static SelectedPowerIndexAcTweak Create(SelectedPowerIndexDefinition definition)
        => new(definition, new WindowsSelectedPowerIndexController(new WindowsSelectedPowerSettingAcController(definition)), NativeFamilyQualifications.PowerIndex);
    /// <summary>
    /// Builds a fresh tweak and controller per definition, in the order
    /// SelectedPowerIndexDefinitions.All yields them; the array is filled eagerly.
    /// </summary>
    internal static IReadOnlyList<SelectedPowerIndexAcTweak> CreateAll()
        => SelectedPowerIndexDefinitions.All.Select(Create).ToArray();

    internal static SelectedPowerIndexAcTweak? CreateWindowsDefaultReset(string id)
    {
        // An id is accepted if it is a declared definition or a reset-only one; otherwise no tweak
        // is made.
        var reviewed = SelectedPowerIndexDefinitions.Find(id) ?? SelectedPowerIndexDefinitions.FindResetOnly(id);
        if (reviewed is null) return null;
        var definition = SelectedPowerIndexDefinitions.WindowsDefaultReset(id);
        // Still null when WindowsDefaultReset has nothing for the id, even though the id itself
        // was found.
        return definition is null ? null : new(definition, new WindowsSelectedPowerIndexController(new WindowsSelectedPowerSettingAcController(reviewed)), NativeFamilyQualifications.PowerIndex);
    }
}
