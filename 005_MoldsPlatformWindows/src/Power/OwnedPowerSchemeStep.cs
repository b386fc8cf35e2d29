using System;

namespace Molds.Platform.Windows.Power;

/// <summary>The owned AC probe moved from one state to another.</summary>
internal sealed record OwnedPowerSchemeStep(
    SelectedPowerSettingAcScope Scope,
    uint Original,
    uint Requested,
    bool MadeExplicit,
    bool RoundTripVerified,
    bool OriginalRestored);

/// <summary>Describes the two exact selected-setting states this probe may request.</summary>
internal static class OwnedPowerSchemeProbeTargets
{
    /// <summary>
    /// Order fixes the position of each value in the list that ReadAcIndices returns.
    /// </summary>
    internal static readonly SelectedPowerSettingAcScope[] Scopes =
    [
        SelectedPowerSettingAcScope.ProcessorIdle,
        SelectedPowerSettingAcScope.Ahci,
    ];

    /// <summary>
    /// Always returns a value different from the original: ProcessorIdle 1 becomes 0 and anything
    /// else becomes 1; Ahci 0 becomes 1 and anything else becomes 0.
    /// </summary>
    internal static uint Requested(SelectedPowerSettingAcScope scope, uint original) => scope switch
    {
        SelectedPowerSettingAcScope.ProcessorIdle => original == 1 ? 0u : 1u,
        SelectedPowerSettingAcScope.Ahci => original == 0 ? 1u : 0u,
        _ => throw new ArgumentOutOfRangeException(nameof(scope)),
    };
}
