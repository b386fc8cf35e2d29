/*
 * Decides whether a catalog tweak may run and returns an OperationResult instead of throwing for
 * rejected or unreadable declarations. The public overload judges metadata alone. The internal
 * overload first sends certain tweaks, matched by id, reversibility or participant interface, to
 * dedicated admission checks. Those checks demand some mix of Advanced consent, durable resource
 * evidence, an evidence-capable participant and exact declared targets. Every approval, through
 * either overload, ends in EvaluateCore, which applies the general rules. The
 * storedConfigurationAdmission flag passed to EvaluateCore is what lets a ComplexRecovery tweak
 * Apply and waives the benchmark session requirement for experimental tweaks.
 */
using Molds.Core.Contracts;
using Molds.Core.Domain;

namespace Molds.Core.Execution;

/// <summary>
/// Centralized gateway that decides whether a catalog tweak may be executed.
/// </summary>
public static class TweakPolicy
{
    /// <summary>
    /// Never grants stored-configuration admission, so in Apply mode any reversibility other than
    /// Simple or SnapshotAndRestart is refused. An experimental tweak here also needs a benchmark
    /// session ID unless GeneralSafeActionPolicy treats it as a selected configuration control.
    /// </summary>
    public static OperationResult Evaluate(TweakMetadata metadata, ExecutionOptions options)
        => EvaluateCore(metadata, options, storedConfigurationAdmission: false);

    /// <summary>
    /// The branches are tried in order and the first one that matches decides the result.
    /// hasDurableResourceEvidence comes from the caller, and several branches refuse admission when
    /// it is false.
    /// </summary>
    internal static OperationResult Evaluate(
        ITweak tweak,
        TweakExecutionContext context,
        ExecutionOptions options,
        bool hasDurableResourceEvidence)
    {
        TweakMetadata metadata;
        // Reading Metadata may throw, and that is reported as a failure rather than passed to the
        // caller.
        try
        {
            metadata = tweak.Metadata;
        }
        catch (Exception)
        {
            return OperationResult.Fail("Policy declarations could not be acquired.");
        }
        if (metadata is null)
        {
            return OperationResult.Fail("Policy declarations are incomplete.");
        }

        // A tweak that implements both participant interfaces is refused here, before the QoS
        // branch below, which would otherwise claim it first.
        if (tweak is ISmbClientStoredCacheConfigurationParticipant &&
            tweak is IQosNetworkControlStoredMappingsParticipant)
        {
            return OperationResult.Fail(
                "Stored configuration declarations mix incompatible participant contracts.");
        }

        // The branch is entered by the interface or by the id. A tweak carrying this id without
        // the interface therefore fails here instead of reaching generic evaluation. A participant
        // with any other id fails on the id check inside AdmitsQosStoredMappings.
        if (tweak is IQosNetworkControlStoredMappingsParticipant ||
            metadata.Id == "network.qos-network-control-stored-mappings")
        {
            try
            {
                // Any exception from reading participant declarations or from validation inside
                // the admission check is caught below and reported as a failure.
                return tweak is IQosNetworkControlStoredMappingsParticipant qosParticipant &&
                       AdmitsQosStoredMappings(
                           qosParticipant,
                           metadata,
                           context,
                           options,
                           hasDurableResourceEvidence)
                    ? EvaluateCore(metadata, options, storedConfigurationAdmission: true)
                    : OperationResult.Fail(
                        "Network Control QoS stored mappings require their exact request, typed confirmation, "
                        + "three Registry64 targets and durable recovery coordinator.");
            }
            catch (Exception)
            {
                return OperationResult.Fail(
                    "Network Control QoS stored mapping declarations could not be validated.");
            }
        }

        // The branch applies only when the id and ComplexRecovery both match. The same id with
        // another reversibility falls through to the later branches.
        if (metadata.Id == "molds.power.performance-plan" &&
            metadata.Reversibility == Reversibility.ComplexRecovery)
        {
            try
            {
                // Validate runs before the qualification checks, and a throw from it lands in the
                // catch below.
                metadata.Validate();
                return GeneralSafeActionPolicy.IsSelectedPowerPlanCreation(metadata) &&
                       options.AdvancedConsent &&
                       hasDurableResourceEvidence &&
                       tweak is IResourceMutationEvidenceParticipant { SupportsResourceMutationEvidence: true }
                    ? EvaluateCore(metadata, options, storedConfigurationAdmission: true)
                    : OperationResult.Fail(
                        "The performance plan requires Advanced consent, a qualified creation participant "
                        + "and the durable recovery coordinator.");
            }
            catch (Exception)
            {
                return OperationResult.Fail("Performance plan declarations could not be validated.");
            }
        }

        // Matches either of two fixed ids or any id that SelectedPowerIndexDefinitions.Find knows,
        // but only when reversibility is ComplexRecovery.
        if ((metadata.Id == "power.disable-processor-idle-ac" ||
             metadata.Id == "storage.disable-ahci-link-power-management-ac" ||
             Power.SelectedPowerIndexDefinitions.Find(metadata.Id) is not null) &&
            metadata.Reversibility == Reversibility.ComplexRecovery)
        {
            try
            {
                return AdmitsSelectedPowerIndex(
                    tweak,
                    metadata,
                    options,
                    hasDurableResourceEvidence)
                    ? EvaluateCore(metadata, options, storedConfigurationAdmission: true)
                    : OperationResult.Fail(
                        "Selected AC power indices require Advanced consent, a qualified participant "
                        + "and the durable recovery coordinator.");
            }
            catch (Exception)
            {
                return OperationResult.Fail("Selected AC power index declarations could not be validated.");
            }
        }

        // Unlike the power and NetBIOS branches, this one runs no GeneralSafeActionPolicy shape
        // check. Admission rests only on consent, durable evidence and the participant flag.
        if ((metadata.Id == "game.process.priority-policy" ||
             metadata.Id == "game.process.cpu-set-policy" ||
             metadata.Id == "game.power.temporary-plan-creation" ||
             metadata.Id == "game.power.temporary-plan-edits" ||
             metadata.Id == "game.power.temporary-plan-selection") &&
            metadata.Reversibility == Reversibility.ComplexRecovery)
        {
            try
            {
                metadata.Validate();
                return options.AdvancedConsent &&
                       hasDurableResourceEvidence &&
                       tweak is IResourceMutationEvidenceParticipant { SupportsResourceMutationEvidence: true }
                    ? EvaluateCore(metadata, options, storedConfigurationAdmission: true)
                    : OperationResult.Fail(
                        "Supervised game-session resources require Advanced consent, an exact evidence "
                        + "participant and the durable recovery coordinator.");
            }
            catch (Exception)
            {
                return OperationResult.Fail("Game-session resource declarations could not be validated.");
            }
        }

        // This branch does not itself require AdvancedConsent. EvaluateCore still requires it if
        // the metadata declares an Advanced decision or the Experimental flag.
        if (metadata.Id == "network.tcp-autotuning-normal" &&
            metadata.Reversibility == Reversibility.ComplexRecovery)
        {
            try
            {
                metadata.Validate();
                return GeneralSafeActionPolicy.IsQualifiedTcpAutoTuningRepair(metadata) &&
                       hasDurableResourceEvidence &&
                       tweak is IResourceMutationEvidenceParticipant { SupportsResourceMutationEvidence: true }
                    ? EvaluateCore(metadata, options, storedConfigurationAdmission: true)
                    : OperationResult.Fail(
                        "TCP auto-tuning repair requires its qualified participant and the durable "
                        + "recovery coordinator.");
            }
            catch (Exception)
            {
                return OperationResult.Fail("TCP auto-tuning repair declarations could not be validated.");
            }
        }

        if (metadata.Id == "molds.network.disable-netbios" &&
            metadata.Reversibility == Reversibility.ComplexRecovery)
        {
            try
            {
                metadata.Validate();
                return GeneralSafeActionPolicy.IsQualifiedNetbiosComposite(metadata) &&
                       options.AdvancedConsent &&
                       hasDurableResourceEvidence &&
                       tweak is IResourceMutationEvidenceParticipant { SupportsResourceMutationEvidence: true }
                    ? EvaluateCore(metadata, options, storedConfigurationAdmission: true)
                    : OperationResult.Fail(
                        "NetBIOS over TCP/IP requires Advanced consent, its composite participant and the "
                        + "durable recovery coordinator.");
            }
            catch (Exception)
            {
                return OperationResult.Fail("NetBIOS over TCP/IP declarations could not be validated.");
            }
        }

        // Anything that matched no branch above and is not SMB-related goes through the public
        // overload, so it gets no stored-configuration admission.
        if (tweak is not ISmbClientStoredCacheConfigurationParticipant &&
            metadata.Id != "network.smb-client-stored-cache-capacity")
        {
            return Evaluate(metadata, options);
        }

        try
        {
            // The SMB path mirrors the QoS one: the participant must implement the interface and
            // pass every check in AdmitsStoredConfiguration.
            return tweak is ISmbClientStoredCacheConfigurationParticipant participant &&
                   AdmitsStoredConfiguration(
                       participant,
                       metadata,
                       context,
                       options,
                       hasDurableResourceEvidence)
                ? EvaluateCore(metadata, options, storedConfigurationAdmission: true)
                : OperationResult.Fail(
                    "SMB stored configuration requires its exact request, typed confirmation, declared "
                    + "Registry64 targets and durable recovery coordinator.");
        }
        catch (Exception)
        {
            return OperationResult.Fail("SMB stored configuration declarations could not be validated.");
        }
    }

    /// <summary>
    /// Exceptions from Validate are not caught here. The calling branch turns them into a failure.
    /// </summary>
    private static bool AdmitsSelectedPowerIndex(
        ITweak tweak,
        TweakMetadata metadata,
        ExecutionOptions options,
        bool hasDurableResourceEvidence)
    {
        metadata.Validate();
        return GeneralSafeActionPolicy.IsSelectedPowerIndexControl(metadata) &&
               options.AdvancedConsent &&
               hasDurableResourceEvidence &&
               tweak is IResourceMutationEvidenceParticipant { SupportsResourceMutationEvidence: true };
    }

    /// <summary>
    /// Runs four gates in order: the metadata shape, the participant's declarations together with
    /// the typed confirmation, equality of the requested limits, and exactly three registry
    /// targets. The first gate to fail returns false.
    /// </summary>
    private static bool AdmitsStoredConfiguration(
        ISmbClientStoredCacheConfigurationParticipant participant,
        TweakMetadata metadata,
        TweakExecutionContext context,
        ExecutionOptions options,
        bool hasDurableResourceEvidence)
    {
        metadata.Validate();
        // The classification must equal Experimental | VersionSensitive exactly, so any extra flag
        // fails. A tweak that declares RequiresRestart is refused.
        if (metadata.Id != "network.smb-client-stored-cache-capacity" ||
            metadata.Classification != (TweakClassification.Experimental | TweakClassification.VersionSensitive) ||
            metadata.Decision != ProductDecision.Advanced ||
            metadata.Reversibility != Reversibility.ComplexRecovery ||
            metadata.RequiresRestart ||
            !options.AdvancedConsent ||
            !hasDurableResourceEvidence)
        {
            return false;
        }

        var request = participant.Request;
        var declaredView = participant.DeclaredView;
        var declaresEvidence = participant.SupportsResourceMutationEvidence;
        var confirmation = options.SmbClientStoredCacheConfirmation;
        // The null-conditional check also covers a missing confirmation object. The revision
        // string must match exactly, and both acknowledgement flags must be true.
        if (request is null ||
            declaredView != LocalMachineRegistryView.Registry64 ||
            !declaresEvidence ||
            confirmation?.Request is null ||
            confirmation.Revision != "smb-stored-cache-capacity-confirmation-v1" ||
            !confirmation.StoredConfigurationOnlyAccepted ||
            !confirmation.ActivationAndEffectsUnverifiedAccepted)
        {
            return false;
        }

        // The comparison uses a fresh request built from the participant's three limits, not the
        // participant's own object.
        var normalized = new SmbClientStoredCacheRequest(
            request.FileInfoCacheEntriesMax,
            request.DirectoryCacheEntriesMax,
            request.FileNotFoundCacheEntriesMax);
        // Both requests are validated before the comparison. A throw reaches the caller's catch
        // and becomes a failure.
        normalized.Validate();
        confirmation.Request.Validate();
        if (normalized != confirmation.Request)
        {
            return false;
        }

        // The target sequence is enumerated only once, through this enumerator. A null sequence is
        // refused.
        var targetSequence = participant.DescribeMutationTargets(context);
        if (targetSequence is null)
        {
            return false;
        }
        // Exactly three non-null targets are required. Fewer items, a null item, or a fourth item
        // all fail. For example, a four-item sequence fills the array and is then refused by the
        // extra MoveNext.
        var targets = new MutationTarget[3];
        using (var enumerator = targetSequence.GetEnumerator())
        {
            for (var index = 0; index < targets.Length; index++)
            {
                if (!enumerator.MoveNext() || enumerator.Current is not { } target)
                {
                    return false;
                }
                targets[index] = target;
            }
            if (enumerator.MoveNext())
            {
                return false;
            }
        }

        // The comparison ignores case. Each target must remove a distinct name, so a duplicated
        // name fails when its second Remove returns false.
        var remaining = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FileInfoCacheEntriesMax",
            "DirectoryCacheEntriesMax",
            "FileNotFoundCacheEntriesMax"
        };
        // The scope is compared with plain string inequality, so it must be exactly "HKLM", while
        // the key path is compared ignoring case.
        foreach (var target in targets)
        {
            if (target.Kind != MutationTargetKind.RegistryValue ||
                target.Scope != "HKLM" ||
                !string.Equals(
                    target.Path,
                    "SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters",
                    StringComparison.OrdinalIgnoreCase) ||
                !remaining.Remove(target.Name))
            {
                return false;
            }
        }
        // After three successful removals from a three-name set, the count is zero; this restates
        // that invariant.
        return remaining.Count == 0;
    }

    /// <summary>
    /// Mirrors the SMB check, with the roles of Name and Path swapped. Every target must use the
    /// value name ServiceTypeNetworkControl, and the three targets must cover the three Psched
    /// paths once each.
    /// </summary>
    private static bool AdmitsQosStoredMappings(
        IQosNetworkControlStoredMappingsParticipant participant,
        TweakMetadata metadata,
        TweakExecutionContext context,
        ExecutionOptions options,
        bool hasDurableResourceEvidence)
    {
        metadata.Validate();
        if (metadata.Id != "network.qos-network-control-stored-mappings" ||
            metadata.Classification != (TweakClassification.Experimental | TweakClassification.VersionSensitive) ||
            metadata.Decision != ProductDecision.Advanced ||
            metadata.Reversibility != Reversibility.ComplexRecovery ||
            metadata.RequiresRestart ||
            !options.AdvancedConsent ||
            !hasDurableResourceEvidence)
        {
            return false;
        }

        var request = participant.Request;
        var declaredView = participant.DeclaredView;
        var declaresEvidence = participant.SupportsResourceMutationEvidence;
        var confirmation = options.QosNetworkControlStoredMappingsConfirmation;
        if (request is null ||
            declaredView != LocalMachineRegistryView.Registry64 ||
            !declaresEvidence ||
            confirmation?.Request is null ||
            confirmation.Revision != "qos-network-control-stored-mappings-confirmation-v1" ||
            !confirmation.StoredConfigurationOnlyAccepted ||
            !confirmation.ActivationAndEffectsUnverifiedAccepted)
        {
            return false;
        }

        // The participant's DSCP and Layer2Priority values are rebuilt into a new request before
        // the comparison with the confirmed one.
        var normalized = new QosNetworkControlStoredMappingsRequest(
            request.ConformingDscp,
            request.NonConformingDscp,
            request.Layer2Priority);
        normalized.Validate();
        confirmation.Request.Validate();
        if (normalized != confirmation.Request)
        {
            return false;
        }

        var targetSequence = participant.DescribeMutationTargets(context);
        if (targetSequence is null)
        {
            return false;
        }
        var targets = new MutationTarget[3];
        using (var enumerator = targetSequence.GetEnumerator())
        {
            for (var index = 0; index < targets.Length; index++)
            {
                if (!enumerator.MoveNext() || enumerator.Current is not { } target)
                {
                    return false;
                }
                targets[index] = target;
            }
            if (enumerator.MoveNext())
            {
                return false;
            }
        }

        // Here each target removes its Path, not its Name, so a repeated path fails on the second
        // Remove.
        var remaining = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SOFTWARE\\Policies\\Microsoft\\Windows\\Psched\\DiffservByteMappingConforming",
            "SOFTWARE\\Policies\\Microsoft\\Windows\\Psched\\DiffservByteMappingNonConforming",
            "SOFTWARE\\Policies\\Microsoft\\Windows\\Psched\\UserPriorityMapping"
        };
        foreach (var target in targets)
        {
            if (target.Kind != MutationTargetKind.RegistryValue ||
                target.Scope != "HKLM" ||
                !string.Equals(
                    target.Name,
                    "ServiceTypeNetworkControl",
                    StringComparison.OrdinalIgnoreCase) ||
                !remaining.Remove(target.Path))
            {
                return false;
            }
        }
        return remaining.Count == 0;
    }

    /// <summary>
    /// Applies the general rules in a fixed order and returns the first failure. Only an
    /// ArgumentException from Validate is turned into a failure here.
    /// </summary>
    private static OperationResult EvaluateCore(
        TweakMetadata metadata,
        ExecutionOptions options,
        bool storedConfigurationAdmission)
    {
        try
        {
            metadata.Validate();
        }
        catch (ArgumentException exception)
        {
            return OperationResult.Fail(exception.Message);
        }

        // Excluded or Obsolete flags are refused regardless of mode or admission.
        if (metadata.Classification.HasFlag(TweakClassification.Excluded) ||
            metadata.Classification.HasFlag(TweakClassification.Obsolete))
        {
            return OperationResult.Fail("Excluded or obsolete tweaks can never be executed.");
        }

        // An Excluded decision is refused in DryRun as well as Apply.
        if (metadata.Decision == ProductDecision.Excluded)
        {
            return OperationResult.Fail($"The product decision '{metadata.Decision}' does not allow Apply.");
        }

        // Diagnostic and Informational decisions may only run in DryRun.
        if (options.Mode == ExecutionMode.Apply &&
            metadata.Decision is ProductDecision.Diagnostic or ProductDecision.Informational)
        {
            return OperationResult.Fail(
                $"The product decision '{metadata.Decision}' is allowed only in DryRun mode.");
        }

        // Without the stored-configuration admission only Simple and SnapshotAndRestart
        // may Apply; DryRun is not limited by reversibility.
        if (options.Mode == ExecutionMode.Apply &&
            metadata.Reversibility is not Reversibility.Simple and
            not Reversibility.SnapshotAndRestart &&
            !storedConfigurationAdmission)
        {
            return OperationResult.Fail(
                $"Reversibility level '{metadata.Reversibility}' is not accepted by the version 1 engine.");
        }

        // This consent check runs even after a stored-configuration admission.
        if (metadata.Decision == ProductDecision.Advanced && !options.AdvancedConsent)
        {
            return OperationResult.Fail("This advanced tweak requires explicit consent.");
        }

        if (metadata.Classification.HasFlag(TweakClassification.Experimental))
        {
            if (!options.AdvancedConsent)
            {
                return OperationResult.Fail("An experimental tweak requires advanced consent.");
            }

            // A null or unparsable ID fails TryParse, and a parsable Guid.Empty is refused too.
            // Stored-configuration admission and selected configuration controls skip this
            // requirement.
            if (!storedConfigurationAdmission &&
                !GeneralSafeActionPolicy.IsSelectedConfigurationControl(metadata) &&
                (!Guid.TryParse(options.BenchmarkSessionId, out var sessionId) || sessionId == Guid.Empty))
            {
                return OperationResult.Fail("An experimental tweak requires a valid non-empty benchmark session ID.");
            }
        }

        return OperationResult.Ok("Policy approved.");
    }
}
