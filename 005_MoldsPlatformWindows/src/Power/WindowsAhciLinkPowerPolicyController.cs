/*
 * Adapts WindowsSelectedPowerSettingAcController, fixed to the Ahci scope, to the AHCI activation,
 * AC setting and observation interfaces. Every public member and QualificationPendingReason
 * forwards unchanged to the single inner controller. Behaviour, state and any ordering between
 * binding, observing, writing and activating therefore live in the inner controller. The
 * constructors give the inner controller its defaults, a preselected scheme GUID, or injected test
 * delegates. The factory pairs a default instance with NativeFamilyQualifications.PowerIndex.
 */
using System;
using System.Runtime.Versioning;
using Molds.Core.Power;
using Molds.Platform.Windows.Qualification;

namespace Molds.Platform.Windows.Power;

[SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsAhciLinkPowerPolicyController :
    IContextBoundAhciAcActivationController,
    IContextBoundPowerSettingAcController,
    IPowerSettingAcObservationSelection
{
    /// <summary>
    /// Set once per instance in a constructor and never replaced; every call on this adapter goes
    /// through it.
    /// </summary>
    private readonly WindowsSelectedPowerSettingAcController _inner;

    internal string? QualificationPendingReason => _inner.QualificationPendingReason;

    internal WindowsAhciLinkPowerPolicyController()
    {
        _inner = new WindowsSelectedPowerSettingAcController(SelectedPowerSettingAcScope.Ahci);
    }

    internal WindowsAhciLinkPowerPolicyController(Guid selectedSchemeGuid)
    {
        _inner = new WindowsSelectedPowerSettingAcController(SelectedPowerSettingAcScope.Ahci, selectedSchemeGuid);
    }

    private WindowsAhciLinkPowerPolicyController(WindowsSelectedPowerSettingAcController inner)
    {
        _inner = inner;
    }

    /// <summary>
    /// Test seams: both overloads inject the session opener, one with a fixed scheme GUID and the
    /// other with a delegate that supplies the initial scheme, and both wrap the result through the
    /// private constructor.
    /// </summary>
    internal static WindowsAhciLinkPowerPolicyController ForTesting(
        Guid selectedSchemeGuid,
        Func<Guid, ISelectedPowerSettingAcSession> openSession)
    {
        return new WindowsAhciLinkPowerPolicyController(
            WindowsSelectedPowerSettingAcController.ForTesting(
                SelectedPowerSettingAcScope.Ahci,
                selectedSchemeGuid,
                openSession));
    }

    internal static WindowsAhciLinkPowerPolicyController ForTesting(
        Func<Guid> readInitialScheme,
        Func<Guid, ISelectedPowerSettingAcSession> openSession)
    {
        return new WindowsAhciLinkPowerPolicyController(
            WindowsSelectedPowerSettingAcController.ForTesting(
                SelectedPowerSettingAcScope.Ahci,
                readInitialScheme,
                openSession));
    }

    public void BindObservationScheme(Guid scheme) => _inner.BindObservationScheme(scheme);

    public PowerSettingAcObservation Observe() => _inner.Observe();

    public void WriteAc(uint value, PowerSettingAcObservation expected) => _inner.WriteAc(value, expected);

    public uint ActivateCurrentScheme(PowerSettingAcObservation expected)
    {
        return _inner.ActivateCurrentScheme(expected);
    }
}

[SupportedOSPlatform("windows10.0.19041")]
internal static class WindowsAhciLinkPowerPolicyFactory
{
    internal static AhciLinkPowerPolicyTweak Create()
    {
        return new AhciLinkPowerPolicyTweak(
            new WindowsAhciLinkPowerPolicyController(),
            NativeFamilyQualifications.PowerIndex);
    }
}
