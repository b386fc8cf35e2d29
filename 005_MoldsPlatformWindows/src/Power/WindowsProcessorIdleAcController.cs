/*
 * Drives the processor idle AC power setting through the same
 * WindowsSelectedPowerSettingAcController used for selected power indices, fixed to the
 * ProcessorIdle scope. SelectedPowerSettingAcTargets turns a scope or a declared definition into
 * the subgroup and setting GUIDs, a pending reason text and a context domain string. Two records
 * carry observation data: one binds a registry account and context hash to native names, the other
 * brackets a scheme's backing observation between two public content reads.
 */
using Microsoft.Win32;
using Molds.Platform.Windows.Registry;

namespace Molds.Platform.Windows.Power;

internal sealed record ProcessorIdleAcResourceBinding(
    RegistryAccountContextObservation Account,
    string EnvironmentContextSha256,
    string NativePowerSchemesName,
    string NativeSchemeName,
    string NativeProcessorSubgroupName,
    string NativeSettingName);

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
internal sealed class WindowsProcessorIdleAcController : Molds.Core.Power.IContextBoundProcessorIdleAcController, Molds.Core.Power.IContextBoundPowerSettingAcController, Molds.Core.Power.IPowerSettingAcObservationSelection
{
    private readonly WindowsSelectedPowerSettingAcController _inner;

    internal string QualificationPendingReason => _inner.QualificationPendingReason;

    internal WindowsProcessorIdleAcController()
    {
        _inner = new WindowsSelectedPowerSettingAcController(SelectedPowerSettingAcScope.ProcessorIdle);
    }

    internal WindowsProcessorIdleAcController(Guid selectedSchemeGuid)
    {
        _inner = new WindowsSelectedPowerSettingAcController(SelectedPowerSettingAcScope.ProcessorIdle, selectedSchemeGuid);
    }

    /// <summary>
    /// Reached only through the ForTesting factories, which build the inner controller themselves
    /// with the ProcessorIdle scope and a caller-supplied session opener.
    /// </summary>
    private WindowsProcessorIdleAcController(WindowsSelectedPowerSettingAcController inner)
    {
        _inner = inner;
    }

    /// <summary>
    /// Tests give the scheme GUID directly and supply openSession, which maps a scheme GUID to an
    /// ISelectedPowerSettingAcSession.
    /// </summary>
    internal static WindowsProcessorIdleAcController ForTesting(
        Guid selectedSchemeGuid,
        Func<Guid, ISelectedPowerSettingAcSession> openSession)
    {
        return new WindowsProcessorIdleAcController(WindowsSelectedPowerSettingAcController.ForTesting(SelectedPowerSettingAcScope.ProcessorIdle, selectedSchemeGuid, openSession));
    }

    /// <summary>
    /// Same as above, but the initial scheme comes from the readInitialScheme delegate instead of a
    /// fixed GUID.
    /// </summary>
    internal static WindowsProcessorIdleAcController ForTesting(Func<Guid> readInitialScheme, Func<Guid, ISelectedPowerSettingAcSession> openSession)
    {
        return new WindowsProcessorIdleAcController(WindowsSelectedPowerSettingAcController.ForTesting(SelectedPowerSettingAcScope.ProcessorIdle, readInitialScheme, openSession));
    }

    /// <summary>
    /// Observe, write and activate calls are forwarded unchanged; WriteAc and ActivateCurrentScheme
    /// take an earlier observation as the expected state.
    /// </summary>
    public void BindObservationScheme(Guid scheme) => _inner.BindObservationScheme(scheme);
    public Molds.Core.Power.PowerSettingAcObservation Observe() => _inner.Observe();
    public void WriteAc(uint value, Molds.Core.Power.PowerSettingAcObservation expected) => _inner.WriteAc(value, expected);
    public uint ActivateCurrentScheme(Molds.Core.Power.PowerSettingAcObservation expected) => _inner.ActivateCurrentScheme(expected);
}

internal static class SelectedPowerSettingAcTargets
{
    /// <summary>
    /// Maps each of the two supported scopes to its subgroup GUID, setting GUID, pending reason and
    /// context domain; any other enum value, including an undefined cast, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    internal static (Guid Subgroup, Guid Setting, string PendingReason, string ContextDomain) Get(SelectedPowerSettingAcScope scope)
        => scope switch
        {
            SelectedPowerSettingAcScope.ProcessorIdle => (
                Molds.Core.Power.ProcessorIdleAcDefinition.ProcessorSubgroup,
                Molds.Core.Power.ProcessorIdleAcDefinition.Setting,
                "Processor idle AC requires a qualified acquired-resource transport, eligibility and activation recovery. Native execution remains unavailable.",
                "processor-idle-ac-acquired-resource-context-v1"),
            SelectedPowerSettingAcScope.Ahci => (
                Molds.Core.Power.AhciLinkPowerPolicyDefinition.DiskSubgroup,
                Molds.Core.Power.AhciLinkPowerPolicyDefinition.Setting,
                "AHCI AC policy needs a qualified native setting/context transport,storage consumer and exact recovery. No plan or device will be changed.",
                "ahci-ac-acquired-resource-context-v1"),
            _ => throw new ArgumentOutOfRangeException(nameof(scope), "Only the two reviewed selected AC resources are supported.")
        };

    /// <summary>
    /// Resolves the same four targets from a definition instead of a scope, reading them straight
    /// from the definition once the identity check below passes.
    /// </summary>
    internal static (Guid Subgroup, Guid Setting, string PendingReason, string ContextDomain) Get(Molds.Core.Power.SelectedPowerIndexDefinition? definition)
    {
        var reviewed = Molds.Core.Power.SelectedPowerIndexDefinitions.Find(definition?.Id)
            ?? Molds.Core.Power.SelectedPowerIndexDefinitions.FindResetOnly(definition?.Id);
        // ReferenceEquals requires the very instance returned for the id by Find or FindResetOnly;
        // a separately built object with equal values is rejected with ArgumentException.
        if (!ReferenceEquals(reviewed, definition)) throw new ArgumentException("Only a declared selected AC power-index definition is supported.", nameof(definition));
        return (definition!.Subgroup, definition.Setting, definition.NativePendingReason, definition.ContextDomain);
    }
}

/// <summary>
/// Snapshot of one scheme: the backing observation sits between public content reads taken before
/// and after, with start and end times and the environment context hash.
/// </summary>
internal sealed record PowerSchemePairedObservation(
    Guid SchemeGuid,
    string EnvironmentContextSha256,
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc,
    PowerSchemeContentObservation PublicBefore,
    PowerSchemeBackingObservation Backing,
    PowerSchemeContentObservation PublicAfter)
{
    /// <summary>
    /// These flags are computed constants with no backing field, so they are always false, cannot
    /// be set through the constructor or a with expression, and play no part in record equality.
    /// </summary>
    public bool Atomic => false;
    public bool TrustedMachineAttestation => false;
    public bool NativeBindingQualified => false;
    public bool ProvesCreationOrIncarnation => false;
    public bool AuthorizesDeletion => false;
}
